namespace GlitchPlayerR4;

internal static class AppPaths
{
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GlitchPlayerR4");

    public static string ProfileDir { get; } = Path.Combine(DataDir, "WebView2");
    public static string MediaCacheDir { get; } = Path.Combine(DataDir, "media-cache");
    public static string MediaKeyFile { get; } = Path.Combine(DataDir, "media-key.bin");
    public static string HostLog { get; } = Path.Combine(DataDir, "host.log");
    public static string WebUiDir { get; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");

    // The exe the user starts. Under Mono, Environment.ProcessPath is mono itself.
    public static string LauncherPath => Application.ExecutablePath;
}
