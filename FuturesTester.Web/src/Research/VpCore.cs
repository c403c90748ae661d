namespace FuturesTester.Web.Research;

using FuturesTester.Engine.Sessions;
using FuturesTester.Data.Calendar;
using FuturesTester.Web.Lab;

/// <summary>
/// Рецепт торговой схемы VP-1. Здесь всё, что нужно при торговле:
/// номер сессии, уровни POC/VAH/VAL, разбор сделки по минутам.
/// </summary>
public static class VpCore
{
    static readonly Dictionary<ProfileKind, LabTimeframe> Periods = new()
    {
        [ProfileKind.Month] = LabTimeframe.MN,
        [ProfileKind.Week] = LabTimeframe.W1,
        [ProfileKind.Day] = LabTimeframe.D1,
        [ProfileKind.Hour] = LabTimeframe.H1,
    };

    /// <summary>
    /// Недельный и месячный профиль при меньшем числе торговых дней считать почти не из чего.
    /// </summary>
    static readonly Dictionary<ProfileKind, int> MinDays = new()
    {
        [ProfileKind.Month] = 10,
        [ProfileKind.Week] = 3,
        [ProfileKind.Day] = 1,
        [ProfileKind.Hour] = 30,
    };

    /// <summary>Номер сессии по времени Нью-Йорка: 0 — asia, 1 — europe, 2 — america, -1 — вне сессий.</summary>
    public static int SessionOf(long decisionMs)
    {
        var t = TimeOnly.FromDateTime(TradingCalendar.ToNewYork(decisionMs));
        // Asia wraps midnight in New York time: 18:00 through 02:59 is one session, so both bounds
        // are tested with "or".
        if (t >= new TimeOnly(18, 0) || t < new TimeOnly(3, 0)) return 0;
        if (t < new TimeOnly(9, 30)) return 1;
        // 16:45 and later until 18:00 belongs to no session and returns -1.
        return t < new TimeOnly(16, 45) ? 2 : -1;
    }

    /// <summary>
    /// Имена сессий; номер в массиве — номер бита в <see cref="VpSessions"/>.
    /// </summary>
    public static readonly string[] SessionNames = ["asia", "europe", "america"];

    public static VpSessions ParseSessions(string? text)
    {
        var mask = VpSessions.None;
        // An empty or blank text means "america" alone; empty items between commas are dropped,
        // and case is ignored.
        foreach (var word in (string.IsNullOrWhiteSpace(text) ? "america" : text).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var i = Array.IndexOf(SessionNames, word.ToLowerInvariant());
            if (i < 0) throw new ArgumentException($"Сессия: asia, europe или america, а не «{word}»");
            // Bit i of the mask matches SessionNames[i], so the order of that array must not
            // change.
            mask |= (VpSessions)(1 << i);
        }
        // A text made only of commas and spaces leaves the mask empty and is rejected here.
        return mask != VpSessions.None ? mask : throw new ArgumentException("Выберите хотя бы одну сессию");
    }

    public static string[] Names(VpSessions mask) =>
        SessionNames.Where((_, i) => mask.HasFlag((VpSessions)(1 << i))).ToArray();

    /// <summary>
    /// Уровни профиля предыдущего периода для каждой минуты; почасовой профиль на последней
    /// минуте часа берётся по самому этому часу. Профиль, в котором меньше нужного числа дней
    /// (для часа — минут), не считается; уровни сдвигаются на поправку ленты в этой минуте.
    /// </summary>
    public static VpLevels?[] Levels(MinuteTape tape, ProfileKind kind, int[] minutes, int? minDays = null)
    {
        // Periods are expected in order of StartIndex, and minutes ascending, since p only moves
        // forward.
        var periods = tape.Periods(Periods[kind]);
        var builds = new Dictionary<int, VolumeProfile?>();
        var result = new VpLevels?[minutes.Length];
        int p = 0, need = minDays ?? MinDays[kind];
        for (int i = 0; i < minutes.Length; i++)
        {
            var m = minutes[i];
            while (p + 1 < periods.Count && periods[p + 1].StartIndex <= m) p++;
            // By default the profile is the one for the period before the current minute's period.
            var profilePeriod = p - 1;
            // Берётся предыдущий период; час, закончившийся на этой минуте, уже целиком известен.
            if (kind == ProfileKind.Hour && periods[p].EndIndex == m && tape.TimeAt(m) + SessionCalendar.MinuteMs == periods[p].TimeMs + 3_600_000L)
                profilePeriod = p;
            // There is no profile when no earlier period exists or when it lies in another tape
            // segment than the minute.
            if (profilePeriod < 0 || tape.Segment(periods[profilePeriod].EndIndex) != tape.Segment(m)) continue;
            if (!builds.TryGetValue(profilePeriod, out var profile))
            {
                // For the hour profile the count is minutes in the period, not days, which is why
                // MinDays for Hour is 30.
                var days = kind == ProfileKind.Hour ? periods[profilePeriod].EndIndex - periods[profilePeriod].StartIndex + 1
                    : Enumerable.Range(periods[profilePeriod].StartIndex, periods[profilePeriod].EndIndex - periods[profilePeriod].StartIndex + 1).Select(tape.DayIndexAt).Distinct().Count();
                // A too-short period is cached as null, so it is neither rebuilt nor used for any
                // later minute.
                builds[profilePeriod] = profile = days < need ? null : tape.Profiles.Build(kind, periods[profilePeriod].StartIndex, periods[profilePeriod].EndIndex, finished: true);
            }
            if (profile is null) continue;
            // The adjustment of the decision minute, not of the profile period, shifts the levels;
            // checked throws if it overflows int.
            var adjust = checked((int)tape.Adjustment(m));
            var first = profile.FromTicks + adjust;
            var bin = profile.BinTicks;
            // VAH is the top edge of its bin and POC the middle of its bin. Example: FromTicks
            // 1000, bin 4, ValRow 2, VahRow 5, PocRow 3 give VAL 1008, VAH 1024, POC 1014.
            result[i] = new VpLevels(first + profile.ValRow * bin, first + (profile.VahRow + 1) * bin, first + profile.PocRow * bin + bin / 2);
        }
        return result;
    }

    /// <summary>
    /// Ведёт одну заявку по минутам после минуты решения: рыночная входит на открытии следующей
    /// минуты, лимитная — когда цена проходит лимит до конца срока жизни. Если в торговой сессии
    /// пропущено больше трёх минут, исход неизвестен.
    /// </summary>
    public static VpOutcome Trace(IReadOnlyList<FuturesTester.Data.Storage.Bar> day, TradingSession session, int decided, long cutoffMs,
        VpOrder order, int lifetimeMinutes, FuturesTester.Data.Instruments.Instrument instrument, decimal commissionPerSide, int slippageTicks, bool fromFill = false)
    {
        // The miss outcome has NaN R and is not filled; the method sets Unknown on it for gaps and
        // for running out of bars.
        var miss = new VpOutcome(double.NaN, false, false, null, 0, 0, 0, 0, 0, 0);

        // Следующая минута уже за отсечкой — входить некуда.
        if (day[decided].OpenTimeMs + SessionCalendar.MinuteMs >= cutoffMs) return miss;

        var side = order.Side;
        var firstMs = day[decided].OpenTimeMs + SessionCalendar.MinuteMs;
        var endMs = firstMs + lifetimeMinutes * SessionCalendar.MinuteMs;
        int? fill = null;
        var fillMs = 0L;
        var stop = order.Stop;
        var target = order.Target;

        for (int g = decided + 1; g < day.Count; g++)
        {
            var bar = day[g];
            long from = firstMs, to;
            // Before the fill, a market order looks only at the first minute and a limit order
            // looks to the end of its lifetime; after the fill, the window runs to the cutoff.
            if (fill is null) to = Math.Min(order.Limit is null ? firstMs + SessionCalendar.MinuteMs : endMs, cutoffMs);
            else to = cutoffMs;
            // Пропущенные минуты считаются только внутри торговой сессии.
            int missing = 0;
            for (long m = from; m < bar.OpenTimeMs && m < to; m += SessionCalendar.MinuteMs)
                if (SessionCalendar.Contains(session, m) && ++missing > 3) { miss.Unknown = true; return miss; }
            if (fill is null)
            {
                if (order.Limit is null)
                {
                    // A market order fills only on the bar right after the decision minute; if
                    // that bar is absent the result is unknown.
                    if (bar.OpenTimeMs != day[decided].OpenTimeMs + SessionCalendar.MinuteMs) { miss.Unknown = true; return miss; }
                    fill = bar.Open + side * slippageTicks;
                }
                else
                {
                    if (bar.OpenTimeMs >= cutoffMs || bar.OpenTimeMs >= endMs) return miss;
                    // The limit fills only when price goes strictly through it, not when it merely
                    // touches.
                    if (!(side > 0 ? bar.Low < order.Limit : bar.High > order.Limit)) { firstMs = bar.OpenTimeMs + SessionCalendar.MinuteMs; continue; }
                    fill = order.Limit;
                }
                fillMs = bar.OpenTimeMs;
                // Стоп и цель могут отсчитываться от цены входа.
                if (fromFill) { stop = fill.Value - side * order.Stop; target = fill.Value + side * order.Target; }
                // An entry already at or beyond the stop: a market order exits at once with risk
                // planned from the decision close and at least 1 tick, and a limit order is
                // treated as a miss.
                if (side * (fill.Value - stop) <= 0)
                    return order.Limit is null ? Closed(fill.Value, bar.Open - side * slippageTicks, "stop", bar.OpenTimeMs, Math.Max(1, side * (day[decided].Close - stop))) : miss;
                if (side * (target - fill.Value) <= 0) return Closed(fill.Value, bar.Open, "target", bar.OpenTimeMs);
                // Бар, открывшийся уже за лимитом, исполняет стоп как рыночный.
                bool marketNow = order.Limit is null || (side > 0 ? bar.Open < order.Limit : bar.Open > order.Limit);
                // On the fill bar, a touch of the stop counts as stopped in the same minute.
                if (side > 0 ? bar.Low <= stop : bar.High >= stop)
                    return Closed(fill.Value, (marketNow ? (side > 0 ? Math.Min(bar.Open, stop) : Math.Max(bar.Open, stop)) : stop) - side * slippageTicks, "stop", bar.OpenTimeMs);
                firstMs = bar.OpenTimeMs + SessionCalendar.MinuteMs;
                continue;
            }
            // A bar at or after the cutoff closes the trade at its open, less slippage.
            if (bar.OpenTimeMs >= cutoffMs) return Closed(fill.Value, bar.Open - side * slippageTicks, "cutoff", bar.OpenTimeMs);
            if (side > 0 ? bar.Low <= stop : bar.High >= stop)
                return Closed(fill.Value, (side > 0 ? Math.Min(bar.Open, stop) : Math.Max(bar.Open, stop)) - side * slippageTicks, "stop", bar.OpenTimeMs);
            if (side > 0 ? bar.High > target : bar.Low < target) return Closed(fill.Value, target, "target", bar.OpenTimeMs);
            firstMs = bar.OpenTimeMs + SessionCalendar.MinuteMs;
        }
        // Only an unfilled limit order whose window fully ran out is a clean miss; every other end
        // is unknown.
        if (fill is null && order.Limit is not null && firstMs >= Math.Min(endMs, cutoffMs)) { }
        else { miss.Unknown = true; return miss; }
        return miss;

        VpOutcome Closed(int entry, int exit, string why, long exitMs, int? planned = null)
        {
            // Risk in ticks is measured from the actual entry unless a planned risk is passed in.
            var risk = planned ?? side * (entry - stop);
            return new VpOutcome(SetupScan.RAfter(exit, entry, side, risk, instrument, commissionPerSide, slippageTicks), true, false, why, risk, side * (target - entry), fillMs, entry, exitMs, exit);
        }
    }
}
