using FuturesTester.Engine.Execution;

namespace FuturesTester.Engine.Replay;

/// <summary>
/// A strategy called after each processed bar; it sees only closed bars and places or changes
/// orders on the engine, which act from the next bar.
/// </summary>
public interface IBarStrategy
{
    void OnBarClosed(ClosedBarsView bars, ExecutionEngine execution);
}
