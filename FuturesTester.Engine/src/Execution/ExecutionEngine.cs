using System.Globalization;
using FuturesTester.Data.Crypto;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;

namespace FuturesTester.Engine.Execution;

/// <summary>
/// One simulated account on one instrument: at most one pending entry and one position with a
/// protective stop and profit-target legs. Orders placed after a bar act from the next processed
/// bar. Prices are ticks; money is in the instrument's currency.
///
/// <para>Inside a minute the engine walks a price path. With a trade tape for the minute the path
/// is the tape's trades and fills come at trade prices with no modelled slippage. Without it the
/// path is open, extreme, extreme, close: a position (or a market entry) meets its adverse extreme
/// first, so a stop touched in the same minute as a target wins; a resting limit or stop entry
/// meets its favourable extreme first, so it fills as late as the bar allows and the adverse
/// extreme comes after the fill.</para>
///
/// <para>Fill rules: a market entry or exit fills at the point it meets (the open), market slippage
/// against the trader. A stop (entry, protective stop or daily-loss floor) fills when price
/// reaches it, at its level, or at the open when the minute opened through it, stop slippage
/// against the trader. A limit (entry or target leg) fills when price trades strictly through it,
/// at its price, or at the open when it rested and the minute opened through it; a limit
/// marketable when placed fills at once as taker. Slippage counts order steps when
/// <see cref="OrderStepAt"/> is set, and is a fraction of price rounded up to the step when
/// <see cref="SlippageRate"/> is set too.</para>
/// </summary>
public sealed class ExecutionEngine
{
    private const long MinuteMs = 60_000L;

    private readonly List<ExecutionFill> _fills = [];
    private readonly List<RefusedEntry> _refused = [];
    private readonly Dictionary<long, List<PositionMinute>> _paths = [];
    private readonly Dictionary<long, bool> _rests = [];
    private readonly Dictionary<long, decimal> _fundingByEntry = [];

    private PendingEntry? _pending;
    /// <summary>The pending entry as amended by <see cref="ModifyPendingEntry"/>; it replaces the pending one at the next bar.</summary>
    private PendingEntry? _moved;
    private (int? PriceTicks, int? StopTicks, int? TargetTicks, int? Quantity)? _move;
    private bool _exitQueued;
    private decimal? _floor;
    private Bar? _last;
    private int _nextFunding;

    // The open position's own books.
    private decimal _tradeRealized;
    private decimal _liquidationPrice;
    private int? _liquidationTicks;
    private List<PositionMinute>? _path;
    private PositionMinute _minute;

    // The bar being processed.
    private Bar _bar;
    private List<ExecutionFill> _barFills = [];
    private bool _discrete;
    private bool _enteredThisBar;
    private bool _liquidationLive;
    private bool _liquidationByMark;

    public ExecutionEngine(Instrument instrument, decimal commissionPerSide, int stopSlippageTicks, int marketSlippageTicks)
    {
        Instrument = instrument;
        CommissionPerSide = commissionPerSide;
        StopSlippageTicks = stopSlippageTicks;
        MarketSlippageTicks = marketSlippageTicks;
    }

    public Instrument Instrument { get; }

    /// <summary>Flat commission per contract per side; <see cref="Fees"/> replaces it when set.</summary>
    public decimal CommissionPerSide { get; }

    /// <summary>Slippage against the trader on stop entries, protective stops and the daily-loss floor.</summary>
    public int StopSlippageTicks { get; }

    /// <summary>Slippage against the trader on market entries and market exits.</summary>
    public int MarketSlippageTicks { get; }

    /// <summary>The size cap strategies clip to; the engine itself does not enforce it.</summary>
    public int MaxContracts { get; set; } = int.MaxValue;

    /// <summary>
    /// The price grid (in ticks) at an instant: a stop snaps away from the entry, a stop entry
    /// against the trade, a limit entry in its favour and a target toward the entry.
    /// </summary>
    public Func<long, int>? OrderStepAt { get; init; }

    /// <summary>
    /// Minutes with an order or a position are walked along this tape when it has them. A reader
    /// hands each trade out once, so every engine takes a fresh one.
    /// </summary>
    public ITradeTape? Tape { get; init; }

    /// <summary>
    /// Percent fees instead of the flat commission: maker for a limit entry that rested and a
    /// target leg that rested, taker for everything else.
    /// </summary>
    public PercentFees? Fees { get; init; }

    /// <summary>Proportional slippage (a fraction of price, rounded up to the order step) for minutes without tape.</summary>
    public decimal? SlippageRate { get; init; }

    /// <summary>The exchange's order limits at an instant; an entry breaking them is refused.</summary>
    public Func<long, OrderLimits>? LimitsAt { get; init; }

    /// <summary>Perpetual funding, paid or received by the position held at each payment's instant.</summary>
    public IReadOnlyList<FundingPoint>? Fundings { get; init; }

    /// <summary>Isolated margin: entries need their margin and fee in the balance, positions are liquidated.</summary>
    public IsolatedMargin? Margin { get; init; }

    /// <summary>The open position; null when flat.</summary>
    public OpenPosition? Position { get; private set; }

    public bool HasPendingEntry => _pending is not null;

    /// <summary>The size of the pending entry, an amendment queued on it included; null when none.</summary>
    public int? PendingEntryQuantity => (_moved ?? _pending)?.Request.Quantity;

    /// <summary>An amendment of the pending entry queued for the next bar, field by field; null when none.</summary>
    public (int? PriceTicks, int? StopTicks, int? TargetTicks, int? Quantity)? PendingEntryMove => _move;

    /// <summary>Every fill's gross less its commission, plus funding.</summary>
    public decimal RealizedDollars { get; private set; }

    /// <summary>Fills in the order they happened: each entry, then its exits.</summary>
    public IReadOnlyList<ExecutionFill> Fills => _fills;

    public IReadOnlyList<RefusedEntry> RefusedEntries => _refused;

    /// <summary>One <see cref="PositionMinute"/> per minute the position lived, keyed by the entry bar's open time.</summary>
    public IReadOnlyDictionary<long, List<PositionMinute>> PositionPaths => _paths;

    /// <summary>Whether the entry rested (maker) or took liquidity, keyed by the entry bar's open time.</summary>
    public IReadOnlyDictionary<long, bool> EntryRests => _rests;

    /// <summary>Funding of each trade (negative is paid), keyed by the entry bar's open time.</summary>
    public IReadOnlyDictionary<long, decimal> FundingByEntry => _fundingByEntry;

    /// <summary>Minutes processed with a live pending entry or a position.</summary>
    public int OrderMinutes { get; private set; }

    /// <summary>Of <see cref="OrderMinutes"/>, those walked along the trade tape.</summary>
    public int TapeMinutes { get; private set; }

    /// <summary>Minutes with a position under isolated margin.</summary>
    public int MarginMinutes { get; private set; }

    /// <summary>Of <see cref="MarginMinutes"/>, those without the exchange's mark price (trade prices used).</summary>
    public int MarginMinutesWithoutMark { get; private set; }

    /// <summary>Funding payments the position took part in.</summary>
    public int FundingsPaid { get; private set; }

    /// <summary>Of <see cref="FundingsPaid"/>, those paid at the last price for want of a mark price.</summary>
    public int FundingsWithoutMark { get; private set; }

    /// <summary>Entries filled inside a minute without tape: liquidation is not checked in that minute.</summary>
    public int MarginEntryMinutesUnknown { get; private set; }

    /// <summary>Entries accepted; refused ones are in <see cref="RefusedEntries"/>.</summary>
    public int EntriesPlaced { get; private set; }

    /// <summary>
    /// Places the one pending entry (replacing any other), acting from the next processed bar.
    /// False when refused: the step grid closes the stop or a target onto the entry, the exchange
    /// limits or the margin forbid it; the refusal is added to <see cref="RefusedEntries"/>.
    /// </summary>
    public bool SubmitEntry(EntryRequest request)
    {
        var submittedAt = _last?.OpenTimeMs ?? 0L;
        var activeFrom = _last is { } last ? last.OpenTimeMs + MinuteMs : long.MinValue;
        var (entry, why, _, sum, need, free) = Prepare(request, submittedAt, activeFrom, null);
        if (why is not null)
        {
            _refused.Add(new RefusedEntry(submittedAt, request.Side, request.Kind, request.Quantity, why, sum, need, free));
            return false;
        }
        _pending = entry;
        _moved = null;
        _move = null;
        EntriesPlaced++;
        return true;
    }

    /// <summary>Drops the pending entry and any amendment queued on it; nothing happens when none is pending.</summary>
    public void CancelEntry()
    {
        _pending = null;
        _moved = null;
        _move = null;
    }

    /// <summary>Closes the whole position at the open of the next processed bar, market slippage against it.</summary>
    public void ExitMarket()
    {
        if (Position is not null) _exitQueued = true;
    }

    public void MoveStopToBreakEven()
    {
        if (Position is { } position) position.StopPriceTicks = position.EntryPriceTicks;
    }

    /// <summary>
    /// Moves the open position's stop and/or its target; a new target is one leg for the whole
    /// remaining quantity, taking (a taker fill at once) when the last price is already at it.
    /// </summary>
    public void ModifyBracket(int? NewStopPriceTicks = null, int? NewTargetPriceTicks = null)
    {
        if (Position is not { } position) return;
        var step = OrderStepAt?.Invoke(NextMinuteMs);
        // A stop snaps away from the entry and a target toward it: down for a long, up for a short.
        var up = position.Side == TradeSide.Short;
        if (NewStopPriceTicks is { } stop)
            position.StopPriceTicks = step is { } s ? Grid(stop, s, up) : stop;
        if (NewTargetPriceTicks is { } target)
        {
            position.Targets.Clear();
            position.Targets.Add(new ProfitTarget(step is { } s ? Grid(target, s, up) : target, position.RemainingQuantity));
            if (_last is { } last) position.MarkTaking(p => p - last.Close + position.EntryPriceTicks);
        }
    }

    /// <summary>
    /// Amends the pending entry from the next bar: null fields keep what is already queued, then
    /// the working order. A refused amendment throws <see cref="InvalidOperationException"/> and
    /// leaves the order as it was.
    /// </summary>
    public void ModifyPendingEntry(int? priceTicks, int? stopTicks, int? targetTicks, int? quantity)
    {
        var working = _pending ?? throw new InvalidOperationException("Рабочей заявки нет");
        var move = (PriceTicks: priceTicks ?? _move?.PriceTicks, StopTicks: stopTicks ?? _move?.StopTicks,
            TargetTicks: targetTicks ?? _move?.TargetTicks, Quantity: quantity ?? _move?.Quantity);
        var request = working.Request;
        var size = move.Quantity ?? request.Quantity;
        var amended = request with
        {
            Quantity = size,
            EntryPriceTicks = request.Kind == EntryKind.Market ? request.EntryPriceTicks : move.PriceTicks ?? request.EntryPriceTicks,
            StopPriceTicks = move.StopTicks ?? request.StopPriceTicks,
            // A new target is one leg for the whole size; a single leg that covered the old size
            // follows the new one.
            Targets = move.TargetTicks is { } target ? [new ProfitTarget(target, size)]
                : request.Targets is [{ } leg] && leg.Quantity == request.Quantity ? [leg with { Quantity = size }]
                : request.Targets,
        };
        var (entry, why, exchange, _, _, _) = Prepare(amended, working.SubmittedAtMs, working.ActiveFromMs,
            request.Kind == EntryKind.Market ? working.PlannedEntryPriceTicks : null);
        if (why is not null) throw new InvalidOperationException(exchange ? "Биржа не примет заявку: " + why : why);
        _moved = entry;
        _move = move;
    }

    /// <summary>
    /// The floor in realized-P&amp;L units (not balance): once realized plus open P&amp;L reaches it,
    /// the position is closed at that price like a stop. Null removes it.
    /// </summary>
    public void SetDailyLossFloor(decimal? floor) => _floor = floor;

    /// <summary>
    /// Simulates one closed minute and returns the fills it made. Bad tape data throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public IReadOnlyList<ExecutionFill> ProcessBar(Bar bar)
    {
        _bar = bar;
        _barFills = [];
        _enteredThisBar = false;
        _liquidationLive = _liquidationByMark = false;
        if (_moved is { } moved)
        {
            _pending = moved;
            _moved = null;
            _move = null;
        }
        PayFundings();

        var pendingLive = _pending is { } waiting && bar.OpenTimeMs >= waiting.ActiveFromMs;
        if (Position is not null || pendingLive)
        {
            OrderMinutes++;
            IReadOnlyList<TapeTrade>? trades = null;
            if (Tape?.Minute(bar.OpenTimeMs) is { Count: > 0 } minute)
            {
                trades = minute;
                TapeMinutes++;
            }
            _discrete = trades is not null;
            if (Position is { } held)
            {
                _minute = new PositionMinute(bar.OpenTimeMs, bar.Open, bar.High, bar.Low, held.RemainingQuantity,
                    _tradeRealized, held.StopPriceTicks, ExistedAtOpen: true);
                MarginMinute(unknownEntry: false);
            }
            Walk(Path(bar, trades, pendingLive));
            if (Position is { } open && _liquidationByMark && _liquidationTicks is { } level)
                Close(level, open.RemainingQuantity, FillReason.Liquidation, maker: false);
            if (Position is not null) _path!.Add(_minute);
        }
        _exitQueued = false;
        _last = bar;
        return _barFills;
    }

    private long NextMinuteMs => _last is { } last ? last.OpenTimeMs + MinuteMs : 0L;

    /// <summary>The points the minute's price passes, with the taker side when they are trades.</summary>
    private List<(int Price, bool? BuyerIsMaker)> Path(Bar bar, IReadOnlyList<TapeTrade>? trades, bool pendingLive)
    {
        if (trades is not null) return trades.Select(t => (t.Price, (bool?)t.BuyerIsMaker)).ToList();
        var side = Position?.Side ?? _pending!.Request.Side;
        int adverse = side == TradeSide.Long ? bar.Low : bar.High, favourable = side == TradeSide.Long ? bar.High : bar.Low;
        var favourableFirst = Position is null && pendingLive && _pending!.Request.Kind != EntryKind.Market;
        return
        [
            (bar.Open, null),
            (favourableFirst ? favourable : adverse, null),
            (favourableFirst ? adverse : favourable, null),
            (bar.Close, null),
        ];
    }

    private void Walk(List<(int Price, bool? BuyerIsMaker)> points)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var (price, buyerIsMaker) = points[i];
            int? from = i == 0 ? null : points[i - 1].Price;
            if (i == 0 && _exitQueued && Position is { } exiting)
                Close(price - (int)exiting.Side * Slippage(MarketSlippageTicks, price), exiting.RemainingQuantity,
                    FillReason.MarketExit, maker: false);
            // What is flat at the start of a step may enter on it; a position closed on this step
            // leaves the pending entry for the next one.
            if (Position is not null) Exits(from, price, buyerIsMaker);
            else if (_pending is { } pending && _bar.OpenTimeMs >= pending.ActiveFromMs && !_enteredThisBar)
                Enter(pending, from, price, buyerIsMaker);
        }
    }

    /// <summary>
    /// The position's exits on the step from <paramref name="from"/> to <paramref name="to"/>;
    /// a null <paramref name="from"/> checks the orders at <paramref name="to"/> itself, filling
    /// those already through at that price.
    /// </summary>
    private void Exits(int? from, int to, bool? buyerIsMaker)
    {
        var position = Position!;
        var s = (int)position.Side;
        // In side space (price times side) every position is a long: adverse is down.
        long y = (long)to * s;
        long? x = from * (long)s;

        var (level, reason) = Adverse(position);
        long l = (long)level * s;
        if (x is null ? y <= l : x > l && y <= l)
        {
            var at = x is null || _discrete ? to : level;
            var slip = reason == FillReason.Liquidation ? 0 : Slippage(StopSlippageTicks, level);
            Close(at - s * slip, position.RemainingQuantity, reason, maker: false);
            return;
        }

        foreach (var target in position.Targets.OrderBy(t => (long)t.PriceTicks * s).ToArray())
        {
            long t = (long)target.PriceTicks * s;
            var taking = position.TakingTargets.Contains(target);
            var hit = x is null
                ? y > t || (taking && y >= t)
                : (x <= t && y > t) || (_discrete && y == t && buyerIsMaker == s < 0);
            if (!hit) break;
            position.Targets.Remove(target);
            Close(x is null ? to : target.PriceTicks, Math.Min(target.Quantity, position.RemainingQuantity),
                FillReason.Target, maker: !taking);
            if (Position is null) return;
        }
    }

    /// <summary>The nearest adverse level: the stop, or the floor or the liquidation when strictly nearer.</summary>
    private (int Level, FillReason Reason) Adverse(OpenPosition position)
    {
        var s = (int)position.Side;
        var nearest = (Level: position.StopPriceTicks, Reason: FillReason.Stop);
        if (FloorTicks(position) is { } floor && ((long)floor - nearest.Level) * s > 0)
            nearest = (floor, FillReason.DailyLossFloor);
        if (_liquidationLive && _liquidationTicks is { } liquidation && ((long)liquidation - nearest.Level) * s > 0)
            nearest = (liquidation, FillReason.Liquidation);
        return nearest;
    }

    /// <summary>
    /// The price at which realized plus open P&amp;L reaches the floor: the adverse ticks from the
    /// entry rounded up, so the close does not cross it by a fraction of a tick.
    /// </summary>
    private int? FloorTicks(OpenPosition position)
    {
        var perTick = Instrument.TickValue * position.RemainingQuantity;
        if (_floor is not { } floor || perTick <= 0m) return null;
        var ticks = Math.Ceiling((RealizedDollars - floor) / perTick);
        var level = position.EntryPriceTicks - (int)position.Side * ticks;
        return (int)Math.Clamp(level, int.MinValue, int.MaxValue);
    }

    private void Enter(PendingEntry pending, int? from, int to, bool? buyerIsMaker)
    {
        var request = pending.Request;
        var s = (int)request.Side;
        long y = (long)to * s;
        long? x = from * (long)s;
        int market;
        int fill;
        bool maker;
        switch (request.Kind)
        {
            case EntryKind.Market:
                market = to;
                fill = to + s * Slippage(MarketSlippageTicks, to);
                maker = false;
                break;
            case EntryKind.Limit:
            {
                var price = request.EntryPriceTicks!.Value;
                long l = (long)price * s;
                if (pending.Marketable)
                {
                    // Marketable when placed: takes at the first price it meets, or rests from there.
                    _pending = pending = pending with { Marketable = false };
                    if (y <= l)
                    {
                        market = fill = to;
                        maker = false;
                        break;
                    }
                }
                if (x is null ? y < l : (x >= l && y < l) || (_discrete && y == l && buyerIsMaker == s > 0))
                {
                    market = x is null ? to : price;
                    fill = x is null && !_discrete ? to : price;
                    maker = true;
                    break;
                }
                return;
            }
            default:
            {
                var price = request.EntryPriceTicks!.Value;
                long l = (long)price * s;
                if (!(x is null ? y >= l : x < l && y >= l)) return;
                market = x is null || _discrete ? to : price;
                fill = market + s * Slippage(StopSlippageTicks, price);
                maker = false;
                break;
            }
        }

        Open(pending, fill, market, maker, inside: from is not null);
        // The new orders meet the price the entry filled at, then the rest of the step.
        if (Position is not null) Exits(null, market, null);
        if (Position is not null && from is not null && market != to) Exits(market, to, buyerIsMaker);
    }

    private void Open(PendingEntry pending, int fill, int market, bool maker, bool inside)
    {
        var request = pending.Request;
        var shift = request.LegsFromFill ? fill - pending.PlannedEntryPriceTicks : 0;
        var position = new OpenPosition(request.Side, fill, request.Quantity, checked(request.StopPriceTicks + shift),
            _bar.OpenTimeMs, request.Targets.Select(t => t with { PriceTicks = checked(t.PriceTicks + shift) }).ToList())
        {
            OpenedInsideBar = inside,
            EntryKind = request.Kind,
        };
        // A target the market price is already at or through takes liquidity at once.
        position.MarkTaking(p => p - market + fill);
        var commission = Fee(fill, request.Quantity, maker);
        Record(new ExecutionFill(_bar.OpenTimeMs, fill, request.Quantity, request.Side, FillReason.Entry, 0m, commission,
            request.Kind, pending.SubmittedAtMs,
            new EntryPlan(pending.PlannedEntryPriceTicks, request.StopPriceTicks, request.Targets)));
        RealizedDollars -= commission;
        _tradeRealized = -commission;
        _rests[_bar.OpenTimeMs] = maker;
        _pending = null;
        _enteredThisBar = true;
        Position = position;
        _path = [];
        _paths[_bar.OpenTimeMs] = _path;
        _minute = new PositionMinute(_bar.OpenTimeMs, _bar.Open, _bar.High, _bar.Low, request.Quantity,
            _tradeRealized, position.StopPriceTicks, ExistedAtOpen: false);

        if (Margin is { } margin)
        {
            var s = (int)request.Side;
            var coins = request.Quantity * Instrument.PointValue;
            var entryPrice = fill * Instrument.TickSize;
            var notional = coins * entryPrice;
            _liquidationPrice = IsolatedMargin.LiquidationPrice(s, coins, entryPrice, notional / margin.Leverage,
                margin.TierOf(notional));
            // The first whole tick at or past the liquidation price; none when it is not positive.
            _liquidationTicks = _liquidationPrice <= 0m ? null
                : (int)Math.Clamp(s > 0 ? Math.Floor(_liquidationPrice / Instrument.TickSize) : Math.Ceiling(_liquidationPrice / Instrument.TickSize),
                    int.MinValue, int.MaxValue);
            MarginMinute(unknownEntry: inside && !_discrete);
        }
    }

    /// <summary>Counts a margin minute and decides whether the liquidation can fire in it.</summary>
    private void MarginMinute(bool unknownEntry)
    {
        _liquidationLive = _liquidationByMark = false;
        if (Margin is not { } margin) return;
        MarginMinutes++;
        if (unknownEntry)
        {
            MarginEntryMinutesUnknown++;
            return;
        }
        if (_liquidationTicks is null) return;
        if (margin.MarkAt(_bar.OpenTimeMs) is { } mark)
        {
            // The exchange liquidates on the mark price; the trade path only places it in time.
            _liquidationByMark = Position!.Side == TradeSide.Long ? mark.Low <= _liquidationPrice : mark.High >= _liquidationPrice;
            _liquidationLive = _liquidationByMark;
        }
        else
        {
            MarginMinutesWithoutMark++;
            _liquidationLive = true;
        }
    }

    private void Close(int price, int quantity, FillReason reason, bool maker)
    {
        var position = Position!;
        var gross = ((long)price - position.EntryPriceTicks) * (int)position.Side * (decimal)quantity * Instrument.TickValue;
        var commission = reason == FillReason.Liquidation
            ? price * (decimal)quantity * Instrument.TickValue * Margin!.LiquidationFeeRate
            : Fee(price, quantity, maker);
        Record(new ExecutionFill(_bar.OpenTimeMs, price, quantity, position.Side, reason, gross, commission));
        RealizedDollars += gross - commission;
        _tradeRealized += gross - commission;
        position.RemainingQuantity -= quantity;
        if (position.RemainingQuantity > 0) return;
        _path!.Add(_minute with { Stopped = reason is FillReason.Stop or FillReason.DailyLossFloor or FillReason.Liquidation });
        Position = null;
        _path = null;
        _liquidationTicks = null;
        _liquidationLive = _liquidationByMark = false;
        _exitQueued = false;
    }

    private void Record(ExecutionFill fill)
    {
        _fills.Add(fill);
        _barFills.Add(fill);
    }

    /// <summary>Funding due up to this minute's open, paid by the position held coming into it.</summary>
    private void PayFundings()
    {
        if (Fundings is not { } fundings) return;
        for (; _nextFunding < fundings.Count && fundings[_nextFunding].TimeMs <= _bar.OpenTimeMs; _nextFunding++)
        {
            if (Position is not { } position) continue;
            var funding = fundings[_nextFunding];
            var mark = funding.Mark ?? (_last?.Close ?? _bar.Open) * Instrument.TickSize;
            // A positive rate: longs pay shorts.
            var dollars = -(int)position.Side * funding.Rate * mark * position.RemainingQuantity * Instrument.PointValue;
            RealizedDollars += dollars;
            _tradeRealized += dollars;
            _fundingByEntry[position.EntryBarMs] = _fundingByEntry.GetValueOrDefault(position.EntryBarMs) + dollars;
            FundingsPaid++;
            if (funding.Mark is null) FundingsWithoutMark++;
        }
    }

    private decimal Fee(int price, int quantity, bool maker) => Fees is { } fees
        ? price * (decimal)quantity * Instrument.TickValue * (maker ? fees.Maker : fees.Taker)
        : CommissionPerSide * quantity;

    /// <summary>Slippage in ticks for this minute: none on tape, else ticks, order steps or a rate of the price.</summary>
    private int Slippage(int ticks, int price)
    {
        if (_discrete) return 0;
        if (OrderStepAt is null) return ticks;
        var step = OrderStepAt(_bar.OpenTimeMs);
        return SlippageRate is { } rate ? (int)Math.Ceiling(price * rate / step) * step : ticks * step;
    }

    /// <summary>Rounds to a multiple of the step: with step 4, 10 goes to 12 up or 8 down.</summary>
    private static int Grid(int price, int step, bool up) =>
        price % step == 0 ? price : up ? checked(price - price % step + step) : price - price % step;

    /// <summary>
    /// The entry as it would be placed: snapped to the step grid and checked against the grid,
    /// the exchange limits and the margin. <paramref name="marketPlanned"/> keeps an amended
    /// market entry's planned price.
    /// </summary>
    private (PendingEntry Entry, string? Why, bool Exchange, decimal Sum, decimal? Need, decimal? Free) Prepare(
        EntryRequest request, long submittedAt, long activeFrom, int? marketPlanned)
    {
        if (request.Kind != EntryKind.Market && request.EntryPriceTicks is null)
            throw new ArgumentException($"A {request.Kind} entry needs a price", nameof(request));
        var atMs = activeFrom == long.MinValue ? submittedAt : activeFrom;
        var s = (int)request.Side;
        var planned = request.Kind == EntryKind.Market
            ? marketPlanned ?? request.EntryPriceTicks ?? _last?.Close
              ?? throw new InvalidOperationException("A market entry before the first processed bar has no price to plan from")
            : request.EntryPriceTicks!.Value;
        string? why = null;

        var snapped = request;
        var snappedPlanned = planned;
        if (OrderStepAt is not null)
        {
            var step = OrderStepAt(atMs);
            var up = s < 0;
            snappedPlanned = request.Kind switch
            {
                EntryKind.Stop => Grid(planned, step, !up),
                EntryKind.Limit => Grid(planned, step, up),
                _ => planned,
            };
            snapped = request with
            {
                EntryPriceTicks = request.Kind == EntryKind.Market ? request.EntryPriceTicks : snappedPlanned,
                StopPriceTicks = Grid(request.StopPriceTicks, step, up),
                Targets = request.Targets.Select(t => t with { PriceTicks = Grid(t.PriceTicks, step, up) }).ToArray(),
            };
            // Only what the grid itself closed onto the entry is refused here.
            var closed = ((long)planned - request.StopPriceTicks) * s > 0 && ((long)snappedPlanned - snapped.StopPriceTicks) * s <= 0
                || request.Targets.Zip(snapped.Targets).Any(t =>
                    ((long)t.First.PriceTicks - planned) * s > 0 && ((long)t.Second.PriceTicks - snappedPlanned) * s <= 0);
            if (closed) why = $"На шаге цены {step} стоп или цель сходится со входом {snappedPlanned}";
        }

        var quantity = request.Quantity;
        var sum = snappedPlanned * (decimal)quantity * Instrument.TickValue;
        var marketable = request.Kind == EntryKind.Limit && _last is { } last && ((long)snappedPlanned - last.Close) * s > 0;
        var entry = new PendingEntry(snapped, activeFrom, submittedAt, snappedPlanned, marketable);
        if (why is not null) return (entry, why, false, sum, null, null);

        if (LimitsAt is not null)
        {
            var limits = LimitsAt(atMs);
            var max = request.Kind == EntryKind.Limit ? limits.MaxQty : limits.MarketMaxQty;
            why = limits.QtyStep > 0 && quantity % limits.QtyStep != 0 ? $"количество {quantity} не кратно шагу биржи {limits.QtyStep}"
                : quantity < limits.MinQty ? $"количество {quantity} меньше наименьшего биржи {limits.MinQty}"
                : quantity > max ? $"количество {quantity} больше наибольшего биржи {max} для {(request.Kind == EntryKind.Limit ? "лимитной" : "рыночной")} заявки"
                : sum < limits.MinNotional ? $"сумма {Usdt(sum)} USDT меньше наименьшей заявки биржи {Usdt(limits.MinNotional)} USDT"
                : null;
            if (why is not null) return (entry, why, true, sum, null, null);
        }

        if (Margin is { } margin)
        {
            var tier = margin.TierOf(sum);
            if (margin.Leverage > tier.MaxLeverage)
                return (entry, $"плечо {margin.Leverage}× больше наибольшего биржи {tier.MaxLeverage}× для суммы {Usdt(sum)} USDT",
                    true, sum, null, null);
            var need = sum / margin.Leverage + Fee(snappedPlanned, quantity, request.Kind == EntryKind.Limit && !marketable);
            var free = margin.Balance + RealizedDollars;
            if (need > free)
                return (entry, $"не хватает маржи: нужно {Usdt(need)} USDT (маржа при плече {margin.Leverage}× и комиссия), на счёте {Usdt(free)} USDT",
                    false, sum, need, free);
        }
        return (entry, null, false, sum, null, null);
    }

    private static string Usdt(decimal value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
}
