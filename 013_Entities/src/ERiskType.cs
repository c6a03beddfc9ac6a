/*
 * Risk kinds: RiskAssessment 0 and RiskReduction 1.
 */
namespace Entities
{
    public enum ERiskType
    {
        RiskAssessment = 0,
        RiskReduction = 1,
    }
}
