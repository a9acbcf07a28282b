using System.Globalization;

namespace GlitchPlayerR4;

internal static class HostLog
{
    private static readonly object Gate = new();

    public static void Write(string message) => Write(AppPaths.HostLog, message);

    public static void Write(string path, string message)
    {
        // A log line that cannot be written is dropped: logging must never take the host down.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }
}
