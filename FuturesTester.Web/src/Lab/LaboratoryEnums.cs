namespace FuturesTester.Web.Lab
{
    /// <summary>Session grouping (Asia/Europe/US).</summary>
    public enum TradeSession { Asia, Europe, Us }

    /// <summary>
    /// Each member picks which trading hours feed the median; Mix combines them, nothing further
    /// shown.
    /// </summary>
    public enum MedianMode { Globex, Rth, Mix }
    /// <summary>
    /// Chooses the session start that anchors VWAP accumulation.
    /// </summary>
    public enum VwapAnchor { Cme, Rth }

    /// <summary>Volume-profile level grid period.</summary>
    public enum ProfileKind { Month, Week, Day, Hour }

    /// <summary>Chart aggregation timeframe.</summary>
    public enum LabTimeframe { M1, M5, M15, M30, H1, H4, D1, W1, MN }

    /// <summary>Execution action verbs.</summary>
    public enum LabActionKind { Entry, Cancel, BreakEven, Exit, Strict, Robot, Bracket, Amend }
}
