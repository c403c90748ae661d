/*
 * Turns an exchange-info JSON payload into one snapshot: the server time, a record per named
 * symbol, and a list of skipped symbols with the reason for each. Parse rejects the whole payload
 * when the top-level "symbols" array or the integer "serverTime" is missing. For each symbol, a
 * missing descriptive field drops only that symbol into the skipped list. Missing or out-of-range
 * trading filters do not drop the symbol; ParamsOf returns null for them instead. F, Str and Long
 * are the field readers; F converts decimal text into Fixed8 scaled longs.
 */
namespace FuturesTester.Data.Crypto;

using System.IO;
using System.Text.Json;

/// <summary>Биржевые характеристики инструментов.</summary>
public static class ExchangeInfo
{
    /// <summary>USDT-M: /fapi/v1/exchangeInfo. COIN-M — отдельная конечная точка.</summary>
    public const string Url = "https://fapi.binance.com/fapi/v1/exchangeInfo";

    /// <summary>Parses the snapshot payload.</summary>
    public static ExchangeInfoData Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("symbols", out var sym) || sym.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("exchangeInfo without symbols");
        }
        if (!root.TryGetProperty("serverTime", out var st) || !st.TryGetInt64(out var serverTime))
        {
            throw new InvalidDataException("exchangeInfo without serverTime");
        }
        var list = new List<ExchangeSymbol>();
        var skipped = new List<(string Symbol, string Reason)>();
        // Entries without a usable name cannot be keyed, so they are only counted and reported
        // together as a single "?" entry after the loop.
        var anonymous = 0;
        foreach (var s in sym.EnumerateArray())
        {
            // The name is null when the entry is not an object, has no "symbol", or that value is
            // not a string; an empty name is treated as anonymous too.
            var name = s.ValueKind == JsonValueKind.Object && s.TryGetProperty("symbol", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()
                : null;
            if (string.IsNullOrEmpty(name))
            {
                anonymous++;
                continue;
            }
            // Str and Long throw InvalidDataException, which is caught below, so one malformed
            // symbol does not stop the others from being parsed.
            try
            {
                list.Add(new ExchangeSymbol(
                    name,
                    Str(s, "contractType", name),
                    Str(s, "status", name),
                    Str(s, "baseAsset", name),
                    Str(s, "quoteAsset", name),
                    Str(s, "marginAsset", name),
                    Str(s, "underlyingType", name),
                    Long(s, "onboardDate", name),
                    Long(s, "deliveryDate", name),
                    ParamsOf(s)));
            }
            catch (InvalidDataException e)
            {
                skipped.Add((name, e.Message));
            }
        }
        if (anonymous > 0)
        {
            skipped.Add(("?", $"символов без имени: {anonymous}"));
        }
        return new ExchangeInfoData(serverTime, list, skipped);
    }

    /// <summary>Trading parameters from the symbol's filters; «PERCENT_PRICE» is not read. Null if any is missing or out of range.</summary>
    private static SymbolParams? ParamsOf(JsonElement s)
    {
        try
        {
            // A repeated filterType makes ToDictionary throw ArgumentException, and a missing
            // "filters", "filterType" or filter throws KeyNotFoundException; all of these end in
            // the catch below as null.
            var filters = s.GetProperty("filters")
                .EnumerateArray()
                .ToDictionary(f => f.GetProperty("filterType").GetString()!, f => f);

            var px = filters["PRICE_FILTER"];
            var lot = filters["LOT_SIZE"];
            var market = filters["MARKET_LOT_SIZE"];
            var notional = filters["MIN_NOTIONAL"];

            var p = new SymbolParams(
                F(px, "tickSize"),
                F(lot, "stepSize"),
                F(lot, "minQty"),
                F(lot, "maxQty"),
                F(market, "maxQty"),
                F(notional, "notional"),
                s.GetProperty("pricePrecision").GetInt32(),
                s.GetProperty("quantityPrecision").GetInt32(),
                F(s, "liquidationFee"));

            // Precisions are limited to 0..Fixed8.Decimals so that they fit the 8-place scale;
            // MaxQty below MinQty or any zero step also yields null.
            return p.TickSize > 0 && p.StepSize > 0 && p.MinQty > 0 && p.MaxQty >= p.MinQty
                && p.MarketMaxQty > 0 && p.MinNotional >= 0 && p.LiquidationFee >= 0
                && p.PricePrecision is >= 0 and <= Fixed8.Decimals
                && p.QuantityPrecision is >= 0 and <= Fixed8.Decimals
                    ? p
                    : null;
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
        {
            /* one symbol without params does not spoil the others */
            return null;
        }
    }

    /// <summary>
    /// The value must be a JSON string, for example "0.001", which becomes 100_000; text with more
    /// than 8 significant decimals throws FormatException instead of being rounded.
    /// </summary>
    private static long F(JsonElement e, string field) =>
        Fixed8.Parse(e.GetProperty(field).GetString());

    private static string Str(JsonElement e, string field, string symbol)
    {
        // An empty string is rejected in the same way as a missing field or a non-string value.
        return e.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s
            ? s
            : throw new InvalidDataException($"exchangeInfo {symbol}: no «{field}»");
    }

    /// <summary>
    /// Only an integral number that fits in Int64 is accepted, such as a millisecond date.
    /// </summary>
    private static long Long(JsonElement e, string field, string symbol) =>
        e.TryGetProperty(field, out var v) && v.TryGetInt64(out var n)
            ? n
            : throw new InvalidDataException($"exchangeInfo {symbol}: no «{field}»");
}
