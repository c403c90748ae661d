using System.Text.Json;
using FuturesTester.Data.Storage;

namespace FuturesTester.Data.Crypto;

/* Живой статус сбора для UI — запущен? и чем занят СЕЙЧАС (пара, страница, воркер). */
public sealed class CryptoRunStatus(CryptoStore store)
{
	/// <summary>
	/// Indented output keeps the polled status file readable by hand.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
	public string Path => System.IO.Path.Combine(store.Root, "run-status.json");

	/* Снимок состояния запуска: начало, последнее обновление, текущее занятие и причина остановки;
	   Symbol, JobStartedUtc, Part, Passed, Files, At — сведения о текущей задаче. */
	public sealed record State(DateTime StartedUtc, DateTime UpdatedUtc, string Current, string Stopped,
		string Symbol = null, DateTime? JobStartedUtc = null, string Part = null, int Passed = 0,
		int Files = 0, string At = null);

	public void Write(State s)
	{
		// Started is set before the file write, so it stays current even when the write below is
		// dropped.
		Started = s.StartedUtc;
		try { CryptoStore.WriteText(Path, JsonSerializer.Serialize(s, Json)); }
		/* UI может держать файл открытым — потеря одного обновления статуса не страшна */
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	public State Read()
	{
		try
		{
			// A missing file yields null rather than an empty State; a JSON literal null also
			// deserializes to null.
			return File.Exists(Path) ? JsonSerializer.Deserialize<State>(AtomicFile.ReadAllText(Path), Json) : null;
		}
		/* обрывок записи или занятый файл — статуса нет */
		catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>
	/// Only reflects what this instance last wrote; Read does not update it.
	/// </summary>
	public DateTime Started { get; private set; }
}
