/*
 * Alert recipients: PrimaryAdmin (1) or AllAdmins (2); no member is 0.
 */
namespace Entities
{
    public enum EAlertRecipientsType
    {
        PrimaryAdmin = 1,
        AllAdmins = 2
    }
}
