/*
 * Tests LabSession, the hand-trading replay over stored minutes. The constructor writes three
 * synthetic MNQ sessions as a bar file into a per-test temporary store, and Dispose removes it.
 * Start builds a series, minute tape and session over that file with the cursor at Tuesday's
 * default start. The tests move the cursor, read cut bars in two timeframes, trade bracket orders,
 * and check that rewinding past an action needs leave. They also refuse orders after the cutoff,
 * save and restore a session through LabStore, open a BTCUSDT session through LabCatalog, and
 * round-trip voice notes built from synthesized speech.
 */
using System.Diagnostics;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Web.Lab;

namespace FuturesTester.Tests.Lab;

public sealed class LabSessionTests : IDisposable
{
    private const long Minute = 60_000L;
    private static readonly DateOnly Monday = new(2024, 3, 4), Tuesday = new(2024, 3, 5), Wednesday = new(2024, 3, 6);
    /// <summary>
    /// The field initializer runs for each test instance, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ft-lab-").FullName;

    private string Data => Path.Combine(_dir, "data");
    private string Store => Path.Combine(_dir, "lab");

    public LabSessionTests()
    {
        // Three full MNQ sessions: flat at 72 000 ticks, except that Tuesday climbs a tick a minute
        // from 09:30 New York on.
        var calendar = SessionCalendar.ForRoot("MNQ");
        // Tuesday's default start, which the first test shows is 09:30 New York.
        var rise = LabSession.DefaultStartMs(Tuesday);
        var bars = new List<Bar>();
        foreach (var date in new[] { Monday, Tuesday, Wednesday })
        {
            var session = calendar.Get(date)!;
            var close = 72_000;
            for (var t = session.OpenMs; t < session.CloseMs; t += Minute)
            {
                // Minutes the calendar keeps outside the session get no bar.
                if (!SessionCalendar.Contains(session, t)) continue;
                var open = close;
                // Each open repeats the previous close, so bars chain. On Tuesday at 09:32 the
                // close is 72 002 ticks, which is 18 000.50 at a quarter point per tick.
                close = date == Tuesday && t >= rise ? 72_000 + (int)((t - rise) / Minute) : 72_000;
                // High and low reach one tick past the body, and each bar has a volume of 10.
                bars.Add(new Bar(t, open, Math.Max(open, close) + 1, Math.Min(open, close) - 1, close, 10));
            }
        }
        // The file goes under the "rithmic" path for MNQH24, which ContractBarSource.Load in Start
        // reads back.
        var path = new DataStore(Data).BarPath("rithmic", new ContractSymbol("MNQ", 'H', 2024));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        BarFile.Write(path, bars);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A session started on Tuesday as LabCatalog.Start makes it: the stored MNQ minutes as a
    /// continuous series and tape, the cursor at the default start.
    /// </summary>
    private LabSession Start()
    {
        var calendar = SessionCalendar.ForRoot("MNQ");
        var series = new ContinuousSeries("MNQ", Monday, Wednesday, ContractBarSource.Load(new DataStore(Data), "MNQ"), calendar);
        var tape = new MinuteTape(series, RthWindow.ForRoot("MNQ"));
        // The cursor goes to the last tape minute at or before Tuesday's default start.
        return new LabSession(tape, Instrument.Mnq, series, calendar, tape.LastAtOrBefore(LabSession.DefaultStartMs(Tuesday)),
            new BigTradeDays(new StoredTickDays(new DataStore(Data)), null), null, null);
    }

    private static long NewYork(DateOnly date, int hour, int minute) => TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(hour, minute)));

    /// <summary>A market buy at Tuesday 09:30 with its stop 40 ticks under and target 20 over, then 25 minutes on.</summary>
    private static LabAccountView BuyAndRun(LabSession session)
    {
        session.Trade((account, i) => account.SubmitEntry(i, new LabOrderRequest("buy", "market", 1, null, 17_990.00, 18_005.00)), LabTimeframe.M1);
        // Tuesday climbs a tick a minute, so the 18 005.00 target (72 020 ticks) is reached about
        // 20 minutes after 09:30, inside the 25-minute move.
        session.Move(25, false, null);
        return session.Account(LabTimeframe.M5);
    }

    [Fact]
    public void FuturesSession_StartsAtTheOpen_MovesAndGoesToADate()
    {
        var session = Start();
        Assert.Equal(NewYork(Tuesday, 9, 30), session.Cursor().CursorMs);
        Assert.Equal("MNQH24", session.Cursor().Contract);

        Assert.Equal(NewYork(Tuesday, 9, 35), session.Move(5, false, null).CursorMs);
        // Forward moves stop at the end of the until date; back moves stop at the tape's start.
        var end = session.Move(100_000, false, Tuesday);
        Assert.Equal(("2024-03-05", false), (end.TradingDate, end.AtEnd));
        Assert.Equal("2024-03-06", session.Move(1, false, null).TradingDate);
        Assert.True(session.Move(-100_000, false, null).AtStart);
        var there = session.GoTo(LabSession.DefaultStartMs(Wednesday), false);
        Assert.Equal((NewYork(Wednesday, 9, 30), "2024-03-06"), (there.CursorMs, there.TradingDate));
    }

    [Fact]
    public void Bars_TwoTimeframesCutAtTheCursor_WithBollinger()
    {
        var session = Start();
        session.Move(2, false, null);

        // Ten one-minute bars ending at the cursor, with a three-bar Bollinger band at two
        // deviations.
        var m1 = session.Bars(LabTimeframe.M1, 10, null, new LabIndicators(Bollinger: new BollingerSpec(3, 2)), null, []);
        Assert.Equal(10, m1.Bars.Count);
        Assert.Equal((NewYork(Tuesday, 9, 32), false, true), (m1.Bars[^1].T, m1.LastIsForming, m1.MoreHistory));
        Assert.Equal(18_000.50, m1.Bars[^1].C);
        // Closes 72 000, 72 001, 72 002 ticks: mean 18 000.25.
        Assert.Equal(18_000.25, m1.Series.Single(s => s.Name == "bb-mid").V[^1]!.Value, 6);

        // The cursor at 09:32 cuts the 09:30 five-minute bar after three minutes. Its open is 72
        // 000 ticks, its high is 72 003 (18 000.75), its close is 72 002, and its volume is 3 × 10
        // = 30.
        var m5 = session.Bars(LabTimeframe.M5, 600, null, null, null, [ProfileKind.Day]);
        var last = m5.Bars[^1];
        Assert.True(m5.LastIsForming);
        Assert.Equal((NewYork(Tuesday, 9, 30), 18_000.00, 18_000.75, 18_000.50, 30L), (last.T, last.O, last.H, last.C, last.V));
        Assert.True(m5.Bars[^2].T == NewYork(Tuesday, 9, 25));
        // The day profile for the cursor's day is marked current.
        Assert.Contains(m5.Profiles!, p => p.Kind == "day" && p.Current);
    }

    [Fact]
    public void MarketOrder_FillsAndHitsItsTarget_UndoNeedsLeave()
    {
        var session = Start();
        var view = BuyAndRun(session);

        var trade = Assert.Single(view.Trades);
        Assert.Equal(("long", "Target", false, true), (trade.Side, trade.ExitReason, trade.Open, trade.Hand));
        // The fill is 72 001 ticks, one tick above the 09:30 close.
        Assert.Equal(18_000.25, trade.EntryPrice);
        Assert.True(trade.Net > 0 && view.Balance == 50_000m + trade.Net && view.Position is null);
        Assert.Equal(2, view.Markers.Count);
        Assert.Equal(NewYork(Tuesday, 9, 30), view.Markers.Single(m => m.IsEntry).T);

        // The cursor is at 09:55, so 30 minutes back lands at 09:25, before the entry. The move is
        // refused and reports one action and that target.
        var refused = Assert.Throws<LabUndoRequiredException>(() => session.Move(-30, false, null));
        Assert.Equal((1, NewYork(Tuesday, 9, 25)), (refused.Actions, refused.TargetMs));
        Assert.Equal(1, session.Account(LabTimeframe.M1).Actions);
        // With leave set, the same move goes through and drops the journal: the account is no
        // longer started and has no trades.
        session.Move(-30, true, null);
        Assert.Equal((false, 0), (session.Account(LabTimeframe.M1).Started, session.Account(LabTimeframe.M1).Trades.Count));
    }

    [Fact]
    public void Orders_RefusedAfterTheCutoff()
    {
        var session = Start();
        // 16:50 is past the 16:45 cutoff. The refusal names it, and no action is recorded.
        session.GoTo(NewYork(Tuesday, 16, 50), false);
        var late = Assert.Throws<LabTradingException>(() => session.Trade((a, i) => a.SubmitEntry(i, new LabOrderRequest("sell", "market", 1, null, 18_200.00, null)), LabTimeframe.M1));
        Assert.Contains("16:45", late.Message);
        Assert.Equal(0, session.Account(LabTimeframe.M1).Actions);
    }

    [Fact]
    public void Snapshot_RestoresCursorAndJournal_InANewSession()
    {
        var session = Start();
        var before = BuyAndRun(session);
        var id = Guid.NewGuid();
        new LabStore(Store).Save(id, session);

        // As LabCatalog.Find does after a restart: a session at minute 0, then the saved one put back.
        var restored = Start();
        restored.GoTo(0, false);
        restored.Restore(new LabStore(Store).Load(id)!);
        var after = restored.Account(LabTimeframe.M5);
        Assert.Equal(session.Cursor().CursorMs, restored.Cursor().CursorMs);
        Assert.Equal(before.Trades, after.Trades);
        Assert.Equal(before.Balance, after.Balance);
        // This cursor is a day before Monday's New York midnight, earlier than the first stored
        // minute (Monday's session opens the evening before), so Restore rejects the snapshot.
        Assert.Throws<ArgumentException>(() => restored.Restore(new LabSnapshot(LabSnapshot.CurrentVersion, "MNQ", NewYork(Monday, 0, 0) - 86_400_000L, true, [])));
    }

    [Fact]
    public void CoinSession_TradesOnABinanceAccount()
    {
        // Two UTC days of BTCUSDT minutes at 100 000 USDT, stored as the crypto import leaves them.
        var store = new CryptoStore(Data);
        var day = new DateOnly(2025, 1, 7);
        // Starting at midnight UTC of 6 January, 2 × 1440 minutes cover 6 and 7 January. Prices
        // are fixed-point with eight decimals, so 100_000_00000000 is 100 000 USDT.
        var minutes = Enumerable.Range(0, 2 * 1440).Select(m => new CryptoBar(CryptoStore.DayStartMs(day.AddDays(-1)) + m * Minute,
            100_000_00000000, 100_001_00000000, 99_999_00000000, 100_000_00000000, 5_000_000, 2_000_000, 10)).ToArray();
        store.WriteMonth("BTCUSDT", 2025, 1, minutes);
        // The manifest gives the symbol's price and quantity decimals.
        new SymbolManifest { Symbol = "BTCUSDT", PriceDecimals = 1, QtyDecimals = 3 }.Save(store.ManifestPath("BTCUSDT"));

        var (_, session) = new LabCatalog(Data, Store).Start("BTCUSDT", day);
        // Sets a 5 000 USDT deposit at leverage 5. The view then shows binance rules and no reason
        // the account cannot trade.
        var view = session.Trade((a, _) => a.SetCoinAccount(new LabCoinAccount(5_000m, 5, 0.0002m)), LabTimeframe.M1);
        Assert.Equal((5_000m, 5, "binance", (string?)null), (view.Coin!.Deposit, view.Coin.Leverage, view.Rules!.Kind, view.CannotTrade));
        // A futures prop profile is refused on a coin session.
        Assert.Throws<LabTradingException>(() => session.Trade((a, _) => a.SetProfile(FuturesTester.Engine.Risk.AccountProfile.LucidFlex50k), LabTimeframe.M1));

        session.Trade((a, i) => a.SubmitEntry(i, new LabOrderRequest("buy", "market", 10, null, 99_000.0, null)), LabTimeframe.M1);
        session.Move(2, false, null);
        view = session.Account(LabTimeframe.M1);
        Assert.Equal(("long", 10), (view.Position!.Side, view.Position.Quantity));
        // After the fill, the coin view charges both margin and fees.
        Assert.True(view.Coin!.PositionMargin > 0 && view.Coin.Fees > 0);
    }

    [Fact]
    public async Task VoiceNote_AddedThroughDictation_TextChanged_Deleted()
    {
        var notes = new LabVoiceNotes(Path.Combine(Store, "vnotes"));
        const string key = "day/2024-03-05";
        // A browser-like recording: spoken words in Ogg Opus.
        var recording = Path.Combine(_dir, "note.ogg");
        // ffmpeg's lavfi flite source speaks the sentence and encodes it as Ogg Opus. The test
        // needs an ffmpeg with flite and libopus on the path.
        using (var ffmpeg = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "flite=text='buy the breakout at the high'", "-c:a", "libopus", recording]))
            await ffmpeg.WaitForExitAsync();

        var note = await notes.Add(key, await File.ReadAllBytesAsync(recording), null, default);
        Assert.NotEmpty(note.Text);
        // The stored audio starts with a RIFF header, so the note keeps a WAV file rather than the
        // uploaded Ogg bytes.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(notes.AudioPath(note.Id)!), 0, 4));
        // Bytes that are no sound are refused with words for the trader, and nothing is stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => notes.Add(key, "not a sound"u8.ToArray(), null, default));

        // SetText trims the surrounding spaces.
        Assert.Equal("my own words", notes.SetText(note.Id, "  my own words ").Text);
        Assert.Equal("my own words", Assert.Single(notes.For(key)).Text);
        // Deleting a note removes it from the key's list and also removes its audio path.
        notes.Delete(note.Id);
        Assert.Empty(notes.For(key));
        Assert.Null(notes.AudioPath(note.Id));
    }
}
