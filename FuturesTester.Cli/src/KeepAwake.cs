using System.Runtime.InteropServices;

namespace FuturesTester.Cli;

/// <summary>
/// Не даёт машине уснуть на время долгой операции: флаг держится до <see cref="Dispose"/> и
/// в конце гасится. На иных платформах, кроме Windows, — запуск без этого.
/// </summary>
internal sealed class KeepAwake : IDisposable
{
    /// <summary>
    /// Continuous keeps the flag in force until it is changed again; SystemRequired stops the
    /// system from sleeping.
    /// </summary>
    private const uint Continuous = 0x80000000;
    private const uint SystemRequired = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private KeepAwake() { }

    /// <summary>Null — платформа не Windows или флаг не выставился.</summary>
    public static KeepAwake? Start()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            // A return of zero means the call failed, so no object is made and nothing will need
            // resetting.
            return SetThreadExecutionState(Continuous | SystemRequired) != 0 ? new KeepAwake() : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        try
        {
            // Continuous alone clears SystemRequired, letting the machine sleep again.
            SetThreadExecutionState(Continuous);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
