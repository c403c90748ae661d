using System;

namespace FuturesTester.Web.Lab;

/// <summary>
/// Raised when trading happens during a lab run where it is not allowed.
/// </summary>
public sealed class LabTradingException(string message) : Exception(message);
