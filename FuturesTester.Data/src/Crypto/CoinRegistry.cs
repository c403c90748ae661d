/*
 * Builds and refreshes the coin catalogue kept in symbols.json. RefreshAsync downloads the monthly
 * and daily archive folder lists and the exchange description, keeps raw copies and side data,
 * then hands everything to Build. Build gathers every name seen in any source into one sorted
 * list, and each name takes one of four paths: described by the exchange (FromExchange), described
 * only partly, remembered from the previous catalogue (Remembered), or judged from its name alone
 * (FromArchiveOnly). WithHistoryNotes then cross-links history series with the current symbol of
 * the same base, and Save and Load share one set of JSON options.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.RegularExpressions;

namespace FuturesTester.Data.Crypto;

/// <summary>
/// Каталог монет: что биржа сейчас знает и какой вид каждого контракта.
/// symbols.json, переписывается при каждом обновлении.
/// </summary>
public sealed class CoinRegistry
{
    public DateTime BuiltUtc { get; set; }
    public long ExchangeServerTimeMs { get; set; }
    public List<CoinEntry> Coins { get; set; } = [];

    /// <summary>
    /// Linear scan; returns null when the symbol is absent.
    /// </summary>
    public CoinEntry? Find(string symbol) => Coins.FirstOrDefault(c => c.Symbol == symbol);

    /// <summary>previous — прежний каталог. С ним описание монет, которые биржа больше не описывает, сохраняется.</summary>
    public static CoinRegistry Build(
        IEnumerable<string> monthlyFolders,
        IEnumerable<string> dailyFolders,
        ExchangeInfoData info,
        DateTime builtUtc,
        CoinRegistry? previous = null)
    {
        var inM = new HashSet<string>(monthlyFolders, StringComparer.Ordinal);
        var inD = new HashSet<string>(dailyFolders, StringComparer.Ordinal);
        var byName = new Dictionary<string, ExchangeSymbol>(StringComparer.Ordinal);
        // A symbol listed twice in the exchange description aborts the whole build instead of one
        // copy being picked.
        foreach (var s in info.Symbols)
            if (!byName.TryAdd(s.Symbol, s))
                throw new InvalidDataException($"exchangeInfo: {s.Symbol} twice");
        // Unreadable records are ignored when the same symbol also has a readable one; if a symbol
        // has several unreadable records, only the first record's field is kept as the reason.
        var unreadable = info.Unreadable.Where(u => !byName.ContainsKey(u.Symbol))
            .GroupBy(u => u.Symbol).ToDictionary(g => g.Key, g => g.First().Field);

        // With no previous catalogue the dictionary is empty, so no entry can take the Remembered
        // path.
        var known = previous?.Coins.ToDictionary(c => c.Symbol) ?? [];

        // The sorted set removes duplicates across sources and fixes an ordinal order, so a name
        // in both the archive and the exchange description yields one entry.
        var names = new SortedSet<string>(
            inM.Concat(inD).Concat(byName.Keys).Concat(unreadable.Keys),
            StringComparer.Ordinal);

        var coins = new List<CoinEntry>(names.Count);
        foreach (var name in names)
        {
            var inMonthly = inM.Contains(name);
            var inDaily = inD.Contains(name);
            known.TryGetValue(name, out var was);

            // Priority: a full exchange description first, then a partial one (State Unknown,
            // earlier details kept), then a previous entry that carries DescribedUtc, and
            // otherwise a guess from the name.
            if (byName.TryGetValue(name, out var s))
                coins.Add(FromExchange(s, inMonthly, inDaily, builtUtc));
            else
                coins.Add(unreadable.TryGetValue(name, out var why)
                    ? new CoinEntry(name, CoinState.Unknown, false, false,
                        "биржа описала неполно: " + why, true, inMonthly, inDaily, null,
                        was?.ContractType, was?.UnderlyingType, was?.QuoteAsset,
                        was?.OnboardDateMs, was?.DeliveryDateMs, was?.Params, was?.DescribedUtc)
                    : was is { DescribedUtc: { } described }
                        ? Remembered(was, described, inMonthly, inDaily)
                        : FromArchiveOnly(name, inMonthly, inDaily));
        }

        // WithHistoryNotes runs last because it looks up other entries, which must all exist by
        // then.
        return new CoinRegistry { BuiltUtc = builtUtc, ExchangeServerTimeMs = info.ServerTimeMs, Coins = coins }.WithHistoryNotes();
    }

    private static CoinEntry FromExchange(ExchangeSymbol s, bool inM, bool inD, DateTime now)
    {
        var state = s.Status switch
        {
            "TRADING" or "PRE_SETTLE" or "PRE_DELIVERING" => CoinState.Trading,
            "DELIVERING" or "SETTLING" or "CLOSE" or "DELIVERED" => CoinState.Delisted,
            "PENDING_TRADING" => CoinState.NotYetTrading,
            _ => CoinState.Unknown,
        };

        // The first matching arm gives the reason the contract is unsupported. Tradifi and
        // quarterly types are tested before the general non-PERPETUAL arm, and the underlying,
        // quote and params checks apply only to perpetuals.
        string? note = s.ContractType switch
        {
            "TRADIFI_PERPETUAL" => "акции, товары, валюты — торгуются не круглосуточно, в версии 1 их нет",
            "CURRENT_QUARTER" or "NEXT_QUARTER" => "квартальный контракт — в версии 1 только бессрочные",
            not "PERPETUAL" => $"вид контракта {s.ContractType} — в версии 1 только бессрочные",
            _ when s.UnderlyingType != "COIN" => $"базовый актив {s.UnderlyingType} (не монета) — в версии 1 его нет",
            _ when s.QuoteAsset != "USDT" || s.MarginAsset != "USDT" => $"котировка в {s.QuoteAsset} — в версии 1 только USDT",
            _ => s.Params is null ? "биржа не дала шаг цены или лот, или дала невозможные" : null,
        };
        // The state text is used only when there is no unsupported reason; a trading contract with
        // archive files gets an empty note.
        string note2 = note ?? state switch
        {
            CoinState.Trading when inM || inD => "",
            CoinState.Trading => "в архиве ещё нет файлов",
            CoinState.Delisted => "снята с торгов",
            CoinState.NotYetTrading => "объявлена, торги ещё не начались",
            _ => $"состояние на бирже {s.Status}",
        };

        // Supported is true exactly when no reason was found. DescribedUtc is set to the build
        // time, which later lets Remembered keep this entry once the exchange stops listing it.
        return new CoinEntry(
            s.Symbol, state, note is null, true,
            note2, true, inM, inD, null,
            s.ContractType, s.UnderlyingType, s.QuoteAsset, s.OnboardDateMs, s.DeliveryDateMs, s.Params,
            now);
    }

    private static CoinEntry Remembered(CoinEntry was, DateTime described, bool inM, bool inD)
    {
        var still = $"биржа больше не описывает, последний раз — {described:dd.MM.yyyy}";
        // A supported entry's note starts again as "снята". An unsupported entry keeps its reason,
        // with any earlier "no longer described" tail cut off first. DescribedUtc is carried over
        // unchanged, so later refreshes rebuild the same text instead of stacking tails.
        var note = was.Supported ? $"снята; {still}" : StripLast(was.Note) + "; " + still;
        return was with { State = CoinState.Delisted, InExchangeInfo = false, InMonthly = inM, InDaily = inD, Note = note, Confirmed = true };
    }

    private static string StripLast(string note)
    {
        // Cuts at the first occurrence and leaves the note unchanged when the marker is absent.
        var i = note.IndexOf("; биржа больше не описывает", StringComparison.Ordinal);
        return i >= 0 ? note[..i] : note;
    }

    private static CoinEntry FromArchiveOnly(string name, bool inM, bool inD)
    {
        // Names ending in an underscore and six digits are treated as quarterly contracts.
        if (Quarterly.IsMatch(name))
            return new CoinEntry(name, CoinState.Delisted, false, false,
                "квартальный контракт — в версии 1 только бессрочные", false, inM, inD, null,
                null, null, null, null, null, null);
        // The lazy base group plus the repeated suffix strips every SETTLED ending:
        // "ABCUSDT_SETTLED" and "ABCUSDTSETTLEDSETTLED" both give base "ABCUSDT".
        var m = Settled.Match(name);
        var baseAsset = m.Success ? m.Groups["base"].Value : null;
        // The USDT test uses the base for settled names and the full name otherwise; HistoryOf
        // keeps the base even when the test fails.
        if (!(baseAsset ?? name).EndsWith("USDT", StringComparison.Ordinal))
            return new CoinEntry(name, CoinState.Delisted, false, false,
                "котировка не в USDT — в версии 1 только USDT", false, inM, inD, baseAsset,
                null, null, null, null, null, null);
        var note = baseAsset != null
            ? $"история {baseAsset} до перезапуска на бирже — отдельный ряд, с {baseAsset} не склеивается"
            : "снята; биржа её больше не описывает — вид контракта по имени, не подтверждён (бывают индексы)";
        // Judged usable but not confirmed, with the quote asset assumed from the name.
        return new CoinEntry(name, CoinState.Delisted, true, false, note, false, inM, inD, baseAsset,
            null, null, "USDT", null, null, null);
    }

    private CoinRegistry WithHistoryNotes()
    {
        var byName = Coins.ToDictionary(c => c.Symbol);
        for (int i = 0; i < Coins.Count; i++)
        {
            var c = Coins[i];
            // The note is extended only when the base symbol exists and is unsupported. The
            // "нынешний" check stops the same text from being appended twice to a note that
            // already has it.
            if (c.HistoryOf is { } b && byName.TryGetValue(b, out var other) && !other.Supported
                && !c.Note.Contains("нынешний", StringComparison.Ordinal))
                Coins[i] = c with { Note = c.Note + $"; нынешний {b} — другое ({StripLast(other.Note)}), не берём" };
        }
        return this;
    }

    /// <summary>Если сервер не отвечает — уходит исключение, каталог не трогается.</summary>
    public static async Task<(CoinRegistry Registry, List<string> Changes)> RefreshAsync(
        BinanceArchive archive, CryptoStore store, DateTime nowUtc, CancellationToken ct = default)
    {
        // These three downloads are not caught, so a failure here leaves the catalogue untouched.
        var m = await archive.ListFoldersAsync(MonthlyKlines, ct);
        var d = await archive.ListFoldersAsync(DailyKlines, ct);
        var json = await archive.GetTextAsync(ExchangeInfo.Url, ct);
        var day = DateOnly.FromDateTime(nowUtc);
        var log = new SymbolParamsLog(store.Root);
        // The raw reply is stored before parsing, so it is kept even if ExchangeInfo.Parse later
        // throws.
        log.KeepRaw(day, json);
        string? noFundingInfo = null;
        // Side downloads are optional: any failure except cancellation becomes a message appended
        // to the change list, and the refresh goes on.
        try { log.KeepRawFundingInfo(day, await archive.GetTextAsync(FundingInfoUrl, ct)); }
        catch (Exception e) when (e is not OperationCanceledException) { noFundingInfo = $"fundingInfo за {day:yyyy-MM-dd} не получен: {e.Message}"; }
        string? noBrackets = null;
        try { MarginBrackets.Keep(store, day, await archive.GetTextAsync(MarginBrackets.Url, ct)); }
        catch (Exception e) when (e is not OperationCanceledException) { noBrackets = $"ступени маржи за {day:yyyy-MM-dd} не получены: {e.Message}"; }
        string? noTurnover = null;
        try { CoinTurnover.Keep(store, nowUtc, CoinTurnover.Parse(await archive.GetTextAsync(CoinTurnover.Url, ct))); }
        catch (Exception e) when (e is not OperationCanceledException) { noTurnover = $"оборот монет за {day:yyyy-MM-dd} не получен: {e.Message}"; }
        var exchangeInfo = ExchangeInfo.Parse(json);
        // An unreadable existing symbols.json makes Load throw, which stops the refresh before
        // anything is saved.
        var previous = File.Exists(PathIn(store)) ? Load(PathIn(store)) : null;
        var registry = Build(m, d, exchangeInfo, nowUtc, previous);
        var changes = log.Record(day, registry);
        if (noFundingInfo != null) changes.Add(noFundingInfo);
        if (noBrackets != null) changes.Add(noBrackets);
        if (noTurnover != null) changes.Add(noTurnover);
        // Saving last means the file is replaced only after building and recording have both
        // succeeded.
        registry.Save(PathIn(store));
        return (registry, changes);
    }

    public const string MonthlyKlines = "data/futures/um/monthly/klines/";
    public const string DailyKlines = "data/futures/um/daily/klines/";
    public const string FundingInfoUrl = "https://fapi.binance.com/fapi/v1/fundingInfo";

    private static readonly Regex Quarterly = new("_\\d{6}$", RegexOptions.CultureInvariant);
    private static readonly Regex Settled = new("^(?<base>.+?)(?:_?SETTLED)+$", RegexOptions.CultureInvariant);

    public static string PathIn(CryptoStore store) => Path.Combine(store.Root, "symbols.json");
    public static string ErrorPathIn(CryptoStore store) => Path.Combine(store.Root, "symbols-error.txt");

    public void Save(string path)
    {
        var json = JsonSerializer.Serialize(this, Json);
        CryptoStore.WriteText(path, json);
    }
    /// <summary>
    /// JSON that deserializes to null, such as the literal null, is reported as empty.
    /// </summary>
    public static CoinRegistry Load(string path) =>
        JsonSerializer.Deserialize<CoinRegistry>(Storage.AtomicFile.ReadAllText(path), Json)
            ?? throw new InvalidDataException(path + ": empty");

    /// <summary>
    /// Allowing all Unicode ranges keeps the Cyrillic notes readable in the file instead of
    /// escaped, and the enum converter writes CoinState values as names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Converters = { new JsonStringEnumConverter() },
    };
}
