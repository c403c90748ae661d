using System.Diagnostics;
using System.Text.Json;
using FuturesTester.Data.Calendar;
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Import;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.MotiveWave;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Sessions;
using FuturesTester.Tests.Data;

namespace FuturesTester.Tests.Cli;

/// <summary>
/// A small world for the console program in a temp folder: store minutes (source cqg) of MNQ and MGC
/// for every session from 2019-12-02 to 2020-01-31, a random walk with a jump and a turn after each
/// Fed decision; the news calendar beside the store; ticks of MNQH20 on 2020-02-03;
/// a MotiveWave cache folder CQG/MNQH20 with a stored hour, one minute changed; and ten days of
/// BTCUSDT minutes in the crypto store.
/// </summary>
internal sealed class CliInputs : IDisposable
{
    public static readonly DateOnly First = new(2019, 12, 2), Last = new(2020, 1, 31), TickDay = new(2020, 2, 3);
    public static readonly DateOnly CoinFrom = new(2025, 1, 1);
    public const string Coin = "BTCUSDT";
    public static readonly ContractSymbol Mnqh20 = new("MNQ", 'H', 2020);
    private const long Minute = SessionCalendar.MinuteMs;
    /// <summary>The Fed decisions of the calendar, at 14:00 New York.</summary>
    private static readonly DateOnly[] Decisions = [new(2019, 12, 11), new(2020, 1, 29)];

    public string Dir { get; }
    public string Data => Path.Combine(Dir, "data");
    public string Reports => Path.Combine(Dir, "reports");
    public string Cache => Path.Combine(Dir, "cache");

    public CliInputs()
    {
        Dir = Directory.CreateTempSubdirectory("ft-cli-").FullName;
        var store = new DataStore(Data);
        foreach (var (root, price) in new[] { ("MNQ", 35_000), ("MGC", 15_000) })
            foreach (var (contract, bars) in Walk(root, price))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(store.BarPath("cqg", contract))!);
                BarFile.Write(store.BarPath("cqg", contract), bars);
            }
        WriteNews(Path.Combine(Dir, "news", "us-calendar.json"));
        WriteTicks(store);
        WriteCache();
        WriteCoin(new CryptoStore(Data));
    }

    /// <summary>The options every command gets: root, store, cache and reports of this world, and its dates.</summary>
    public string[] Args(string command, params string[] more) =>
        [command, "--root", "MNQ", "--data", Data, "--cache", Cache, "--reports", Reports,
         "--from", "2020-01-02", "--to", "2020-01-31", .. more];

    /// <summary>Every minute of each session of the front contract; seeded by date, so the same each time.</summary>
    private static Dictionary<ContractSymbol, List<Bar>> Walk(string root, int price)
    {
        var calendar = SessionCalendar.ForRoot(root);
        var result = new Dictionary<ContractSymbol, List<Bar>>();
        for (var date = First; date <= Last; date = date.AddDays(1))
        {
            if (calendar.Get(date) is not { } session) continue;
            var contract = ContractRollCalendar.Front(root, date, calendar);
            if (!result.TryGetValue(contract, out var list)) result[contract] = list = [];
            var random = new Random(date.DayNumber);
            long? fomc = Decisions.Contains(date) ? TradingCalendar.NewYorkToUtcMs(date.ToDateTime(new TimeOnly(14, 0))) : null;
            for (var t = session.OpenMs; t < session.CloseMs; t += Minute)
            {
                if (!SessionCalendar.Contains(session, t)) continue;
                // A decision: 8 ticks a minute up for 5 minutes, then 6 a minute down from 14:15 to 14:45.
                long after = t - (fomc ?? long.MinValue / 2);
                int push = after >= 0 && after < 5 * Minute ? 8 : after >= 15 * Minute && after < 45 * Minute ? -6 : 0;
                int open = price;
                price += random.Next(-3, 4) + push;
                list.Add(new Bar(t, open, Math.Max(open, price) + random.Next(0, 3), Math.Min(open, price) - random.Next(0, 3), price, random.Next(1, 40)));
            }
        }
        return result;
    }

    /// <summary>Fed decisions at 14:00, payrolls and CPI at 08:30, weekly claims on Thursdays (New York).</summary>
    private static void WriteNews(string path)
    {
        var events = new List<object>();
        void Add(string title, DateTime ny, double actual, double forecast) => events.Add(new
        {
            id = $"{title}-{ny:yyyyMMdd}", timeMs = TradingCalendar.NewYorkToUtcMs(ny), title, indicator = "",
            importance = 1, actual, forecast, previous = forecast, period = (string?)null, unit = (string?)null,
        });
        foreach (var date in Decisions)
            Add("Fed Interest Rate Decision", date.ToDateTime(new TimeOnly(14, 0)), 1.75, 1.75);
        Add("Non Farm Payrolls", new DateTime(2019, 12, 6, 8, 30, 0), 266, 180);
        Add("Non Farm Payrolls", new DateTime(2020, 1, 10, 8, 30, 0), 145, 160);
        Add("Core Inflation Rate MoM", new DateTime(2019, 12, 11, 8, 30, 0), 0.2, 0.2);
        Add("Core Inflation Rate MoM", new DateTime(2020, 1, 14, 8, 30, 0), 0.1, 0.2);
        var claims = 210.0;
        for (var d = new DateTime(2019, 12, 5, 8, 30, 0); d < new DateTime(2020, 2, 1); d = d.AddDays(7))
            Add("Initial Jobless Claims", d, claims += 7, 215);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(events));
    }

    /// <summary>Every minute of BTCUSDT from 2025-01-01 to 2025-01-10 (UTC), a random walk on a 0.1 grid.</summary>
    private static void WriteCoin(CryptoStore store)
    {
        const long unit = 10_000_000; // 0.1 in 10⁻⁸
        var random = new Random(2025);
        long price = 950_000 * unit, start = CryptoStore.DayStartMs(CoinFrom);
        var bars = new List<CryptoBar>();
        for (long t = start; t < start + 10 * 1440 * CryptoStore.MsPerMinute; t += CryptoStore.MsPerMinute)
        {
            long open = price;
            price += random.Next(-20, 21) * unit;
            bars.Add(new CryptoBar(t, open, Math.Max(open, price) + random.Next(0, 5) * unit, Math.Min(open, price) - random.Next(0, 5) * unit,
                price, random.Next(1, 500) * 100_000, 0, 10));
        }
        store.WriteMonth(Coin, 2025, 1, bars);
        new SymbolManifest { Symbol = Coin, PriceDecimals = 1, QtyDecimals = 3 }.Save(store.ManifestPath(Coin));
    }

    /// <summary>Ten minutes of trades of MNQH20 from 09:30 New York on the trading day after the stored minutes.</summary>
    private static void WriteTicks(DataStore store)
    {
        long start = TradingCalendar.NewYorkToUtcMs(TickDay.ToDateTime(new TimeOnly(9, 30)));
        var ticks = Enumerable.Range(0, 20).Select(i => new Tick(start + i * 30_000, 36_000 + i % 5, 1 + i % 3, 36_000, 36_001, 5, 5,
            i % 2 == 0 ? Aggressor.Buy : Aggressor.Sell)).ToArray();
        var path = store.TickPath("cqg", Mnqh20, TickDay);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        TickFile.Write(path, ticks);
    }

    /// <summary>
    /// The cache week of CQG/MNQH20 holding an hour of the last stored day, the same minutes as the store;
    /// <paramref name="changed"/> gives one minute of it a close a tick higher and 5 more contracts.
    /// </summary>
    public void WriteCache(bool changed = true)
    {
        var tick = (float)Instrument.ByRoot("MNQ").TickSize;
        var stored = BarFile.Read(new DataStore(Data).BarPath("cqg", Mnqh20))[^(60 * 4)..^(60 * 3)];
        var bars = stored.Select(b => new MwBar(b.OpenTimeMs, b.Open * tick, b.High * tick, b.Low * tick, b.Close * tick, b.Volume)).ToArray();
        if (changed)
        {
            var b = bars[30];
            var close = b.Close + tick;
            bars[30] = b with { Close = close, High = Math.Max(b.High, close), Volume = b.Volume + 5 };
        }
        long week = bars[0].OpenTimeMs / MwBarFileReader.WeekMs;
        var folder = Path.Combine(Cache, "CQG", Mnqh20.ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, $"{week}.bar_data1"), CacheFiles.Bars(week * MwBarFileReader.WeekMs, 1, bars));
    }

    /// <summary>Runs the built console program in this folder: its exit code and all it printed.</summary>
    public (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FuturesTester.Cli.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment.Remove("FUTURES_TESTER_LOG_FILE");
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
