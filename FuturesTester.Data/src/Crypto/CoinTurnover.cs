using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/* Оборот всего fapi-рынка за сутки по парам (ответ GET /fapi/v1/ticker/24hr);
   последний снимок хранится в ticker24h.json. */
public static class CoinTurnover
{
	public const string Url = "https://fapi.binance.com/fapi/v1/ticker/24hr";

	public static string PathIn(CryptoStore store) => Path.Combine(store.Root, "ticker24h.json");

	/* symbol→quoteVolume (USDT-оборот) одного ответа; ошибка разбора — наружу как InvalidDataException. */
	public static Dictionary<string, double> Parse(string json)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Array)
				throw new InvalidDataException("ticker/24hr: не список");
			var m = new Dictionary<string, double>(StringComparer.Ordinal);
			foreach (var e in doc.RootElement.EnumerateArray())
				if (e.TryGetProperty("symbol", out var s) && e.TryGetProperty("quoteVolume", out var qv)
					&& s.GetString() is { Length: > 0 } sym
					&& double.TryParse(qv.GetString(), System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0)
					m[sym] = v; /* символ дублей не знает, но перестраховка дешёвая */
			// A valid array where no row qualifies is treated as a bad response rather than an
			// empty market.
			if (m.Count == 0) throw new InvalidDataException("ticker/24hr: пустой");
			return m;
		}
		catch (JsonException ex) { throw new InvalidDataException("ticker/24hr: " + ex.Message); }
	}

	/* Сохраняет снимок (момент запроса и оборот по парам) в ticker24h.json, заменяя прежний. */
	public static void Keep(CryptoStore store, DateTime utc, Dictionary<string, double> map)
	{
		CryptoStore.WriteText(PathIn(store), JsonSerializer.Serialize(new { utc, turnover = map }));
	}

	/* Текущий снимок хранилища; при его отсутствии или порче — (null, пустой словарь). */
	public static (DateTime? Utc, Dictionary<string, double> Map) Load(CryptoStore store)
	{
		var f = PathIn(store);
		try
		{
			// The existence check sits inside the try so a file removed between check and read
			// still maps to the empty result.
			if (!File.Exists(f)) return (null, new());
			using var d = JsonDocument.Parse(AtomicFile.ReadAllText(f));
			var map = new Dictionary<string, double>(StringComparer.Ordinal);
			// Property names must stay "utc" and "turnover" to match what Keep serializes.
			foreach (var p in d.RootElement.GetProperty("turnover").EnumerateObject())
				map[p.Name] = p.Value.GetDouble();
			return (d.RootElement.GetProperty("utc").GetDateTime(), map);
		}
		/* битый или недописанный файл — как отсутствующий */
		catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException
			or InvalidOperationException or FormatException) { return (null, new()); }
	}
}
