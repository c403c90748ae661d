/*
 * Learns one order rule per side and kind from a trader's own limit and stop orders, replays those
 * rules over scanned setup places, and hands the search to OrderLogic. Analyze builds a text key
 * from the tape, the options, the trade key and every order, and returns the cached result when
 * the key matches. Otherwise Compute measures each order's price offset from the bar close in M5
 * ATRs. It groups the orders learned up to parts.BackTo, fits each group's exit from matching
 * closed trades and its lifetime from the cancel curve, then scans places inside the window that
 * spans the groups' placement times.
 */
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Sessions;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Web.Lab;

namespace FuturesTester.Web.Research
{
    public static class OrderLogicService
    {
        /// <summary>
        /// Serializes lookup, Compute and store, so a second caller with the same key waits and
        /// then gets the stored result instead of computing again.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Holds at most one entry: each miss clears it before storing, so only the latest set of
        /// inputs is remembered.
        /// </summary>
        private static readonly Dictionary<string, OrderLogicResult> Cache = new();
        /// <summary>
        /// Russian group-title labels, keyed only by the two kinds that Compute loops over.
        /// </summary>
        private static readonly Dictionary<string, string> KindNames
            = new() { ["limit"] = "лимиткой", ["stop"] = "стоп-заявкой" };

        /// <summary>Минут в торговых сутках: срок заявки, если свой не найден.</summary>
        public const int UntilCutoff = 1440;

        /// <summary>
        /// Returns the cached result when every part of the key matches the last call, otherwise
        /// computes and caches a new one; missing options become a default OrderLogicOptions.
        /// </summary>
        public static OrderLogicResult Analyze(
            string root,
            IReadOnlyList<LabSession> sessions,
            ContinuousSeries series,
            MinuteTape tape,
            SessionCalendar calendar,
            Instrument instrument,
            BigTradeDays bigTrades,
            OrderLogicOptions? options = null)
        {
            options ??= new OrderLogicOptions();
            var all = sessions.SelectMany(s => s.HandOrders().Select(o => (Session: s, Order: o))).ToList();
            var trades = sessions.SelectMany(s => s.HandTrades().Select(t => (Session: s, Trade: t))).ToList();
            string sep = "|";
            // The tape enters the key as its bar count plus the time of its last bar, so appended
            // bars change the key; an empty tape gives 0:0.
            var key = new List<string>
            {
                root,
                $"{tape.Count}:{(tape.Count > 0 ? tape.TimeAt(tape.Count - 1) : 0)}",
                options.ToString(),
                options.L.ToString(),
                options.L.F.ToString(),
                TraderLogicService.Key(root, trades.Select(x => x.Trade), "", options.L),
            };
            // Each order adds its index, side, kind, price, fate, minutes and planned flag, so
            // editing any of these forces a new computation.
            key.AddRange(all.Select(x => string.Join(":",
                x.Order.Index, x.Order.Side, x.Order.Kind, x.Order.PriceTicks,
                x.Order.Fate, x.Order.Minutes,
                x.Order.Note?.EntryPlanned)));
            string cacheKey = string.Join(sep, key.ToArray());
            lock (Gate)
            {
                if (Cache.TryGetValue(cacheKey, out var hit)) return hit;
                var result = Compute(all, trades, series, tape, calendar, instrument, bigTrades, options);
                Cache.Clear();
                Cache[cacheKey] = result;
                return result;
            }
        }

        private static OrderLogicResult Compute(
            List<(LabSession Session, LabHandOrder Order)> all,
            List<(LabSession Session, LabHandTrade Trade)> trades,
            ContinuousSeries series,
            MinuteTape tape,
            SessionCalendar calendar,
            Instrument instrument,
            BigTradeDays bigTrades,
            OrderLogicOptions options)
        {
            var parts = SetupRulesService.Parts(tape);
            var scales = SetupExit.DefaultScales;

            var logicOrders = new List<LogicOrder>();
            foreach (var (session, o) in all)
            {
                if (o.Kind is not ("limit" or "stop") || o.PriceTicks is not { } p) continue;
                // Ещё висящая заявка и заявка, которую не собирались исполнять, не учат.
                if (o.Fate == "working" || o.Note?.EntryPlanned is false) continue;
                // Orders without a positive M5 ATR at placement are dropped, because their offset
                // is measured in ATRs.
                var atr = session.AtrM5At(o.Index);
                if (atr is null || atr <= 0) continue;
                // Example: a price of 5010 ticks against a bar close of 5000 with an ATR of 4
                // gives 2.5, meaning 2.5 ATR above the close; a negative offset lies below it.
                double offset = (p - tape.RawBar(o.Index).Close) / atr.Value;
                logicOrders.Add(new LogicOrder(o.Index, o.TradingDate, o.Side, o.Kind, Math.Round(offset, 4), o.Fate, o.Minutes, p));
            }
            // Only orders up to parts.BackTo teach the rules, while logicOrders keeps the later
            // ones and is passed whole to the scan and the search.
            var learnIn = logicOrders.Where(o => o.TradingDate <= parts.BackTo).ToList();

            var orderGroups = new List<OrderGroupSpec>();
            int windowStart = int.MaxValue, windowEnd = int.MinValue;
            foreach (int side in new[] { -1, 1 })
                foreach (string kind in new[] { "limit", "stop" })
                {
                    var mine = learnIn.Where(o => o.Side == side && o.Kind == kind).ToList();
                    if (mine.Count == 0) continue;
                    // The exit is fitted on closed trades of the same side and kind that have a
                    // known R and a signal bar, within the same learning span.
                    var pool = trades.Where(x => x.Trade.Side == side && x.Trade.Kind == kind
                            && x.Trade.Closed && x.Trade.R is not null
                            && x.Trade.Note?.EntryPlanned is not false
                            && x.Trade.SignalIndex >= 0 && x.Trade.TradingDate <= parts.BackTo).ToList();
                    var exit = TraderLogicService.ExitOf(
                        pool.Select(x => (x.Trade, x.Session.AtrM5At(x.Trade.SignalIndex))).ToList());
                    // Срок заявки — по кривой отмен (Lifetime); нет срока — до конца суток.
                    int? lifetime = Lifetime(mine.Select(o => (Minutes: o.Minutes, Cancel: o.Fate == "cancelled")).ToList());
                    // Placement times are converted to New York time and counted in minutes after
                    // 18:00.
                    var placedMinutes = mine.Select(o => Since18(TimeOnly.FromDateTime(
                        TradingCalendar.ToNewYork(tape.TimeAt(o.Index))))).ToList();
                    // The window snaps to 5-minute steps and is capped at 1380 minutes after
                    // 18:00; placedMinutes 33..61 give 30..65.
                    int groupStart = (placedMinutes.Min() / 5) * 5;
                    int groupEnd = Math.Min((placedMinutes.Max() / 5) * 5 + 5, 1380);
                    // The shared scan window is stretched to cover every group's window.
                    windowStart = Math.Min(windowStart, groupStart);
                    windowEnd = Math.Max(windowEnd, groupEnd);
                    // The group id reads like buy-limit; when ExitOf gives no stop ATR the group
                    // has no exit, and Outcome returns NaN for it.
                    orderGroups.Add(new OrderGroupSpec(
                        (side > 0 ? "buy" : "sell") + "-" + kind,
                        (side > 0 ? "Покупки" : "Продажи") + " " + KindNames[kind],
                        side, kind, At18(groupStart), At18(groupEnd), exit is (var stopAtr, var targetR) && stopAtr is not null
                            ? new SetupExit(stopAtr.Value, targetR.GetValueOrDefault(), scales) : null, lifetime ?? UntilCutoff));
                }
            // Ни одной заявки — вида нет: прогон по безвесным местам тратит минуты на ноль.
            if (learnIn.Count == 0 || orderGroups.Count == 0)
            {
                // The count still includes orders after BackTo, with no groups and no results.
                return new OrderLogicResult(logicOrders.Count, 0, 0, null, Array.Empty<OrderGroupResult>(), 0,
                    $"Ваших лимиток и стоп-заявок до {parts.BackTo:dd.MM.yyyy} нет: учиться не на чем.");
            }

            // Места — в окне от первой до последней заявки, отсчёт от 18:00.
            var places = SetupScan.Run(tape, series, calendar, instrument, bigTrades,
                At18(windowStart), At18(windowEnd),
                Array.Empty<SetupExit>(),
                logicOrders.Select(o => o.Index).ToHashSet(), parts.ForwardTo, 0.50m, 1, true);

            // Исход заявки группы на месте k: цена — от закрытия места на offsetAtr атров.
            (double[], bool, bool) Outcome(int k, OrderGroupSpec g, double offsetAtr)
            {
                var place = places[k];
                var day = tape.DayAt(place.Index);
                // first is the tape index of the day's opening bar, so place.Index - first is the
                // place's position inside day.Bars.
                int first = tape.LastAtOrBefore(day.Bars[0].OpenTimeMs);
                if (place.Market.AtrM5 is not { } atr || atr <= 0 || g.Exit is null)
                    return (Nan(scales.Count), false, false);
                // The price is rebuilt from this place's close and ATR and rounded to whole ticks;
                // an offset of 2.5 with an ATR of 6 adds 15 ticks.
                int price = tape.RawBar(place.Index).Close + (int)Math.Round(offsetAtr * atr);
                // The order stops at the earlier of the trading cutoff and one minute before the
                // session closes.
                long cutoff = Math.Min(RiskControlledReplay.TradingCutoffMs(day.Date), day.Session.CloseMs - SessionCalendar.MinuteMs);
                return OrderModel.Outcome(day.Bars, day.Session, place.Index - first, cutoff,
                    new OrderPlan(g.Side, g.Kind, price, g.Lifetime), atr, g.Exit, instrument, 0.50m, 1);
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = OrderLogic.Search(places, logicOrders, orderGroups, scales, parts, options, Outcome);
            Console.WriteLine($"orders: {places.Count} places, search {sw.Elapsed.TotalSeconds:0.0} s");
            return result;
        }

        /// <summary>Срок заявки в минутах: когда по кривой доживания отменена половина заявок;
        /// исполненные и протухшие в отмены не идут. Половина не набралась — null.</summary>
        public static int? Lifetime(IReadOnlyList<(int Minutes, bool Cancel)> orders)
        {
            // Survival curve: the share of orders not yet cancelled, stepped at each distinct age
            // in ascending order.
            double kept = 1;
            int left = orders.Count;
            foreach (var g in orders.GroupBy(o => o.Minutes).OrderBy(g => g.Key))
            {
                int cancelled = g.Count(o => o.Cancel);
                // Each step multiplies by the share cancelled among the orders still alive; fills
                // and expiries only shrink left afterwards. With four orders (age 10 cancelled, 20
                // filled, 30 cancelled) the curve goes 0.75, 0.75, then 0.375, so 30 is returned.
                if (cancelled > 0 && left > 0) kept *= 1 - (double)cancelled / left;
                // An age of 0 minutes is raised to 1.
                if (kept <= 0.5) return Math.Max(1, g.Key);
                left -= g.Count();
            }
            // An empty list, or fewer than half cancelled, gives null, which Compute replaces with
            // UntilCutoff.
            return null;
        }

        /// <summary>
        /// One NaN per exit scale marks a place that has no ATR or no exit.
        /// </summary>
        private static double[] Nan(int n) { var a = new double[n]; Array.Fill(a, double.NaN); return a; }

        /// <summary>
        /// Minutes after 18:00, wrapped into 0..1439: 17:30 gives 1410 and 18:33 gives 33.
        /// </summary>
        private static int Since18(TimeOnly t)
            => ((t.Hour * 60 + t.Minute - 18 * 60) % UntilCutoff + UntilCutoff) % UntilCutoff;

        /// <summary>
        /// The inverse of Since18; TimeOnly wraps past midnight, so 1380 gives 17:00.
        /// </summary>
        private static TimeOnly At18(int minutes)
            => new TimeOnly(18, 0).AddMinutes(minutes);
    }
}
