namespace FuturesTester.Statistics.Research;

/// <summary>Исход сигнала: направление и цены входа и выхода в тиках.</summary>
public sealed record SignalOutcome(string Signal, int Direction, int EntryTicks, int ExitTicks)
{
    /// <summary>
    /// Direction -1, entry 100 and exit 90 give +10 ticks.
    /// </summary>
    public int Ticks => Direction * (ExitTicks - EntryTicks);
}

/// <summary>Один день перечня: эффективность движения, диапазон и исходы сигналов.</summary>
public sealed record StudyDay(DateOnly Date, string Group, long MomentMs, double Efficiency, double EfficiencyAfter, int RangeTicks, IReadOnlyList<SignalOutcome> Signals);
