/*
 * An immutable record holding one detected trap event: its timing, box and run measurements,
 * context values scaled by ATR, and the trade outcome. Features() turns a fixed subset of these
 * values into one semicolon-separated line. Doubles in that line use round-trip, culture-invariant
 * text.
 */
using System.Globalization;

namespace FuturesTester.Web.Research;

public sealed record TrapRow
{
    public required long TimeMs { get; init; }
    public required DateOnly TradingDate { get; init; }
    public required int Tf { get; init; }
    public required string Side { get; init; }
    public required int Direction { get; init; }
    public required int BoxHeightTicks { get; init; }
    public required double Atr { get; init; }
    public required double BoxHeightAtr { get; init; }
    public required int BoxBars { get; init; }
    public required int BoxHighs { get; init; }
    public required int BoxLows { get; init; }
    public required int RunBars { get; init; }
    public required double RunDepth { get; init; }
    public required double AtrRatio { get; init; }
    public required string PreviousSide { get; init; }
    public required int BarsSincePrevious { get; init; }
    public required int Alternations { get; init; }
    public required string HigherRun { get; init; }
    public required string HigherLastTrap { get; init; }
    public required double LevelAboveAtr { get; init; }
    public required double LevelBelowAtr { get; init; }
    public required int LevelsSwept { get; init; }
    public required double MedianDayAtr { get; init; }
    public required double MedianWeekAtr { get; init; }
    public required double MedianMonthAtr { get; init; }
    public required double VwapAtr { get; init; }
    public required double PocAtr { get; init; }
    public required string ValueArea { get; init; }
    public required int HourNy { get; init; }
    public required int MinuteNy { get; init; }
    public required string Session { get; init; }
    public required string Weekday { get; init; }
    /// <summary>
    /// These box and run positions are not required, so they default to zero when left unset, and
    /// Features leaves them out.
    /// </summary>
    public int BoxTop { get; init; }
    public int BoxBottom { get; init; }
    public long BoxStartMs { get; init; }
    public long TrapStartMs { get; init; }
    public int RunExtreme { get; init; }
    public long CutoffMs { get; init; }
    public required TradeOutcome Outcome { get; init; }
    /// <summary>
    /// Part is the only settable property, so it can be assigned after the record is built; it
    /// starts as an empty string.
    /// </summary>
    public string Part { get; set; } = "";

    /// <summary>
    /// Emits 29 fields in a fixed order, which readers of the line depend on. Atr, RunDepth and
    /// AtrRatio are formatted directly, so a NaN there prints as "NaN", not as an empty field.
    /// </summary>
    public string Features() => string.Join(';',
        TimeMs, Tf, Side, BoxHeightTicks, Atr.ToString("R", CultureInfo.InvariantCulture),
        BoxBars, BoxHighs, BoxLows, RunBars, RunDepth.ToString("R", CultureInfo.InvariantCulture),
        AtrRatio.ToString("R", CultureInfo.InvariantCulture), PreviousSide, BarsSincePrevious,
        Alternations, HigherRun, HigherLastTrap, F(LevelAboveAtr), F(LevelBelowAtr), LevelsSwept,
        F(MedianDayAtr), F(MedianWeekAtr), F(MedianMonthAtr), F(VwapAtr), F(PocAtr), ValueArea,
        HourNy, MinuteNy, Session, Weekday);

    /// <summary>
    /// NaN becomes an empty field and any other value keeps full precision; for example 1.5 gives
    /// "1.5" even under a culture whose decimal separator is a comma.
    /// </summary>
    private static string F(double v)
        => double.IsNaN(v) ? "" : v.ToString("R", CultureInfo.InvariantCulture);
}
