namespace FuturesTester.Statistics;

/// <summary>
/// Logs the options of the strategies that write some.
/// </summary>
public sealed class StrategyLogs
{
    public List<Strategies.BoxTrapSetup> Traps { get; } = [];

    public List<Strategies.NewsSetup> News { get; } = [];
}

/// <summary>
/// A strategy as the catalog knows it.
/// <para/>
/// <c>Build</c> turns the values into the sequence to test; <c>Plan</c> — how the robot finds its settings;
/// <c>Start</c> — where the robot picks up; <c>Describe</c> makes the settings readable; <c>NotReady</c> (if set)
/// says what to do instead, as a message.
/// <para/>
/// <c>CryptoDefaults</c> (if set) says the strategy is offered for a crypto session too.
/// </summary>
public sealed record StrategyModule(string Name,
                                    string Title,
                                    string Short,
                                    string Line,
                                    string Description,
                                    IReadOnlyDictionary<string, string> Defaults,
                                    IReadOnlyList<string> FormKeys,
                                    Func<IReadOnlyDictionary<string, string>, string, StrategyLogs, StrategyDefinition> Build,
                                    Func<IReadOnlyDictionary<string, string>, string> Describe,
                                    Discovery.DiscoveryPlan? Plan = null,
                                    bool Robot = true,
                                    bool Optimizable = false,
                                    bool Configurable = true,
                                    bool InLibrary = true,
                                    Func<IReadOnlyDictionary<string, string>, int>? Slippage = null,
                                    Func<IReadOnlyDictionary<string, string>, IReadOnlyDictionary<string, string>>? Start = null,
                                    Func<string>? NotReady = null,
                                    IReadOnlyDictionary<string, string>? CryptoDefaults = null)
{
    /// <summary>
    /// Offered for a crypto session too — with <see cref="CryptoDefaults"/> as its defaults there.
    /// </summary>
    public bool Crypto => CryptoDefaults is not null;

    /// <summary>
    /// The crypto defaults with the given values over them. A coin's stop buffer is set in percent of the price,
    /// so a changed tick buffer is refused; every crypto key needs a value, and a configurable strategy records
    /// the asset it runs on.
    /// </summary>
    public Dictionary<string, string> ForCoin(IReadOnlyDictionary<string, string>? given, string? asset)
    {
        // Only strategies with CryptoDefaults can run on a coin; the rest are refused with a
        // message instead of falling back to the futures defaults.
        if (CryptoDefaults is null)
        {
            throw new ArgumentException($"«{Short}» для крипты не предлагается (новости США и лента CME — не про монету)");
        }

        var values = new Dictionary<string, string>(CryptoDefaults);

        // Given values win over the defaults; null given means the defaults alone.
        foreach (var (key, value) in given ?? new Dictionary<string, string>())
        {
            values[key] = value;
        }

        // A coin's buffer is a percent of price, so only the default tick value may stand; any
        // other value given for stop_buffer_ticks is refused rather than silently ignored. The
        // values[...] lookup cannot miss, because the key came from CryptoDefaults.
        if (CryptoDefaults.TryGetValue("stop_buffer_ticks", out var bufferTicks) && values["stop_buffer_ticks"] != bufferTicks)
        {
            throw new ArgumentException("Запас стопа монеты — в % цены (stop_buffer_pct); запас в тиках на монете не действует");
        }

        // Checked after merging, so a given key can blank out a default and still be caught; keys
        // given beyond CryptoDefaults are not checked here.
        foreach (var key in CryptoDefaults.Keys)
        {
            if (string.IsNullOrWhiteSpace(values[key]))
            {
                throw new ArgumentException($"«{key}»: для монеты нужно значение");
            }
        }

        // Only a configurable strategy records the asset; a null asset leaves any given "asset"
        // value in place.
        if (Configurable && asset is not null)
        {
            values["asset"] = asset;
        }

        return values;
    }

    /// <summary>
    /// The robot finds its own settings for it.
    /// </summary>
    public bool Discoverable => Plan is not null;

    /// <summary>
    /// Without a Slippage function every strategy pays one tick.
    /// </summary>
    public int SlippageTicks(IReadOnlyDictionary<string, string> settings) => Slippage?.Invoke(settings) ?? 1;

    /// <summary>
    /// What the robot runs a setting from: the strategy's own start if it has one, otherwise the defaults
    /// with the asked values over them.
    /// </summary>
    public IReadOnlyDictionary<string, string> StartFrom(IReadOnlyDictionary<string, string>? asked)
    {
        // A strategy's own Start gets the asked values as they are, even null, and the defaults
        // are not merged under them.
        if (Start is not null)
        {
            return Start(asked!);
        }

        // Copied so the shared Defaults stay untouched by the asked values.
        var values = new Dictionary<string, string>(Defaults);

        foreach (var (key, value) in asked ?? new Dictionary<string, string>())
        {
            values[key] = value;
        }

        return values;
    }
}
