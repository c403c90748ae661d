/*
 * Round-trips crypto minute bars and trades through CryptoStore files in a CacheFiles temp folder,
 * then feeds a trades file with an unknown source value to make sure it is refused. The queue test
 * adds, dedupes and removes CryptoJob entries, then reads them back through a new CryptoQueue over
 * the same folder to prove the queue persists.
 */
using FuturesTester.Data.Crypto;

namespace FuturesTester.Tests.Data;

public class CryptoStoreTests
{
    [Fact]
    public void Store_MinutesAndTrades_RoundTrip()
    {
        using var files = new CacheFiles();
        var store = new CryptoStore(files.Dir);
        // Both the January month file and the trades file for the 31st are anchored on this day's
        // start.
        long jan = CryptoStore.DayStartMs(new DateOnly(2025, 1, 31));
        CryptoBar[] minutes =
        [
            new(jan, 100, 105, 99, 104, 7, 3, 2),
            new(jan + CryptoStore.MsPerMinute, 104, 104, 90, 91, 1_000_000_000_000, 0, 5),
        ];
        // Two trades share the moment jan + 5, so the equality check also proves their order is
        // kept.
        CryptoTrade[] trades = [new(jan + 5, 100, 3, true), new(jan + 5, 101, 1, false), new(jan + 90, 99, 2, true)];

        store.WriteMonth("BTCUSDT", 2025, 1, minutes);
        store.WriteTrades("BTCUSDT", new DateOnly(2025, 1, 31), TradeSource.Raw, trades);

        Assert.Equal(minutes, store.ReadMonth("BTCUSDT", 2025, 1));
        // ReadTrades returns a nullable pair; .Value asserts the file was found.
        var read = store.ReadTrades("BTCUSDT", new DateOnly(2025, 1, 31))!.Value;
        Assert.Equal(trades, read.Trades);
        Assert.Equal(TradeSource.Raw, read.Source);
        // A header value that is no known source is refused rather than cast.
        ColumnFile.Write(store.TradesPath("BTCUSDT", new DateOnly(2025, 1, 30)), "FCT1", 7, [[], [], [], []]);
        Assert.Throws<InvalidDataException>(() => store.ReadTrades("BTCUSDT", new DateOnly(2025, 1, 30)));
    }

    [Fact]
    public void Queue_AddReadRemove()
    {
        using var files = new CacheFiles();
        var queue = new CryptoQueue(new CryptoStore(files.Dir));
        // A job with a date range; the last assert shows such a job reports Trades as true.
        var trades = new CryptoJob("ETHUSDT", new DateOnly(2025, 1, 1), new DateOnly(2025, 1, 3));

        Assert.True(queue.Add(new CryptoJob("BTCUSDT", Bulk: true)));
        // Only the ETHUSDT job counts: the plain BTCUSDT job is taken as already queued even
        // though the queued one has Bulk set.
        Assert.Equal(1, queue.AddMany([trades, new CryptoJob("BTCUSDT")]));
        // A job given a start date without an end date is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => queue.Add(new CryptoJob("XRPUSDT", new DateOnly(2025, 1, 1))));
        // Removing a job without Bulk still takes out the queued Bulk one, because only the
        // ETHUSDT job is left afterwards.
        queue.Remove(new CryptoJob("BTCUSDT"));

        // A new queue over a new store reads from disk, so the add and remove must have been
        // saved.
        var left = Assert.Single(new CryptoQueue(new CryptoStore(files.Dir)).Read());
        Assert.Equal(trades, left);
        Assert.True(left.Trades);
    }
}
