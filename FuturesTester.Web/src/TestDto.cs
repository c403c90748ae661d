/*
 * Turns a finished strategy test into nested anonymous objects shaped for JSON, one tree per
 * report. From builds the top level: market label, optional coin conditions, strategy description,
 * period and split. It then maps every part through Part, which assembles the summary, the
 * account-layer outcome, a cumulative curve, per-trade rows tagged with the box setup or news that
 * opened them, breakdowns and warnings. When a coin run is passed, Coin and CoinPart add
 * exchange-specific data, and Warnings swaps the commission text for Binance fee text. LowSince
 * and MakerEntry are small public helpers that CoinPart also uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FuturesTester.Data.Crypto;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;
using FuturesTester.Statistics.Strategies;

namespace FuturesTester.Web;

/// <summary>Отчёт о тесте стратегии в виде, готовом для JSON.</summary>
public static class TestDto
{
    /// <summary>
    /// Shared serializer settings for these reports; the Web defaults write property names in
    /// camelCase, so the PascalCase names of the anonymous objects below come out camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions Options =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Отчёт целиком: стратегия, период, разбиение на части и результаты каждой части.
    /// </summary>
    public static object From(StrategyTestResult r,
                              IReadOnlyList<BoxTrapSetup>? setups = null,
                              Func<DateOnly, long>? adjustmentOf = null,
                              IReadOnlyList<NewsSetup>? news = null,
                              CoinRun? coin = null)
    {
        // Два разных мира, и в отчёте обязан быть ярлык, какой из них перед глазами.
        string market = coin == null ? "cme" : "crypto";
        // Exchange conditions are built once for the whole report; the per-part coin figures come
        // from CoinPart inside Part.
        object? crypto = coin == null ? null : Coin(coin);

        var root = r.Settings.Root;
        decimal tick = r.Settings.Instrument.TickSize;
        // Every part receives the same setups, adjustment function, news and coin, so Part
        // rebuilds its lookup dictionaries once per part.
        var parts = r.Parts.Select(p => Part(p, setups, adjustmentOf, news, coin)).ToArray();
        var analysis = new
        {
            Name = r.Strategy.Name,
            Title = r.Strategy.Title,
            Description = r.Strategy.Description,
            Parameters = r.Strategy.Parameters
        };
        var period = new
        {
            From = Date(r.From),
            To = Date(r.To)
        };
        // The split appears only when both the split text and the computed periods exist; the
        // final period is optional, and its bounds become null when absent.
        var split = r.Split == null || r.Periods == null ? null : new
        {
            Text = r.Split.Text,
            BackFrom = Date(r.Periods.BackFrom),
            BackTo = Date(r.Periods.BackTo),
            ForwardFrom = Date(r.Periods.ForwardFrom),
            ForwardTo = Date(r.Periods.ForwardTo),
            FinalFrom = r.Periods.FinalFrom is { } ff ? Date(ff) : null,
            FinalTo = r.Periods.FinalTo is { } ft ? Date(ft) : null
        };
        // Daily is true only for the Strict daily-loss mode. MonteCarlo is taken from r.Parts in
        // the same order as Parts, so entry i belongs to part i.
        return new
        {
            Market = market,
            Crypto = crypto,
            Root = root,
            Tick = tick,
            Analysis = analysis,
            Period = period,
            Split = split,
            Daily = r.Settings.DailyLossMode == DailyLossMode.Strict,
            CommissionPerSide = r.Settings.CommissionPerSide,
            Parts = parts,
            MonteCarlo = r.Parts.Select(p => p.MonteCarlo).ToArray()
        };
    }

    /// <summary>
    /// Условия прогона по монете: инструмент, баланс и плечо, комиссии биржи,
    /// окно данных, срез таблицы уровней маржи и пропуски в финансировании.
    /// </summary>
    static object Coin(CoinRun c)
    {
        // Fees fall back to BinanceRegular when the settings carry none; CoinPart uses the same
        // fallback, so the conditions and the per-part figures agree.
        RunSettings rs = c.Market.Settings;
        PercentFees f = rs.Fees ?? PercentFees.BinanceRegular;
        // Balance prefers the margin balance over the profile's initial balance, and Leverage is
        // null without margin. Rates are stored as fractions and multiplied by 100 to read as
        // percent, so a taker rate of 0.0005 is shown as 0.05. A missing slippage rate shows as 0.
        // LiquidationFeeRate stays null when there is no margin, because the lifted multiplication
        // keeps the null. Cut is null when the market has no bracket data.
        return new
        {
            Symbol = c.Coin.Symbol,
            Asset = c.Coin.Asset,
            PointValue = rs.Instrument.PointValue,
            TickSize = rs.Instrument.TickSize,
            Balance = rs.Margin?.Balance ?? rs.Profile.InitialBalance,
            Leverage = rs.Margin?.Leverage,
            Slippage = (rs.SlippageRate ?? 0) * 100m,
            Maker = f.Maker * 100m,
            Taker = f.Taker * 100m,
            From = c.Coin.MinutesFrom,
            To = c.Coin.MinutesTo,
            Window = new
            {
                c.Coin.TradeDays,
                Max = c.Coin.TradesFrom,
                c.Coin.TradesTo
            },
            // Срез уровней маржи, по которому считалась ликвидация.
            Cut = c.Market.Brackets is { } bd ? new
            {
                Kept = Date(bd.KeptOn),
                Received = Date(DateOnly.FromDateTime(bd.RulesUpdatedUtc)),
                LiquidationFeeRate = rs.Margin?.LiquidationFeeRate * 100m
            } : null,
            // Почему маржа не считалась, если не считалась.
            Note = c.Market.NoMarginWhy,
            Funding = c.Market.FundingGaps
        };
    }

    /// <summary>
    /// Момент, с которого баланс держится ниже десятой части депозита
    /// и больше не поднимается выше; null, если такого нет.
    /// </summary>
    public static long? LowSince(decimal deposit, IEnumerable<(long At, decimal Added)> trades)
    {
        // grade is one tenth of the deposit, and b is the running balance starting from the full
        // deposit.
        decimal grade = deposit / 10m, b = deposit;
        long? since = null;
        // Trades are replayed in time order because a running balance only makes sense
        // chronologically; trades with equal At keep their input order.
        foreach (var t in trades.OrderBy(t => t.At))
        {
            b += t.Added;
            // since keeps the first moment of the current stretch below the grade, and any trade
            // that lifts the balance to the grade or above clears it. With deposit 1000 the grade
            // is 100: adding -950 gives 50 and since=t1, then +30 gives 80 and since stays t1,
            // then +100 gives 180 and since becomes null again. A balance exactly at the grade
            // does not count as low, and an empty sequence returns null.
            if (b < grade) since ??= t.At; else since = null;
        }
        return since;
    }

    /// <summary>
    /// A limit entry fill counts as a maker fill when its commission is below what the taker rate
    /// would charge on PriceTicks × Quantity × tickValue. For example, 100000 ticks × 1 × 0.1 gives
    /// 10000, and a taker rate of 0.0005 gives 5, so a commission of 2 is maker and 5 is not. A
    /// zero commission also counts as maker.
    /// </summary>
    public static bool MakerEntry(ExecutionFill f, decimal tickValue, PercentFees fees)
        => f.Reason == FillReason.Entry && f.EntryKind == EntryKind.Limit
           && f.CommissionDollars < f.PriceTicks * (decimal)f.Quantity * tickValue * fees.Taker;

    /// <summary>
    /// Сверка монетной части из уже посчитанного прогона: балансы, комиссии,
    /// финансирование, маржа и заявки, которые биржа не приняла бы.
    /// </summary>
    internal static object? CoinPart(TestPart part, CoinRun c)
    {
        var report = part.Report;
        var r = report.Run;
        RunSettings rs = report.Settings;
        PercentFees fees = rs.Fees ?? PercentFees.BinanceRegular;
        var lot = rs.Instrument.PointValue;
        // These are the account trades of this part only; every balance, commission and funding
        // total below sums over them.
        var trades = r.AccountTrades;

        // Refused entries from all segments are pooled, with a null list read as empty, and sorted
        // by time so the per-entry list is chronological.
        var refused = r.Segments.SelectMany(x => x.Run.Refused ?? Array.Empty<RefusedEntry>())
                                .OrderBy(x => x.AtMs).ToList();
        // submitted counts entries that reached the simulated book; RequestedOrders later adds the
        // refused ones to give everything the strategy asked for.
        int submitted = r.Segments.Sum(x => x.Run.EntriesPlaced);

        // This uses the same starting point as Balance in Coin, so the threshold is one tenth of
        // the balance shown there.
        decimal excursionStart = rs.Margin?.Balance ?? rs.Profile.InitialBalance;
        decimal threshold = excursionStart / 10m;
        // A trade's moment is its exit time, or its entry time when it has no exit.
        var lowSince = LowSince(excursionStart, trades.Select(t =>
                                 (t.ExitTimeMs ?? t.EntryTimeMs, t.NetDollars)));

        decimal tickValue = rs.Instrument.TickValue;
        // Every fill counted as maker is also a limit entry fill, so makerComm never exceeds
        // limitFills.
        int makerComm = r.Segments.Sum(x => x.Run.Fills.Count(f => MakerEntry(f, tickValue, fees)));
        int limitFills = r.Segments.Sum(x => x.Run.Fills.Count(f => f.Reason == FillReason.Entry && f.EntryKind == EntryKind.Limit));
        // Окно, которое прогон видел: с начала первого дня до начала дня после последнего.
        long from = CryptoStore.DayStartMs(r.From), to = CryptoStore.DayStartMs(r.To.AddDays(1));
        var fundings = rs.Fundings ?? Array.Empty<FundingPoint>();
        // The window is half-open: a funding point exactly at the start of the day after the last
        // day is left out.
        var fundingInWindow = fundings.Where(f => f.TimeMs >= from && f.TimeMs < to).ToList();

        // FinalBalance is the start plus the sum of net results, so a start of 1000 with trades of
        // +50 and -20 ends at 1030. MarginSimulated requires both bracket data and margin
        // settings. In Entries, At is the refusal moment plus SessionCalendar.MinuteMs, and
        // Contracts is Quantity times the instrument's point value. Explanations is fixed text,
        // while Reasons and Years are counts over the refused list.
        return new
        {
            InitialBalance = excursionStart,
            FinalBalance = excursionStart + trades.Sum(t => t.NetDollars),
            Threshold = threshold,
            LowSince = lowSince,
            GrossReturn = trades.Sum(t => t.GrossDollars),
            Commission = trades.Sum(t => t.CommissionDollars), Funding = trades.Sum(t => t.FundingDollars),
            TradesInWindow = trades.Count,
            MakerCommissionTrades = makerComm, LimitOrderFills = limitFills,
            Fundings = r.Segments.Sum(x => x.Run.FundingsPaid),
            FundingUnobservableFlips = r.Segments.Sum(x => x.Run.FundingsWithoutMark),
            FundingTimeline = fundingInWindow.Count,
            StopExits = trades.Count(t => t.LastExitReason == FillReason.Stop),
            MarginMinutes = r.Segments.Sum(x => x.Run.MarginMinutes),
            UnobservableMarginMinutes = r.Segments.Sum(x => x.Run.MarginMinutesWithoutMark),
            EntryMarginUnknown = r.Segments.Sum(x => x.Run.MarginEntryMinutesUnknown),
            MarginSimulated = c.Market.Brackets != null && rs.Margin != null,
            Unsimulated = new
            {
                RefusedOrders = refused.Count, SubmittedOrders = submitted, AllTrades = r.AllTrades.Count,
                RequestedOrders = refused.Count + submitted,
                Explanations = new[]
                {
                    "не хватило маржи на счёте",
                    "плечо больше разрешённого биржей для такой суммы",
                    "сумма меньше наименьшей заявки биржи"
                },
                Reasons = RefusedTrades.ByReason(refused).Select(x => new { Reason = x.Item1, Count = x.Item2 }).ToArray(),
                Years = RefusedTrades.ByYear(refused).Select(x => new { Year = x.Item1, Count = x.Item2 }).ToArray(),
                Entries = refused.Select(x => new
                {
                    At = x.AtMs + SessionCalendar.MinuteMs, Side = x.Side.ToString(), Quantity = x.Quantity,
                    Contracts = x.Quantity * lot, x.Sum, Need = x.Need, Free = x.Free,
                    Reason = RefusedTrades.Reason(x.Why), x.Why
                }).ToArray()
            }
        };
    }

    /// <summary>
    /// Builds the full report for one part. For each trade, the box setup and news item are matched
    /// by submission time, and the layer fate is matched by entry time.
    /// </summary>
    private static object Part(TestPart part,
                               IReadOnlyList<BoxTrapSetup>? setups,
                               Func<DateOnly, long>? adjustmentOf,
                               IReadOnlyList<NewsSetup>? news,
                               CoinRun? coin)
    {
        // Что открыло сделку, по моменту подачи заявки: сетап коробки-ловушки
        // или новость. При нескольких на один момент берётся последний.
        var bySubmission =
            (setups ?? Array.Empty<BoxTrapSetup>())
            .GroupBy(x => x.SubmittedAtMs)
            .ToDictionary(g => g.Key, g => g.Last());
        // News uses the same rule as setups, with the last item winning per submission time; a
        // trade can carry both a box and a news item when their times coincide.
        var newsBySubmission =
            (news ?? Array.Empty<NewsSetup>())
            .GroupBy(x => x.SubmittedAtMs)
            .ToDictionary(g => g.Key, g => g.Last());
        // The tick value converts gross dollars back into a tick distance for ExitPriceTicks.
        var tickValue = part.Report.Settings.Instrument.TickValue;

        var report = part.Report;
        var r = report.Run;
        var s = report.Summary;
        var profile = report.Settings.Profile;
        // account is null when no account layer ran; Layer then reads its counts from the run and
        // the fate lookup stays null.
        var account = report.Account;

        // Судьба каждой сделки в слое счёта, по времени входа.
        var fateByEntry = account != null
            ? account.Trades.GroupBy(t => t.Trade.EntryTimeMs)
                            .ToDictionary(g => g.Key, g => g.First())
            : null;

        // Trades are sorted by entry time and then by segment. The fate lookup is keyed by entry
        // time alone, so trades from different segments with the same entry time all get the first
        // trade's fate.
        var trades = r.AccountTrades.OrderBy(t => t.EntryTimeMs).ThenBy(t => t.Segment).ToArray();
        // Накопленный результат на каждом закрытии, от нуля.
        decimal total = 0;
        // total is captured and changed inside the lambda, and ToArray evaluates the query exactly
        // once in order. Enumerating the lazy query a second time would keep adding to the old
        // total. Net results of +50 and -20 give a curve of 50 then 30; the curve starts from
        // zero, not from the deposit.
        var curve = trades.Select(t =>
            new { At = t.ExitTimeMs ?? t.EntryTimeMs, Balance = total += t.NetDollars }).ToArray();

        // MinimumTrades matches the 100-trade floor stated in Warnings. Baseline is shown only
        // when it used at least one trade. In Layer, account values win when an account exists,
        // and the AfterTarget, Stopped and ResearchTrades counters are then 0. Periods come from
        // the account's attempts, or from AccountAttempts.Of on the run. ExitPriceTicks adds gross
        // ÷ (quantity × tick value), times the side's integer value, to the entry; gross 250 on 2
        // lots at 12.5 is 10 ticks. It is null for zero quantity. Adjustment is 0 without a
        // function. Surprise is unknown unless both actual and forecast are present.
        return new
        {
            Name = part.Name,
            Forward = part.Forward,
            From = Date(r.From),
            To = Date(r.To),
            VariantsTried = report.VariantsTried,
            ForwardViews = report.ForwardViews,
            Summary = new
            {
                Trades = s.Trades,
                TradingDays = s.TradingDays,
                Wins = s.Wins,
                Losses = s.Losses,
                WinRatePercent = s.WinRatePercent,
                NetDollars = s.NetDollars,
                GrossDollars = s.GrossDollars,
                CommissionDollars = s.CommissionDollars,
                FundingDollars = s.FundingDollars,
                ExpectancyDollars = s.ExpectancyDollars,
                ExpectancyR = s.ExpectancyR,
                ExpectancyRCi95 = s.ExpectancyRInterval is { } ii
                    ? new { From = ii.Low, To = ii.High } : null,
                ProfitFactor = s.ProfitFactor,
                AverageWinR = s.AverageWinR,
                AverageLossR = s.AverageLossR,
                MaxDrawdownDollars = s.MaxDrawdownDollars,
                MaxDrawdownR = s.MaxDrawdownR,
                LongestLosingStreak = s.LongestLosingStreak,
                Sufficient = s.Sufficient,
                MinimumTrades = 100
            },
            Baseline = report.Baseline is { TradesUsed: > 0 } bl ? new
            {
                bl.Simulations,
                bl.TradesUsed,
                StrategyMeanR = bl.StrategyMeanR,
                BaselineMeanR = bl.BaselineMeanR,
                BaselineP05 = bl.BaselineP05,
                BaselineP50 = bl.BaselineP50,
                BaselineP95 = bl.BaselineP95,
                SimulationsAtLeastStrategy = bl.SimulationsAtLeastStrategy,
                PValue = bl.PValue
            } : null,
            Layer = new
            {
                Enabled = account != null,
                Passed = account?.Passed ?? r.ExamsPassed,
                PassedAfterTarget = account == null ? r.ExamsPassedOnResearchPath : 0,
                Breached = account?.Breached ?? r.AccountsBreached,
                BreachedAfterTarget = account == null ? r.AccountsBreachedOnResearchPath : 0,
                Stopped = account == null ? r.AccountsWithUnknownEnd : 0,
                Attempts = account?.Attempts.Count ?? r.Segments.Count,
                DailyLimitDays = account?.DailyLimitDays ?? r.DailyLossDays.Count,
                ResearchTrades = account == null ? r.ResearchTrades.Count : 0,
                Net = account?.Net,
                Fates = account is null ? null : new
                {
                    Passed = account.Trades.Count(t => t.Fate == LayerFate.Taken),
                    Breached = account.Trades.Count(t => t.Fate == LayerFate.CutAtMaxLoss),
                    Stopped = account.Trades.Count(t => t.Fate == LayerFate.CutAtDailyLimit),
                    AfterTarget = account.Trades.Count(t => t.Fate == LayerFate.NotPlayed),
                    NotTaken = account.Trades.Count(t => t.Fate == LayerFate.Blocked),
                    Unfinished = account.Trades.Count(t => t.Fate == LayerFate.Unknown)
                },
                FirmDailyLimit = r.DailyLossMode == DailyLossMode.Strict,
                InitialBalance = profile.InitialBalance,
                MaxLossAmount = profile.MaxLossAmount,
                DailyLossLimit = profile.DailyLossLimit,
                ProfitTarget = profile.ProfitTarget,
                MaxContracts = profile.MaxContracts,
                Profile = new
                {
                    Name = profile.Name,
                    Deposit = profile.InitialBalance,
                    Daily = profile.DailyLossLimit,
                    Mll = profile.MaxLossAmount,
                    TrailingMll = profile.TrailingMll,
                    MllLockBalance = profile.MllLockBalance,
                    Target = profile.ProfitTarget,
                    Consistency = profile.ConsistencyShare,
                    MaxContracts = profile.MaxContracts,
                    CutDay = profile.CutoffTime?.ToString("HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture)
                },
                // Каждая попытка в отдельности: старт, исход, просадка и худшая сделка.
                Periods = (account?.Attempts
                           ?? AccountAttempts.Of(r, profile)).Select(a => new
                {
                    a.Number,
                    From = Date(a.From),
                    To = Date(a.To),
                    End = a.End.ToString(),
                    a.StartBalance,
                    a.EndBalance,
                    a.Net,
                    a.LowestBalance,
                    a.PeakBalance,
                    a.MaxDrawdown,
                    a.Trades,
                    a.DailyLimitDays,
                    a.WorstTrade
                }).ToArray()
            },
            Crypto = coin == null ? null : CoinPart(part, coin),
            CumulativePnL = curve,
            Trades = trades.Select(t => new
            {
                t.Number,
                t.Segment,
                Date = Date(t.TradingDate),
                Entry = t.EntryTimeMs,
                Exit = t.ExitTimeMs,
                Side = t.Side.ToString(),
                t.Quantity,
                t.EntryPriceTicks,
                t.FundingDollars,
                t.NetDollars,
                R = t.RMultiple,
                t.WorstOpenDollars,
                Layer = fateByEntry != null && fateByEntry.TryGetValue(t.EntryTimeMs, out var lt)
                    ? new { Fate = lt.Fate.ToString(), lt.Net, lt.Attempt } : null,
                ExitReason = t.LastExitReason?.ToString(),
                t.StopOnEntryMinute,
                SubmittedAt = t.SubmittedAtMs,
                Adjustment = adjustmentOf?.Invoke(t.TradingDate) ?? 0,
                t.PlannedEntryPriceTicks,
                t.InitialStopPriceTicks,
                TargetPriceTicks = t.Targets.Count > 0 ? t.Targets[0].PriceTicks : (int?)null,
                ExitPriceTicks = t.Quantity > 0
                    ? t.EntryPriceTicks + (int)t.Side * (double)(t.GrossDollars / (t.Quantity * tickValue))
                    : (double?)null,
                Box = bySubmission.TryGetValue(t.SubmittedAtMs, out var box) ? new
                {
                    box.Tf,
                    box.Side,
                    BoxStart = box.BoxStartMs,
                    TrapStart = box.TrapStartMs,
                    box.BoxTop,
                    box.BoxBottom,
                    box.RunExtreme,
                    box.TargetName
                } : null,
                News = newsBySubmission.TryGetValue(t.SubmittedAtMs, out var ns) ? new
                {
                    At = ns.NewsMs,
                    ns.Group,
                    ns.Headline,
                    ns.Titles,
                    ns.Actual,
                    ns.Forecast,
                    ns.Previous,
                    Surprise = ns.Actual is { } act && ns.Forecast is { } fc
                        ? (act > fc ? "above" : act < fc ? "below" : "inline")
                        : "unknown",
                    ns.RunTicks,
                    ns.RunAtr,
                    ns.AtrTicks
                } : null
            }).ToArray(),
            Breakdowns = new[]
            {
                ("year", "По годам", Breakdowns.ByYear(trades)),
                ("month", "По месяцам", Breakdowns.ByMonth(trades)),
                ("weekday", "По дням недели", Breakdowns.ByWeekday(trades)),
                ("hour", "По часу входа (Нью-Йорк)", Breakdowns.ByEntryHour(trades)),
                ("session", "По сессии входа", Breakdowns.BySession(trades)),
                ("side", "По стороне", Breakdowns.BySide(trades))
            }.Select(x => new
            {
                Key = x.Item1, Title = x.Item2,
                Rows = x.Item3.Select(row => new
                {
                    row.Key, row.Trades, row.NetDollars, row.ExpectancyR,
                    row.WinRatePercent
                }).ToArray()
            }).ToArray(),
            Warnings = Warnings(part, coin)
        };
    }

    /// <summary>Предупреждения к части отчёта: мало данных, форвард, число перебранных
    /// вариантов, непроверенные комиссии, пропуски и незавершённые сделки.</summary>
    private static string[] Warnings(TestPart part, CoinRun? coin = null)
    {
        var report = part.Report;
        var r = part.Report.Run;
        var s = part.Report.Summary;
        // Warnings come out in a fixed order, and the variant count is always included even when
        // the data are sufficient.
        var w = new List<string>();
        // This matches the Sufficient flag of the summary, whose threshold the text states as 100
        // trades.
        if (!s.Sufficient)
            w.Add($"Данных недостаточно: {s.Trades} сделок, нужно не меньше 100. Выводов делать нельзя.");
        if (part.Forward)
            w.Add("Форвард-тест: правила и параметры выбраны на бэктесте. Если их поменять после этого просмотра, эти дни перестают быть форвардом.");
        w.Add($"Проверено вариантов параметров этой стратегии: {report.VariantsTried}. Форвард-тест смотрели: {report.ForwardViews} раз. Много вариантов — это подгонка, а не находка.");
        if (coin == null)
        {
            // The CME text shows the per-side commission with two decimals.
            w.Add($"Комиссия ${report.Settings.CommissionPerSide:0.00} за сторону и проскальзывание не сверены с выпиской и тиками.");
        }
        else
        {
            w.Add("Комиссия — сегодняшние ставки Binance для обычного пользователя (раньше бывали другие); проскальзывание в % — только там, где нет ленты сделок.");
            if (coin.Market.NoMarginWhy != null)
                w.Add("Маржа и ликвидация не считались: " + coin.Market.NoMarginWhy + ".");
            // Only the first three funding gaps become warnings; the full list is still exported
            // as Funding in the coin conditions.
            foreach (var gap in coin.Market.FundingGaps.Take(3))
                w.Add("Финансирование: " + gap + " — там прогон ничего не платит.");
        }
        if (r.StoppedByStrategyError) w.Add("Прогон остановлен ошибкой стратегии, период обработан не весь.");
        if (r.IncompleteTrades.Count > 0)
            w.Add($"Незавершённых сделок на остановках: {r.IncompleteTrades.Count}; в показатели они не входят.");
        if (r.AccountsWithUnknownEnd > 0)
            w.Add($"Попыток с неопределённым исходом: {r.AccountsWithUnknownEnd}.");
        // This warning is skipped when there are no trades, even if the minute-of-entry count is
        // set.
        if (s.Trades > 0 && s.StopOnEntryMinuteTrades > 0)
            w.Add($"Стоп сработал в минуте входа: {s.StopOnEntryMinuteTrades} из {s.Trades}; минутная модель считает такие сделки пессимистично.");
        return w.ToArray();
    }

    /// <summary>
    /// Every date in the report uses this year-month-day form, so dates sort as plain strings.
    /// </summary>
    private static string Date(DateOnly d) => d.ToString("yyyy-MM-dd");
}
