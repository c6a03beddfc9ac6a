/*
 * Monitor rule filter kinds numbered 0 to 16 in declared order, from ContainText at 0 to Name at
 * 16; inserting a member mid-list would shift every later value, while appending keeps them.
 */
namespace Entities
{
    public enum EMonitorRuleFilterType
    {
        ContainText,
        NotContainText,
        MatchRegex,
        NotMatchRegex,
        MatchAnyWord,
        IsraelIdentityCard,
        CreditCard,
        USASocialSecurity,
        USADrivingLicense,
        QuotedId,
        USACreditCard,
        SpainPassport,
        NetherlandsBsn,
        UnitedKingdomPassport,
        GermanyPassport,
        FrancePassport,
        Name,
    }
}
