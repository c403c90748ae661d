/*
 * Refreshes the coin registry from the exchange while holding the crypto lock, then prints a
 * summary. The summary gives the counts of supported coins by state, the unsupported coins grouped
 * by their note, how many entries changed, and the days on which the exchange list was not
 * observed. With --find it also lists every matching symbol with its status and trading
 * parameters.
 */
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Import;

namespace FuturesTester.Cli;

/// <summary>
/// Обновление списка монет у биржи и сводка по нему; с --find — подробности по найденным символам.
/// </summary>
internal static class CryptoSymbolsCommand
{
    public static int Run(Options opts, string[] args)
    {
        string? find = null;
        // Every argument is scanned, so a later --find replaces an earlier one; other arguments
        // are ignored.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--find")
            {
                if (i + 1 >= args.Length)
                {
                    Console.Error.WriteLine("--find: нужен текст, например --find BTC");
                    return 2;
                }
                find = args[i + 1];
            }
        }

        var store = new CryptoStore(opts.DataRoot);
        // Unlike the import commands, this takes the lock in a single attempt with no waiting, and
        // returns 3 at once if the lock is held.
        using var taken = ImportLock.TryTake(opts.DataRoot, "crypto");
        if (taken == null)
        {
            Console.Error.WriteLine("Список монет сейчас обновляет служба крипты " +
                                     $"(замок {ImportLock.PathFor(opts.DataRoot, "crypto")}) — повторите после неё.");
            return 3;
        }
        // Each request during the refresh is limited to sixty seconds, and the client is disposed
        // when the method exits.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("futures-tester/1.0");
        CoinRegistry registry;
        List<string> changed;
        try
        {
            (registry, changed) = CoinRegistry.RefreshAsync(
                new BinanceArchive(http), store, DateTime.UtcNow).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Список монет не обновлён: " + e.Message);
            return 1;
        }
        var supported = registry.Coins.Where(c => c.Supported).ToList();
        Console.WriteLine($"Символов: {registry.Coins.Count}. Берём в версию 1: {supported.Count} — " +
            $"торгуются {supported.Count(c => c.State == CoinState.Trading)}, " +
            $"сняты {supported.Count(c => c.State == CoinState.Delisted)} " +
            $"(из них тип не подтверждён биржей {supported.Count(c => !c.Confirmed)}, " +
            $"история до перезапуска {supported.Count(c => c.HistoryOf != null)}), " +
            $"ещё не торгуются {supported.Count(c => c.State == CoinState.NotYetTrading)}, " +
            $"состояние неизвестно {supported.Count(c => c.State == CoinState.Unknown)}.");
        // Unsupported coins are grouped by identical notes, largest group first, and each group is
        // shown with up to three example symbols.
        foreach (var g in registry.Coins.Where(c => !c.Supported)
                     .GroupBy(c => c.Note).OrderByDescending(g => g.Count()))
        {
            Console.WriteLine($"  не берём {g.Count()}: {g.Key} " +
                $"(например {string.Join(", ", g.Take(3).Select(c => c.Symbol))})");
        }
        Console.WriteLine($"Параметры записаны или изменились у {changed.Count}. " +
            $"Реестр: {CoinRegistry.PathIn(store)}");
        // Промежутки между днями, когда список биржи смотрели: параметры тех дней неизвестны.
        var days = new SymbolParamsLog(store.Root).ObservedDays();
        // Adjacent observed days are paired, and a difference of more than one day counts as a
        // gap. Observed days of 3 March and 6 March yield 04.03–05.03, the two days that were not
        // seen.
        var gaps = days.Zip(days.Skip(1)).Where(p => p.Second.DayNumber - p.First.DayNumber > 1)
            .Select(p => $"{p.First.AddDays(1):dd.MM}–{p.Second.AddDays(-1):dd.MM}").ToList();
        if (gaps.Count > 0)
        {
            Console.WriteLine("  Предупреждение: в эти дни список биржи не смотрели, " +
                              "параметры тех дней неизвестны: " + string.Join(", ", gaps));
        }
        if (find != null)
        {
            // Matching is a case-insensitive substring search over all coins, supported or not, so
            // --find BTC also lists symbols that contain BTC anywhere in the name.
            foreach (var c in registry.Coins.Where(c =>
                         c.Symbol.Contains(find, StringComparison.OrdinalIgnoreCase)))
            {
                // Params may be null, and then the price step, lot and minimum order are left out.
                Console.WriteLine($"  {c.Symbol}: {(c.Supported ? "берём" : "не берём")}, {c.State}" +
                                  $"{(c.Note.Length > 0 ? " — " + c.Note : "")}" +
                                  (c.Params is { } ps
                                      ? $"; шаг цены {Fixed8.Format(ps.TickSize)}, " +
                                        $"лот {Fixed8.Format(ps.StepSize)}, " +
                                        $"мин. заявка {Fixed8.Format(ps.MinNotional)} USDT"
                                      : ""));
            }
        }
        return 0;
    }
}
