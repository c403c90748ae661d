using System;

namespace FuturesTester.Web.Lab;

/// <summary>
/// One order of a hand plan, as a plan line carries it. PriceTicks and
/// TargetTicks may be empty; Trade, where present, carries the id of the
/// trade built from the order. Note holds the order's markings and Seen
/// whether the order was seen.
/// </summary>
public sealed record LabHandOrder(
    int Index,
    DateOnly TradingDate,
    int Side,
    string Kind,
    int? PriceTicks,
    int StopTicks,
    int? TargetTicks,
    string Fate,
    int Minutes,
    int? Trade,
    LabTradeNote? Note,
    LabOrderSeen? Seen);
