namespace FuturesTester.Web.Lab;

/// <summary>
/// Trade record; FillIndex and SignalIndex default to -1, which sets them apart from any real bar
/// index of zero or more.
/// </summary>
public sealed record LabHandTrade(
    int Number,
    int Index,
    int Side,
    DateOnly TradingDate,
    int EntryTicks,
    int StopTicks,
    int? TargetTicks,
    bool Closed,
    double? R,
    LabTradeNote? Note,
    int FillIndex = -1,
    string Kind = "market",
    string? Exit = null,
    bool BreakEven = false,
    int? MinutesHeld = null,
    int SignalIndex = -1,
    int FillTicks = 0,
    int FillStopTicks = 0,
    int? FillTargetTicks = null);

/// <summary>
/// Raised when an action needs earlier steps undone first.
/// </summary>
public sealed class LabUndoRequiredException : Exception
{
    private int actions;
    private long targetMs;

    /// <summary>
    /// Actions is how many journal actions the move would drop; TargetMs is the minute the move
    /// was headed for, so the client can repeat it with leave.
    /// </summary>
    public LabUndoRequiredException(int actions, long targetMs, string message) : base(message)
    {
        this.actions = actions;
        this.targetMs = targetMs;
    }

    public int Actions => actions;
    public long TargetMs => targetMs;
}
