namespace Desktop.Classes
{
    /// <summary>
    /// The values are implicit and follow declaration order, so new members belong at the end if
    /// the numbers are persisted.
    /// </summary>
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
        CumulativeLines,
        RevenueVisitors,
        RevenueVisitors2Axes,
        CheckAmountVisitors,
        LiveReport,
        ComparisonLinesNews,
        LoyaltyDistribution,
        NetPromotersScore
    }

    /// <summary>
    /// The members are also implicitly numbered; they share some names with ReportType but not its
    /// numeric values.
    /// </summary>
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
        ArticlesCheckAmount,
        NetSumPromotersScore
    }

    /// <summary>
    /// NonSet comes after the fixed periods, so a default of 0 means Today rather than unset.
    /// </summary>
    public enum SimpleCustomPeriods
    {
        Today,
        LastDay,
        CurrentWeek,
        LastWeek,
        LastMonth,
        LastQuarter,
        HalfYear,
        LastYear,
        NonSet,
        /// <summary>
        /// A period with no fixed bounds, which no auto export takes.
        /// </summary>
        AllTime
    }

    /// <summary>
    /// The default value 0 is FIVE_MINUTES.
    /// </summary>
    public enum STEP
    {
        FIVE_MINUTES,
        HOUR,
        DAY,
        WEEK,
        MONTH,
        QUARTER,
        YEAR,
        CUSTOM,
        SUMMARY,
        DYNAMIC
    }
}
