/*
 * Estimates the spread between an expiring and a new contract from bars keyed by open time.
 * Calculate sets a cutoff an hour before the new date's session open and pairs old and new bars
 * that share an open time within the 24 hours before it. If nothing pairs, it moves the window
 * back a day, up to three times. It keeps the recent pairs, or falls back to the latest ten, and
 * returns the lower median difference with the sample count, the latest sample time and an
 * approximation flag.
 */
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Sessions;

namespace FuturesTester.Engine.Contracts;

/// <summary>
/// 序列の連続化で使う換月スプレッドの推定。 旧/新限月の終値を分単位で突合し、
/// 一致点の (新限月の終値 − 旧限月の終値) の中央値をサンプル数とともに出す。
/// </summary>
public static class RollSpreadCalculator
{
    /// <summary>一致点が無いとき、 突合窓を 24 時間ずつ遡らせる回数の上限</summary>
    private const int MaxSessionLookback = 3;

    /// <summary>直前 30 分の一致点がこれ未満なら、 24 時間窓の最新の一致点からこの件数を採る</summary>
    private const int MinContinuousSamples = 10;

    /// <summary>連続性を見る時間幅(ミリ秒、 30 分)</summary>
    private const long ContinuityGapMs = 30 * SessionCalendar.MinuteMs;

    /// <summary>
    /// 換月の対象日 <paramref name="firstNewDate"/> について旧→新限月のスプレッドを推定する。
    /// 突合の締め時刻 = 新限月の初めて出る日のセッション開始 − 60 分。 その手前 24 時間が突合窓。
    /// 締め時刻の 30 分手前以降の一致点が 10 未満なら、 窓内の最新 10 点を使う。
    /// 一致点 0 のときは中央値なしで既定値使用の印を立てて返す。
    /// </summary>
    public static RollSpread Calculate(
        ContractSymbol from,
        ContractSymbol to,
        DateOnly firstNewDate,
        IReadOnlyList<Bar> oldBars,
        IReadOnlyList<Bar> newBars)
    {
        var priorClose = TradingCalendar.SessionOpenUtcMs(firstNewDate) - 3_600_000L; // 60 分前

        (long Time, int Diff)[] Match(long close)
        {
            // ToDictionary throws if two new bars share an open time.
            var byTime = newBars
                .Where(b => b.OpenTimeMs < close && b.OpenTimeMs >= close - 24L * 3_600_000L)
                .ToDictionary(b => b.OpenTimeMs, b => b.Close);
            // An old bar pairs only with a new bar of the same open time in the same window, and
            // checked makes an overflowing difference throw.
            return
            [
                .. oldBars
                    .Where(b => b.OpenTimeMs < close && b.OpenTimeMs >= close - 24L * 3_600_000L && byTime.ContainsKey(b.OpenTimeMs))
                    .Select(b => (b.OpenTimeMs, checked(byTime[b.OpenTimeMs] - b.Close))),
            ];
        }

        var matches = Match(priorClose);

        // 一致点が無ければ突合窓を 24 時間ずつ遡らせる
        for (var d = 1; d <= MaxSessionLookback && matches.Length == 0; d++)
        {
            // The in-place subtraction moves priorClose itself, so the later 30-minute continuity
            // cut uses the shifted cutoff.
            matches = Match(priorClose -= 24L * 3_600_000L);
        }

        // 締め時刻の 30 分手前以降の一致点が 10 未満なら、 窓内の最新 10 点を採る
        var continuous = matches.Where(x => x.Time >= priorClose - ContinuityGapMs).ToArray();
        // The fallback holds fewer than ten samples when fewer pairs matched.
        var samples = continuous.Length < MinContinuousSamples
            ? matches.OrderByDescending(x => x.Time).Take(MinContinuousSamples).ToArray()
            : continuous;
        if (samples.Length == 0)
        {
            return new RollSpread(from, to, firstNewDate, null, 0, null, IsApproximate: true);
        }

        var diffs = samples.Select(x => x.Diff).Order().ToArray();
        // For example, [1,3,5,7] gives index (4-1)/2 = 1, so 3, and [2,4,9] gives index 1, so 4.
        var median = diffs[(diffs.Length - 1) / 2]; // ちょうど偶数の場合は前半側(下側)の中央値を採用。 固定して再現可能
        return new RollSpread(from, to, firstNewDate, median, samples.Length, samples.Max(x => x.Time), continuous.Length < MinContinuousSamples);
    }
}
