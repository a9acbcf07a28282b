using System.Security.Cryptography;
using System.Text;

namespace GlitchPlayerR4;

internal static class WindowShell
{
    public static int ActivateMessage { get; } = NativeMethods.RegisterWindowMessage("GlitchPlayerR4.Activate");
    public static int RefreshMessage { get; } = NativeMethods.RegisterWindowMessage("GlitchPlayerR4.Refresh");

    public static void ConfigureWindow(IntPtr window, string launcherPath)
        => NativeMethods.SetProp(window, PropertyName(launcherPath), (IntPtr)1);

    // Called by a second start: the window of the same install gets Activate, or Refresh for
    // --refresh. Returns whether such a window was found.
    public static bool SignalRunningInstance(string launcherPath, bool refresh)
    {
        string property = PropertyName(launcherPath);
        IntPtr found = IntPtr.Zero;
        NativeMethods.EnumWindows((window, _) =>
        {
            if (NativeMethods.GetProp(window, property) == IntPtr.Zero) return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        if (found == IntPtr.Zero) return false;
        NativeMethods.PostMessage(found, refresh ? RefreshMessage : ActivateMessage, IntPtr.Zero, IntPtr.Zero);
        return true;
    }

    // Property names are atoms of at most 255 characters, so the install's full path is hashed.
    private static string PropertyName(string launcherPath)
    {
        using var sha = SHA256.Create();
        byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(launcherPath).ToUpperInvariant()));
        return "GlitchPlayerR4.Window." + Convert.ToHexString(digest);
    }
}
