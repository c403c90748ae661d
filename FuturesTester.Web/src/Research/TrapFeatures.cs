namespace FuturesTester.Web.Research;

/// <summary>Numeric and categorical features of one trap sample, turned to the trap's direction.</summary>
public sealed class TrapFeatures
{
    public double[] Numbers { get; }
    public string[] Categories { get; }
    private TrapFeatures(double[] numbers, string[] categories) { Numbers = numbers; Categories = categories; }
    public double Number(string name) => Numbers[Index(NumericNames, name)];
    public string Category(string name) => Categories[Index(CategoricalNames, name)];
    /// <summary>
    /// An unknown name throws rather than returning a default.
    /// </summary>
    private static int Index(string[] names, string name) => Array.IndexOf(names, name) is >= 0 and var i ? i : throw new ArgumentException("No feature '" + name + "'");

    public static readonly string[] NumericNames =
    [
        "box_height_atr", "box_bars", "touches_run_edge", "touches_target_edge",
        "run_bars", "run_depth", "atr_ratio", "bars_since_prev", "alternations", "levels_swept",
        "level_ahead_atr", "level_behind_atr", "median_day_ahead", "median_week_ahead", "median_month_ahead",
        "vwap_ahead", "poc_ahead", "session_minute"
    ];
    public static readonly string[] CategoricalNames =
        ["prev_trap", "h15_run", "h60_run", "h15_last", "h60_last", "value_area", "session", "weekday"];

    /// <summary>Builds the features from a sample row. Distances to levels are turned to the trap's direction.</summary>
    public static TrapFeatures Of(TrapRow r)
    {
        var d = r.Direction;
        // A distance is multiplied by the direction, so a positive value means the level lies in
        // the trap's direction. NaN is kept.
        double Ahead(double v) => double.IsNaN(v) ? double.NaN : v * d;

        var up = r.Side == "up";
        // LevelBelowAtr is negated in both lines, so that both distances come out in the trap's
        // own sign.
        var levelAhead = d > 0 ? r.LevelAboveAtr : -r.LevelBelowAtr;   // level in the trap's direction
        var levelBehind = d > 0 ? -r.LevelBelowAtr : r.LevelAboveAtr;  // level against the trap's direction
        var numbers = new[]
        {
            r.BoxHeightAtr, r.BoxBars,
            up ? r.BoxHighs : r.BoxLows,    // touches of the run edge
            up ? r.BoxLows : r.BoxHighs,    // touches of the target edge
            r.RunBars, r.RunDepth, r.AtrRatio,
            r.BarsSincePrevious < 0 ? double.NaN : r.BarsSincePrevious,
            r.Alternations, r.LevelsSwept,
            levelAhead, levelBehind,
            Ahead(r.MedianDayAtr), Ahead(r.MedianWeekAtr), Ahead(r.MedianMonthAtr), Ahead(r.VwapAtr), Ahead(r.PocAtr),
            // minutes since 18:00 New York time
            ((r.HourNy * 60 + r.MinuteNy - 18 * 60) % (24 * 60) + 24 * 60) % (24 * 60)
        };

        var higherRuns = Parse(r.HigherRun);
        var higherLastTraps = Parse(r.HigherLastTrap);
        // Comparison binds before the second ternary: above a short trap, or below a long one,
        // counts as "ahead".
        var valueArea = r.ValueArea == "inside" ? "inside" : r.ValueArea == "above" == d < 0 ? "ahead" : "behind";
        var categories = new[]
        {
            Relative(r.PreviousSide, r.Side),
            Relative(higherRuns.GetValueOrDefault("15"), r.Side),
            Relative(higherRuns.GetValueOrDefault("60"), r.Side),
            Relative(higherLastTraps.GetValueOrDefault("15"), r.Side),
            Relative(higherLastTraps.GetValueOrDefault("60"), r.Side),
            valueArea, r.Session, r.Weekday
        };
        return new TrapFeatures(numbers, categories);
    }

    /// <summary>"15:up/60:up" -> dictionary. Pieces that are not key:value are skipped.</summary>
    private static Dictionary<string, string> Parse(string text) =>
        text.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(':')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);

    /// <summary>Another trap's side against this one: same, opposite, none for "-" or empty, n/a when missing.</summary>
    private static string Relative(string other, string side) =>
        other is null ? "n/a" : other is "-" or "" ? "none" : other == side ? "same" : "opposite";
}
