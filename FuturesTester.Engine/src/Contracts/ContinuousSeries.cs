/*
 * Builds a day-by-day series of minute bars for one root, either from dated futures contracts
 * chosen by the roll calendar or from one perpetual symbol over UTC days. Each recorded day holds
 * its contract, session, bars, availability, a segment number and an accumulated roll adjustment
 * in ticks. Segments break where bars go missing or a roll spread cannot be linked.
 * AdjustedHistory later uses the segment and adjustment to shift earlier days onto the current
 * day's price level.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Contracts;

public sealed class ContinuousSeries
{
    private readonly List<ContractDay> _days;
    public string Root { get; }
    public IReadOnlyList<ContractDay> Days => _days;
    public IReadOnlyList<RollSpread> Rolls { get; }

    public ContinuousSeries(
        string root,
        DateOnly firstDate,
        DateOnly lastDate,
        IReadOnlyDictionary<ContractSymbol, Bar[]> byContract,
        SessionCalendar calendar)
    {
        if (lastDate < firstDate) throw new ArgumentException("Last date precedes first date");
        // The root and calendar must agree: a metals root needs a calendar whose Kind is "metals",
        // and any other root needs one whose Kind is not.
        if (SessionCalendar.IsMetals(root) != (calendar.Kind == "metals"))
            throw new ArgumentException(
            $"{root} needs the CME {(SessionCalendar.IsMetals(root) ? "metals" : "equity")} calendar, not {calendar.Kind} (SessionCalendar.ForRoot)");
        Root = root;
        _days = new List<ContractDay>();
        var rolls = new List<RollSpread>();
        var segment = 0;
        // adjustment is the running sum of roll differences inside the current segment, and
        // previousAvailable tells whether the last open session had bars.
        long adjustment = 0;
        ContractSymbol? previousContract = null;
        var previousAvailable = false;
        for (var date = firstDate; date <= lastDate; date = date.AddDays(1))
        {
            var session = calendar.Get(date);
            var contract = ContractRollCalendar.Front(root, date, calendar);

            var frontAll = byContract.GetValueOrDefault(contract) ?? [];
            // A date's bars are those opening from this date's session open up to, but not
            // including, the next date's open.
            long tradingDayOpen = TradingCalendar.SessionOpenUtcMs(date);
            long nextTradingDayOpen = TradingCalendar.SessionOpenUtcMs(date.AddDays(1));
            var bars = frontAll.Where(b => b.OpenTimeMs >= tradingDayOpen
                && b.OpenTimeMs < nextTradingDayOpen).ToArray();
            // Closed dates add no day and leave previousContract unchanged, so a roll across a
            // holiday is detected on the next open date.
            if (session is null)
            {
                if (bars.Length != 0)
                    throw new InvalidDataException($"{date}: front-contract bars on a closed CME session");
            }
            else
            {
                if (bars.Any(b => !SessionCalendar.Contains(session, b.OpenTimeMs)))
                    throw new InvalidDataException($"{date}: front-contract bars outside the CME session");
                // The front contract differs from the last open session's, so the spread is
                // measured from both contracts' full bar sets.
                if (previousContract is { } from && from != contract)
                {
                    var spread = RollSpreadCalculator.Calculate(
                        from,
                        contract,
                        date,
                        byContract.GetValueOrDefault(from) ?? [],
                        byContract.GetValueOrDefault(contract) ?? []);
                    rolls.Add(spread);
                    // The spread extends the adjustment only when it is known and the day before
                    // the roll had bars; otherwise prices cannot be linked, so a new segment
                    // starts at zero. Example: adjustment 4 and difference 3 give 7, and checked
                    // makes an overflow throw.
                    if (spread.DifferenceTicks is { } difference && previousAvailable)
                    {
                        adjustment = checked(adjustment + difference);
                    }
                    else
                    {
                        segment++;
                        adjustment = 0;
                    }
                }
                // A gap after an available day also breaks the segment; later empty days keep that
                // segment rather than incrementing it again.
                if (previousAvailable && bars.Length == 0)
                {
                    segment++;
                    adjustment = 0;
                }
                var error = bars.Length == 0 ? $"No bars for scheduled front contract {contract}" : null;
                // Days without bars are still recorded, marked unavailable with an error text, so
                // the gap stays visible.
                _days.Add(new ContractDay(date, contract, session, bars,
                    bars.Length > 0, segment, adjustment, error, false));
                previousContract = contract;
                previousAvailable = bars.Length > 0;
            }
        }
        Rolls = rolls;
    }

    public static ContinuousSeries Perpetual(
        string symbol,
        DateOnly firstDate,
        DateOnly lastDate,
        IReadOnlyDictionary<DateOnly, PerpetualDay> days)
    {
        if (lastDate < firstDate) throw new ArgumentException("Last date precedes first date");
        var contract = ContractSymbol.Perpetual(symbol);
        var result = new List<ContractDay>();
        var segment = 0;
        var previousAvailable = false;
        for (var date = firstDate; date <= lastDate; date = date.AddDays(1))
        {
            // Every calendar date gets a day, and a date missing from the dictionary becomes an
            // empty, unavailable day.
            var day = days.GetValueOrDefault(date);
            var session = UtcDay(date, day?.QuietMinutes ?? Array.Empty<long>());
            IReadOnlyList<Bar> bars = day?.Bars ?? Array.Empty<Bar>();
            var fromExchange = day?.FromExchange ?? false;
            // Bars must lie inside the UTC day and have strictly rising open times; either failure
            // throws.
            for (var i = 0; i < bars.Count; i++)
            {
                if (!SessionCalendar.Contains(session, bars[i].OpenTimeMs)
                    || (i > 0 && bars[i].OpenTimeMs <= bars[i - 1].OpenTimeMs))
                    throw new InvalidDataException($"{symbol} {date:yyyy-MM-dd}: минутка вне дня UTC или не по порядку");
            }
            var available = bars.Count > 0;
            // Only the first missing day after an available one starts a new segment; there are no
            // rolls, so the adjustment is always zero.
            if (!available && previousAvailable) segment++;
            result.Add(new ContractDay(date, contract, session, bars, available, segment, 0L,
                available ? null : $"{symbol}: нет минуток за {date:yyyy-MM-dd}", fromExchange));
            previousAvailable = available;
        }
        return new ContinuousSeries(symbol, result, []);
    }

    /// <summary>
    /// Builds a 24-hour session starting at UTC midnight and turns quiet minutes into pauses.
    /// Minutes are sorted first; each must lie inside the day, sit on a minute boundary and appear
    /// only once. Adjacent minutes merge: quiet minutes at open plus one and open plus two minutes
    /// give a single pause from open plus one to open plus three minutes.
    /// </summary>
    public static TradingSession UtcDay(DateOnly date, IReadOnlyList<long>? quietMinutes = null)
    {
        long open = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
            .ToUnixTimeMilliseconds();
        var pauses = new List<SessionPause>();
        var previousQuiet = (long?)null;
        foreach (long m in (quietMinutes ?? []).Order())
        {
            if (m < open || m >= open + 86_400_000L || m % SessionCalendar.MinuteMs != 0 || m == previousQuiet)
                throw new InvalidDataException($"{date:yyyy-MM-dd}: тихая минута {m} вне дня UTC, не на минуте или дважды");
            if (pauses.Count > 0 && pauses[^1].EndMs == m)
                pauses[^1] = pauses[^1] with { EndMs = m + SessionCalendar.MinuteMs };
            else
                pauses.Add(new SessionPause(m, m + SessionCalendar.MinuteMs));
            previousQuiet = m;
        }

        return new TradingSession(date, open, open + 86_400_000L, false,
            pauses);
    }

    private ContinuousSeries(string root, List<ContractDay> days, IReadOnlyList<RollSpread> rolls)
    {
        Root = root;
        _days = days;
        Rolls = rolls;
    }

    /// <summary>
    /// Keeps days in the range and rolls whose first new date falls in it. Segment numbers and
    /// adjustments stay as computed over the full series, so AdjustedHistory on a slice links days
    /// the same way.
    /// </summary>
    public ContinuousSeries Slice(DateOnly firstDate, DateOnly lastDate)
    {
        if (lastDate < firstDate) throw new ArgumentException("Last date precedes first date");
        return new ContinuousSeries(Root,
            _days.Where(d => d.Date >= firstDate && d.Date <= lastDate).ToList(),
            Rolls.Where(r => r.FirstNewDate >= firstDate && r.FirstNewDate <= lastDate).ToArray());
    }

    // Линия истории, приведённая к цене активного контракта. Заново строится
    // каждым вызовом — без состояния между вызовами.
    public IReadOnlyList<AdjustedBar> AdjustedHistory(long asOfMs)
    {
        // The current day is the last one whose session opened by asOfMs; if there is none, or it
        // has no bars, the history is empty.
        var current = _days.LastOrDefault(d => d.Session.OpenMs <= asOfMs);
        if (current is not { Available: true }) return [];
        var history = new List<AdjustedBar>();
        foreach (var day in _days.Where(d => d.Available && d.Segment == current.Segment && d.Date <= current.Date))
        {
            // Each day is shifted by the adjustment accrued between it and the current day.
            // Example: current 12 and day 5 means that day's prices gain 7 ticks, while the
            // current day gains 0. A difference outside the int range throws.
            int adjustment = checked((int)(current.AccumulatedAdjustmentTicks - day.AccumulatedAdjustmentTicks));
            foreach (var bar in day.Bars)
            {
                // Only bars whose minute has fully ended by asOfMs are included; the break relies
                // on bars being in ascending time order.
                if (bar.OpenTimeMs + SessionCalendar.MinuteMs > asOfMs) break;
                var adjusted = bar with
                {
                    Open = checked(bar.Open + adjustment),
                    High = checked(bar.High + adjustment),
                    Low = checked(bar.Low + adjustment),
                    Close = checked(bar.Close + adjustment),
                };
                history.Add(new AdjustedBar(day.Contract, adjusted));
            }
        }
        return history;
    }
}
