using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FuturesTester.Data.Storage;

/// <summary>Replaces an existing file in one step through the Windows ReplaceFile API.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsRename
{
    private const uint ReplaceFileIgnoreMergeErrors = 0x2;

    [DllImport("kernel32.dll", EntryPoint = "ReplaceFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ReplaceFile(string replaced, string replacement, string? backup,
        uint flags, IntPtr exclude, IntPtr reserved);

    /// <summary>
    /// Puts <paramref name="from"/> in place of the existing <paramref name="to"/>. Returns false
    /// when there is no file to replace yet, so the caller moves it plainly; a failure throws the
    /// matching IOException or UnauthorizedAccessException, so the caller can retry it.
    /// </summary>
    public static bool TryReplace(string from, string to)
    {
        if (!File.Exists(to)) return false;
        if (ReplaceFile(to, from, null, ReplaceFileIgnoreMergeErrors, IntPtr.Zero, IntPtr.Zero)) return true;
        int error = Marshal.GetLastPInvokeError();
        throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error())
              ?? new IOException($"ReplaceFile failed with error {error}");
    }
}
