/*
 * Contract for starting a crypto run and checking whether one is running.
 */
namespace FuturesTester.Web;

/// <summary>Крипто-прогоны.</summary>
public interface ICryptoService
{
    string Start();
    bool Running();
}
