using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/* Настройки сбора, которые хранятся в хранилище (settings.json): бюджет скачивания в ГБ. */
public sealed record CryptoSettings(double BudgetGb, string Unreadable = null)
{
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
	public const double DefaultBudgetGb = 20;

	public static string PathIn(CryptoStore store) => Path.Combine(store.Root, "settings.json");

	/* Нет файла или битый — берётся DefaultBudgetGb; причина порчи — в Unreadable. */
	public static CryptoSettings Read(CryptoStore store)
	{
		var path = PathIn(store);
		// A missing file is not an error, so Unreadable stays null here.
		if (!File.Exists(path)) return new CryptoSettings(DefaultBudgetGb);
		try
		{
			using var doc = JsonDocument.Parse(AtomicFile.ReadAllText(path));
			// Accepts only a JSON number in (0, 10000]; a string "20", zero or a negative falls
			// back to the default with a reason.
			return doc.RootElement.TryGetProperty("budgetGb", out var v) && v.ValueKind == JsonValueKind.Number
				&& v.GetDouble() is > 0 and <= 10000
				? new CryptoSettings(v.GetDouble())
				: new CryptoSettings(DefaultBudgetGb, $"{path}: нет числа budgetGb — взято {DefaultBudgetGb} ГБ");
		}
		catch (Exception ex) when (ex is JsonException or IOException)
		{ return new CryptoSettings(DefaultBudgetGb, $"{path} не читается ({ex.Message}) — взято {DefaultBudgetGb} ГБ"); }
	}

	/* Поднимает бюджет до gb (никогда не занижает); нечитаемый файл перезаписывается. */
	public static void RaiseBudget(CryptoStore store, double gb)
	{
		var cur = Read(store);
		// Skip only when the file reads cleanly and already holds at least gb; an unreadable file
		// is always rewritten, even with a lower value.
		if (cur.Unreadable == null && cur.BudgetGb >= gb) return;
		Directory.CreateDirectory(store.Root);
		// Writes only budgetGb, so any other keys in settings.json are dropped.
		CryptoStore.WriteText(PathIn(store), JsonSerializer.Serialize(new Dictionary<string, object> { ["budgetGb"] = gb }, Json));
	}
}
