/*
 * Tracks one account's risk state across trading days against an AccountProfile. Calls must go
 * StartDay, then any number of Observe calls with current equity, then CloseDay, and the cycle
 * repeats. Observe flags a daily lock or a permanent breach when equity falls to a floor. CloseDay
 * updates the best-day profit, decides whether the exam is passed, and raises a trailing loss
 * floor.
 */
namespace FuturesTester.Engine.Risk;

public sealed class LucidFlex50kRisk
{
    public const int MaxMicroContracts = 40;

    public const decimal InitialBalance = 50_000m;
    public const decimal DailyLossLimit = 1_200m;
    public const decimal MaxLossAmount = 2_000m;
    public const decimal TrailLockBalance = 52_100m; // peak 52100 locks +50100
    public const decimal LockedMllBalance = 50_100m;
    public const decimal ProfitTarget = 3_000m;
    public const decimal ConsistencyShare = 0.50m;

    /// <summary>Дата текущей сессии; пуст до <see cref="StartDay"/> и после <see cref="CloseDay"/>.</summary>
    public DateOnly? CurrentDate => _date;

    public LucidFlex50kRisk() : this(AccountProfile.LucidFlex50k) { }

    public LucidFlex50kRisk(AccountProfile profile)
    {
        Profile = profile;
        _highestClosingBalance = profile.InitialBalance;
        // With no loss limit the floor is decimal.MinValue, so Observe can never breach. With the
        // preset, 50 000 − 2 000 gives 48 000.
        MaxLossFloor = profile.MaxLossAmount is { } maxLoss ? profile.InitialBalance - maxLoss : decimal.MinValue;
    }

    public AccountProfile Profile { get; }
    public decimal MaxLossFloor { get; private set; }
    /// <summary>
    /// Measured from the day's opening balance: opening at 50 500 with a 1 200 limit gives 49 300.
    /// </summary>
    public decimal DailyLossFloor => Profile.DailyLossLimit is { } limit ? _dayOpenBalance - limit : decimal.MinValue;
    public Boolean ExamPassed { get; private set; }
    public decimal BestDayProfit => _bestDayProfit;
    /// <summary>
    /// A breach outranks a daily lock.
    /// </summary>
    public RiskOutcome Outcome => _breached ? RiskOutcome.AccountBreached : _dailyLocked ? RiskOutcome.DailyLocked : RiskOutcome.Active;

    public void StartDay(DateOnly date, decimal openingBalance)
    {
        if (_breached) throw new InvalidOperationException("Account is breached");
        if (_date is not null) throw new InvalidOperationException("Previous day has not been closed");
        _date = date;
        _dayOpenBalance = openingBalance;
        _dailyLocked = false;
        // Checking the opening balance flags a day that already starts at or below a floor.
        Observe(openingBalance);
    }

    public RiskOutcome Observe(decimal equity)
    {
        if (_date is null) throw new InvalidOperationException("No trading day is active");
        // Both flags only ever turn on here. The breach stays set, and the daily lock is cleared
        // only by StartDay.
        if (equity <= MaxLossFloor)
            _breached = true;
        if (equity <= DailyLossFloor)
            _dailyLocked = true;
        return Outcome;
    }

    public void CloseDay(decimal closingEquity)
    {
        if (_date is null) throw new InvalidOperationException("No trading day is active");

        Observe(closingEquity);
        if (closingEquity > _highestClosingBalance)
            _highestClosingBalance = closingEquity;

        // Starts at 0, so losing days never lower it.
        _bestDayProfit = Math.Max(_bestDayProfit, closingEquity - _dayOpenBalance);
        var profit = closingEquity - Profile.InitialBalance;
        // Example: target 3 000, profit 3 000, best day 1 600 > 0.5 × 3 000 = 1 500, so the exam
        // is not passed. Once set, ExamPassed is never cleared.
        if (!_breached && Profile.ProfitTarget is { } target && profit >= target
            && !(Profile.ConsistencyShare is { } rule && _bestDayProfit > rule * profit))
            ExamPassed = true;

        // Trailing floor example: a highest close of 51 000 gives 49 000, and a highest close of
        // 53 000 gives min(50 100, 51 000) = 50 100.
        if (Profile.TrailingMll && Profile.MaxLossAmount is { } maxLoss)
            MaxLossFloor = Math.Min(
                Profile.MllLockBalance ?? decimal.MaxValue,
                _highestClosingBalance - maxLoss);
        // Clearing the date makes Observe and CloseDay throw until the next StartDay.
        _date = null;
    }

    private DateOnly? _date;
    private decimal _dayOpenBalance;
    private decimal _highestClosingBalance;
    private Boolean _dailyLocked;
    private Boolean _breached;
    private decimal _bestDayProfit;
}
