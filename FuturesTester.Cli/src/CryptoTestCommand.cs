/*
 * Runs a crypto backtest from the command line and prints a plain-text report. Arguments are
 * parsed first, and any bad or missing input exits with code 2. Next it loads the coin's minute
 * history and builds the strategy, then runs it segment by segment under the market's settings. It
 * then prints data coverage, fees, funding, margin and refused entries. If any trades completed,
 * it also prints the result and compares it with a random-entry baseline run on the same sliced
 * history and the same settings.
 */
using System.Globalization;
using FuturesTester.Data.Crypto;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Statistics;

namespace FuturesTester.Cli;

/// <summary>
/// Крипто-тест: стратегия на уже собранной минутной истории криптовалюты.
/// Комиссия — процент, финансирование — по выплатам биржи, маржа — изолированная
/// по ступеням биржи. Печатает покрытие данных, отказы входа, итог и
/// сравнение со случайным входом.
/// </summary>
internal static class CryptoTestCommand
{
    /// <summary>
    /// Returns 2 for bad keys, unparsable numbers, missing required keys or load failures, and 0
    /// once the report is printed, even if some segments halted.
    /// </summary>
    public static int Run(Options opts, string[] args)
    {
        string? symbol = null;
        string? strategyName = null;
        bool useTape = true;
        bool allRefused = false;
        int sims = 200;
        // Проскальзывание без ленты, в процентах цены.
        decimal slippagePct = 0.0100m;
        int leverage = IsolatedMargin.DefaultLeverage;
        decimal deposit = 10000m;
        // The loop index is shared with Value, which advances it past a key's value, so each value
        // is consumed together with its key and never read as a key itself.
        for (int i = 0; i < args.Length; i++)
        {
            try
            {
                switch (args[i])
                {
                    case "--symbol": symbol = Value(args, ref i); break;
                    case "--strategy": strategyName = Value(args, ref i); break;
                    case "--no-tape": useTape = false; break;
                    case "--all-refused": allRefused = true; break;
                    case "--sims": sims = int.Parse(Value(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--leverage":
                        leverage = int.Parse(Value(args, ref i), CultureInfo.InvariantCulture);
                        break;
                    case "--deposit":
                        // Commas become dots so that "0,5" and "0.5" both parse under the
                        // invariant culture.
                        deposit = decimal.Parse(Value(args, ref i).Replace(',', '.'),
                            NumberStyles.Number, CultureInfo.InvariantCulture);
                        break;
                    case "--slippage":
                        slippagePct = decimal.Parse(Value(args, ref i).Replace(',', '.'),
                            NumberStyles.Number, CultureInfo.InvariantCulture);
                        break;
                    // The command word itself may appear among the arguments and is skipped.
                    case "crypto-test": break;
                    // The dates and data root are read through opts, not here; these keys only
                    // have their values consumed so that the loop stays aligned.
                    case "--reports":
                    case "--from":
                    case "--data":
                    case "--to":
                    case "--cache":
                        Value(args, ref i); break;
                    default:
                        Console.Error.WriteLine($"crypto-test: ключа {args[i]} нет (есть: --symbol --strategy --from --to --no-tape " +
                            "--sims --slippage --leverage --deposit --all-refused --data)");
                        return 2;
                }
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine($"crypto-test: {ex.Message}");
                return 2;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                // Value has already advanced i before the parse fails, so args[i] is the bad value
                // and args[i - 1] is its key.
                Console.Error.WriteLine($"crypto-test: {args[i - 1]} — нужно число, а дано «{args[i]}»");
                return 2;
            }
        }

        // The raw arguments are checked for the date keys because the dates themselves come from
        // opts, which cannot show whether they were given.
        if (symbol is null || !args.Contains("--from") || !args.Contains("--to"))
        {
            Console.Error.WriteLine("crypto-test --symbol BTCUSDT [--strategy DiagnosticLong] " +
                "--from 2026-09-01 --to 2026-11-20 [--no-tape] [--sims 200] [--slippage 0.01] " +
                "[--leverage 10] [--deposit 10000] [--all-refused]");
            return 2;
        }

        CoinMarket market;
        StrategyModule module;
        try
        {
            // Percent is turned into a fraction here: 0.01 becomes 0.0001 of price.
            market = CoinMarket.Load(opts.DataRoot, symbol, opts.From, opts.To, useTape,
                slippagePct / 100m, null, leverage, deposit);
            // Without --strategy, the catalogue's diagnostic strategy is used.
            module = CliStrategies.Get(opts.DataRoot, strategyName ?? StrategyCatalog.Diagnostic.Name);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or FormatException or OverflowException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        // The strategy is built from its default parameters for this symbol.
        StrategyDefinition definition = module.Build(module.Defaults, symbol, null);
        // The account in the settings is replaced by the profile's TradeRulesOnly, and this same
        // settings object is reused for the baseline so both runs follow the same rules.
        RunSettings settings = market.Settings with { Account = market.Settings.Profile.TradeRulesOnly };
        SegmentedRunResult result = SegmentedRunner.Run(market.Series, opts.From, opts.To, definition.Factory, settings);
        // Statistics are computed from account trades, while the trade count printed below uses
        // AllTrades, so the two numbers can differ.
        StatisticsSummary summary = StrategyStatistics.Compute(result.AccountTrades);

        // The period includes both From and To.
        List<CoinDay> period = market.Coin.Days.Where(d => d.Date >= opts.From && d.Date <= opts.To).ToList();
        // Tape minutes are a subset of order minutes, so the difference printed below is the
        // minutes simulated from minute bars.
        int orderMinutes = result.Segments.Sum(s => s.Run.OrderMinutes);
        int tapeMinutes = result.Segments.Sum(s => s.Run.TapeMinutes);

        Console.WriteLine(
            $"{symbol} {opts.From:yyyy-MM-dd}–{opts.To:yyyy-MM-dd}, {module.Name}: дней с минутками {period.Count}, " +
            $"единица цены {market.Coin.Instrument.TickSize.ToString(CultureInfo.InvariantCulture)}, " +
            $"лот {market.Coin.Instrument.PointValue.ToString(CultureInfo.InvariantCulture)}");
        Console.WriteLine(
            $"  шаг заявки: из параметров биржи {period.Count(d => d.StepFrom == StepSource.Parameters)} дн., " +
            $"из цен дня {period.Count(d => d.StepFrom == StepSource.Prices)} дн.; " +
            $"шаги (в единицах): {string.Join(", ", period.GroupBy(d => d.StepUnits).OrderBy(g => g.Key).Select(g => $"{g.Key} — {g.Count()} дн."))}");

        // Дни с шагом, который встречается меньше 30 дней за период.
        CoinDay[] unusual = period.GroupBy(d => d.StepUnits).Where(g => g.Count() < 30)
            .SelectMany(g => g).OrderBy(d => d.Date).ToArray();
        // If every day is rare, for example in a period shorter than 30 days, nothing stands out,
        // so the line is skipped.
        if (unusual.Length > 0 && unusual.Length < period.Count)
        {
            Console.WriteLine("  редкие шаги: " + string.Join(", ",
                unusual.Take(20).Select(d => $"{d.Date:yyyy-MM-dd} — {d.StepUnits}")));
        }

        Console.WriteLine(
            $"  хвост биржи (не из архива): {period.Count(d => d.FromExchange)} дн.; " +
            $"минут без сделок (пропущены): {period.Sum(d => d.QuietMinutes)}");
        Console.WriteLine($"  участков {result.Segments.Count}, пропущено дней {result.SkippedDates.Count}, " +
            $"сделок {result.AllTrades.Count} (завершено {summary.Trades})");
        Console.WriteLine($"  минут с заявкой или позицией {orderMinutes}: по ленте сделок {tapeMinutes}, " +
            $"по минуткам {orderMinutes - tapeMinutes}" + (useTape ? "" : " (лента выключена)"));
        PercentFees fees = market.Settings.Fees;
        string feesText =
            $"  комиссия: лимитная {(fees.Maker * 100m).ToString("0.####", CultureInfo.InvariantCulture)} %, " +
            $"рыночная и стоп {(fees.Taker * 100m).ToString("0.####", CultureInfo.InvariantCulture)} %; " +
            $"проскальзывание без ленты {slippagePct.ToString("0.####", CultureInfo.InvariantCulture)} %; ";
        string paramsText = market.Coin.ParamsKnownFrom is { } paramsFrom
            ? $"пределы заявки биржи — известны с {paramsFrom:yyyy-MM-dd}, раньше взяты первые известные"
            : "пределы заявки биржи неизвестны — не проверялись";
        Console.WriteLine(feesText + paramsText);

        // The window is half-open, from the start of From to the start of the day after To, so
        // payouts on the whole last day are counted.
        List<FundingPoint> inPeriod = market.Settings.Fundings
            .Where(f => f.TimeMs >= CryptoStore.DayStartMs(opts.From) && f.TimeMs < CryptoStore.DayStartMs(opts.To.AddDays(1)))
            .ToList();
        Console.WriteLine(
            $"  выплат финансирования за период {inPeriod.Count} (интервалы: {string.Join(", ", inPeriod.GroupBy(f => f.IntervalHours).OrderBy(g => g.Key).Select(g => $"{g.Key} ч — {g.Count()}"))}), " +
            $"без цены маркировки биржи {inPeriod.Count(f => f.Mark is null)}; " +
            $"позиция участвовала в {result.Segments.Sum(s => s.Run.FundingsPaid)}, " +
            $"из них по последней цене (маркировки нет) {result.Segments.Sum(s => s.Run.FundingsWithoutMark)}");
        foreach (string gap in market.FundingGaps.Take(10))
        {
            Console.WriteLine($"  ⚠ финансирование: {gap} — там прогон ничего не платит");
        }
        if (market.FundingGaps.Count > 10)
        {
            Console.WriteLine($"  ⚠ финансирование: ещё дыр {market.FundingGaps.Count - 10}");
        }

        // Margin details are shown only when bracket data loaded; otherwise the market's stated
        // reason is printed.
        if (market.Brackets is { } brackets)
        {
            // Liquidations are counted by the last exit reason of each account trade.
            int liquidations = result.AccountTrades.Count(t => t.LastExitReason == FillReason.Liquidation);
            int marginMinutes = result.Segments.Sum(s => s.Run.MarginMinutes);
            int marginMinutesWithoutMark = result.Segments.Sum(s => s.Run.MarginMinutesWithoutMark);
            int marginEntryMinutesUnknown = result.Segments.Sum(s => s.Run.MarginEntryMinutesUnknown);
            Console.WriteLine(
                $"  маржа изолированная, плечо {leverage}×; ступени маржи Binance — снимок " +
                $"{brackets.KeptOn:yyyy-MM-dd} (правила биржи от {brackets.RulesUpdatedUtc:yyyy-MM-dd}) " +
                $"на всю историю, комиссия ликвидации {(market.Settings.Margin.LiquidationFeeRate * 100m).ToString("0.####", CultureInfo.InvariantCulture)} %; " +
                $"ликвидаций {liquidations} (приближённо); минут с позицией {marginMinutes}, " +
                $"из них без цены маркировки биржи {marginMinutesWithoutMark} (взяты цены сделок); " +
                $"минут входа внутри минуты без ленты (ликвидация в них не проверялась) {marginEntryMinutesUnknown}");
        }
        else
        {
            Console.WriteLine("  " + market.NoMarginWhy);
        }

        // Заявки, которые биржа не приняла бы при выбранном депозите и плече.
        List<RefusedEntry> refused = result.Segments
            .SelectMany(s => s.Run.Refused ?? Array.Empty<RefusedEntry>())
            .OrderBy(r => r.AtMs)
            .ToList();
        if (refused.Count > 0)
        {
            int placed = result.Segments.Sum(s => s.Run.EntriesPlaced);
            // The total counts refused plus placed entries. Example: 3 refused and 57 placed gives
            // 60, a share of 5 %.
            int total = refused.Count + placed;
            string share = (100m * refused.Count / total).ToString("0.#", CultureInfo.InvariantCulture);
            Console.WriteLine();
            Console.WriteLine(
                $"  ⚠⚠⚠ НЕ ВЛЕЗЛИ: {refused.Count} заявок из {total} ({share} %) — биржа не приняла бы их при депозите " +
                $"{deposit.ToString("0.##", CultureInfo.InvariantCulture)} USDT и плече {leverage}×; " +
                $"поставлено {placed}, из них исполнилось {result.AllTrades.Count}.");
            foreach ((string reason, int count) in RefusedTrades.ByReason(refused))
            {
                Console.WriteLine($"      {count} — {reason}");
            }
            Console.WriteLine("      по годам: " + string.Join(", ",
                RefusedTrades.ByYear(refused).Select(y => $"{y.Year} — {y.Count}")));
            // Only the first 15 refused entries are printed unless --all-refused is set.
            int shown = allRefused ? refused.Count : Math.Min(refused.Count, 15);
            foreach (RefusedEntry entry in refused.Take(shown))
            {
                Console.WriteLine(
                    $"      {RefusedTrades.SignalUtc(entry):yyyy-MM-dd HH:mm} UTC  " +
                    $"{(entry.Side == TradeSide.Long ? "покупка" : "продажа")} {entry.Quantity} лот. — {entry.Why}");
            }
            if (shown < refused.Count)
            {
                Console.WriteLine($"      … ещё {refused.Count - shown} (все — с ключом --all-refused)");
            }
            // Warns when more than 5 % of entries were refused. With 3 of 60, 60 > 60 is false, so
            // no warning; with 4 of 61, 80 > 61 prints it.
            if (refused.Count * 20 > total)
            {
                Console.WriteLine("      итог и R ниже — только по сделкам, которые счёт выдержал (без самых крупных сумм и дней после потерь), " +
                    "а место отклонённой заявки могла занять следующая: это не вся стратегия. Другой депозит или плечо — --deposit и --leverage");
            }
            Console.WriteLine();
        }

        // Nothing is printed about totals or the baseline when no trade completed.
        if (summary.Trades > 0)
        {
            decimal commission = result.AccountTrades.Sum(t => t.CommissionDollars);
            decimal gross = result.AccountTrades.Sum(t => t.GrossDollars);
            // A limit entry counts as maker when its commission is below the taker fee on its
            // notional value (price ticks × quantity × tick value). Example: 1000 ticks × 2 × 0.1
            // gives 200, and the taker fee of 0.0005 makes 0.1, so a commission of 0.04 counts as
            // a maker entry.
            int makerEntries = result.Segments.Sum(s => s.Run.Fills
                .Count(f => f.Reason == FillReason.Entry && f.EntryKind == EntryKind.Limit
                    && f.CommissionDollars < f.PriceTicks * f.Quantity * market.Coin.Instrument.TickValue * fees.Taker));
            Console.WriteLine(
                $"  ход цены {gross.ToString("0.00", CultureInfo.InvariantCulture)} USDT, комиссия {commission.ToString("0.00", CultureInfo.InvariantCulture)} USDT " +
                $"(входов по ставке мейкера {makerEntries} из {result.AccountTrades.Count}), " +
                $"финансирование {result.AccountTrades.Sum(t => t.FundingDollars).ToString("0.00", CultureInfo.InvariantCulture)} USDT");
            Console.WriteLine(
                $"  итог {summary.NetDollars.ToString("0.00", CultureInfo.InvariantCulture)} USDT, " +
                $"ожидание {summary.ExpectancyR.ToString("0.000", CultureInfo.InvariantCulture)} R");

            // Эталон «случайный вход» — на той же минутной истории.
            RandomBaselineResult baseline = RandomEntryBaseline.Run(result,
                market.Series.Slice(opts.From, opts.To), settings, sims, 20261019, true);
            Console.WriteLine(
                $"  случайный вход ({baseline.Simulations}): среднее {baseline.BaselineMeanR.ToString("0.000", CultureInfo.InvariantCulture)} R, " +
                $"p = {baseline.PValue.ToString("0.000", CultureInfo.InvariantCulture)}, " +
                $"сделок взято {baseline.TradesUsed}, не взято {baseline.TradesSkipped}");
        }

        // Only halted segments are printed, each with its halt kind, date and details.
        foreach (SegmentResult segment in result.Segments.Where(s => s.Run.Halt != RunHalt.None))
        {
            Console.WriteLine(
                $"  участок {segment.Index} с {segment.FirstDate:yyyy-MM-dd}: остановлен {segment.Run.Halt} {segment.Run.AtDate:yyyy-MM-dd} {segment.Run.HaltDetails}");
        }
        return 0;
    }

    /// <summary>
    /// Returns the next argument and moves i onto it. Anything starting with "--" counts as a
    /// missing value, though a single-dash value such as "-5" is accepted.
    /// </summary>
    private static string Value(string[] args, ref int i) =>
        i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[++i]
            : throw new ArgumentException($"{args[i]}: нужно значение");
}
