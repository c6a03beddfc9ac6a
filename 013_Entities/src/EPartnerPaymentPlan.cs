/*
 * Partner payment plans, Year1 1 through Years5 5.
 */
namespace Entities
{
    public enum EPartnerPaymentPlan
    {
        Year1 = 1,
        Years2,
        Years3,
        Years4,
        Years5        
    }
}
