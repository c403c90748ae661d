/*
 * Describes the rules of a trading account: starting balance, optional loss limits, profit target,
 * best-day rule, contract cap and session cutoffs. It provides ready-made presets and a parser
 * that builds a profile from request key/value pairs. TradeRulesOnly derives a copy without the
 * limits, and Canonical turns a profile into a comparable text fingerprint. A null optional value
 * means that rule is off.
 */
using System.Globalization;

namespace FuturesTester.Engine.Risk;

public sealed record AccountProfile(
    string Name,
    decimal InitialBalance,
    decimal? DailyLossLimit,
    decimal? MaxLossAmount,
    bool TrailingMll,
    decimal? MllLockBalance,
    decimal? ProfitTarget,
    decimal? ConsistencyShare,
    int? MaxContracts,
    TimeOnly? CutoffTime,
    TimeOnly? CutoffUtc = null,
    bool AroundTheClock = false)
{
    /// <summary>
    /// Invariant culture keeps number and time formatting and parsing independent of the thread's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static AccountProfile LucidFlex50k { get; } = new(
        "Lucid Flex 50K",
        LucidFlex50kRisk.InitialBalance,
        LucidFlex50kRisk.DailyLossLimit,
        LucidFlex50kRisk.MaxLossAmount,
        TrailingMll: true,
        MllLockBalance: LucidFlex50kRisk.LockedMllBalance,
        ProfitTarget: LucidFlex50kRisk.ProfitTarget,
        ConsistencyShare: 0.5m,
        MaxContracts: LucidFlex50kRisk.MaxMicroContracts,
        CutoffTime: new TimeOnly(16, 45, 0));

    /// <summary>
    /// Sets no limits or cutoff and is the only preset that turns AroundTheClock on.
    /// </summary>
    public static AccountProfile BinanceFutures(decimal initialBalance = 10_000m)
        => new("Binance фьючерсы", initialBalance,
            DailyLossLimit: null, MaxLossAmount: null, TrailingMll: false, MllLockBalance: null,
            ProfitTarget: null, ConsistencyShare: null, MaxContracts: null, CutoffTime: null, AroundTheClock: true);

    public static AccountProfile Unlimited(decimal initialBalance = 50_000m)
        => new("Чистая стратегия (без правил счёта)", initialBalance,
            DailyLossLimit: null, MaxLossAmount: null, TrailingMll: false, MllLockBalance: null,
            ProfitTarget: null, ConsistencyShare: null, MaxContracts: null, CutoffTime: null);

    /// <summary>То же правило счёта без дневного и общего лимитов, цели и правила лучшего дня.</summary>
    public AccountProfile TradeRulesOnly => this with
    {
        Name = Name + ": только правила сделок",
        DailyLossLimit = null,
        MaxLossAmount = null,
        TrailingMll = false,
        MllLockBalance = null,
        ProfitTarget = null,
        ConsistencyShare = null
    };

    /// <summary>Отпечаток параметров счёта.</summary>
    public string Canonical
    {
        // Fields always appear in the same order, and a null value becomes "-". The Name is not
        // part of the fingerprint, so two profiles that differ only by name match. For example,
        // Unlimited() gives "50000|-|-|fixed|-|-|-|-|-".
        get
        {
            const System.Char SEPARATOR = '|';

            String[] parts =
            [
                InitialBalance.ToString(Inv),
                DailyLossLimit?.ToString(Inv) ?? "-",
                MaxLossAmount?.ToString(Inv) ?? "-",
                TrailingMll ? "trail" : "fixed",
                MllLockBalance?.ToString(Inv) ?? "-",
                ProfitTarget?.ToString(Inv) ?? "-",
                ConsistencyShare?.ToString(Inv) ?? "-",
                MaxContracts?.ToString(Inv) ?? "-",
                CutoffTime?.ToString("HH:mm", Inv) ?? "-"
            ];

            // The UTC cutoff and 24/7 segments are added only when set, so profiles that leave
            // them at their defaults end after the nine base fields.
            return String.Join(SEPARATOR, parts)
                + (CutoffUtc is { } cutoff ? "|utc " + cutoff.ToString("HH:mm", Inv) : "")
                + (AroundTheClock ? "|24/7" : "");
        }
    }

    public static AccountProfile FromRequest(IReadOnlyDictionary<String, String> p)
    {
        // Returns the trimmed value, or null when the dictionary is null, the key is missing or
        // the value is blank.
        String Word(String key) => p != null && p.TryGetValue(key, out var v) && !String.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        Decimal? Amount(String key, String what, Boolean required = false, Decimal? def = null)
        {
            var v = Word(key);
            if (v == null) return def;
            // A comma is read as a decimal point, so "1200,5" gives 1200.5. Zero and negative
            // values are rejected, and a missing key returns def.
            if (!Decimal.TryParse(v.Replace(',', '.'), NumberStyles.Number, Inv, out var value) || value <= 0)
                throw new ArgumentException($"{what}: число больше нуля, а не «{v}»");
            return value;
        }

        // Profile type is case-insensitive and defaults to the preset when absent.
        var type = (Word("profile") ?? "lucid").ToLowerInvariant();
        if (type == "lucid") return LucidFlex50k;
        if (type == "none")
        {
            // Amount falls back to 50 000 when deposit is absent, so .Value cannot see a null
            // here.
            return Unlimited(Amount("deposit", "Стартовый депозит", def: 50_000m)!.Value);
        }

        if (type != "custom") throw new ArgumentException($"Счёт: lucid, none или custom, а не «{type}»");

        var balance = Amount("deposit", "Стартовый депозит", def: 50_000m)!.Value;
        Decimal? consistency = null;
        if (Word("consistency") is { } c)
        {
            // The share must lie in (0, 1]; for example 0.5 means the best day may be at most half
            // of the total profit.
            if (!Decimal.TryParse(c.Replace(',', '.'), NumberStyles.Number, Inv, out var share) || share <= 0 || share > 1)
                throw new ArgumentException($"Правило лучшего дня: доля от 0 до 1, а не «{c}»");
            consistency = share;
        }

        Int32? contracts = null;
        if (Word("max_contracts") is { } m)
        {
            if (!Int32.TryParse(m, NumberStyles.Integer, Inv, out var count) || count < 1 || count > 10_000)
                throw new ArgumentException($"Максимум контрактов: целое от 1 до 10 000, а не «{m}»");
            contracts = count;
        }

        TimeOnly? cutoff = null;
        if (Word("cutoff") is { } cut)
        {
            // "H:mm" takes a one- or two-digit hour but two-digit minutes, so "9:30" and "16:45"
            // parse and "9:3" fails.
            if (!TimeOnly.TryParseExact(cut, "H:mm", Inv, DateTimeStyles.None, out var t))
                throw new ArgumentException($"Время закрытия: часы:минуты по Нью-Йорку (например 16:45), а не «{cut}»");
            cutoff = t;
        }

        var mllMode = (Word("mll_mode") ?? "fixed").ToLowerInvariant();
        if (mllMode is not ("fixed" or "trailing")) throw new ArgumentException($"Лимит счёта: fixed или trailing, а не «{mllMode}»");

        // Amounts that are absent stay null, which switches that limit off. A custom profile never
        // sets a UTC cutoff or 24/7 trading.
        return new AccountProfile("Свой счёт", balance,
            Amount("daily_limit", "Дневной лимит"), Amount("max_loss", "Лимит счёта"),
            TrailingMll: mllMode == "trailing", MllLockBalance: Amount("mll_lock", "Баланс, где лимит перестаёт тянуться"),
            ProfitTarget: Amount("target", "Цель"), ConsistencyShare: consistency,
            MaxContracts: contracts, CutoffTime: cutoff, CutoffUtc: null);
    }
}
