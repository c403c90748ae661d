using FuturesTester.Engine.Replay;

namespace FuturesTester.Web.Lab;

/// <summary>
/// The trading bundle of a robot: the strategy and the closed-bar observer that a
/// trading session feeds bars to.
/// </summary>
public sealed record LabRobotParts(IBarStrategy Strategy, IClosedBarObserver Observer);
