namespace FuturesTester.Statistics.Optimization;

/// <summary>Knobs of a walk-forward run.</summary>
public sealed record WalkForwardOptions(int TrainMonths = 24, int TestMonths = 6, int StepMonths = 6, int MinTrades = 30);
