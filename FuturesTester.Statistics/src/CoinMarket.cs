using FuturesTester.Data.Crypto;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

/// <summary>
/// Биржевой рынок одной монеты и готовый набор настроек для прогонов: поминутки, бессрочка, лента сделок,
/// проскальзывание и комиссии биржи, маржа, деньги и параметры монеты из этого запуска.
/// Оболочки берут готовый рынок, а не собирают его сами — так параметры
/// «как на бирже» в проверку и в прогон монеты приходят из одного места и не расходятся.
/// </summary>
public sealed record CoinMarket(
    CoinData Coin,
    ContinuousSeries Series,
    CoinTape? Tape,
    RunSettings Settings)
{
    /// <summary>Проскальзывание на вход и выход, доля цены — 0,01 %.</summary>
    public static readonly decimal DefaultSlippageRate = 0.0001m;

    /// <summary>Размер виртуального счёта по умолчанию, USDT.</summary>
    public static readonly decimal DefaultDeposit = 10_000m;

    /// <summary>Ступени биржевой маржи монеты; null — биржевая маржа не считается.</summary>
    public CoinBrackets? Brackets { get; init; }

    /// <summary>Почему биржевая маржа не считается; null — считается.</summary>
    public string? NoMarginWhy { get; init; }

    /// <summary>Пропуски в истории фандинга за период.</summary>
    public IReadOnlyList<string> FundingGaps { get; init; } = [];

    /// <summary>Загружает минутки, бессрочку и ленту за период, собирает стакан, проскальзывание, комиссии,
    /// маржу и деньги. Данных нет, или у пары нет записей за период — исключение с причиной.</summary>
    public static CoinMarket Load(string dataRoot, string symbol, DateOnly from, DateOnly to, bool withTape = true,
        decimal slippageRate = 0.0001m, PercentFees? fees = null,
        int leverage = 10, decimal deposit = 10_000m)
    {
        // Account inputs are checked before anything is read from the store, so a bad deposit or
        // leverage fails fast. Slippage is passed as null because Money checks it again.
        CheckAccount(deposit, leverage, null);
        var store = new CryptoStore(dataRoot);
        // Бары берём с прогревом перед запрошенным периодом.
        var warmupFrom = SegmentedRunner.WarmupStart(from);
        // Bars are loaded from the warmup start, not from the requested start, so the first
        // requested day already has history behind it.
        var coin = CoinData.Load(store, symbol, warmupFrom, to);
        // Fails when there are no days at all, and also when every loaded day has an empty bar
        // array. The message shows the warmup range, not only the requested one.
        if (coin.Days.Count == 0 || coin.Days.All(d => d.Bars.Length == 0))
            throw new ArgumentException($"{symbol}: нет минуток за {warmupFrom:yyyy-MM-dd}–{to:yyyy-MM-dd}");
        var series = ContinuousSeries.Perpetual(symbol, warmupFrom, to, coin.Days
            .ToDictionary(d => d.Date, d => new PerpetualDay(d.Bars, d.FromExchange, d.QuietMinutesMs)));
        // The tape is optional. With withTape false, RunSettings later gets a null Tape.
        var tape = withTape ? new CoinTape(store, coin) : null;
        var (settings, brackets, noMarginWhy, gaps) = Money(store, coin, warmupFrom, to, from, tape,
            slippageRate, fees, leverage, deposit);
        return new CoinMarket(coin, series, tape, settings) { Brackets = brackets, NoMarginWhy = noMarginWhy, FundingGaps = gaps };
    }

    /// <summary>
    /// Денежные настройки прогона монеты: счёт, лента, проскальзывание, комиссии биржи, шаг по деньгам,
    /// биржевые лимиты (когда параметры монеты известны), фандинг и изолированная маржа.
    /// Если нет ступеней маржи монеты или комиссии ликвидации — биржевая маржа не считается
    /// (в ответе CoinBrackets = null и NoMarginWhy с причиной).
    /// </summary>
    public static (RunSettings Settings, CoinBrackets? Brackets, string? NoMarginWhy, IReadOnlyList<string> FundingGaps)
        Money(CryptoStore store, CoinData coin, DateOnly start, DateOnly to, DateOnly from, CoinTape? tape,
            decimal slippageRate = 0.0001m, PercentFees? fees = null,
            int leverage = 10, decimal deposit = 10_000m)
    {
        // This repeats the slippage range check that Load skips, because Money can also be called
        // directly.
        CheckAccount(deposit, leverage, slippageRate);
        var symbol = coin.Symbol;
        var account = AccountProfile.BinanceFutures(deposit);
        var brackets = MarginBrackets.Latest(store, symbol);

        // Margin is modelled only when both the brackets and the coin's liquidation fee exist. The
        // first missing one decides the reason text.
        var marginWhy = brackets == null ? $"ступеней маржи {symbol} нет (снимок биржи не сохранён или монеты в нём нет) — ликвидация не считается"
            : coin.LiquidationFeeRate == null ? $"параметры биржи {symbol} не известны (нет комиссии ликвидации) — ликвидация не считается"
            : null;
        IsolatedMargin? margin = null;
        if (marginWhy == null)
        {
            var mark = MarkSeries.Load(store, symbol, start, to);
            // The null-forgiving operators rely on marginWhy being null, which was only possible
            // with both brackets and LiquidationFeeRate non-null.
            margin = new IsolatedMargin(leverage, brackets!.Tiers, coin.LiquidationFeeRate!.Value, account.InitialBalance, mark.At);
        }

        var rates = FundingSchedule.Load(store, symbol, start, to);

        // Пропуски фандинга ищем от первого бара запрошенного окна до последнего бара.
        var firstDay = coin.Days.FirstOrDefault(d => d.Date >= from && d.Bars.Length > 0) ?? coin.Days.First(d => d.Bars.Length > 0);
        // The window starts at the first non-empty day on or after from. If no such day exists, it
        // falls back to the first non-empty day of the warmup.
        var totalFrom = firstDay.Bars[0].OpenTimeMs;
        // Last and First throw when no day has bars. Load rules this out, but a direct caller of
        // Money must ensure it.
        var totalBars = coin.Days.Last(d => d.Bars.Length > 0).Bars;
        var totalTo = totalBars[^1].OpenTimeMs;
        var fundingGaps = FundingSchedule.Gaps(rates, totalFrom, totalTo);
        OrderLimits limits(long ms) => coin.LimitsAt(ms);
        // Limits are supplied only once the coin's exchange parameters are known. Otherwise
        // LimitsAt stays null.
        var settings = new RunSettings(symbol, coin.Instrument, 0m, 0, 0,
            DailyLossMode: DailyLossMode.Research,
            Account: account,
            OrderStepAt: coin.StepAt,
            Tape: tape == null ? null : tape.NewReader,
            Fees: fees ?? PercentFees.BinanceRegular,
            SlippageRate: slippageRate,
            LimitsAt: coin.ParamsKnownFrom == null ? null : limits, // из бирже-эры параметры монеты из снимка дата на дату
            Fundings: rates, Margin: margin);
        // Brackets are returned only when margin is modelled, so a caller never sees brackets
        // alongside a non-null reason.
        return (settings, marginWhy == null ? brackets : null, marginWhy, fundingGaps);
    }

    /// <summary>Проверка параметров виртуального счёта: плечо 1–125, депозит больше 0 и не больше миллиарда USDT,
    /// проскальзывание 0–5 % (null — не проверять). Ошибка — ArgumentException с понятным текстом.</summary>
    public static void CheckAccount(decimal deposit, int leverage, decimal? slippageRate)
    {
        // Bounds are inclusive. Leverage 1 and 125 pass, and a deposit of exactly 1,000,000,000
        // passes.
        if (leverage is < 1 or > 125) throw new ArgumentException($"Плечо {leverage}× — от 1 до 125");
        if (deposit is <= 0 or > 1_000_000_000m) throw new ArgumentException($"Депозит {deposit} USDT — больше 0 и не больше миллиарда");
        // A null slippage skips this check, because both comparisons are false for null.
        if (slippageRate is < 0 or > 0.05m) throw new ArgumentException($"Проскальзывание {slippageRate * 100}% — от 0 до 5 %");
    }

    /// <summary>
    /// Те же настройки под другой счёт: депозит, проскальзывание, а у биржевой маржи — плечо и баланс.
    /// </summary>
    public static RunSettings WithAccount(RunSettings settings, decimal deposit, int leverage, decimal slippageRate)
    {
        CheckAccount(deposit, leverage, slippageRate);
        var margin = settings.Margin;
        return settings with
        {
            Account = AccountProfile.BinanceFutures(deposit), SlippageRate = slippageRate,
            Margin = margin == null ? null : margin with { Leverage = leverage, Balance = deposit },
        };
    }
}
