namespace FuturesTester.Engine.Execution;

/// <summary>
/// The public trades of an instrument read minute by minute. A reader is stateful: a trade handed
/// out once is not handed out again, so every run takes a fresh reader.
/// </summary>
public interface ITradeTape
{
    /// <summary>
    /// The trades of <c>[minuteOpenMs, minuteOpenMs + 60 s)</c> in time order; null when the day
    /// has no trade archive. Damaged data throws <see cref="InvalidDataException"/>.
    /// </summary>
    IReadOnlyList<TapeTrade>? Minute(long minuteOpenMs);
}
