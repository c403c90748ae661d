/*
 * Runs one discovery, from a fresh or a saved state, through fixed stages and stores a verdict in
 * a DiscoveryState. Run loads state.json or builds a fresh state, then hands it to a Campaign.
 * Campaign.Go runs the core grid search, the secondary searches, the verification checks, the
 * final check and the account risk ladder, in that order. Each stage ends with Done, which records
 * its key in the state's Done set and writes the state and report to disk. A rerun skips every
 * stage whose key is already in that set. The chosen settings, the checks and the funnel counts
 * all live in the shared state object, and later stages read what earlier ones wrote there.
 */
using System.Globalization;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics.Optimization;

namespace FuturesTester.Statistics.Discovery;

/// <summary>
/// Движок исследования: период делится по <see cref="DiscoveryCriteria.Split"/> на подбор, форвард и
/// финальную проверку; основные ключи плана перебираются сеткой, затем второстепенные по одному; выбранный
/// вариант проходит проверки (соседи, значимость, скользящее окно, издержки, годы, случайный вход), затем один
/// раз — финальную проверку; по каждому счёту считается лестница риска. Состояние пишется в
/// <see cref="StatePath"/> после каждого этапа, и прерванное исследование продолжается с незаконченного этапа.
/// </summary>
public static class DiscoveryRunner
{
    /// <summary>
    /// Russian culture for every figure shown in the report (group separators, decimal commas); Inv
    /// below is used for setting values that are parsed or written back into settings.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The recommended risk must pass at least this often and breach at most this often in the
    /// Monte Carlo of its account.
    /// </summary>
    private const double PassGoal = 0.5;
    /// <summary>
    /// Together with PassGoal: a step with 60% passes and 30% breaches is rejected, and one with
    /// 50% passes and 25% breaches is accepted, because both bounds are inclusive.
    /// </summary>
    private const double BreachLimit = 0.25;

    /// <summary>
    /// Stage keys are persisted in the state's Done set and stage list, so renaming one makes saved
    /// states rerun that stage.
    /// </summary>
    private const string Verify = "верификация";
    private const string Final = "финал";
    private const string Ladder = "счета";

    /// <summary>Файл состояния исследования в папке прогона.</summary>
    public static string StatePath(string runDir) => Path.Combine(runDir, "state.json");

    /// <summary>Доллары для таблиц отчёта: «$1 234», «-$56».</summary>
    public static string Usd(decimal value) =>
        (value < 0 ? "-$" : "$") + Math.Abs(value).ToString("N0", Ru);

    /// <summary>
    /// Runs (or continues) one discovery to its verdict. A cancel saves the state and throws
    /// <see cref="OperationCanceledException"/>; any other failure ends the run with
    /// <see cref="DiscoveryVerdict.Error"/>.
    /// </summary>
    public static DiscoveryState Run(DiscoveryContext context, CancellationToken cancel, IProgress<DiscoveryProgress>? progress)
    {
        Directory.CreateDirectory(context.StateDir);
        // The run folder name doubles as the discovery id in Fresh, and the state file always sits
        // at StatePath inside it.
        var path = StatePath(context.StateDir);
        // An existing state is a run cut short (or one already finished): its done stages are
        // kept and skipped.
        var state = File.Exists(path) ? DiscoveryState.FromJson(AtomicFile.ReadAllText(path)) : Fresh(context);
        // A finished state is only saved again, which rewrites report.md from the current
        // criteria, and then returned unchanged.
        if (state.Verdict != DiscoveryVerdict.None)
        {
            Save(context, state);
            return state;
        }
        try
        {
            // Campaign mutates the same state object, so whatever stages finished before a failure
            // stay recorded in it.
            new Campaign(context, state, cancel, progress).Go();
        }
        catch (OperationCanceledException)
        {
            // On cancel the partial state is written without FinishedUtc or a verdict, so the next
            // Run takes the resume path.
            Save(context, state);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes an Error verdict with its message; the state is still
            // saved below, so the failure is not retried on the next Run.
            state.Verdict = DiscoveryVerdict.Error;
            state.Error = ex.Message;
            state.Summary = "Исследование остановилось на ошибке.";
        }
        state.FinishedUtc = DateTime.UtcNow;
        Save(context, state);
        // The final progress tick uses a stage name of its own with 1 of 1 done.
        progress?.Report(new DiscoveryProgress("готово", 1, 1));
        return state;
    }

    /// <summary>
    /// TrimEndingDirectorySeparator makes "runs/abc/" and "runs/abc" both yield the id "abc". Start
    /// is copied so later changes to the context's base settings do not reach the state.
    /// </summary>
    private static DiscoveryState Fresh(DiscoveryContext c) => new()
    {
        Id = Path.GetFileName(Path.TrimEndingDirectorySeparator(c.StateDir)),
        Strategy = c.Strategy,
        Root = c.Root,
        From = c.From,
        To = c.To,
        StartedUtc = DateTime.UtcNow,
        Start = new Dictionary<string, string>(c.Base),
        Why = c.StartFrom,
    };

    /// <summary>The checkpoint: the state JSON and the report beside it, each written atomically.</summary>
    private static void Save(DiscoveryContext c, DiscoveryState st)
    {
        // The state is written before the report, so a report on disk never runs ahead of the
        // state it was built from.
        AtomicFile.WriteText(StatePath(c.StateDir), st.ToJson());
        AtomicFile.WriteText(Path.Combine(c.StateDir, "report.md"), DiscoveryReport.Markdown(st, c.Criteria));
    }

    /// <summary>One run of the stages over one state.</summary>
    private sealed class Campaign
    {
        private readonly DiscoveryContext _c;
        private readonly DiscoveryState _st;
        private readonly CancellationToken _cancel;
        private readonly IProgress<DiscoveryProgress>? _progress;
        private readonly DiscoveryCriteria _criteria;
        private readonly SplitPeriods _periods;
        private readonly AccountProfile _account;

        public Campaign(DiscoveryContext c, DiscoveryState st, CancellationToken cancel, IProgress<DiscoveryProgress>? progress)
        {
            _c = c;
            _st = st;
            _cancel = cancel;
            _progress = progress;
            _criteria = c.Criteria;
            // The split string is parsed once into the search, forward and optional final date
            // ranges that every stage reads.
            _periods = ForwardSplit.Parse(_criteria.Split).Split(c.From, c.To);
            // The search runs under the first account's trade rules; the ladder plays every account.
            _account = c.Accounts.FirstOrDefault() ?? AccountProfile.LucidFlex50k;
        }

        public void Go()
        {
            // Saving before any work puts a state file on disk even when the first stage is
            // interrupted.
            Save(_c, _st);
            if (!Search()) return;
            // The forward check was last written by Choose, so it describes the core pick or the
            // latest secondary value that replaced it.
            var forward = Check("forward");
            if (forward is not { Passed: true })
            {
                _st.Verdict = DiscoveryVerdict.NoEdge;
                _st.Summary = "Ни одно сочетание не удержалось на форварде: "
                    + $"нужен форвард в плюсе и не меньше {_criteria.ForwardRatio:P0} от подбора на сделку.";
                return;
            }
            // Verification is also where significance gets its real pass or fail. Until then,
            // Choose leaves it at false, so it must run before the failed list below is built.
            if (!_st.Done.Contains(Verify)) Verification();
            // Forward was already judged above, and final has not run yet, so both are excluded
            // here.
            var failed = _st.Checks.Where(x => x.Key is not "forward" and not "final" && !x.Passed).ToList();
            if (failed.Count > 0)
            {
                // Chance and random entry say there is nothing to find; the others say the
                // found thing does not hold.
                _st.Verdict = failed.Any(x => x.Key is "significance" or "random") ? DiscoveryVerdict.NoEdge : DiscoveryVerdict.Overfit;
                _st.Summary = "Не прошли проверки: " + string.Join(", ", failed.Select(x => x.Title)) + ". Финальную часть не открывали.";
                // With failed checks, the ladder uses only search plus forward, which keeps the
                // final days unopened.
                if (!_st.Done.Contains(Ladder)) Accounts(false);
                return;
            }
            // No FinalFrom means the split has no final part; the final check then stays null and
            // the verdict below is Works.
            if (_periods.FinalFrom is not null && !_st.Done.Contains(Final)) FinalCheck();
            var final = Check("final");
            // A passed final check still ranks below Works when FinalCheck found the final days
            // already seen in an earlier plan.
            _st.Verdict = final is null ? DiscoveryVerdict.Works
                : !final.Passed ? DiscoveryVerdict.NotConfirmed
                : _st.FinalSeenFrom is not null ? DiscoveryVerdict.FinalSeen
                : DiscoveryVerdict.Works;
            _st.Summary = _st.Verdict switch
            {
                DiscoveryVerdict.NotConfirmed => $"Проверки пройдены, но финальная часть не подтвердила: {final!.Value}.",
                DiscoveryVerdict.FinalSeen => $"Проверки и финальная часть пройдены ({final!.Value}), но финальные дни уже видели с {_st.FinalSeenFrom:dd.MM.yyyy}.",
                _ => "Все проверки пройдены" + (final is null ? "." : $"; финальная часть: {final.Value}."),
            };
            // With a final check, the ladder covers the whole requested period; without one, it
            // covers search and forward only.
            if (!_st.Done.Contains(Ladder)) Accounts(final is not null);
        }

        // ---- search ----

        /// <summary>Core grid, then each secondary key; false when the core found too few trades.</summary>
        private bool Search()
        {
            // Stage d0 is the grid over all core keys at once; its ranges are parsed against the
            // start settings.
            if (!_st.Done.Contains("d0"))
            {
                var stage = Begin("d0", "Подбор: основные параметры", "подбор");
                stage.Add($"Подбор {_periods.BackFrom:dd.MM.yyyy} – {_periods.BackTo:dd.MM.yyyy}, форвард {_periods.ForwardFrom:dd.MM.yyyy} – {_periods.ForwardTo:dd.MM.yyyy}"
                    + (_periods.FinalFrom is { } ff ? $", финальная проверка {ff:dd.MM.yyyy} – {_periods.FinalTo:dd.MM.yyyy}" : "") + $"; начало — {_c.StartFrom}.");
                // Seeing the forward earlier is only logged and recorded in SeenParts; it does not
                // stop the search.
                if (_c.Plan.SeenIn(_periods.ForwardFrom, _periods.ForwardTo, true) is { } seen)
                {
                    var words = DiscoveryPlan.Words(_c.Plan.Touching(_periods.ForwardFrom, _periods.ForwardTo, true));
                    _st.SeenParts.Add($"форвард {seen.From:dd.MM.yyyy} – {seen.To:dd.MM.yyyy}: {words}");
                    stage.Add($"Форвард уже видели ({seen.From:dd.MM.yyyy} – {seen.To:dd.MM.yyyy}): {words}.", false);
                }
                var ranges = _c.Plan.Core.Select(x => OptimizationGrid.Parse(x.Key, x.Spec, _st.Start)).ToArray();
                var result = Sweep("d0", "основные параметры", ranges, _st.Start);
                var enough = result.Rows.Where(r => r.Error is null && r.Enough).ToList();
                // When no combination reaches MinTradesBack on the search part, the verdict is set
                // here and Search returns false. A later Run then returns early because the
                // verdict is no longer None.
                if (enough.Count == 0)
                {
                    // DefaultIfEmpty keeps Max from throwing when every row errored; the report
                    // then says the most trades was 0.
                    var most = result.Rows.Where(r => r.Error is null).Select(r => r.Trades).DefaultIfEmpty(0).Max();
                    var errors = result.Rows.Where(r => r.Error is not null).ToList();
                    _st.Verdict = DiscoveryVerdict.RejectedNoTrades;
                    _st.Summary = $"Ни одно из {result.Rows.Count} сочетаний не набрало {_criteria.MinTradesBack} сделок на подборе "
                        + $"({_periods.BackFrom:dd.MM.yyyy} – {_periods.BackTo:dd.MM.yyyy}); больше всего — {most}."
                        + (errors.Count > 0 ? $" Ошибок: {errors.Count} ({errors[0].Error})." : "");
                    stage.Add(_st.Summary, false);
                    // Done is still called, so the rejection is checkpointed and the core keys
                    // count as searched.
                    Done("d0", ranges.Select(r => r.Key));
                    return false;
                }
                // Best cannot be null here because enough has at least one row. Rows that hold the
                // forward come first, then the average of own and neighbour expectancy decides.
                // For example, $100 with neighbours at $20 averages $60 and loses to $70 with
                // neighbours at $65, which averages $67.50.
                var best = Best(result.Rows)!;
                // Only the core keys are written into Chosen; every other setting keeps its start
                // value.
                Choose(best, ranges.Select(r => r.Key));
                stage.Add($"Сочетаний {result.Rows.Count}, с {_criteria.MinTradesBack}+ сделками — {enough.Count}, форвард выдержали — {result.Rows.Count(Passing)}.");
                stage.Add("Лучшее: " + Picked(best, ranges.Select(r => r.Key)), Passing(best));
                Done("d0", ranges.Select(r => r.Key));
            }
            // Secondary keys are searched one at a time as stages d1, d2 and so on, in plan order.
            // Each search starts from the settings chosen so far, so an earlier pick changes what
            // a later key is tested with.
            for (var i = 0; i < _c.Plan.Secondary.Count; i++)
            {
                var key = $"d{i + 1}";
                if (_st.Done.Contains(key)) continue;
                var secondary = _c.Plan.Secondary[i];
                var stage = Begin(key, $"Подбор: {secondary.Key}", secondary.Key);
                var current = Settings();
                // A plan's When predicate can rule a key out for the current settings; the stage
                // is then marked done with no key searched.
                if (secondary.When is { } when && !when(current))
                {
                    stage.Add("Не применяется при выбранных настройках.");
                    Done(key, []);
                    continue;
                }
                var range = OptimizationGrid.Parse(secondary.Key, secondary.Spec, current);
                var result = Sweep(key, secondary.Key, [range], current);
                var best = Best(result.Rows);
                // Held is whether the currently chosen set holds the forward. If it does not, any
                // passing different value replaces it.
                var held = Check("forward") is { Passed: true };
                // The current search expectancy is read from Picked, which Choose rounded to
                // cents.
                var was = _st.Picked!.BackExpectancy;
                // A secondary value replaces the current one only when it holds the forward and,
                // against a current set that holds too, adds at least SecondaryGain per trade.
                var keep = best is not null && Passing(best)
                    && best.Settings[secondary.Key] != current.GetValueOrDefault(secondary.Key)
                    && (!held || best.ExpectancyDollars >= was + Math.Abs(was) * (decimal)_criteria.SecondaryGain);
                // For example, with the current set at $40 per trade and SecondaryGain at 10%, a
                // new value needs at least $44 and a held forward. The value must also differ from
                // the current one, which counts as missing when the key is absent.
                if (keep)
                {
                    // Only this key is written into Chosen, but Picked and the forward, plateau
                    // and significance checks are replaced with the new row's figures.
                    Choose(best!, [secondary.Key]);
                    stage.Add($"{secondary.Key} = {best!.Settings[secondary.Key]}: " + Picked(best, []), true);
                }
                else
                    stage.Add($"Оставлено {secondary.Key} = {current.GetValueOrDefault(secondary.Key) ?? "по умолчанию"}: "
                        + $"прибавки не меньше {_criteria.SecondaryGain:P0} с удержанным форвардом нет.");
                Done(key, [secondary.Key]);
            }
            return true;
        }

        /// <summary>One optimizer grid over the whole period: ranked on the search part, each
        /// combination's forward part read beside it.</summary>
        private OptimizationResult Sweep(string stage, string step, IReadOnlyList<ParameterRange> ranges, IReadOnlyDictionary<string, string> start)
        {
            // The number of combinations is the product of the value counts; keys with 3 and 4
            // values give 12. It is used only for progress.
            var total = ranges.Aggregate(1, (n, r) => n * r.Values.Count);
            Report(stage, 0, total, step);
            var result = Optimizer.Run(
                new OptimizationSetup(_c.Strategy, _c.Bars, start, ranges, _c.Build, s => _c.Settings(s, _account),
                    _c.From, _c.To, _criteria.Split, _c.Registry, _c.CodeVersion, _criteria.MinTradesBack, _c.Parallelism),
                _cancel, new Ticks(n => Report(stage, n, total, step)));
            // A cancelled optimizer result is turned into the exception that makes Run save and
            // rethrow.
            if (result.Cancelled) throw new OperationCanceledException(_cancel);
            // Tries is keyed by stage, so a stage rerun after a cut overwrites its count instead
            // of adding it twice to Combinations.
            _st.Tries[stage] = result.Rows.Count;
            _st.Combinations = _st.Tries.Values.Sum();
            // The threshold is computed after Combinations includes this sweep, so the funnel's
            // last row uses the correction for everything tried so far.
            var threshold = Threshold();
            // Each funnel row is a narrower filter than the one before it. Count adds to rows of
            // the same label, so the figures sum over all sweeps.
            Count("перебрано сочетаний", result.Rows.Count);
            Count($"не меньше {_criteria.MinTradesBack} сделок на подборе", result.Rows.Count(r => r.Error is null && r.Enough));
            Count("в плюсе на подборе", result.Rows.Count(r => r.Error is null && r.Enough && r.ExpectancyDollars > 0));
            Count("форвард выдержал", result.Rows.Count(Passing));
            Count("соседи выдержали", result.Rows.Count(r => Passing(r) && Plateau(r)));
            Count("выше порога значимости", result.Rows.Count(r => Passing(r) && Plateau(r) && r.TStat >= threshold));
            return result;
        }

        /// <summary>
        /// For example, with a search expectancy of $50 and ForwardRatio at 0.5, the row passes
        /// only with forward trades and a forward expectancy of at least $25.
        /// </summary>
        private bool Passing(OptimizationRow r) =>
            r.Error is null && r.Enough && r.ExpectancyDollars > 0
            && r.ForwardTrades > 0 && r.ForwardExpectancy is { } f && f > 0
            && f >= (decimal)_criteria.ForwardRatio * r.ExpectancyDollars;

        /// <summary>
        /// A row with no neighbour figure passes; otherwise, with PlateauRatio at 0.6 and $50 per
        /// trade, the neighbours need at least $30.
        /// </summary>
        private bool Plateau(OptimizationRow r) =>
            r.NeighborExpectancy is not { } nb || nb >= (decimal)_criteria.PlateauRatio * r.ExpectancyDollars;

        /// <summary>
        /// The best row with enough trades: those holding the forward first, then by expectancy
        /// averaged with the neighbours, so a sharp peak loses to a flat field.
        /// </summary>
        private OptimizationRow? Best(IEnumerable<OptimizationRow> rows) => rows
            .Where(r => r.Error is null && r.Enough)
            .OrderByDescending(Passing)
            .ThenByDescending(r => r.NeighborExpectancy is { } nb ? (r.ExpectancyDollars + nb) / 2 : r.ExpectancyDollars)
            .ThenBy(r => r.Index)
            .FirstOrDefault();

        /// <summary>
        /// Bonferroni over every combination tried so far. ChanceThreshold divides 5% by the count,
        /// so the count is scaled by 5% / Alpha to put the bar at the criteria's alpha.
        /// </summary>
        private double Threshold() =>
            Optimizer.ChanceThreshold((int)Math.Ceiling(Math.Max(1, _st.Combinations) * 0.05 / _criteria.Alpha));

        /// <summary>The row becomes the chosen set: its keys, its figures and the checks read off the search.</summary>
        private void Choose(OptimizationRow r, IEnumerable<string> keys)
        {
            // For example, Combinations 200 and Alpha 0.01 give a count of 200 × 0.05 / 0.01 =
            // 1000 for ChanceThreshold, which is 0.05/1000 = 0.01/200 per combination.
            foreach (var key in keys) _st.Chosen[key] = r.Settings[key];
            _st.Picked = new DiscoveryPicked
            {
                BackTrades = r.Trades,
                BackExpectancy = decimal.Round(r.ExpectancyDollars, 2),
                ForwardTrades = r.ForwardTrades ?? 0,
                ForwardExpectancy = decimal.Round(r.ForwardExpectancy ?? 0, 2),
            };
            // The ratio is 0 when the search expectancy is not positive; it also sets the gauge
            // maximum to at least 100%.
            var ratio = r.ExpectancyDollars > 0 ? (double)((r.ForwardExpectancy ?? 0) / r.ExpectancyDollars) : 0;
            Put(new DiscoveryCheck
            {
                Key = "forward", Title = "Форвард",
                Value = $"{r.ForwardTrades ?? 0} сделок, {Usd(r.ForwardExpectancy ?? 0)} на сделку — {ratio:P0} от подбора ({Usd(r.ExpectancyDollars)})",
                Need = $"в плюсе и не меньше {_criteria.ForwardRatio:P0} от подбора",
                Passed = Passing(r), Number = ratio, Bar = _criteria.ForwardRatio, Max = Math.Max(1, ratio),
                Plain = "Форвард в плюсе и держит долю подбора",
                Detail = "Сочетание выбиралось только по подбору; форвард — дни, которых подбор не видел.",
                MinLabel = "0%", MaxLabel = $"{Math.Max(1, ratio):P0}",
            });
            // The plateau ratio is null when there are no neighbours or the search expectancy is
            // not positive, which leaves the gauge without a number.
            var plateau = r.NeighborExpectancy is { } nb && r.ExpectancyDollars > 0 ? (double)(nb / r.ExpectancyDollars) : (double?)null;
            Put(new DiscoveryCheck
            {
                Key = "plateau", Title = "Соседи",
                Value = r.NeighborExpectancy is { } n ? $"{Usd(n)} на сделку у соседних значений — {plateau:P0}" : "соседних значений нет",
                Need = $"не меньше {_criteria.PlateauRatio:P0} от выбранного",
                Passed = Plateau(r), Number = plateau, Bar = _criteria.PlateauRatio, Max = Math.Max(1, plateau ?? 0),
                Plain = "Соседние значения держат результат",
                Detail = "Острый пик среди провалов — подгонка; ровное поле вокруг — свойство рынка.",
                MinLabel = "0%", MaxLabel = $"{Math.Max(1, plateau ?? 0):P0}",
            });
            // Significance is stored failed with only its t value; its bar and verdict come in
            // Verification against all combinations tried by then.
            Put(new DiscoveryCheck
            {
                Key = "significance", Title = "Значимость",
                Value = $"t = {r.TStat.ToString("0.00", Ru)} по {r.Trades} сделкам подбора",
                Passed = false, Number = r.TStat, HigherIsBetter = true,
                Plain = "Результат выше случайного с поправкой на число перебранных сочетаний",
                Detail = "Порог t растёт с числом перебранных сочетаний (поправка Бонферрони).",
            });
        }

        // ---- checks on the chosen set ----

        private void Verification()
        {
            // Every check here runs the chosen settings over the search and forward days together,
            // never over the final part.
            var stage = Begin(Verify, "Проверки выбранного варианта", "проверки");
            var settings = Settings();
            var definition = _c.Build(settings);
            // Raw reduces the account to trade rules only and uses Research daily-loss mode, so a
            // daily lock does not stop the strategy in these runs.
            var raw = Raw(_c.Settings(settings, _account));
            Report(Verify, 0, 5, "прогон");
            var run = SegmentedRunner.Run(_c.Bars, _periods.BackFrom, _periods.ForwardTo, definition.Factory, raw);
            var trades = run.AccountTrades;
            // The cancel is checked after the long run and before the walk-forward work starts.
            _cancel.ThrowIfCancellationRequested();

            // Significance over every combination tried in the whole search.
            var threshold = Threshold();
            // Significance is set in Choose for whichever row was chosen last, so the lookup
            // cannot be null here.
            var significance = Check("significance")!;
            significance.Bar = threshold;
            significance.Need = $"t ≥ {threshold.ToString("0.00", Ru)} ({_criteria.Alpha:P0} на {_st.Combinations} сочетаний)";
            // Number is nullable, and a null t compares false, so it fails.
            significance.Passed = significance.Number >= threshold;
            // The gauge spans up to twice the threshold, or up to t when t is larger.
            significance.Max = Math.Max(2 * threshold, significance.Number ?? 0);
            significance.MaxLabel = significance.Max.ToString("0.0", Ru);
            foreach (var key in new[] { "forward", "plateau", "significance" })
                Line(stage, Check(key)!);

            Report(Verify, 1, 5, "скользящее окно");
            var (train, test, step) = _criteria.WalkForwardFor(_c.From, _c.To);
            var backDays = _periods.BackTo.DayNumber - _periods.BackFrom.DayNumber + 1;
            // Train days follow calendar months from the search start; 12 months from a 1 January
            // start gives 365 days in a common year.
            var trainDays = _periods.BackFrom.AddMonths(train).DayNumber - _periods.BackFrom.DayNumber;
            // The train window asks for as many trades as the search did, in proportion to its days.
            var wfMin = Math.Max(1, (int)((long)_criteria.MinTradesBack * trainDays / backDays));
            // Walk-forward re-optimizes only the core keys, parsed around the chosen settings.
            var ranges = _c.Plan.Core.Select(x => OptimizationGrid.Parse(x.Key, x.Spec, settings)).ToArray();
            var wf = WalkForward.Run(new WalkForwardSetup(_c.Strategy, _c.Bars, settings, ranges, _c.Build,
                    s => _c.Settings(s, _account), _periods.BackFrom, _periods.ForwardTo, _c.Registry, _c.CodeVersion,
                    new WalkForwardOptions(train, test, step, wfMin), _c.Parallelism),
                _cancel, new Ticks(n => Report(Verify, 1, 5, "скользящее окно", $"окно {n}")));
            var windows = wf.Windows.Count;
            Line(stage, Put(new DiscoveryCheck
            {
                Key = "walkforward", Title = "Скользящее окно",
                Value = $"{windows} окон {train}/{test} мес., в плюсе {wf.PositiveShare:P0}, эффективность {wf.Efficiency:P0}",
                Need = $"не меньше {_criteria.MinWfWindows} окон, в плюсе не меньше {_criteria.WfPositiveShare:P0}, эффективность не меньше {_criteria.WfEfficiency:P0}",
                Passed = windows >= _criteria.MinWfWindows && wf.PositiveShare >= _criteria.WfPositiveShare && wf.Efficiency >= _criteria.WfEfficiency,
                Number = wf.PositiveShare, Bar = _criteria.WfPositiveShare,
                Plain = "Подбор на прошлом работает на следующих месяцах",
                Detail = "В каждом окне основные параметры подбираются заново и проверяются на следующих месяцах.",
                MinLabel = "0%", MaxLabel = "100%",
            }));

            Report(Verify, 2, 5, "издержки");
            // Cost runs its own stressed replay and returns a check that Put stores under "cost".
            Line(stage, Put(Cost(settings, definition, raw)));

            Report(Verify, 3, 5, "годы");
            var years = Breakdowns.ByYear(trades);
            // The yearly figures come from the same account trades as the verification run.
            var total = years.Sum(y => y.NetDollars);
            var positive = years.Count == 0 ? 0 : years.Count(y => y.NetDollars > 0) / (double)years.Count;
            // With years of $30k, $10k and -$5k, the total is $35k, the largest year is 86% and
            // the positive share is 2/3. A total of zero or below sets the largest share to 100%.
            var largest = total > 0 ? (double)(years.Max(y => y.NetDollars) / total) : 1;
            // Below MinYearsForYearCheck the check passes without judging, as the && inside the
            // Passed expression binds before the ||.
            var enoughYears = years.Count >= _criteria.MinYearsForYearCheck;
            Line(stage, Put(new DiscoveryCheck
            {
                Key = "years", Title = "По годам",
                Value = enoughYears
                    ? $"в плюсе {years.Count(y => y.NetDollars > 0)} из {years.Count} лет, крупнейший год — {largest:P0} прибыли"
                    : $"лет {years.Count} — меньше {_criteria.MinYearsForYearCheck}, по годам не судим",
                Need = $"в плюсе не меньше {_criteria.YearsPositiveShare:P0} лет, один год не больше {_criteria.MaxYearShare:P0} прибыли",
                Passed = !enoughYears || positive >= _criteria.YearsPositiveShare && largest <= _criteria.MaxYearShare,
                Number = positive, Bar = _criteria.YearsPositiveShare,
                Plain = "Прибыль не держится на одном годе",
                Detail = "Годы подбора и форварда вместе.",
                MinLabel = "0%", MaxLabel = "100%",
                Years = years.Select(y => new YearResult { Label = y.Key, Net = y.NetDollars }).ToList(),
            }));

            Report(Verify, 4, 5, "случайный вход");
            var series = new ContinuousSeries(_c.Root, _periods.BackFrom, _periods.ForwardTo, _c.Bars, SessionCalendar.ForRoot(_c.Root));
            // Both baselines share a seed and differ only in the last flag; per the check text,
            // true draws within the entry's half hour and false from any time of day.
            var random = RandomEntryBaseline.Run(run, series, raw, _criteria.RandomSimulations, RandomEntryBaseline.DefaultSeed, true);
            var anyTime = RandomEntryBaseline.Run(run, series, raw, _criteria.RandomSimulations, RandomEntryBaseline.DefaultSeed, false);
            // Only the half-hour baseline decides the check; the any-time p is kept in the state,
            // rounded to four places.
            _st.RandomAnyTimeP = decimal.Round(anyTime.PValue, 4);
            var p = (double)random.PValue;
            // With no trades usable for the baseline the check fails whatever p is.
            Line(stage, Put(new DiscoveryCheck
            {
                Key = "random", Title = "Случайный вход",
                Value = $"p = {p.ToString("0.000", Ru)} ({random.TradesUsed} сделок, {random.Simulations} симуляций); "
                    + $"в любое время дня p = {((double)anyTime.PValue).ToString("0.000", Ru)}",
                Need = $"p ≤ {_criteria.RandomEntryP.ToString("0.00", Ru)}",
                Passed = random.TradesUsed > 0 && p <= _criteria.RandomEntryP,
                Number = p, Bar = _criteria.RandomEntryP, HigherIsBetter = false,
                Plain = "Вход стратегии лучше случайной минуты того же получаса",
                Detail = "Те же сделки со случайной минутой входа в том же получасе; p — доля случайных не хуже стратегии.",
                MinLabel = "0", MaxLabel = "1",
            }));
            // Verification is checkpointed only as a whole, so a cut inside it reruns every check
            // from the start.
            Done(Verify, []);
        }

        /// <summary>The same run with CostStressTicks more slippage: through the plan's slippage key when the
        /// settings carry it, else on the engine's stop and market slippage.</summary>
        private DiscoveryCheck Cost(Dictionary<string, string> settings, StrategyDefinition definition, RunSettings raw)
        {
            var extra = _criteria.CostStressTicks;
            // Stress through the strategy's own slippage setting applies only when that value
            // parses as an integer; a setting of 2 with CostStressTicks 2 runs at 4.
            if (_c.Plan.SlippageKey is { } key && int.TryParse(settings.GetValueOrDefault(key), NumberStyles.Integer, Inv, out var ticks))
            {
                var stressed = new Dictionary<string, string>(settings) { [key] = (ticks + extra).ToString(Inv) };
                // The definition is rebuilt because the strategy is built from the settings that
                // now hold the raised value.
                definition = _c.Build(stressed);
                raw = Raw(_c.Settings(stressed, _account));
            }
            else
                raw = raw with { StopSlippageTicks = raw.StopSlippageTicks + extra, MarketSlippageTicks = raw.MarketSlippageTicks + extra };
            var run = SegmentedRunner.Run(_c.Bars, _periods.BackFrom, _periods.ForwardTo, definition.Factory, raw);
            var net = StrategyStatistics.Compute(run.AccountTrades, 5).NetDollars;
            // The check passes on a positive net over search plus forward; the gauge runs from the
            // smaller of 0 and net to the larger of $1 and net.
            return new DiscoveryCheck
            {
                Key = "cost", Title = $"+{extra} тика проскальзывания",
                Value = $"итог {Usd(net)}", Need = "в плюсе",
                Passed = net > 0, Number = (double)net, Bar = 0,
                Min = Math.Min(0, (double)net), Max = Math.Max(1, (double)net),
                MinLabel = Usd(Math.Min(0, net)), MaxLabel = Usd(Math.Max(0, net)),
                Plain = "Результат переживает худшее исполнение",
                Detail = "Подбор и форвард заново с проскальзыванием больше заданного.",
            };
        }

        /// <summary>The chosen set once on the final part; the look is logged as a forward view.</summary>
        private void FinalCheck()
        {
            // The final check runs once; after Done(Final) a rerun reads the stored check instead
            // of opening the final days again.
            var stage = Begin(Final, "Финальная проверка", "финал");
            Report(Final, 0, 1, "финальная проверка");
            // The plan is read again: windows seen while this run went on count too.
            var plan = _c.PlanAtFinal?.Invoke() ?? _c.Plan;
            var from = _periods.FinalFrom!.Value;
            var to = _periods.FinalTo!.Value;
            // Unlike the forward test in Search, this overlap is remembered in FinalSeenFrom,
            // which turns a pass into a FinalSeen verdict.
            if (plan.SeenIn(from, to) is { } seen)
            {
                var words = DiscoveryPlan.Words(plan.Touching(from, to));
                _st.FinalSeenFrom = seen.From;
                _st.SeenParts.Add($"финальная проверка {seen.From:dd.MM.yyyy} – {seen.To:dd.MM.yyyy}: {words}");
                stage.Add($"Финальные дни уже видели ({seen.From:dd.MM.yyyy} – {seen.To:dd.MM.yyyy}): {words}.", false);
            }
            var settings = Settings();
            var definition = _c.Build(settings);
            var configured = _c.Settings(settings, _account);
            var run = SegmentedRunner.Run(_c.Bars, from, to, definition.Factory, Raw(configured));
            var summary = StrategyStatistics.Compute(run.AccountTrades, 5);
            // The run is recorded in the registry as a forward run with its trades, net and
            // expectancy in R.
            _c.Registry.Record(new RunRecord(definition.Name, StrategyTestRunner.RunParameters(definition, configured),
                from, to, Forward: true, Trades: summary.Trades, NetDollars: summary.NetDollars,
                ExpectancyR: summary.ExpectancyR, CodeVersion: _c.CodeVersion));
            var back = _st.Picked!.BackExpectancy;
            // The ratio is taken against the rounded search expectancy in Picked; a non-positive
            // search expectancy makes it 0 and the check fails.
            var ratio = back > 0 ? (double)(summary.ExpectancyDollars / back) : 0;
            Line(stage, Put(new DiscoveryCheck
            {
                Key = "final", Title = "Финальная проверка",
                Value = $"{summary.Trades} сделок, {Usd(summary.ExpectancyDollars)} на сделку, итог {Usd(summary.NetDollars)}",
                Need = $"в плюсе и не меньше {_criteria.ForwardRatio:P0} от подбора на сделку",
                Passed = summary.Trades > 0 && summary.ExpectancyDollars > 0 && ratio >= _criteria.ForwardRatio,
                Number = ratio, Bar = _criteria.ForwardRatio, Max = Math.Max(1, ratio),
                Plain = "Выбранный вариант держится на днях, которых не видел никто",
                Detail = $"Один прогон {from:dd.MM.yyyy} – {to:dd.MM.yyyy}.",
                MinLabel = "0%", MaxLabel = $"{Math.Max(1, ratio):P0}",
            }));
            Done(Final, []);
        }

        // ---- accounts ----

        /// <summary>Every account at every risk step: the real layer over the history and the Monte Carlo of its days.</summary>
        private void Accounts(bool whole)
        {
            // The ladder rebuilds every account row from scratch, so a rerun replaces rather than
            // appends.
            var stage = Begin(Ladder, "Риск на счетах", "счета");
            var from = whole ? _c.From : _periods.BackFrom;
            var to = whole ? _c.To : _periods.ForwardTo;
            stage.Add($"История {from:dd.MM.yyyy} – {to:dd.MM.yyyy}; Монте-Карло — 2000 путей блоками по 5 дней.");
            var settings = Settings();
            // Without a risk key or ladder, one step of 0 is used, which means the settings run
            // unchanged.
            IReadOnlyList<decimal> steps = _c.Plan.RiskKey is null || _c.Plan.RiskLadder.Count == 0 ? [0m] : _c.Plan.RiskLadder;
            _st.Accounts.Clear();
            var done = 0;
            foreach (var account in _c.Accounts)
            {
                var advice = new AccountAdvice { Account = account.Name, Rules = Rules(account) };
                foreach (var risk in steps)
                {
                    _cancel.ThrowIfCancellationRequested();
                    // Progress counts account and step pairs; 2 accounts with 4 steps report 0
                    // through 7 of 8.
                    Report(Ladder, done++, _c.Accounts.Count * steps.Count, account.Name, risk > 0 ? "$" + risk.ToString("0", Inv) : null);
                    var s = risk > 0 ? new Dictionary<string, string>(settings) { [_c.Plan.RiskKey!] = risk.ToString(Inv) } : settings;
                    // Each account configures its own settings here, unlike the search, which used
                    // only the first account's rules.
                    var configured = _c.Settings(s, account);
                    var run = SegmentedRunner.Run(_c.Bars, from, to, _c.Build(s).Factory, Raw(configured));
                    var costs = LayerCosts.Of(configured);
                    // The layer replays all trades under the full account profile with the run's
                    // costs, giving the real history's net, pass and breach.
                    var layer = AccountLayer.Play(run.AllTrades, account, costs);
                    var days = MonteCarlo.LayerDaysOf(run);
                    // With no layer days, Monte Carlo is skipped and the row shows 0 for pass and
                    // breach, which rules it out for recommendation.
                    var mc = days.Count == 0 ? null : MonteCarlo.Run(days, run.AccountTrades.Select(t => t.NetDollars).ToArray(),
                        new MonteCarloOptions(2000, 31, 5, 250, account, costs));
                    advice.Rows.Add(new RiskRow
                    {
                        Risk = risk,
                        Pass = mc?.PassShare ?? 0,
                        Breach = mc?.BreachShare ?? 0,
                        DaysToPass = mc?.DaysToPass?.P50,
                        DaysToBreach = mc?.DaysToBreach?.P50,
                        AccountNet = layer.Net,
                        Passed = layer.Passed,
                        Breached = layer.Breached,
                    });
                }
                // The step passing most often within the goal and the limit; the smaller risk on a tie.
                advice.RecommendedRisk = advice.Rows.Where(x => x.Pass >= PassGoal && x.Breach <= BreachLimit)
                    .OrderByDescending(x => x.Pass).ThenBy(x => x.Risk).Select(x => (decimal?)x.Risk).FirstOrDefault();
                // The pick uses only the Monte Carlo shares. If risk 200 passes 60% with 20%
                // breaches and risk 300 passes 60% with 30% breaches, only 200 qualifies. A
                // qualifying 0 is shown as the settings' own risk.
                advice.Note = advice.RecommendedRisk is { } r
                    ? $"Рекомендуемый риск {(r > 0 ? "$" + r.ToString("0", Ru) : "по настройкам")}: сдаёт чаще всех при сдаче не реже {PassGoal:P0} и сливе не чаще {BreachLimit:P0}."
                    : $"Ни один шаг не сдаёт не реже {PassGoal:P0} при сливе не чаще {BreachLimit:P0} — рекомендации нет.";
                stage.Add($"{account.Name}: {advice.Note}", advice.RecommendedRisk is not null);
                _st.Accounts.Add(advice);
            }
            Done(Ladder, []);
        }

        private static string Rules(AccountProfile a)
        {
            // Only the limits the profile sets appear; an account without a daily limit shows no
            // daily part.
            var parts = new List<string> { "старт " + Usd(a.InitialBalance) };
            if (a.DailyLossLimit is { } daily) parts.Add("дневной лимит " + Usd(daily));
            if (a.MaxLossAmount is { } max) parts.Add("общий лимит " + Usd(max) + (a.TrailingMll ? " (трейлинг)" : ""));
            if (a.ProfitTarget is { } target) parts.Add("цель " + Usd(target));
            if (a.ConsistencyShare is { } share) parts.Add($"лучший день не больше {share:P0} прибыли");
            if (a.MaxContracts is { } contracts) parts.Add($"до {contracts} контрактов");
            return string.Join(", ", parts);
        }

        // ---- state ----

        /// <summary>The start settings with the chosen values over them.</summary>
        private Dictionary<string, string> Settings()
        {
            // A new dictionary is returned each call, so callers may change it without touching
            // Start or Chosen.
            var s = new Dictionary<string, string>(_st.Start);
            foreach (var (key, value) in _st.Chosen) s[key] = value;
            return s;
        }

        /// <summary>Runs play the trade rules only, as the optimizer's do; the account layer replays the full profile.</summary>
        private static RunSettings Raw(RunSettings configured) =>
            configured with { Account = configured.Profile.TradeRulesOnly, DailyLossMode = DailyLossMode.Research };

        /// <summary>
        /// Begin drops any stage entry a cut run left under the same key before adding the new one,
        /// and reports progress with a total of 0.
        /// </summary>
        private DiscoveryStage Begin(string key, string title, string step)
        {
            // A stage cut short is begun again from scratch.
            _st.Stages.RemoveAll(x => x.Key == key);
            var stage = new DiscoveryStage { Key = key, Title = title, Short = step };
            _st.Stages.Add(stage);
            Report(key, 0, 0, step);
            return stage;
        }

        /// <summary>Marks the stage finished and checkpoints the state.</summary>
        private void Done(string key, IEnumerable<string> searched)
        {
            // Searched keeps each key once, in the order stages first searched it.
            _st.Searched.AddRange(searched.Where(x => !_st.Searched.Contains(x)));
            _st.Done.Add(key);
            // Every finished stage writes state and report, which is what lets an interrupted run
            // resume from the next stage.
            Save(_c, _st);
        }

        private DiscoveryCheck? Check(string key) => _st.Checks.FirstOrDefault(x => x.Key == key);

        /// <summary>
        /// One check is kept per key, so a recomputed check replaces the old one, and the check is
        /// returned for use with Line.
        /// </summary>
        private DiscoveryCheck Put(DiscoveryCheck check)
        {
            _st.Checks.RemoveAll(x => x.Key == check.Key);
            _st.Checks.Add(check);
            return check;
        }

        private static void Line(DiscoveryStage stage, DiscoveryCheck c) =>
            stage.Add($"{c.Title}: {c.Value} (нужно: {c.Need})", c.Passed);

        /// <summary>
        /// Counts of the same label add up across sweeps; 120 core combinations and 5 secondary
        /// ones show 125 tried.
        /// </summary>
        private void Count(string label, int n)
        {
            var row = _st.Funnel.FirstOrDefault(x => x.Label == label);
            if (row is null) _st.Funnel.Add(row = new DiscoveryCount { Label = label });
            row.Count += n;
        }

        /// <summary>
        /// The " — " separator appears only when keys are listed, so secondary lines start straight
        /// with the trade counts.
        /// </summary>
        private string Picked(OptimizationRow r, IEnumerable<string> keys) =>
            string.Join(", ", keys.Select(k => $"{k} = {r.Settings[k]}")).TrimEnd() + (keys.Any() ? " — " : "")
            + $"{r.Trades} сделок по {Usd(r.ExpectancyDollars)} на подборе, форвард {r.ForwardTrades ?? 0} по {Usd(r.ForwardExpectancy ?? 0)}.";

        /// <summary>
        /// Progress is optional; without a reporter every call does nothing.
        /// </summary>
        private void Report(string stage, int done, int total, string? step = null, string? key = null) =>
            _progress?.Report(new DiscoveryProgress(stage, done, total, step, key));
    }

    /// <summary>Passes optimizer counts straight on, on the reporting thread.</summary>
    private sealed class Ticks(Action<int> report) : IProgress<int>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to a captured synchronization context, this calls
        /// the callback directly on whatever thread reports.
        /// </summary>
        public void Report(int value) => report(value);
    }
}
