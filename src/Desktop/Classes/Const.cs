/*
 * Enumerations naming report kinds, summary report kinds, time steps and tree node kinds; only one
 * member has an explicit value.
 */
using Shared;

namespace Desktop.Classes
{
    public enum SummaryReportType
    {
        VisitorCount,
        CheckSums,
        ItemsPerCheck,
        NumberOfChecks,
        CheckSumVisitors,
        CheckArticlesVisitors,
        CheckAmountVisitors,
        CheckSumCheckAmount,
        ArticlesCheckAmount
    }

    public enum ReportType
    {
        FirstLastXing,
        VisitorsCountLines,
        VisitorsCountBars,
        Ratio,
        Summary,
        Error,
        SumPerCheck,
        NumberOfChecks,
        ItemsPerCheck,
        CheckSumCheckAmount,
        ArticlesCheckAmount,
        WeeklySum,
        ComparisonLines,
        LiveReport,
        /// <summary>
        /// Members above take 0 through 13 implicitly, so none of them is 14 to 17; inserting a
        /// member above shifts their numbers but not this one's 18.
        /// </summary>
        ComparisonLinesNews = 18
    }

    public enum STEP {
        DAY, WEEK, MONTH, YEAR, HOUR, QUARTER, CUSTOM, SUMMARY, DYNAMIC
    }

    public enum NodeType
    {
        Group,
        Sensor,
        CashRegister
    }
}
