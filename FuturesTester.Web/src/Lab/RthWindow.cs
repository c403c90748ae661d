using FuturesTester.Data.Instruments;

namespace FuturesTester.Web.Lab;

/// <summary>Окно основной торговой сессии (regular trading hours) инструмента.</summary>
public readonly record struct RthWindow(TimeOnly Open, TimeOnly Close)
{
    /// <summary>Окно по корню инструмента.</summary>
    public static RthWindow ForRoot(string root)
    {
        // Open and close are taken as the instrument defines them for its root.
        var instrument = Instrument.ByRoot(root);
        return new(instrument.RthOpen, instrument.RthClose);
    }
}
