using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Risk;

namespace FuturesTester.Statistics;

/// <summary>
/// Replays a sequence pass's trades through an account with <b>real</b> drawdown floors and attempts.
///
/// This re-prices what was <i>actually</i> traded, down to the exact tick each floor sits on and the
/// first trade that would have crossed a daily or maximum loss. Nothing is sampled.
///
/// Trades are grouped by their trading date, so only days on which something was traded are played.
/// </summary>
public static class AccountLayer
{
    public static AccountLayerResult Play(
        IReadOnlyList<TradeRecord> trades,
        AccountProfile profile,
        LayerCosts? costs = null)
    {
        // Only complete trades, or incomplete ones that still carry a minute path, are replayed.
        // Sorting by entry time and then by trade number before grouping keeps each day's trades
        // in the order they were taken, and the days themselves in date order.
        var tradingDays = trades
            .Where(t => t.IsComplete || t.Path is not null && t.Path.Count > 0)
            .OrderBy(t => t.EntryTimeMs)
            .ThenBy(t => t.Number)
            .ToArray()
            .GroupBy(t => t.TradingDate)
            .OrderBy(g => g.Key)
            .ToArray();

        // Lowest mark-to-market of each day, for the existing day-level chart.
        var days = new List<MonteCarloDay>();
        foreach (var day in tradingDays)
        {
            decimal net = 0m, floating = 0m;
            foreach (var trade in day)
            {
                // The floating low is the net realized so far plus this trade's worst open loss.
                // Without a worst open figure, only a losing net counts, so a winner never lowers
                // the day. For example, a net of +200 followed by a trade with a worst open of
                // -500 gives a low of -300.
                floating = Math.Min(floating, net + (trade.WorstOpenDollars ?? Math.Min(0, trade.NetDollars)));
                net += trade.NetDollars;
            }
            // The day's low can never sit above its closing net, so a day that ends down is marked
            // at least that far down.
            days.Add(new MonteCarloDay(day.Key, net, Math.Min(floating, net)));
        }

        var sim = new AccountSim(profile, costs ?? LayerCosts.None);
        foreach (var day in tradingDays)
            sim.PlayDay(day.Key, day.ToArray());
        sim.Finish();

        return new AccountLayerResult(profile, sim.Attempts, sim.Trades, days, sim.DailyLimitDays);
    }
}

/// <summary>
/// One account bought at a known balance.
///
/// <list type="bullet">
///   <item><description>Each new attempt starts from the profile's initial balance with a fresh
///     <see cref="LucidFlex50kRisk"/>.</description></item>
///   <item><description>Equity is traded as a mark-to-market path. Where only a trade's extremes are
///     known (<see cref="TradeRecord.Path"/> is null), the worst open loss is checked against the
///     floors before the realized net is taken.</description></item>
/// </list>
/// </summary>
public sealed class AccountSim
{
    private AccountProfile _profile;
    private LayerCosts _costs;
    private readonly List<AccountAttempt> _attempts;
    private readonly List<LayerTrade> _trades;

    private LucidFlex50kRisk _risk = null!;
    private Attempt? _attempt;
    private int _number;

    public AccountSim(AccountProfile profile, LayerCosts costs)
    {
        _profile = profile;
        _costs = costs;
        _attempts = new();
        _trades = new();
    }

    public IReadOnlyList<AccountAttempt> Attempts =>
        _attempts;

    /// <summary>Every trade offered to the account, in order, with what the account made of it.</summary>
    public IReadOnlyList<LayerTrade> Trades =>
        _trades;

    /// <summary>Number of attempt-days lost to the daily limit, across every attempt.</summary>
    public int DailyLimitDays { get; private set; }

    public AccountDay PlayDay(DateOnly date, IReadOnlyList<TradeRecord> trades)
    {
        // A null attempt means the previous one ended, or none has started yet. The next traded
        // day opens a fresh attempt at the initial balance, with new risk state.
        if (_attempt is null)
        {
            _number++;
            _risk = new LucidFlex50kRisk(_profile);
            _attempt = new(_number, date, _profile.InitialBalance);
        }
        _risk.StartDay(date, _attempt.Balance);

        var opened = _attempt.Balance;
        var deepest = 0m;
        var dailyStopped = false;
        var attemptStopped = false;
        var dataEnded = false;
        AttemptEnd? end;

        foreach (var t in trades)
        {
            // Once the attempt has ended or the data has run out, later trades are recorded as not
            // played. They are neither charged nor counted against the day.
            if (attemptStopped || dataEnded)
            {
                _trades.Add(new(t, 0m, LayerFate.NotPlayed, _number));
                continue;
            }

            // After the daily floor is hit, the rest of the day's trades are blocked, but the
            // attempt goes on to the next day.
            if (dailyStopped)
            {
                _trades.Add(new(t, 0m, LayerFate.Blocked, _number));
                continue;
            }

            var (net, fate, worst) = Trade(t, _attempt.Balance, _risk.DailyLossFloor, _risk.MaxLossFloor);

            // Relative to the day's opening balance.
            deepest = Math.Min(deepest, Math.Min(worst, _attempt.Balance + net) - opened);

            _attempt.Trade(net, worst);

            if (fate == LayerFate.Unknown)
                dataEnded = true;

            if (fate == LayerFate.CutAtDailyLimit || _attempt.Balance <= _risk.DailyLossFloor)
                dailyStopped = true;

            // The risk model sees the lower of the intratrade low and the closing balance, so a
            // drawdown that recovered can still breach the maximum floor.
            var outcome = _risk.Observe(Math.Min(worst, _attempt.Balance));
            if (outcome == RiskOutcome.AccountBreached || _attempt.Balance <= _risk.MaxLossFloor)
            {
                attemptStopped = true;
                // When a cut at the daily floor also crosses the maximum floor, it is relabeled as
                // a maximum loss cut, because that is the one that ends the attempt.
                if (fate == LayerFate.CutAtDailyLimit)
                    fate = LayerFate.CutAtMaxLoss;
            }

            _trades.Add(new(t, net, fate, _number));
        }

        if (dailyStopped)
        {
            DailyLimitDays++;
            _attempt.DailyLimitDays++;
        }

        _attempt.To = date;

        // Days cut short by the end of the attempt or by a gap in the data are not closed in the
        // risk model.
        if (!attemptStopped && !dataEnded)
            _risk.CloseDay(_attempt.Balance);

        // A maximum loss breach takes priority over a data interruption, and either one takes
        // priority over a pass. When end stays null, the attempt carries on into the next day.
        if (attemptStopped || _risk.Outcome == RiskOutcome.AccountBreached)
            end = AttemptEnd.MaxLossBreached;
        else if (dataEnded)
            end = AttemptEnd.InterruptedByData;
        else if (_risk.ExamPassed)
            end = AttemptEnd.Passed;
        else
            end = null;

        var pnl = _attempt.Balance - opened;

        if (end is { } e)
        {
            _attempts.Add(_attempt.Close(e));
            _attempt = null;
        }

        return new(end, dailyStopped, pnl, deepest, dataEnded);
    }

    public void Finish()
    {
        // The history ended mid-attempt, so this is not a completed run.
        if (_attempt is not null)
        {
            // An attempt still open when the trades run out is closed as having reached the end,
            // not as passed or failed.
            _attempts.Add(_attempt.Close(AttemptEnd.ReachedEnd));
            _attempt = null;
        }
    }

    private (decimal Net, LayerFate Fate, decimal Deepest) Trade(
        TradeRecord t,
        decimal balance,
        decimal dailyFloor,
        decimal maxFloor)
    {
        var path = t.Path;
        // With no minute path, the trade is judged only from its worst open loss and its net.
        if (path is null || path.Count == 0)
            return Scalar(t, balance, dailyFloor, maxFloor);

        var side = (int)t.Side;
        var entry = t.EntryPriceTicks;
        var slippage = _costs.SlippageTicks;

        var deepest = balance;
        LayerFate? forced = null;

        for (var i = 0; i < path.Count; i++)
        {
            var m = path[i];

            // A floor crossed at the previous minute's adverse extreme is closed at this minute's open.
            if (forced is { } fate)
            {
                // The forced exit is a market order at this minute's open, with market slippage
                // set against the position.
                var marketFill = m.Open - side * _costs.MarketSlippageTicks;
                var marketNet = m.RealizedSinceEntry + (marketFill - entry) * side * m.Remaining * _costs.TickValue - _costs.CommissionPerSide * m.Remaining;
                return (marketNet, fate, Math.Min(deepest, balance + marketNet));
            }

            var equity = balance + m.RealizedSinceEntry;

            // A floor expressed as a price level the engine would have been told to exit at. Ceiling
            // rather than floor so the close is not crossed by a fraction of a tick.
            int? Level(decimal floor)
            {
                if (floor == decimal.MinValue || m.Remaining <= 0 || _costs.TickValue <= 0m)
                    return null;
                // This is the number of adverse ticks from entry until equity reaches the floor.
                // Ceiling rounds it up to a whole tick. For example, with 250 of equity above the
                // floor, a tick value of 5 and 2 contracts remaining, the exit sits 25 ticks from
                // entry.
                var ticks = (int)Math.Ceiling((equity - floor) / (_costs.TickValue * m.Remaining));
                return checked(entry - side * ticks);
            }

            int? dailyExit = Level(dailyFloor), maxExit = Level(maxFloor);

            // Of the two floors, the nearer one applies: the higher price for a long and the lower
            // for a short.
            int? exit = dailyExit is not null && maxExit is not null
                ? (side > 0 ? Math.Max(dailyExit.Value, maxExit.Value) : Math.Min(dailyExit.Value, maxExit.Value))
                : dailyExit ?? maxExit;

            // A tie between the two levels is labeled as the daily cut.
            var byDaily = exit is not null && exit == dailyExit;

            // A floor exit only matters when it sits closer to the market than the trade's own
            // stop. Otherwise the stop fills first.
            if (exit is not null && (side > 0 ? exit > m.StopTicks : exit < m.StopTicks))
            {
                if (side > 0 ? m.Low <= exit : m.High >= exit)
                {
                    // An exit already in place at the minute's open fills at the open when price gapped through it.
                    var fill = (m.ExistedAtOpen ? side > 0 ? Math.Min(m.Open, exit.Value) : Math.Max(m.Open, exit.Value) : exit.Value) - side * slippage;
                    var net = m.RealizedSinceEntry + (fill - entry) * side * m.Remaining * _costs.TickValue - _costs.CommissionPerSide * m.Remaining;

                    return (net, byDaily ? LayerFate.CutAtDailyLimit : LayerFate.CutAtMaxLoss, Math.Min(deepest, balance + net));
                }
            }

            var worst = side > 0 ? m.Low : m.High;

            // A minute already closed by its own stop is not marked at its extreme.
            if (!m.Stopped)
                deepest = Math.Min(deepest, equity + (worst - entry) * side * m.Remaining * _costs.TickValue);

            if (i + 1 < path.Count)
            {
                var n = path[i + 1];
                // The next minute's realized amount and remaining quantity are applied at this
                // minute's adverse extreme. A floor crossed here triggers a forced exit at the
                // next open.
                var atAdverse = balance + n.RealizedSinceEntry + (worst - entry) * side * n.Remaining * _costs.TickValue;
                deepest = Math.Min(deepest, atAdverse);
                if (atAdverse <= dailyFloor)
                    forced = LayerFate.CutAtDailyLimit;
                else if (atAdverse <= maxFloor)
                    forced = LayerFate.CutAtMaxLoss;
            }
        }

        // An incomplete trade whose path ends without a cut has no known outcome, and that ends
        // the attempt's data.
        if (!t.IsComplete)
            return (t.NetDollars, LayerFate.Unknown, Math.Min(deepest, balance + t.NetDollars));

        return (t.NetDollars, LayerFate.Taken, Math.Min(deepest, balance + t.NetDollars));
    }

    private (decimal Net, LayerFate Fate, decimal Deepest) Scalar(
        TradeRecord t,
        decimal balance,
        decimal dailyFloor,
        decimal maxFloor)
    {
        var halfFees = _costs.CommissionPerSide * t.Quantity;
        var exitSlippage = _costs.SlippageTicks * t.Quantity * _costs.TickValue;

        var atAdverse = balance + (t.WorstOpenDollars ?? Math.Min(0m, t.NetDollars));
        var byDaily = atAdverse <= dailyFloor;
        var byMax = atAdverse <= maxFloor;

        // When both floors are crossed, the daily cut is taken only if the daily floor is the
        // higher of the two, meaning it is reached first.
        if (byDaily && (!byMax || dailyFloor >= maxFloor))
            return (dailyFloor - halfFees - exitSlippage - balance, LayerFate.CutAtDailyLimit, dailyFloor - halfFees - exitSlippage);

        if (byMax)
            return (maxFloor - halfFees - exitSlippage - balance, LayerFate.CutAtMaxLoss, maxFloor - halfFees - exitSlippage);

        return (t.NetDollars, LayerFate.Taken, atAdverse);
    }

    private sealed class Attempt
    {
        private readonly int _number;
        private readonly DateOnly _from;
        private readonly decimal _start;
        private decimal _peak;
        private decimal _lowest;
        private decimal _fall;
        private int _trades;
        private decimal? _worstTrade;

        public Attempt(int number, DateOnly from, decimal start)
        {
            _number = number;
            _from = from;
            _start = start;
            Balance = start;
            To = from;
            _peak = start;
            _lowest = start;
        }

        public decimal Balance { get; private set; }
        public DateOnly To { get; set; }
        public int DailyLimitDays { get; set; }

        public void Trade(decimal net, decimal deepest)
        {
            _lowest = Math.Min(_lowest, deepest);
            // The fall is measured from the running peak of closed balances down to the trade's
            // deepest point.
            _fall = Math.Max(_fall, _peak - deepest);
            Balance += net;
            _peak = Math.Max(_peak, Balance);
            _trades++;
            // The first trade seeds the worst trade value.
            _worstTrade = Math.Min(_worstTrade ?? net, net);
        }

        public AccountAttempt Close(AttemptEnd end) =>
            new(_number, _from, To, end, _start, Balance, Balance - _start, _lowest, _peak, _fall, _trades, DailyLimitDays, _worstTrade);
    }
}

/// <summary>
/// What playing one day through an account showed.
/// </summary>
/// <param name="End">Set when the day ended the attempt.</param>
/// <param name="DailyLimit">The day's trading was stopped by the daily loss floor.</param>
/// <param name="Pnl">The day's realized profit or loss, after any cut.</param>
/// <param name="Low">The lowest mark-to-market through the day, relative to the day's opening balance.</param>
/// <param name="Unknown">The data ended before the day's outcome could be known; the remaining
///   trades were not played.</param>
public readonly record struct AccountDay(AttemptEnd? End, bool DailyLimit, decimal Pnl, decimal Low, bool Unknown);
