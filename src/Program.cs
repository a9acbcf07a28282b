namespace GlitchPlayerR4;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A second start of the same install hands over to the window already open and ends.
        if (WindowShell.SignalRunningInstance(AppPaths.LauncherPath, args.Contains("--refresh"))) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
