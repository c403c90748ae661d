namespace FuturesTester.Data.Crypto;

/// <summary>Объект корзины: ключ, дата модификации, ETag и размер.</summary>
public sealed record ArchiveObject(string Key, DateTime LastModifiedUtc, string? ETag, long Size);

public sealed record DownloadResult(
  DownloadStatus Status, string Key,
  string? Path, string? Sha256, long Size, string? ETag,
  int Attempts, string? Error);

/// <summary>Число попыток, паузы, задержка, разброс и таймаут чтения — в параметрах, чтобы повторы
/// можно было проверить без ожидания.</summary>
public sealed record ArchiveOptions(
  int MaxAttempts = 5, double BaseDelaySeconds = 1, double MaxDelaySeconds = 60,
  Func<TimeSpan, CancellationToken, Task>? Delay = null,
  Random? Jitter = null,
  double ReadTimeoutSeconds = 120)
{
  /// <summary>Пауза перед N-й попыткой: подсказка Retry-After, не длиннее MaxDelaySeconds, а без неё —
  /// экспоненциальная с разбросом ±25%.</summary>
  public TimeSpan PauseBefore(int attempt, TimeSpan? retryAfter)
  {
    // A zero or negative hint is ignored, and exponential backoff is used instead.
    if (retryAfter is { } hinted && hinted > TimeSpan.Zero)
      return hinted < TimeSpan.FromSeconds(MaxDelaySeconds) ? hinted : TimeSpan.FromSeconds(MaxDelaySeconds);
    // Jitter is applied after the cap, so the pause can reach 1.25 × MaxDelaySeconds. Example:
    // attempt 3, base 1 gives min(60, 4) = 4 s, scaled to 3–5 s.
    return TimeSpan.FromSeconds(Math.Min(MaxDelaySeconds, BaseDelaySeconds * Math.Pow(2, attempt - 1))
                                * (0.75 + 0.5 * (Jitter ?? Random.Shared).NextDouble()));
  }
}
