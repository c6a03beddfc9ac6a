/*
 * Risk history chart ranges, OneMonth 1 through AllData 5.
 */
namespace Entities
{
    public enum ERiskHistoryChartType
    {
        OneMonth = 1,
        ThreeMonths,
        SixMonths,
        OneYear,
        AllData
    }
}
