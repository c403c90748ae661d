using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Import;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Engine.Execution;
using FuturesTester.Statistics;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace FuturesTester.Cli;

/// <summary>
/// A control of the player: the same engine runs with strict daily-loss mode — a position closed at
/// the limit, no new trades that day — and then with trade rules only (no balance rules), played on Lucid
/// through <see cref="AccountLayer"/>. Equal totals say the account's discipline cost nothing; differing
/// totals are the measured price of that discipline, on the same trades.
/// </summary>
internal static class AccountCheckCommand
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static int Run(Options opts, Stopwatch sw)
    {
        string strategy = opts.Strategy ?? "NewsFade";
        StrategyModule module = CliStrategies.Get(opts.DataRoot, strategy);
        // Each --set item splits at the first '=' only, so a value may itself hold '='; an item
        // with no '=' maps to an empty value. A key given twice throws from ToDictionary.
        Dictionary<string, string> set = (opts.Sets ?? [])
            .Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : "");
        StrategyDefinition definition = module.Build(set, opts.Root, null);
        int slip = module.SlippageTicks(set);

        // Both runs must share these settings, differing only in account and daily-loss mode, or
        // the comparison would measure more than the account's discipline.
        RunSettings Settings(AccountProfile p, DailyLossMode mode) => new(
            opts.Root, Instrument.ByRoot(opts.Root), CommissionPerSide: 0.5m, slip, slip,
            DailyLossMode: mode, Account: p);

        IReadOnlyDictionary<ContractSymbol, Bar[]> data = ContractBarSource.Load(new DataStore(opts.DataRoot), opts.Root);
        AccountProfile lucid = AccountProfile.LucidFlex50k;

        // Engine run: the account's rules act inside the replay, stopping a position at the daily
        // limit.
        SegmentedRunResult engine = SegmentedRunner.Run(data, opts.From, opts.To, definition.Factory,
            Settings(lucid, DailyLossMode.Strict));
        // Control: the same strategy without any balance rules — its trades, none filtered by the account.
        SegmentedRunResult raw = SegmentedRunner.Run(data, opts.From, opts.To, definition.Factory,
            Settings(lucid.TradeRulesOnly, DailyLossMode.Research));
        // The layer is charged with the strict run's costs so both columns pay the same slippage
        // per trade.
        AccountLayerResult layer = AccountLayer.Play(raw.AllTrades, lucid, LayerCosts.Of(Settings(lucid, DailyLossMode.Strict)));

        Console.WriteLine($"Runs done in {sw.Elapsed.TotalSeconds:F0} s");
        Directory.CreateDirectory(opts.ReportsRoot);
        string path = Path.Combine(opts.ReportsRoot, $"account-check-{opts.Root}-{strategy}.md");
        File.WriteAllText(path, Report(opts, strategy, engine, raw, layer));
        Console.WriteLine("Report " + path);
        return 0;
    }

    /// <summary>
    /// Per entry minute (the account-layer's join key — the control's entries can be earlier waits
    /// before the 16:45 window, so a per-segment start never lines up): the same trade on the engine's
    /// account and on the layer's attempt must close at the same moment the same way — the engine stops
    /// a position at the limit the way the layer closes it. Remaining differences are named:
    /// the engine restarts the strategy after a bust or a pass and asks the data windows from its own
    /// boxes; a gap in the data ends the engine's account but not the layer's.
    /// </summary>
    private static string Report(Options opts, string strategy, SegmentedRunResult engine, SegmentedRunResult raw, AccountLayerResult layer)
    {
        StringBuilder sb = new();
        sb.AppendLine($"# Сверка счёта: движок со счётом внутри и счёт слоем поверх сделок — {strategy}, {opts.Root} (D-071)").AppendLine();
        sb.AppendLine($"Период {opts.From:dd.MM.yyyy} – {opts.To:dd.MM.yyyy}, счёт Lucid Flex 50K. Движок — строгий дневной лимит (позиция закрывается на лимите, новых сделок до конца дня нет). " +
            "Слой — та же стратегия без правил баланса (только 16:45 и 40 контрактов), счёт сыгран поверх её сделок.").AppendLine();
        // Incomplete trades are left out of the engine's total and counted apart, since a breach
        // inside a trade stops the engine with the trade still open.
        TradeRecord[] engineTrades = engine.AllTrades.Where(t => t.IsComplete && !t.IsResearch).ToArray();
        int engineIncomplete = engine.AllTrades.Count(t => !t.IsComplete);
        // Only trades the layer actually played count; trades after a breach or inside a stopped
        // day are not on its account.
        LayerTrade[] layerTrades = layer.Trades.Where(t => t.Played).ToArray();
        sb.AppendLine("| | Движок | Слой |").AppendLine("|---|---|---|");
        sb.AppendLine($"| Попыток счёта (с обрывами по данным) | {engine.Segments.Count} | {layer.Attempts.Count} |");
        sb.AppendLine($"| Сдано | {engine.ExamsPassed} | {layer.Passed} |");
        sb.AppendLine($"| Слито | {engine.AccountsBreached} | {layer.Breached} |");
        sb.AppendLine($"| Прервано пропуском в данных | {engine.Segments.Count(s => s.End == AttemptEnd.InterruptedByData)} | {layer.Unknown} (только позиция, открытая во время пропуска) |");
        sb.AppendLine($"| Сделок на счёте | {engineTrades.Length} (+{engineIncomplete} незавершённых) | {layerTrades.Length} (обрезано: лимит дня {layerTrades.Count(t => t.Fate == LayerFate.CutAtDailyLimit)}, слив {layerTrades.Count(t => t.Fate == LayerFate.CutAtMaxLoss)}, неизвестно {layerTrades.Count(t => t.Fate == LayerFate.Unknown)}) |");
        sb.AppendLine($"| Итог на счёте | {Money(engineTrades.Sum(t => t.NetDollars))} | {Money(layer.Net)} |");
        sb.AppendLine($"| Дней с дневным лимитом | {engine.DailyLossDays.Count} | {layer.DailyLimitDays} |");
        sb.AppendLine($"| Стратегия без правил баланса: сделок / итог | — | {raw.AllTrades.Count(t => t.IsComplete)} / {Money(raw.AllTrades.Where(t => t.IsComplete).Sum(t => t.NetDollars))} |")
          .AppendLine();

        // Trade by trade: the control's trade at a minute the engine's account also traded must end
        // the same way — the engine stops at the limit the way the layer closes. Matching by
        // entry, not by position in the list: the trades can differ above the account.
        Dictionary<long, TradeRecord> engineByEntry = engineTrades.GroupBy(t => t.EntryTimeMs).ToDictionary(g => g.Key, g => g.First());
        // Entry minute is the join key; if two trades share one minute, only the first is kept on
        // each side.
        Dictionary<long, LayerTrade> layerByEntry = layerTrades.GroupBy(t => t.Trade.EntryTimeMs).ToDictionary(g => g.Key, g => g.First());
        int agree = 0; int disagree = 0;
        List<TradeRecord> engineOnly = [];
        List<LayerTrade> layerOnly = [];
        var diffs = new List<(TradeRecord E, LayerTrade L)>();
        foreach (var (entryMs, engineTrade) in engineByEntry)
        {
            if (!layerByEntry.TryGetValue(entryMs, out LayerTrade layerTrade)) { engineOnly.Add(engineTrade); continue; }
            // A cent of tolerance absorbs rounding, so 12.344 against 12.35 still counts as
            // agreeing.
            if (Math.Abs(layerTrade.Net - engineTrade.NetDollars) <= 0.01m) { agree++; continue; }
            disagree++; diffs.Add((engineTrade, layerTrade));
        }
        // Layer trades whose entry minute the engine never traded, collected after the loop so
        // each is listed once.
        layerOnly.AddRange(layerByEntry.Where(x => !engineByEntry.ContainsKey(x.Key)).Select(x => x.Value));
        sb.AppendLine($"**Сделка в сделку** (по минуте входа): совпали {agree}; тот же вход, другой итог {disagree}; только у движка {engineOnly.Count}; только у слоя {layerOnly.Count}.").AppendLine();
        sb.AppendLine("Слой проигрывает каждую сделку по её минутам так же, как строгий движок закрывает на лимите (D-072): цена, где капитал доходит до лимита, гэп — по открытию, издержки — по оставшимся контрактам. " +
            "Почему ещё могут расходиться: (1) после слива или сдачи движок начинает стратегию заново (новые уровни, боксы, ожидание), слой — нет; на пропуске в данных стратегию заново начинают оба; " +
            "(2) при сливе внутри сделки движок останавливается с незавершённой сделкой (она не в итоге), слой закрывает её на цене пола (при гэпе — по открытию); " +
            "(3) пропуск в данных без открытой позиции: движок начинает новый счёт с депозита, слой продолжает тот же; с открытой позицией и без лимита до пропуска слой заканчивает попытку «неизвестно»."
            ).AppendLine();
        Section("Тот же вход, другой итог (первые 40)", diffs.Select(x => $"{TimeText(x.E.EntryTimeMs)} — движок {Money(x.E.NetDollars)} ({x.E.LastExitReason}), слой {Money(x.L.Net)} ({x.L.Fate})"));
        Section("Только у движка (первые 40)", engineOnly.Select(t => TimeText(t.EntryTimeMs) + " — " + Money(t.NetDollars)));
        Section("Только у слоя (первые 40)", layerOnly.Select(t => $"{TimeText(t.Trade.EntryTimeMs)} — {Money(t.Net)} ({t.Fate})"));
        return sb.ToString();

        // Each list is capped at 40 rows, and an empty list writes no heading at all.
        void Section(string title, IEnumerable<string> rows)
        {
            string[] r = rows.Take(40).ToArray();
            if (r.Length == 0) return;
            sb.AppendLine($"## {title}").AppendLine();
            foreach (string row in r) sb.AppendLine($"- {row}");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// A negative value gets a minus sign before the dollar, for example -1234.5 gives "−$1 234,50"
    /// in ru-RU grouping.
    /// </summary>
    internal static string Money(decimal v) => (v < 0 ? "−$" : "$") + Math.Abs(v).ToString("N2", Ru);
    internal static string TimeText(long ms) => TradingCalendar.ToNewYork(ms).ToString("dd.MM.yyyy HH:mm", Ru);
}
