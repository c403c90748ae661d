/*
 * Keeps one lab trading account as a journal of user gestures and rebuilds its state by replaying
 * that journal minute by minute over the tape. Public gesture methods check their input and hand a
 * LabAction to Do. AdvanceTo calls Step for each new minute, and Apply turns a single action into
 * calls on an ExecutionEngine and a risk tracker that Clear builds fresh for the current profile.
 * Going back in time, restoring, dropping actions or reloading coin money marks the state dirty,
 * and the next AdvanceTo rebuilds it from the first action. Trades, hand orders, notes and
 * decision plans are then derived from the engine's fills and matched back to journal entries by
 * submission minute.
 */
using System.Globalization;
using FuturesTester.Data.Instruments;
using FuturesTester.Data.Storage;
using FuturesTester.Engine.Contracts;
using FuturesTester.Engine.Execution;
using FuturesTester.Engine.Replay;
using FuturesTester.Engine.Risk;
using FuturesTester.Engine.Sessions;
using FuturesTester.Statistics;

namespace FuturesTester.Web.Lab;

/// <summary>
/// Один торговый счёт лаборатории: журнал действий, жест за жестом.
/// Состояние счёта — свёртка журнала по минуткам воспроизведения:
/// шаги назад пересворачивают его с нуля к точке просмотра.
/// </summary>
public sealed partial class LabAccount
{
    /// <summary>
    /// Minute bars being replayed; its Coin flag switches the whole account between coin exchange
    /// rules and prop-account rules (no cutoff, no contract cap, coin money instead of a fixed
    /// profile).
    /// </summary>
    private readonly MinuteTape _tape;
    private readonly Instrument _instrument;
    /// <summary>
    /// Factory that builds robot parts from a strategy name, its settings and a minute index; when
    /// it is null, SetRobot rejects any named strategy.
    /// </summary>
    private readonly Func<string, IReadOnlyDictionary<string, string>, int, LabRobotParts>? _robots;
    /// <summary>
    /// Loader of coin money for a coin account; when it is null the coin line is unconnected, and
    /// SetCoinAccount and CannotTrade report that.
    /// </summary>
    private readonly Func<LabCoinAccount, LabCoinMoney?>? _coinMoney;
    private Robot? _robot;
    private string? _robotError;
    /// <summary>
    /// Number of entries the engine refused during robot runs, and the wording of the latest
    /// refusal; both are reset by Clear.
    /// </summary>
    private int _robotRefusals;
    private string? _robotRefusal;
    private AccountProfile _profile;
    private LabCoinAccount _coin;
    /// <summary>
    /// Cached coin money, built on first use of CoinSettings and set back to null whenever the coin
    /// account changes so that it is loaded again.
    /// </summary>
    private LabCoinMoney? _money;
    private string? _coinError;
    /// <summary>
    /// The journal itself; Clear leaves it intact, so it survives every rebuild, and Restore orders
    /// it by minute index on load.
    /// </summary>
    private readonly List<LabAction> _actions;
    /// <summary>
    /// Strict flag the journal starts with; Clear copies it into _strict so that Strict actions can
    /// switch the mode partway through the replay.
    /// </summary>
    private bool _startStrict;
    private ExecutionEngine _engine;
    private LucidFlex50kRisk _risk;
    /// <summary>
    /// Last minute index already folded into the state; -1 means nothing has been replayed yet.
    /// </summary>
    private int _through;
    /// <summary>
    /// Set when the journal or the coin money changed under state that was already replayed; the
    /// next AdvanceTo then rebuilds from scratch.
    /// </summary>
    private bool _dirty;
    private DateOnly? _day;
    /// <summary>
    /// Realized result at the start of the current trading day; DailyFloor subtracts the daily loss
    /// limit from it.
    /// </summary>
    private decimal _dayOpenRealized;
    /// <summary>
    /// When set, the daily loss limit has locked the day; it blocks hand orders and robot trading
    /// only while strict mode is on.
    /// </summary>
    private long? _lockedAt;
    private readonly List<DailyLock> _locks;
    private readonly List<(DateOnly Day, decimal Balance)> _days;
    private bool _strict;
    private long? _breachedAt;
    private DateOnly? _passedOn;
    private string? _halt;

    public LabAccount(MinuteTape tape, Instrument instrument, Func<string, IReadOnlyDictionary<string, string>, int, LabRobotParts>? robots = null, Func<LabCoinAccount, LabCoinMoney?>? coinMoney = null)
    {
        _tape = tape;
        _instrument = instrument;
        _robots = robots;
        _coinMoney = coinMoney;
        // Coin tapes start with an exchange futures profile sized by the default coin deposit;
        // other tapes start with the prop-account profile.
        _profile = _tape.Coin ? AccountProfile.BinanceFutures(LabCoinAccount.Default.Deposit) : AccountProfile.LucidFlex50k;
        _coin = LabCoinAccount.Default;
        _actions = [];
        _startStrict = true;
        // This engine and risk tracker only hold the place until Clear replaces them with ones
        // configured for the profile.
        _engine = new ExecutionEngine(_instrument, 0.50m, 1, 1);
        _risk = new LucidFlex50kRisk();
        _through = -1;
        _locks = [];
        _days = [];
        _strict = true;
    }

    /// <summary>Журнал жестов — всё, что следует сохранить.</summary>
    public IReadOnlyList<LabAction> Actions => _actions;
    /// <summary>
    /// The account counts as started as soon as the journal holds any action.
    /// </summary>
    public bool Started => _actions.Count > 0;
    public ExecutionEngine Engine => _engine;
    public LucidFlex50kRisk Risk => _risk;
    public IReadOnlyList<DailyLock> Locks => _locks;
    public IReadOnlyList<(DateOnly Day, decimal Balance)> ClosedDays => _days;
    public DateOnly? Day => _day;
    public decimal DayOpenRealized => _dayOpenRealized;
    /// <summary>
    /// Before the first action this shows the pending start setting; after that it shows the value
    /// reached by the replay.
    /// </summary>
    public bool Strict => Started ? _strict : _startStrict;
    public long? BreachedAt => _breachedAt;
    public DateOnly? PassedOn => _passedOn;
    public string? Halt => _halt;
    public int ProcessedThrough => _through;
    public string? RobotName => _robot?.Name;
    public string? RobotError => _robotError;
    public (int Count, string? Refusal) RobotRefusals => (_robotRefusals, _robotRefusal);
    public AccountProfile Profile => _profile;
    /// <summary>
    /// Coin tapes have no contract cap; otherwise the profile's cap applies, falling back to 10000
    /// when the profile sets none.
    /// </summary>
    public int MaxQuantity => _tape.Coin ? int.MaxValue : _profile.MaxContracts ?? 10000;

    public LabCoinAccount CoinAccount => _coin;

    /// <summary>Настройки счёта монетной линии; у проп-счёта их нет.</summary>
    public RunSettings? CoinSettings => _tape.Coin ? (_money ?? (_money = BuildCoinMoney()))?.Settings : null;

    /// <summary>
    /// Empty until coin money has been built.
    /// </summary>
    public IReadOnlyList<string> CoinFundingGaps => _money?.FundingGaps ?? [];

    /// <summary>Почему деньги монетного счёта не собрались.</summary>
    public string? CoinError => _coinError;

    /// <summary>
    /// Changing the profile wipes the whole journal, because every replayed result depends on the
    /// profile's limits.
    /// </summary>
    public void SetProfile(AccountProfile profile)
    {
        if (_tape.Coin)
            throw new LabTradingException("У монеты счёт Binance фьючерсы: депозит и плечо — в его полях, правил проп-счёта нет");
        _profile = profile;
        Reset();
    }

    public void SetCoinAccount(LabCoinAccount account)
    {
        if (!_tape.Coin)
            throw new LabTradingException("Счёт Binance фьючерсы — только для монеты");
        if (_coinMoney is null)
            throw new LabTradingException("Счёт Binance для монеты не подключён");
        // Deposit, leverage and slippage are checked before any state changes; an
        // ArgumentException from the check becomes a user-facing trading error.
        try { CoinMarket.CheckAccount(account.Deposit, account.Leverage, account.SlippageRate); }
        catch (ArgumentException error)
        { throw new LabTradingException(error.Message); }
        _coin = account;
        // Clearing the cache makes CoinSettings load money for the new account, and the profile is
        // rebuilt from the new deposit so balances start from it.
        _money = null;
        _coinError = null;
        _profile = AccountProfile.BinanceFutures(account.Deposit);
        Reset();
    }

    /// <summary>
    /// Calls the coin money loader for CoinSettings and records why it failed: out-of-memory
    /// propagates, while any other exception yields null plus a message in _coinError.
    /// </summary>
    private LabCoinMoney? BuildCoinMoney()
    {
        if (_coinMoney is null)
            return null;
        try
        {
            _coinError = null;
            return _coinMoney(_coin);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _coinError = "Деньги монеты не загрузились (" + error.Message + ") — счёт остановлен, сделки не пересчитываются, пока файлы монеты не прочитаются.";
            return null;
        }
    }

    /// <summary>
    /// Reloads coin money on every AdvanceTo and compares its stamp with the cached one; only a
    /// different stamp replaces the cache and forces a rebuild, so money that has not changed never
    /// triggers a replay.
    /// </summary>
    private void RefreshCoinMoney()
    {
        if (!_tape.Coin || _coinMoney is null)
            return;
        var money = BuildCoinMoney();
        if (money?.Stamp == _money?.Stamp)
        {
            // Equal stamps keep the cached object; the new one is stored only if nothing was
            // cached yet.
            _money ??= money;
            return;
        }
        _money = money;
        _dirty = true;
    }

    /// <summary>
    /// Counts the actions recorded after the given minute, which are exactly the ones
    /// DropActionsAfter with the same index would remove.
    /// </summary>
    public int ActionsAfter(int index) => _actions.Count(a => a.Index > index);

    /// <summary>
    /// Returns a copy of the journal, so later gestures do not change what the caller is saving.
    /// </summary>
    public (IReadOnlyList<LabAction> Actions, bool StartStrict) Journal() => (_actions.ToArray(), _startStrict);

    /// <summary>
    /// Replaces the journal with saved actions and marks the state dirty; nothing is replayed until
    /// the next AdvanceTo.
    /// </summary>
    public void Restore(IEnumerable<LabAction> actions, bool startStrict, AccountProfile? profile = null, LabCoinAccount? coin = null)
    {
        // A missing profile falls back to the prop profile; on coin tapes the profile is instead
        // always rebuilt from the coin account's deposit.
        _profile = profile ?? AccountProfile.LucidFlex50k;
        if (_tape.Coin)
        {
            _coin = coin ?? LabCoinAccount.Default;
            _money = null;
            _profile = AccountProfile.BinanceFutures(_coin.Deposit);
        }
        _actions.Clear();
        _actions.AddRange(actions.OrderBy(a => a.Index));
        _startStrict = startStrict;
        // Clear runs after _startStrict is set, so the restored start flag seeds the replay.
        Clear();
        _dirty = true;
    }

    public void DropActionsAfter(int index)
    {
        // The state becomes dirty only if at least one action was actually removed.
        if (_actions.RemoveAll(a => a.Index > index) > 0)
            _dirty = true;
    }

    public void Reset()
    {
        _actions.Clear();
        Clear();
    }

    /// <summary>
    /// Brings the replayed state up to the cursor. With an empty journal any earlier state is
    /// cleared; when the state is dirty or the cursor is behind _through, everything is rebuilt
    /// from the first action's minute; otherwise only the minutes after _through are stepped.
    /// Example: actions begin at minute 100, _through is 250 and the cursor is 200, so the state is
    /// cleared and minutes 100 to 200 are replayed.
    /// </summary>
    public void AdvanceTo(int cursor)
    {
        RefreshCoinMoney();
        if (!Started)
        {
            if (_through >= 0)
                Clear();
            return;
        }
        if (_dirty || cursor < _through)
        {
            Clear();
            _dirty = false;
            if (!Started)
                return;
            // Replay starts at the first action's minute, since nothing earlier can change the
            // account; the cursor minute itself is included.
            for (var i = _actions[0].Index; i <= cursor; i++)
                Step(i);
        }
        else
            for (var i = _through + 1; i <= cursor; i++)
                Step(i);
    }

    /// <summary>
    /// Returns the reason new orders are refused at the cursor, or null when trading is allowed. It
    /// replays up to the cursor first, so the answer reflects the state at that minute. Prop checks
    /// run in order: halt, MLL breach, strict daily lock, session cutoff.
    /// </summary>
    public string? CannotTrade(int cursor)
    {
        // Coin tapes only check the connection, whether the money loaded, and a halt; breach,
        // daily lock and cutoff do not apply to them.
        if (_tape.Coin)
        {
            if (_coinMoney is null)
                return "Счёт Binance для монеты не подключён";
            AdvanceTo(cursor);
            return CoinSettings is null ? _coinError ?? "Деньги монеты не загрузились" : _halt;
        }
        AdvanceTo(cursor);
        if (_halt is not null)
            return _halt;
        if (_breachedAt is not null)
            return "Счёт слит: пробит MLL. Сбросьте счёт, чтобы начать заново.";
        // A set daily lock blocks trading only in strict mode; in non-strict mode trading goes on
        // past the limit.
        if (Started && _strict && _lockedAt is not null)
            return "Дневной лимит −$" + _profile.DailyLossLimit.GetValueOrDefault().ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ') + " достигнут: до конца торгового дня сделок нет (строгий DLL).";
        var day = _tape.DayAt(cursor);
        // The cutoff is the earlier of the profile's cutoff and one minute before session close,
        // so the last minute of a session is already closed to new orders.
        if (_tape.TimeAt(cursor) >= Cutoff(day))
            return _profile.CutoffTime is { } cutoffTime
                ? $"После {cutoffTime:HH\\:mm} Нью-Йорка новые сделки запрещены (правило счёта «{_profile.Name}»): позиции закрываются."
                : "Сессия закрывается: новые сделки — со следующей сессии.";
        return null;
    }

    /// <summary>
    /// Parses side and kind without regard to case, checks the quantity, converts prices to ticks
    /// and checks the bracket around the entry level before anything is journaled. For market
    /// orders the level is the close of the cursor bar.
    /// </summary>
    public void SubmitEntry(int cursor, LabOrderRequest order, LabTimeframe? from = null)
    {
        var side = order.Side.ToLowerInvariant() switch
        {
            "buy" or "long" => TradeSide.Long,
            "sell" or "short" => TradeSide.Short,
            _ => throw new LabTradingException("Сторона заявки: buy или sell"),
        };
        var kind = order.Kind.ToLowerInvariant() switch
        {
            "market" => EntryKind.Market,
            "limit" => EntryKind.Limit,
            "stop" => EntryKind.Stop,
            _ => throw new LabTradingException("Тип заявки: market, limit или stop"),
        };
        if (order.Quantity < 1 || order.Quantity > MaxQuantity)
            throw new LabTradingException(_tape.Coin
                ? "Объём — хотя бы один лот биржи"
                : $"Объём от 1 до {MaxQuantity} микроконтрактов ({_profile.Name})");
        var entry = kind == EntryKind.Market ? null : Ticks(order.Price, "Цена заявки");
        // The stop is mandatory: Ticks throws on a null price, so Value is never read from null.
        var stop = Ticks(order.Stop, "Стоп")!.Value;
        var target = order.Target is null ? null : Ticks(order.Target, "Цель");
        var level = entry ?? _tape.RawBar(cursor).Close;
        var sign = (int)side;
        // The distance from the stop times the side's sign must be positive. Example for a buy at
        // 5000 ticks: a stop at 4990 passes, while a stop at 5000 or 5005 is refused.
        if ((level - stop) * sign <= 0)
            throw new LabTradingException(side == TradeSide.Long ? "Стоп покупки должен быть ниже входа" : "Стоп продажи должен быть выше входа");
        if (target is { } t && (t - level) * sign <= 0)
            throw new LabTradingException(side == TradeSide.Long ? "Цель покупки должна быть выше входа" : "Цель продажи должна быть ниже входа");
        // A single target becomes one profit target for the whole quantity; without a target the
        // list is empty.
        var request = new EntryRequest(side, kind, order.Quantity, entry, stop, target is { } single ? [new ProfitTarget(single, order.Quantity)] : [], order.LegsFromFill);
        // The record of what was seen is checked only when a timeframe or a seen record was
        // supplied; otherwise it stays null.
        var seen = from is null && order.Seen is null ? null : LabQuestions.Check(order.Seen, from);
        Do(cursor, new LabAction(cursor, LabActionKind.Entry, request, Seen: seen), strictRejection: true);
    }

    /// <summary>
    /// Записка к сделке. Номер — сделка по её номеру; ноль — рабочая заявка.
    /// </summary>
    public void SetNote(int cursor, int number, LabTradeNote note)
    {
        // Replays to the cursor first, so the working order and the trade list match that minute.
        AdvanceTo(cursor);
        int at;
        bool complete;
        if (number == 0)
        {
            // Number zero addresses the working order, which must still be pending and attributed
            // to the last hand entry.
            at = PendingOrderIndex();
            if (at < 0)
                throw new LabTradingException("Рабочей заявки нет: ответы — к заявке, пока она стоит, или к сделке по её номеру");
            complete = false;
        }
        else
        {
            var trade = Trades().FirstOrDefault(t => t.Number == number)
                ?? throw new LabTradingException($"Сделки №{number} нет");
            // A trade that has no hand Entry action at its submission minute is a robot trade and
            // cannot carry notes.
            at = OrderOf(trade);
            if (at < 0)
                throw new LabTradingException("Это сделка робота: вопросы — только к своим сделкам");
            complete = trade.IsComplete;
        }
        var checked_ = LabQuestions.Check(note, complete);
        // An all-empty note is stored as null, so clearing every answer removes the note; the
        // action is replaced with a modified copy at the same position.
        _actions[at] = _actions[at] with { Note = checked_ == new LabTradeNote(null, null, null, null, null, null) ? null : checked_ };
    }

    /// <summary>
    /// Finds the journal position of the hand entry that is still working. The engine must hold a
    /// pending entry, and the last Entry action must not be followed by a Robot action; after such
    /// an action the pending entry is not attributed to the hand entry.
    /// </summary>
    private int PendingOrderIndex()
    {
        if (!_engine.HasPendingEntry)
            return -1;
        var last = _actions.FindLastIndex(a => a.Kind == LabActionKind.Entry);
        return last >= 0 && _actions.Skip(last + 1).Any(a => a.Kind == LabActionKind.Robot) ? -1 : last;
    }

    public (bool Pending, LabTradeNote? Note) PendingNote()
    {
        var at = PendingOrderIndex();
        return at >= 0 ? (true, _actions[at].Note) : (false, null);
    }

    /// <summary>
    /// Lists every hand entry in the journal with its outcome at the cursor: filled (matched to a
    /// trade through OrderOf), working, cancelled or expired, plus how many minutes it lived.
    /// </summary>
    public IReadOnlyList<LabHandOrder> HandOrders(int cursor)
    {
        AdvanceTo(cursor);
        var trades = new Dictionary<int, TradeRecord>();
        foreach (var trade in Trades())
        {
            var at = OrderOf(trade);
            // Trades without a matching hand entry are robot trades and are left out of this map.
            if (at >= 0)
                trades[at] = trade;
        }
        var live = PendingOrderIndex();
        var orders = new List<LabHandOrder>();
        for (var i = 0; i < _actions.Count; i++)
        {
            var action = _actions[i];
            if (action.Kind != LabActionKind.Entry || action.Entry is not { } entry)
                continue;
            var barTime = _tape.TimeAt(action.Index);
            var day = _tape.DayAt(action.Index);
            string state;
            long until;
            int? number = null;
            if (trades.TryGetValue(i, out var trade))
            {
                state = "filled";
                until = trade.EntryTimeMs;
                number = trade.Number;
            }
            else if (i == live)
            {
                state = "working";
                // A working order lasts up to the cursor, capped at the tape's last minute.
                until = _tape.TimeAt(Math.Min(cursor, _tape.Count - 1));
            }
            else
            {
                var next = _actions.FindIndex(i + 1, x => x.Kind == LabActionKind.Entry);
                var cancelAt = _actions.FindIndex(i + 1, x => x.Kind == LabActionKind.Cancel);
                var cutoff = Cutoff(day);
                // An order counts as cancelled only if a Cancel action comes before the next Entry
                // and its minute is before the day's cutoff. Example: an entry at position 3, a
                // Cancel at 5 and the next Entry at 7, with the cancel before cutoff, gives
                // cancelled; otherwise the order expired.
                if (cancelAt >= 0 && (next < 0 || cancelAt < next) && _tape.TimeAt(_actions[cancelAt].Index) < cutoff)
                {
                    state = "cancelled";
                    until = _tape.TimeAt(_actions[cancelAt].Index);
                }
                else
                {
                    state = "expired";
                    // Coin orders have no cutoff, so an expired coin order runs to the cursor;
                    // prop orders end at the cutoff.
                    until = _tape.Coin ? _tape.TimeAt(Math.Min(cursor, _tape.Count - 1)) : cutoff;
                }
            }
            // The lifetime is the end time minus the entry bar's time in whole minutes, floored at
            // zero; a bar at 09:30 and a fill at 09:45 give 15.
            orders.Add(new LabHandOrder(action.Index, day.Date, entry.Side == TradeSide.Long ? 1 : -1, entry.Kind.ToString().ToLowerInvariant(), entry.EntryPriceTicks, entry.StopPriceTicks,
                entry.Targets.Count > 0 ? entry.Targets[0].PriceTicks : null, state, (int)Math.Max(0, (until - barTime) / SessionCalendar.MinuteMs), number, action.Note, action.Seen));
        }
        return orders;
    }

    /// <summary>
    /// Both ends of the minute range are inclusive.
    /// </summary>
    public bool HasAction(LabActionKind kind, int from, int to) => _actions.Any(a => a.Kind == kind && a.Index >= from && a.Index <= to);

    /// <summary>
    /// The key combines journal position and minute index in the same form VoiceKeyOf builds, so a
    /// working order and the trade it fills into get the same key.
    /// </summary>
    public string? PendingVoiceKey()
    {
        var at = PendingOrderIndex();
        return at >= 0 ? $"{at}-{_actions[at].Index}" : null;
    }

    public string? VoiceKeyOf(TradeRecord trade)
    {
        var at = OrderOf(trade);
        return at >= 0 ? $"{at}-{_actions[at].Index}" : null;
    }

    /// <summary>
    /// Man is true only for trades traced back to a hand entry.
    /// </summary>
    public (bool Man, LabOrderSeen? Seen, LabTradeNote? Note) NoteOf(TradeRecord trade)
    {
        var at = OrderOf(trade);
        return at >= 0 ? (true, _actions[at].Seen, _actions[at].Note) : (false, null, null);
    }

    /// <summary>
    /// Rebuilds the order's plan as first submitted, then one plan per amendment made before the
    /// fill, each keeping any field the amendment left null. Example: a limit at 5000 with stop
    /// 4990, amended at minute 12 with only a new stop of 4985, gives two plans, the second with
    /// price 5000 and stop 4985.
    /// </summary>
    public IReadOnlyList<LabDecisionPlan> DecisionsOf(TradeRecord trade)
    {
        var at = OrderOf(trade);
        if (at < 0)
            return [];
        // The fill minute is the last tape minute at or before the entry time; amendments at that
        // minute or later are not counted.
        var fillIndex = _tape.LastAtOrBefore(trade.EntryTimeMs);
        var order = _actions[at].Entry!;
        var plan = new LabDecisionPlan(_actions[at].Index, false, order.Kind, order.Quantity, order.EntryPriceTicks, order.StopPriceTicks,
            order.Targets.Count > 0 ? order.Targets[0].PriceTicks : null);
        var plans = new List<LabDecisionPlan> { plan };
        for (var i = at + 1; i < _actions.Count && _actions[i].Index < fillIndex; i++)
        {
            var action = _actions[i];
            // The scan stops at the next Entry or Cancel, because amendments after that belong to
            // another order.
            if (action.Kind is LabActionKind.Entry or LabActionKind.Cancel)
                break;
            if (action.Kind == LabActionKind.Amend)
                plans.Add(plan = plan with
                {
                    Index = action.Index,
                    Move = true,
                    PriceTicks = action.PriceTicks ?? plan.PriceTicks,
                    StopTicks = action.StopTicks ?? plan.StopTicks,
                    TargetTicks = action.TargetTicks ?? plan.TargetTicks,
                    Quantity = action.Quantity ?? plan.Quantity,
                });
        }
        return plans;
    }

    /// <summary>
    /// Maps a trade back to its journal entry: the tape minute at or before the trade's submission
    /// time must hold an Entry action, and searching from the end picks the latest one at that
    /// minute. Callers treat -1 as a robot trade.
    /// </summary>
    private int OrderOf(TradeRecord trade)
    {
        var at = _tape.LastAtOrBefore(trade.SubmittedAtMs);
        for (var i = _actions.Count - 1; i >= 0; i--)
            if (_actions[i].Index == at && _actions[i].Kind == LabActionKind.Entry)
                return i;
        return -1;
    }

    /// <summary>
    /// These gestures carry no prices, so only the minute goes into the action.
    /// </summary>
    public void Cancel(int cursor) => Do(cursor, new LabAction(cursor, LabActionKind.Cancel), strictRejection: false);
    public void BreakEven(int cursor) => Do(cursor, new LabAction(cursor, LabActionKind.BreakEven), strictRejection: false);
    public void Exit(int cursor) => Do(cursor, new LabAction(cursor, LabActionKind.Exit), strictRejection: false);

    public void ModifyBracket(int cursor, double? stop, double? target)
    {
        // At least one of stop or target is required; whichever is given must convert to positive
        // ticks, and an omitted one stays null in the action.
        if (stop is null && target is null)
            throw new LabTradingException("Укажите новый стоп или новую цель");
        Do(cursor, new LabAction(cursor, LabActionKind.Bracket, StopTicks: stop is null ? null : Ticks(stop, "Стоп"), TargetTicks: target is null ? null : Ticks(target, "Цель")), strictRejection: false);
    }

    public void ModifyEntry(int cursor, double? price, double? stop, double? target, int? quantity = null)
    {
        if (price is null && stop is null && target is null && quantity is null)
            throw new LabTradingException("Укажите новую цену, стоп, цель или объём заявки");
        // Comparisons with a null quantity are false, so an omitted quantity passes this check.
        if (quantity < 1 || quantity > MaxQuantity)
            throw new LabTradingException(_tape.Coin
                ? "Объём — хотя бы один лот биржи"
                : $"Объём от 1 до {MaxQuantity} микроконтрактов ({_profile.Name})");
        Do(cursor, new LabAction(cursor, LabActionKind.Amend, PriceTicks: price is null ? null : Ticks(price, "Цена заявки"),
            StopTicks: stop is null ? null : Ticks(stop, "Стоп"), TargetTicks: target is null ? null : Ticks(target, "Цель"), Quantity: quantity), strictRejection: true);
    }

    /// <summary>
    /// Before the journal starts, the choice only changes the start flag and is not journaled;
    /// afterwards it is recorded so the replay switches mode at that minute.
    /// </summary>
    public void SetStrict(int cursor, bool strict)
    {
        if (!Started)
        {
            _startStrict = strict;
            return;
        }
        Do(cursor, new LabAction(cursor, LabActionKind.Strict, Strict: strict), strictRejection: false);
    }

    /// <summary>
    /// A null strategy is allowed even without a factory and records switching the robot off.
    /// Before the first action, the strict choice also becomes the start flag.
    /// </summary>
    public void SetRobot(int cursor, string? strategy, bool strict, IReadOnlyDictionary<string, string>? settings = null)
    {
        if (strategy is not null && _robots is null)
            throw new LabTradingException("Робот недоступен");
        if (!Started)
            _startStrict = strict;
        Do(cursor, new LabAction(cursor, LabActionKind.Robot, Robot: strategy, RobotSettings: settings), strictRejection: false);
    }

    /// <summary>
    /// Formats with spaces between thousands, a comma as decimal mark and at most two decimals,
    /// then the currency suffix: 12345.6 becomes 12 345,6.
    /// </summary>
    public static string Usdt(decimal value) =>
        value.ToString("#,0.##", CultureInfo.InvariantCulture).Replace(',', ' ').Replace('.', ',') + " USDT";

    /// <summary>
    /// When the refusal carries both the needed and the free margin it explains a margin shortfall;
    /// otherwise it quotes the exchange's own reason.
    /// </summary>
    private string RefusalWords(RefusedEntry r) =>
        r.Need is { } need && r.Free is { } free
            ? $"Заявка не поставлена — не хватает маржи: сумма {Usdt(r.Sum)}, нужно {Usdt(Math.Round(need, 2))} (маржа при плече {_coin.Leverage}× и комиссия), на счёте {Usdt(Math.Round(free, 2))}."
            : $"Заявка не поставлена — биржа её не примет: {r.Why} (сумма {Usdt(Math.Round(r.Sum, 2))}).";

    /// <summary>
    /// On coin tapes, rewrites engine messages about amending an order into coin wording: a
    /// tick-step collision, a margin shortfall or an exchange refusal. Unmatched messages, and
    /// every message on other tapes, pass through unchanged.
    /// </summary>
    private string Words(string message)
    {
        if (!_tape.Coin)
            return message;
        if (message.StartsWith("На шаге цены", StringComparison.Ordinal))
            return "стоп или цель слишком близко ко входу: на шаге цены биржи они сходятся со входом — отодвиньте их";
        // The pattern captures the needed amount and the balance, which may be negative; if either
        // capture fails to parse, the refusal-prefix check below decides.
        var refusal = System.Text.RegularExpressions.Regex.Match(message, "не хватает маржи: нужно ([\\d.]+) USDT.*на счёте (-?[\\d.]+) USDT");
        return refusal.Success
            && decimal.TryParse(refusal.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var need)
            && decimal.TryParse(refusal.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var balance)
                ? $"биржа не примет перенос — не хватает маржи: нужно {Usdt(need)} (маржа при плече {_coin.Leverage}× и комиссия), на счёте {Usdt(balance)}"
            : message.StartsWith("Биржа не примет заявку: ", StringComparison.Ordinal) ? "биржа не примет перенос: " + message["Биржа не примет заявку: ".Length..] : message;
    }

    /// <summary>
    /// Checks an amendment against the working order, taking each value first from the action, then
    /// from the engine's pending move, then from the order itself. last is the current price in
    /// ticks, which the limit and stop checks compare against.
    /// </summary>
    private void CheckAmend(EntryRequest working, LabAction action, int last)
    {
        var longSide = working.Side == TradeSide.Long;
        var sign = (int)working.Side;
        if (action.PriceTicks is not null && working.Kind == EntryKind.Market)
            throw new LabTradingException("У заявки по рынку нет цены: перенести можно только стоп и цель");
        var move = _engine.PendingEntryMove;
        var price = action.PriceTicks ?? move?.Item1;
        if (price is { } p)
        {
            // A buy limit above last or a sell limit below it would fill at once and is refused,
            // but equality is allowed; a stop entry must be strictly beyond last. Example with
            // last at 5000: a buy limit at 5000 passes and one at 5001 fails, while a buy stop at
            // 5000 fails.
            if (working.Kind == EntryKind.Limit && (last - p) * sign < 0)
                throw new LabTradingException(longSide
                    ? "Лимит на покупку должен быть не выше текущей цены — выше он исполнится сразу (для этого есть заявка по рынку)"
                    : "Лимит на продажу должен быть не ниже текущей цены — ниже он исполнится сразу (для этого есть заявка по рынку)");
            if (working.Kind == EntryKind.Stop && (p - last) * sign <= 0)
                throw new LabTradingException(longSide
                    ? "Стоп-заявка на покупку должна быть выше текущей цены — иначе она исполнится сразу"
                    : "Стоп-заявка на продажу должна быть ниже текущей цены — иначе она исполнится сразу");
        }
        // The level falls back from the new price to the order's own price, and to last for market
        // orders, which have neither.
        var level = price ?? working.EntryPriceTicks ?? last;
        var stop = action.StopTicks ?? move?.Item2 ?? working.StopPriceTicks;
        // This is the rule SubmitEntry uses, written the other way round: the stop minus the
        // level, times the sign, must be negative.
        if ((stop - level) * sign >= 0)
            throw new LabTradingException(longSide ? "Стоп покупки должен быть ниже входа" : "Стоп продажи должен быть выше входа");
        var target = action.TargetTicks ?? move?.Item3;
        // A new target replaces all existing ones for the check; otherwise every existing target
        // must stay beyond the level.
        var targets = target is { } tg ? new[] { tg } : working.Targets.Select(x => x.PriceTicks);
        if (targets.Any(x => (x - level) * sign <= 0))
            throw new LabTradingException(longSide ? "Цель покупки должна быть выше входа" : "Цель продажи должна быть ниже входа");
    }

    /// <summary>
    /// Turns one journal action at the given minute into engine calls; every kind except Robot
    /// returns straight away.
    /// </summary>
    private void Apply(LabAction action, int index)
    {
        switch (action.Kind)
        {
            case LabActionKind.Robot:
                // Switching robots always drops the old robot first, so a null strategy leaves
                // none running.
                _robot = null;
                if (action.Robot is { } strategy)
                {
                    var parts = _robots!(strategy, action.RobotSettings, index);
                    _robotError = null;
                    var start = index;
                    // Walks back to the first minute of the same trading day and segment, so the
                    // new robot sees that day's history. Example: activated at minute 130 in a day
                    // and segment that began at 100, the robot observes minutes 100 to 130.
                    while (start > 0 && _tape.DayIndexAt(start - 1) == _tape.DayIndexAt(index) && _tape.Segment(start - 1) == _tape.Segment(index))
                        start--;
                    _robot = new Robot(strategy, parts, start, action.RobotSettings);
                    // On coin tapes a data gap between that start and now leaves the history
                    // incomplete, so the robot is set to wait for the next day instead of
                    // observing and trading.
                    if (_tape.Coin && Enumerable.Range(start + 1, index - start).Any(j => CoinBreak(j) is { Gap: true }))
                    {
                        _robot.ResumeDay = _tape.DayIndexAt(index) + 1;
                        return;
                    }
                    for (var i = start; i <= index; i++)
                        Observe(i);
                    // It trades at activation only if the minute is before cutoff, the day is not
                    // locked in strict mode and the account is not breached.
                    if (RobotMayTrade(index))
                    {
                        RunRobot(index);
                        return;
                    }
                }
                break;
            case LabActionKind.Entry:
                _engine.SubmitEntry(action.Entry!);
                return;
            case LabActionKind.Cancel:
                _engine.CancelEntry();
                return;
            case LabActionKind.BreakEven:
                _engine.MoveStopToBreakEven();
                return;
            case LabActionKind.Exit:
                _engine.ExitMarket();
                return;
            case LabActionKind.Bracket:
                _engine.ModifyBracket(action.StopTicks, action.TargetTicks);
                return;
            case LabActionKind.Amend:
                _engine.ModifyPendingEntry(action.PriceTicks, action.StopTicks, action.TargetTicks, action.Quantity);
                return;
            case LabActionKind.Strict:
                _strict = action.Strict;
                // The loss floor is recomputed at once, so toggling strict takes effect on this
                // minute; in non-strict mode the floor becomes null.
                _engine.SetDailyLossFloor(DailyFloor());
                return;
        }
    }

    /// <summary>
    /// Resets every piece of derived state while leaving the journal and the start flag alone. Coin
    /// engines come from the coin settings, with a default engine when money is missing; prop
    /// engines are capped at MaxQuantity.
    /// </summary>
    private void Clear()
    {
        _engine = _tape.Coin
            ? CoinSettings?.NewEngine() ?? new ExecutionEngine(_instrument, 0.50m, 1, 1)
            : new ExecutionEngine(_instrument, 0.50m, 1, 1) { MaxContracts = MaxQuantity };
        _risk = new LucidFlex50kRisk(_profile);
        _through = -1;
        _day = null;
        _dayOpenRealized = 0;
        _lockedAt = null;
        _locks.Clear();
        _days.Clear();
        _strict = _startStrict;
        _breachedAt = null;
        _passedOn = null;
        _halt = null;
        _robot = null;
        _robotError = null;
        _robotRefusals = 0;
        _robotRefusal = null;
    }

    /// <summary>
    /// Initial balance plus realized result; open profit is not included.
    /// </summary>
    private decimal Balance => _profile.InitialBalance + _engine.RealizedDollars;

    /// <summary>
    /// Example: a day that opened at realized -200 with a limit of 1000 gives a floor of -1200; it
    /// is null in non-strict mode or when the profile has no daily limit.
    /// </summary>
    private decimal? DailyFloor() => _strict && _profile.DailyLossLimit is { } limit ? _dayOpenRealized - limit : null;

    /// <summary>
    /// Rebuilds the robot's parts at minute i and restarts its history there, clearing any wait for
    /// a later day; if the factory throws, the robot is stopped.
    /// </summary>
    private void Restart(Robot robot, int i)
    {
        try
        {
            robot.Parts = _robots!(robot.Name, robot.Settings, i);
            robot.HistoryStart = i;
            robot.ResumeDay = null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            StopRobot(error);
        }
    }

    /// <summary>
    /// Tells whether minute i does not follow minute i-1 without a break, so i must be at least 1.
    /// Day is set for a skipped calendar day, a previous day that ended before its last minute, or
    /// a hole inside a day; Gap is set only for that hole; End is the last minute before the break.
    /// Null means the two minutes are continuous.
    /// </summary>
    private (bool Day, bool Gap, long End)? CoinBreak(int i)
    {
        var day = _tape.DayAt(i);
        var pred = _tape.DayAt(i - 1);
        var predTime = _tape.TimeAt(i - 1);
        var time = _tape.TimeAt(i);
        var sameDay = _tape.DayIndexAt(i) == _tape.DayIndexAt(i - 1);
        var skippedWeekend = pred.Date.AddDays(1) < day.Date;
        var sessionEnd = !sameDay && predTime != RiskControlledReplay.LastMinuteMs(pred.Session);
        var mid = sameDay && RiskControlledReplay.MissingMinutes(day.Session, predTime, time).Item1 > 3;
        // A segment change, or a new day that starts more than three minutes after its session
        // opens, also counts as a break, even though neither sets Day or Gap by itself.
        var gaps = _tape.Segment(i) != _tape.Segment(i - 1) || skippedWeekend || sessionEnd || mid
            || (!sameDay && RiskControlledReplay.MissingMinutes(day.Session, day.Session.OpenMs - SessionCalendar.MinuteMs, time).Item1 > 3);
        return gaps ? (skippedWeekend || sessionEnd || mid, mid, predTime) : null;
    }

    /// <summary>
    /// The stamp is the first missing minute, one minute after the last bar before the break, shown
    /// in UTC.
    /// </summary>
    private string CoinGapWords(int i, (bool Day, bool Gap, long End) gap)
    {
        var open = _engine.Position is not null ? "открытой позиции" : "рабочей заявке";
        var stamp = DateTimeOffset.FromUnixTimeMilliseconds(gap.End + SessionCalendar.MinuteMs).UtcDateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        return $"Минутки монеты оборвались с {stamp} UTC при {open}: что было бы со сделкой, неизвестно (тест монеты здесь тоже обрывает часть). Шаг назад или новый счёт.";
    }

    /// <summary>
    /// Feeds the closed raw bar, with its session, segment and accumulated adjustment, to the
    /// robot's observer; if the observer throws, the robot is stopped.
    /// </summary>
    private void Observe(int i)
    {
        var observer = _robot?.Parts.Observer;
        if (observer is null)
            return;
        var day = _tape.DayAt(i);
        try { observer.OnBarClosed(_tape.RawBar(i), day.Session, day.Segment, day.AccumulatedAdjustmentTicks); }
        catch (Exception error) { StopRobot(error); }
    }

    /// <summary>
    /// Uses the bar's open time against the cutoff, so a bar that opens before the cutoff may still
    /// trade.
    /// </summary>
    private bool RobotMayTrade(int i) =>
        _tape.RawBar(i).OpenTimeMs < Cutoff(_tape.DayAt(i)) && (!_strict || _lockedAt is null) && _breachedAt is null;

    /// <summary>
    /// Shows the strategy the closed bars from the robot's history start to i, shifted onto minute
    /// i's adjustment so all prices share one basis; when i is in a different segment, the history
    /// restarts at that segment's start. Example: current adjustment 40 and a bar adjustment of 25
    /// add 15 ticks to each price. checked makes a difference outside int range throw, which stops
    /// the robot.
    /// </summary>
    private void RunRobot(int i)
    {
        var robot = _robot;
        if (robot is null) return;
        if (_tape.Segment(robot.HistoryStart) != _tape.Segment(i))
            robot.HistoryStart = _tape.SegmentStart(i);
        var current = _tape.Adjustment(i);
        var start = robot.HistoryStart;
        var history = new ClosedBarsView(i - start + 1, k =>
        {
            var bar = _tape.RawBar(start + k);
            var shift = checked((int)(current - _tape.Adjustment(start + k)));
            return bar with { Open = bar.Open + shift, High = bar.High + shift, Low = bar.Low + shift, Close = bar.Close + shift };
        });
        // Refusals are counted by comparing the engine's refused list before and after the call;
        // the wording comes from the last one.
        var refusedBefore = _engine.RefusedEntries.Count;
        try
        {
            robot.Parts.Strategy.OnBarClosed(history, _engine);
            if (_engine.RefusedEntries.Count > refusedBefore)
            {
                _robotRefusals += _engine.RefusedEntries.Count - refusedBefore;
                _robotRefusal = RefusalWords(_engine.RefusedEntries[^1]);
            }
            // A robot order or position above the cap goes through the same catch and stops the
            // robot.
            if (_engine.PendingEntryQuantity > MaxQuantity || _engine.Position?.RemainingQuantity > MaxQuantity)
                throw new InvalidOperationException($"больше {MaxQuantity} микроконтрактов ({_profile.Name})");
        }
        catch (Exception error)
        {
            StopRobot(error);
        }
    }

    /// <summary>
    /// Records the error under the robot's name, drops the robot and cancels any pending entry; an
    /// open position is left as it is.
    /// </summary>
    private void StopRobot(Exception error)
    {
        _robotError = "Робот «" + _robot?.Name + "» остановлен: " + error.Message;
        _robot = null;
        if (_engine.HasPendingEntry)
            _engine.CancelEntry();
    }

    /// <summary>
    /// Coin tapes never cut off.
    /// </summary>
    private long Cutoff(ContractDay day)
    {
        if (_tape.Coin)
            return long.MaxValue;
        return Math.Min(RiskControlledReplay.CutoffMs(day.Date, _profile), day.Session.CloseMs - SessionCalendar.MinuteMs);
    }

    /// <summary>
    /// Accepts only prices that the instrument converts to ticks and that come out above zero; a
    /// null price throws, which is why the stop cannot be omitted.
    /// </summary>
    private int? Ticks(double? price, string name)
    {
        if (price is { } value && _instrument.TryToTicks(value, out var ticks) && ticks > 0)
            return ticks;
        throw new LabTradingException(_tape.Coin
            ? $"{name}: цена — больше нуля, кратна {_instrument.TickSize.ToString(CultureInfo.InvariantCulture)} USDT"
            : $"{name}: цена должна быть кратна шагу {_instrument.TickSize} пункта");
    }

    /// <summary>
    /// Built on every call from the engine's fills, the daily locks and the engine's cost model, so
    /// it follows the latest replay.
    /// </summary>
    public IReadOnlyList<TradeRecord> Trades() =>
        TradeLedger.Build(_engine.Fills, _locks, CostModel.From(_engine));

    /// <summary>
    /// State of the active robot: Restart and RunRobot can replace Parts and HistoryStart, and
    /// ResumeDay holds the next day index after a coin gap interrupted the history.
    /// </summary>
    private sealed class Robot(string name, LabRobotParts parts, int historyStart, IReadOnlyDictionary<string, string>? settings = null)
    {
        public string Name { get; } = name;
        public LabRobotParts Parts { get; set; } = parts;
        public int HistoryStart { get; set; } = historyStart;
        public IReadOnlyDictionary<string, string>? Settings { get; } = settings;
        public int? ResumeDay { get; set; }
    }
}
