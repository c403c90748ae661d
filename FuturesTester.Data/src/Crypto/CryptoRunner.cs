using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/// <summary>Загрузка криптомонет из архива Binance в хранилище и ежедневная докачка:
/// минутки, финансирование, маркировка, сделки, дыры в сделках.</summary>
public sealed partial class CryptoRunner(BinanceArchive archive, CryptoStore store, CryptoLimits? limits = null, Func<DateTime>? clock = null)
{
    /// <summary>Дней назад от сегодня: сделки, загруженные в эти пределы, считаются докачанными до конца.</summary>
    public const int KeepUpDays = 7;

    /// <summary>Сколько часов после последней докачки монета с недокачанными сделками пропускается.</summary>
    public const int TopUpHours = 20;
    private readonly BinanceArchive _archive = archive;
    private readonly CryptoStore _store = store;
    private readonly CryptoLimits? _limits = limits;
    private readonly Func<DateTime>? _clock = clock;
    private KnownCryptoProblems? _known;
    private DateTime Now => _clock?.Invoke() ?? DateTime.UtcNow;
    private KnownCryptoProblems Known => _known ??= KnownCryptoProblems.Load(_store);

    /// <summary>Загружает монету: минутки, финансирование и маркировку (если чистота минуток
    /// не задана), затем сделки за срез.</summary>
    /// <param name="from">Начало среза сделок (null — сделки не загружаются).</param>
    /// <param name="to">Конец среза сделок (null — сделки не загружаются).</param>
    public async Task<List<(string Part, CryptoImportReport Report)>> ImportAsync(CoinEntry coin, DateOnly? from, DateOnly? to,
        CancellationToken ct = default, bool? minutesClean = null, bool untilArchive = false,
        Action<string, int, int, DateOnly>? progress = null)
    {
        // Delisted coins are passed on to every importer, which decides how to treat a coin that
        // is no longer trading.
        var delisted = coin.State == CoinState.Delisted;
        var importer = new CryptoImporter(_archive, _store, _limits, _clock) { Progress = progress };
        var reports = new List<(string, CryptoImportReport)>();
        // A known minutes result (from an earlier step of the same run) skips minutes, funding and
        // mark entirely; null means they are loaded here first.
        if (minutesClean == null)
        {
            var minutes = await importer.ImportMinutesAsync(coin.Symbol, delisted, ct);
            Known.Apply(minutes); reports.Add(("минутки", minutes));
            // Each price part is reported even when it stops the run; a stopped part ends the
            // import so later parts and trades are not attempted.
            if (minutes.Stopped) return reports;
            var funding = await importer.ImportFundingAsync(coin.Symbol, delisted, ct);
            Known.Apply(funding); reports.Add(("финансирование", funding));
            if (funding.Stopped) return reports;
            var mark = await importer.ImportMarkAsync(coin.Symbol, delisted, ct);
            Known.Apply(mark); reports.Add(("маркировка", mark));
            if (mark.Stopped) return reports;
            // Only minute problems decide cleanliness; funding or mark problems do not block
            // trades.
            minutesClean = minutes.Problems.Count == 0;
        }
        // Trades need both bounds; a single missing bound returns just the price reports.
        if (from is not { } start || to is not { } end) return reports;
        // Trades are checked against minutes, so dirty minutes yield a report explaining the skip
        // instead of loading trades.
        if (minutesClean == false)
        {
            var skipped = new CryptoImportReport(coin.Symbol);
            skipped.Problems.Add($"{coin.Symbol}: сделки {start:yyyy-MM-dd}–{end:yyyy-MM-dd} не загружены —"
              + " у минуток проблемы, а сделки сверяются с ними");
            reports.Add(("сделки", skipped));
            return reports;
        }
        var trades = await importer.ImportTradesAsync(coin.Symbol, start, end, ct, untilArchive: untilArchive);
        Known.Apply(trades); reports.Add(("сделки", trades));
        // Сделки загружены до последних дней — монета помечается как докачанная по сделкам.
        if (end >= DateOnly.FromDateTime(Now).AddDays(-KeepUpDays - 1))
        {
            var flags = SymbolManifest.Load(_store.ManifestPath(coin.Symbol), coin.Symbol);
            // The manifest is rewritten only when the flag changes.
            if (!flags.TradesKeptUp) { flags.TradesKeptUp = true; flags.Save(_store.ManifestPath(coin.Symbol)); }
        }
        return reports;
    }

    /// <summary>Дни, за которые файл сделок в описи с проблемой, не скачан или не найден в
    /// архиве, а сделок за них в хранилище нет; по возрастанию дня.</summary>
    public List<(DateOnly Day, string Status)> Tried(string symbol)
    {
        var manifest = SymbolManifest.Load(_store.ManifestPath(symbol), symbol);
        var haveTrades = _store.TradeDays(symbol).ToHashSet();
        var prefix = CryptoImporter.AggPrefix(symbol);
        var gaps = new List<(DateOnly Day, string Status)>();
        foreach (var entry in manifest.Files.Values)
        {
            // Only failed, missing-from-archive or problem files count, and only while no trades
            // exist for that day; a day later loaded from elsewhere drops out.
            if ((entry.Status == "problem" || entry.Status == "failed" || entry.Status == "not-in-archive")
                && entry.Key.StartsWith(prefix, StringComparison.Ordinal) && entry.Key.Length > 14
                && DateOnly.TryParseExact(entry.Key[^14..^4], "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
                && !haveTrades.Contains(day)) gaps.Add((day, entry.Status));
        }
        return [.. gaps.OrderBy(x => x.Day)];
    }

    /// <summary>Дни, сведённые от <paramref name="days"/> в подряд идущие отрезки
    /// [first, last], по возрастанию начала.</summary>
    public static List<(DateOnly First, DateOnly Last)> Runs(IEnumerable<DateOnly> days)
    {
        var runs = new List<(DateOnly First, DateOnly Last)>();
        // Duplicates are removed and days sorted first, so input order does not matter; empty
        // input gives an empty list.
        foreach (var day in days.Distinct().Order())
        {
            // A day exactly one after the current run's end extends it; e.g. 1, 2, 3, 5 gives
            // [1–3], [5–5].
            if (runs.Count > 0 && runs[^1].Last.AddDays(1) == day) runs[^1] = (runs[^1].First, day);
            else runs.Add((day, day));
        }
        return runs;
    }

    /// <summary>Строка про сделочные дыры монеты (null — дыр нет).</summary>
    public string? Holes(string symbol)
    {
        var tried = Tried(symbol);
        if (tried.Count == 0) return null;
        var grouped = Runs(tried.Select(t => t.Day));
        // At most ten runs are listed and three retry commands suggested, so a coin with many gaps
        // still gives one readable line.
        var list = string.Join(", ", grouped.Take(10).Select(r => r.First == r.Last
            ? Iso(r.First) : $"{Iso(r.First)}–{Iso(r.Last)}"))
          + (grouped.Count > 10 ? $" … ещё {grouped.Count - 10}" : "");
        var redo = string.Join("; ", grouped.Take(3).Select(r =>
            $"crypto-queue --symbol {symbol} --trades --from {Iso(r.First)} --to {Iso(r.Last)}"))
          + (grouped.Count > 3 ? " …" : "");
        return $"{symbol}: нет сделок за {tried.Count} дн. (не сошлись с минутками, убраны или не скачались): {list}"
          + $" — загрузить заново: {redo}";
    }

    /// <summary>Монеты хранилища, у которых есть минутки и опись этой папки.</summary>
    public List<string> StoredSymbols(List<string>? problems = null) => Stored(_store, problems);

    /// <summary>Монеты в хранилище, у которых есть минутки и читаемая опись, называющая
    /// монету этой папки; прочие папки попадают в <paramref name="problems"/>.</summary>
    public static List<string> Stored(CryptoStore store, List<string>? problems = null)
    {
        if (!Directory.Exists(store.Root)) return [];
        var result = new List<string>();
        // Ordinal order keeps the symbol list stable between runs and machines.
        foreach (var folder in Directory.GetDirectories(store.Root).Order(StringComparer.Ordinal))
        {
            // Папка без минуток — не монета хранилища.
            if (!Directory.Exists(Path.Combine(folder, "minutes"))) continue;
            var manifestPath = Path.Combine(folder, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                problems?.Add($"папка {Path.GetFileName(folder)}: минутки есть, описи нет — не докачиваю;"
                    + " загрузить монету заново (crypto-import)");
                continue;
            }
            // Опись, называющая монету другой папки, — пропуск.
            try
            {
                var stored = System.Text.Json.JsonSerializer.Deserialize<SymbolManifest>(
                    AtomicFile.ReadAllText(manifestPath))?.Symbol;
                // The folder must match the manifest's own symbol through FolderOf, so a copied or
                // renamed folder is not topped up under the wrong coin.
                if (!string.IsNullOrEmpty(stored) && CryptoStore.FolderOf(stored) == Path.GetFileName(folder))
                {
                    result.Add(stored);
                }
                else problems?.Add($"папка {Path.GetFileName(folder)}: опись называет «{stored}» — не эту папку; не докачиваю");
            }
            catch (System.Text.Json.JsonException ex)
            { problems?.Add($"папка {Path.GetFileName(folder)}: опись не читается ({ex.Message}) — не докачиваю"); }
        }
        return result;
    }

    internal static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
