/*
 * Runs a family of one-trade scenario variants over a continuous futures series, giving each
 * variant its own execution engine and robot, then turns engine fills into trades and per-variant
 * summary rows. Every public entry point takes the shared lock and goes through Get. Get memoizes
 * Run's output on root, query key and the tape's length and last time, and keeps the twelve newest
 * results. Run walks the days in order: it feeds every bar to the level builder, records level and
 * ATR facts for replayed minutes, then drives all variants in parallel over those minutes and
 * collects completed fill pairs. Analyze, Mix and Rolling then reshape the cached walk.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Levels;
using FuturesTester.Statistics;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research;

/// <summary>Account-level analysis of the one-trade scenario family. Each variant is walked through its own
/// execution engine and robot; the results are cached per query.</summary>
public static class VpScenarios
{
    /// <summary>
    /// Serializes all access to Cache and Order; Get does not lock, so every caller must hold this.
    /// </summary>
    static readonly object Gate = new();
    static readonly Dictionary<string, (VpScenarioResult, Dictionary<string, List<VpTrade>>)> Cache = new();
    public static readonly DateOnly DefaultFrom = new(2024, 11, 1);
    /// <summary>
    /// Memo keys in insertion order for eviction; a cache hit does not move its key, so eviction is
    /// first-in-first-out.
    /// </summary>
    static readonly List<string> Order = [];

    public static VpScenarioResult Analyze(string root, VpQuery q, ContinuousSeries series, MinuteTape tape,
        SessionCalendar calendar, Instrument instrument, CancellationToken ct = default)
    {
        lock (Gate)
        {
            // The protected run's rows gain BaseSumR from a second, unprotected run, which is
            // usually a cache hit; the lookup by key requires both runs to yield rows with the
            // same keys.
            VpScenarioResult r = Get(root, q, series, tape, calendar, instrument, ct).Item1;
            if (q.Protect == VpProtect.None) return r;
            IReadOnlyList<VpScenarioRow> plainRows = Get(root, q with { Protect = VpProtect.None }, series, tape, calendar, instrument, ct).Item1.Rows;
            Dictionary<string, double> plain = plainRows.ToDictionary(x => x.Key, x => x.SumR);
            return r with { Rows = [.. r.Rows.Select(row => row with { BaseSumR = plain[row.Key] })], Protect = q.Protect.ToString() };
        }
    }

    public static VpMixResult Mix(string root, VpQuery q, ContinuousSeries series, MinuteTape tape,
        SessionCalendar calendar, Instrument instrument, string inside, string above, string below, CancellationToken ct = default)
    {
        lock (Gate)
        {
            (VpScenarioResult r, Dictionary<string, List<VpTrade>> all) =
                Get(root, q, series, tape, calendar, instrument, ct);
            // Each of the three buckets maps to a chosen variant or null, and the result reports
            // the chosen key per bucket (null where none); trades are read from the cached walk by
            // key.
            Dictionary<string, VpScenarioOptions?> pick = VpMix.Choose(inside, above, below, q.From);
            List<VpMixTrade> trades = VpMix.Trades(pick, k => all[k]);
            return new(root, r.From, r.To, r.TickSize,
                pick.ToDictionary(x => x.Key, x => x.Value?.Key), VpMix.Totals(trades),
                VpMix.Months(trades), trades);
        }
    }

    /// <summary>Rolling counterpart of the mix: the choice for each month is made from the walks of the
    /// preceding window of months.</summary>
    public static VpMixResult Rolling(string root, VpQuery q, ContinuousSeries series, MinuteTape tape,
        SessionCalendar calendar, Instrument instrument, int window, CancellationToken ct = default)
    {
        // The window range is checked before the lock is taken; the result's choice map is empty
        // because choices vary month by month.
        if (window < 1 || window > 18) throw new ArgumentException("Окно выбора — от 1 до 18 месяцев");
        lock (Gate)
        {
            (VpScenarioResult r, Dictionary<string, List<VpTrade>> all) =
                Get(root, q, series, tape, calendar, instrument, ct);
            (List<VpMixTrade> trades, List<VpMixMonth> months) = VpMix.Rolling(
                VpScenarioOptions.All(q), k => all[k], r.From, r.To, window, 5);
            return new(root, r.From, r.To, r.TickSize, new Dictionary<string, string>(), VpMix.Totals(trades), months, trades, window);
        }
    }

    /// <summary>One walked variant's trades, for drill-down. Throws if the key is not a variant of the family.</summary>
    public static IReadOnlyList<VpTrade> Trades(string root, VpQuery q, string key, ContinuousSeries series, MinuteTape tape,
        SessionCalendar calendar, Instrument instrument, CancellationToken ct = default)
    {
        lock (Gate)
        {
            Dictionary<string, List<VpTrade>> all = Get(root, q, series, tape, calendar, instrument, ct).Item2;
            // An unknown key throws ArgumentException instead of surfacing a KeyNotFoundException
            // from the dictionary.
            if (!all.TryGetValue(key, out List<VpTrade>? l)) throw new ArgumentException($"Нет варианта «{key}»");
            return l;
        }
    }

    /// <summary>Every variant's trades at once.</summary>
    public static Dictionary<string, List<VpTrade>> Walk(string root, VpQuery q, ContinuousSeries series, MinuteTape tape,
        SessionCalendar calendar, Instrument instrument, CancellationToken ct = default)
    { lock (Gate) { return Get(root, q, series, tape, calendar, instrument, ct).Item2; } }

    /// <summary>Memoized on root, query and the tape's tail; the bounded cache is updated under the caller's gate.</summary>
    static (VpScenarioResult, Dictionary<string, List<VpTrade>>) Get(string root, VpQuery q, ContinuousSeries series, MinuteTape tape,
        SessionCalendar calendar, Instrument instrument, CancellationToken ct)
    {
        // Example: root "ES", query key "k", 1000 tape minutes ending at time T gives
        // "ES|k|1000:T"; appending minutes to the tape changes the key, and an empty tape uses 0
        // for the time.
        string memo = root + "|" + q.Key + "|" + tape.Count + ":" + (tape.Count > 0 ? tape.TimeAt(tape.Count - 1) : 0);
        if (!Cache.TryGetValue(memo, out (VpScenarioResult, Dictionary<string, List<VpTrade>>) got))
        {
            got = Run(root, series, tape, calendar, instrument, VpScenarioOptions.All(q), q.From, ct, to: q.To, sessions: q.Sessions);
            Cache[memo] = got; Order.Add(memo);
            // Caps the cache at twelve entries by removing the oldest keys.
            while (Order.Count > 12) { Cache.Remove(Order[0]); Order.RemoveAt(0); }
        }
        return got;
    }

    public static (VpScenarioResult, Dictionary<string, List<VpTrade>>) Run(
        string root, ContinuousSeries series, MinuteTape tape, SessionCalendar calendar, Instrument instrument,
        IReadOnlyList<VpScenarioOptions> variants, DateOnly from, CancellationToken ct = default,
        DateOnly? to = null, VpSessions sessions = VpSessions.America)
    {
        // With Asia selected there is no time-of-day filter; otherwise replay starts at 02:59 New
        // York time when Europe is selected, else at 09:29, and always stops before 17:00.
        TimeOnly? open = !sessions.HasFlag(VpSessions.Asia) ? sessions.HasFlag(VpSessions.Europe) ? new TimeOnly(2, 59) : new(9, 29) : null;
        LevelsService levels = new(calendar);
        MarketFeatures robotMarket = new(tape, null);
        Facts facts = new();
        // One engine per variant, indexed like variants, robots, trades and seen.
        ExecutionEngine[] engines = variants.Select(_ => new ExecutionEngine(instrument, 0.50m, 1, 1)).ToArray();
        VpScenarioRobot[] robots = [.. variants.Select(v => new VpScenarioRobot(v, tape, facts))];
        var trades = variants.Select(_ => new List<VpTrade>()).ToArray();
        // seen[v] is Collect's read position in engine v's fills; it is reset to 0 whenever that
        // engine is replaced.
        int[] seen = new int[variants.Count];
        // Keeps each replayed day with its tape origin and cutoff for the random-entry baseline
        // below.
        var dayBars = new Dictionary<DateOnly, (ContractDay, int, long)>();
        // last starts at from, so a walk with no replayed days reports its end as from.
        int days = 0; DateOnly last = from;
        foreach (ContractDay day in series.Days)
        {
            ct.ThrowIfCancellationRequested();
            // A missing or empty day restarts the level builder, so levels never span the gap.
            if (!day.Available || day.Bars.Count == 0) { levels = new(calendar); continue; }
            int origin = tape.LastAtOrBefore(day.Bars[0].OpenTimeMs);
            // Minute j of the day is treated as tape index origin + j, which is why replay needs
            // the tape to hold the day's first bar exactly.
            bool anchored = origin >= 0 && tape.TimeAt(origin) == day.Bars[0].OpenTimeMs;
            // Cutoff is the earlier of the trading cutoff and the last minute before session
            // close.
            long cutoff = Math.Min(RiskControlledReplay.TradingCutoffMs(day.Date), day.Session.CloseMs - SessionCalendar.MinuteMs);
            bool replayed = anchored && day.Date >= from && (to == null || day.Date <= to);
            // Facts are rebuilt per day, so the robot only sees indices of the current day.
            facts.LevelsAt.Clear(); facts.AtrAt.Clear();
            var minutes = new List<int>();
            for (int j = 0; j < day.Bars.Count; j++)
            {
                // Every bar feeds the levels, including bars before from, which warms them up
                // ahead of the replay window.
                Bar b = day.Bars[j]; levels.AddClosedBar(b, day.Session, day.Segment, day.AccumulatedAdjustmentTicks);
                if (!replayed) continue;
                TimeOnly nyc = TimeOnly.FromDateTime(TradingCalendar.ToNewYork(b.OpenTimeMs));
                // A bar opening exactly at the cutoff is kept, so the cutoff branch in the variant
                // loop can flatten on it.
                if (b.OpenTimeMs > cutoff || open is { } t && (nyc < t || nyc >= new TimeOnly(17, 0))) continue;
                int i = origin + j; minutes.Add(j);
                LevelSnapshot s = levels.Snapshot(MarketFeatures.Levels);
                // Only unbroken levels not excluded from trading are offered, and none until the
                // snapshot is ready.
                facts.LevelsAt[i] = s.IsReadyForTrading ? [.. s.Levels.Where(l => l.BreakStatus == LevelBreakStatus.Unbroken && !l.ExcludeFromTrading).Select(l => l.PriceTicks)] : [];
                facts.AtrAt[i] = robotMarket.AtrM5Exact(i);
            }
            // Days with no replayed minute are not counted and leave last unchanged.
            if (!replayed || minutes.Count == 0) continue;
            days++; last = day.Date;
            dayBars[day.Date] = (day, origin, cutoff);
            // If the last bar is not the session's final minute, halt is MinValue, so every
            // variant stops at its first minute and trades nothing that day; otherwise the scan
            // below halts at the first bar following a gap of more than three missing minutes.
            long halt = day.Bars[^1].OpenTimeMs + SessionCalendar.MinuteMs != day.Session.CloseMs ? long.MinValue : long.MaxValue;
            for (int j = 1, at = 0; halt == long.MaxValue && j < day.Bars.Count; j++)
            {
                if (RiskControlledReplay.MissingMinutes(day.Session, day.Bars[at].OpenTimeMs, day.Bars[j].OpenTimeMs).Missing > 3)
                { halt = day.Bars[j].OpenTimeMs; break; }
                at = j;
            }
            // Each iteration writes only its own index of engines, seen, trades and robots, and
            // only reads facts and day data, which are written outside the parallel loop.
            System.Threading.Tasks.Parallel.For(0, variants.Count, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct }, v =>
            {
                ExecutionEngine engine = engines[v];
                // An engine still holding a position from the previous day is replaced by a fresh
                // one, and its unpaired fills are never collected.
                if (engine.Position is not null) { engines[v] = engine = new(instrument, 0.50m, 1, 1); seen[v] = 0; }
                engine.CancelEntry();
                foreach (int j in minutes)
                {
                    Bar bar = day.Bars[j];
                    // At a halt, completed pairs are collected, the engine is replaced and the
                    // rest of the day is skipped.
                    if (bar.OpenTimeMs >= halt) { seen[v] = Collect(engine, seen[v], trades[v], tape, instrument, cutoff); engines[v] = engine = new(instrument, 0.50m, 1, 1); seen[v] = 0; break; }
                    // From the cutoff on, pending entries are cancelled and any position is closed
                    // at market, and the robot is no longer consulted.
                    if (bar.OpenTimeMs >= cutoff) { engine.CancelEntry(); if (engine.Position is not null) engine.ExitMarket(); }
                    engine.ProcessBar(bar);
                    if (bar.OpenTimeMs < cutoff)
                        robots[v].OnBarClosed(new ClosedBarsView([.. new[] { bar }], 1), engine);
                }
                seen[v] = Collect(engine, seen[v], trades[v], tape, instrument, cutoff);
            });
        }

        // Baseline mean R: over 20 passes, each trade is re-traced from a random eligible minute
        // of its day with the same side and stop and target distances, and only filled, known
        // outcomes are averaged; a fixed seed keeps results repeatable.
        double? RandomEntryMeanR(List<VpTrade> list, int seed)
        {
            if (list.Count == 0) return null;
            Random rng = new(seed);
            double sum = 0; int count = 0;
            for (int pass = 0; pass < 20; pass++)
            {
                foreach (VpTrade trade in list)
                {
                    if (!dayBars.TryGetValue(trade.Date, out (ContractDay, int, long) found)) continue;
                    (ContractDay cd, _, long dayCutoff) = found;
                    int[] eligible = [.. Enumerable.Range(0, cd.Bars.Count).Where(k =>
                    {
                        // The session is taken at the bar's close, and session index n is tested
                        // against the flag value 1 << n; a minute is eligible only if it opens
                        // more than five minutes before the cutoff.
                        int session = VpCore.SessionOf(cd.Bars[k].OpenTimeMs + SessionCalendar.MinuteMs);
                        return session >= 0 && sessions.HasFlag((VpSessions)(1 << session)) && cd.Bars[k].OpenTimeMs + 300_000L < dayCutoff;
                    })];
                    if (eligible.Length == 0) continue;
                    int side = trade.Side == "Long" ? 1 : -1;
                    int stopTicks = Math.Max(1, Math.Abs(trade.EntryTicks - trade.StopTicks));
                    // A trade without a target measures its target distance as zero, which is
                    // raised to 1; entry 100 and stop 92 with no target give stop 8 and target 1.
                    int targetTicks = Math.Max(1, Math.Abs((trade.TargetTicks ?? trade.EntryTicks) - trade.EntryTicks));
                    VpOutcome outcome = VpCore.Trace(cd.Bars, cd.Session, eligible[rng.Next(eligible.Length)], dayCutoff,
                        new VpOrder(side, null, stopTicks, targetTicks, null), 60, instrument, 0.50m, 1, true);
                    if (outcome.Filled && !outcome.Unknown) { sum += outcome.R; count++; }
                }
            }
            return count == 0 ? null : Math.Round(sum / count, 4);
        }

        // Win rate counts trades with positive net dollars, and each variant gets its own baseline
        // seed, 113 + n.
        var rows = variants.Select((v, n) =>
        {
            List<VpTrade> variantTrades = trades[n];
            return new VpScenarioRow(v.Key, v.Scenario.ToString(), v.Stop.ToString(), v.Reduce.ToString(),
                variantTrades.Count, variantTrades.Count == 0 ? null : Math.Round(variantTrades.Count(x => x.NetDollars > 0) / (double)variantTrades.Count, 4),
                variantTrades.Count == 0 ? null : Math.Round(variantTrades.Average(x => x.R), 4), Math.Round(variantTrades.Sum(x => x.R), 3), Math.Round(variantTrades.Sum(x => x.NetDollars), 2), RandomEntryMeanR(variantTrades, seed: 113 + n),
                variantTrades.GroupBy(x => x.Date.ToString("yyyy-MM")).OrderBy(g => g.Key)
                    .Select(g => new VpScenarioMonth(g.Key, g.Count(), Math.Round(g.Sum(x => x.R), 3))).ToList());
        }).ToList();
        // MinRR and MaxRR are taken from the first variant; Protect is "None" here and Analyze
        // replaces it.
        var result = new VpScenarioResult(root, from, last, (double)instrument.TickSize,
            variants.Count > 0 ? variants[0].MinRR : 0, variants.Count > 0 ? variants[0].MaxRR : 0,
            days, rows, VpCore.Names(sessions), "None");
        // Variant keys must be unique, or ToDictionary throws.
        return (result, variants.Select((v, n) => (v.Key, trades[n])).ToDictionary(x => x.Key, x => x.Item2));
    }

    /// <summary>Per-minute levels and ATR the robot consults, filled day by day during the walk.</summary>
    sealed class Facts : IVpMinuteFacts
    {
        /// <summary>
        /// Keyed by tape index; a minute without an entry reads as no levels and no ATR.
        /// </summary>
        public readonly Dictionary<int, int[]> LevelsAt = new();
        public readonly Dictionary<int, double?> AtrAt = new();
        public IReadOnlyList<int> Levels(int i) => LevelsAt.TryGetValue(i, out int[]? l) ? l : [];
        public double? Atr(int i) => AtrAt.TryGetValue(i, out double? a) ? a : null;
    }

    /// <summary>Pairs each entry fill with the fill that follows it, records the pair as a trade and returns
    /// the new read position in the engine's fills.</summary>
    static int Collect(ExecutionEngine engine, int seen, List<VpTrade> trades, MinuteTape tape,
        Instrument instrument, long cutoff)
    {
        CostModel cost = CostModel.From(engine);
        System.Collections.Generic.IReadOnlyList<ExecutionFill> fills = engine.Fills;
        // A pair needs two fills, so a trailing entry without its exit stays unread until a later
        // call; fills that are not plan-bearing entries are skipped one at a time.
        while (seen + 1 < fills.Count)
        {
            ExecutionFill entry = fills[seen];
            if (entry.Reason != FillReason.Entry || entry.Plan is null) { seen++; continue; }
            ExecutionFill exit = fills[seen + 1];
            int sign = entry.Side == TradeSide.Long ? 1 : -1;
            // A long entry planned at 100 with its stop at 102 gives 1 * (100 - 102) = -2, so the
            // pair is skipped.
            if (sign * (entry.Plan.PlannedEntryPriceTicks - entry.Plan.InitialStopPriceTicks) <= 0)
            {
                // Malformed geometry: the pair is skipped without being recorded.
                seen += 2; continue;
            }
            decimal risk = cost.RiskDollars(entry.Side, entry.Plan.PlannedEntryPriceTicks, entry.Plan.InitialStopPriceTicks, entry.Quantity);
            // R is net over planned risk: a net of 150 dollars against a risk of 100 dollars gives
            // 1.5.
            decimal net = exit.GrossDollars - entry.CommissionDollars - exit.CommissionDollars;
            int origin = tape.LastAtOrBefore(entry.BarOpenMs);
            VpLevels? l = VpCore.Levels(tape, ProfileKind.Day, [origin])[0];
            // An exit other than stop or target counts as TimeExit before the cutoff and
            // MarketExit at or after it.
            string how = exit.Reason switch { FillReason.Stop => "Stop", FillReason.Target => "Target", _ => exit.BarOpenMs < cutoff ? "TimeExit" : "MarketExit" };
            // The session is taken from the submission time when present, and a negative session
            // falls back to the first session name.
            int session = VpCore.SessionOf((entry.EntrySubmittedAtMs ?? entry.BarOpenMs) + SessionCalendar.MinuteMs);
            // The date comes from the tape day of the entry bar; VAL and VAH become 0 when there
            // is no day profile.
            trades.Add(new(tape.DayAt(origin).Date, "", VpCore.SessionNames[Math.Max(0, session)], sign > 0 ? "Long" : "Short",
                entry.BarOpenMs, entry.PriceTicks, entry.Plan.InitialStopPriceTicks, entry.Plan.Targets.Count > 0 ? entry.Plan.Targets[0].PriceTicks : null,
                l?.Val ?? 0, l?.Vah ?? 0, exit.BarOpenMs, exit.PriceTicks, how, (double)Math.Round(net / risk, 4), (double)Math.Round(net, 2), tape.Adjustment(origin)));
            seen += 2;
        }
        return seen;
    }
}
