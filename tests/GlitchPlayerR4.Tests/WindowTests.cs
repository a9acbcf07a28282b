/*
 * Tests that drive a MainForm through the shared harness: page lines and window messages go in,
 * then each test waits for output or error lines, or reads window state on the UI thread. Covered
 * here are full-screen toggling, the refresh offer and closing, key handling, resize hit-testing,
 * maximized limits, handing a second start to the running window, and recovery after renderer
 * failure. Most tests take a mark before acting so that only later output counts. The last test
 * starts the app as its own process under faketime and talks to it over standard input and output.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;
using static GlitchPlayerR4.Tests.Harness;

namespace GlitchPlayerR4.Tests;

public class WindowTests
{
    /// <summary>
    /// Sends one page line and waits for a reply. The mark is taken before sending, so a reply that
    /// arrives quickly still falls after it.
    /// </summary>
    private static void Step(MainForm form, string line, string expected)
    {
        int mark = Mark();
        Page(form, line);
        WaitForOutput(mark, expected);
    }

    /// <summary>
    /// Packs a screen point the way a Win32 lParam does: X in the low 16 bits, Y in the high 16.
    /// For example, (100, 200) gives 200 &lt;&lt; 16 | 100 = 0x00C80064. The mask keeps a negative
    /// X from spilling into Y.
    /// </summary>
    private static IntPtr At(Point point) => (IntPtr)((point.Y << 16) | (point.X & 0xFFFF));

    [Fact]
    public async Task WindowCommandsToggleFullScreenOfferTheRefreshAndClose()
    {
        MainForm form = Open();
        Step(form, "message window:command|fullscreen", "page< window:state|full,");
        // Full screen must cover the whole bounds of the monitor that holds the form.
        Assert.Equal(Ui(() => Screen.FromControl(form).Bounds), Ui(() => form.Bounds));
        Step(form, "message window:command|fullscreen", "page< window:state|window,");

        int mark = Mark();
        // The answer handler is registered before the page asks, so the dialog is answered instead
        // of blocking. The first offer is refused and the second accepted.
        Task refused = Answers(dialog => Choose(dialog, DialogResult.No));
        Page(form, "message window:command|refresh");
        await refused;
        Task accepted = Answers(dialog => Choose(dialog, DialogResult.Yes));
        Page(form, "message window:command|refresh");
        await accepted;
        WaitForOutput(mark, "loaded https://player-r4.local/index.html");
        // Exactly one load since the mark shows that the refused refresh did not reload.
        Assert.Single(Regex.Matches(Out(mark), "loaded "));

        Page(form, "message window:command|close");
        WaitFor(() => Ui(() => form.IsDisposed), "the window to close");
    }

    [Fact]
    public void KeysAndThePageFullScreenElementEnterAndLeaveFullScreen()
    {
        MainForm form = Open();
        // ProcessCmdKey is non-public, so it is called by reflection with an empty Message. Its
        // bool says whether the key was handled.
        MethodInfo processCmdKey = typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Press(Keys keys) => Ui(() => (bool)processCmdKey.Invoke(form, [new Message(), keys])!);

        // Escape in a normal window is not handled, while F11 is.
        Assert.False(Press(Keys.Escape));
        int mark = Mark();
        Assert.True(Press(Keys.F11));
        WaitForOutput(mark, "page< window:state|full,");
        Step(form, "key Enter, Alt", "page< window:state|window,");
        Step(form, "fullscreen on", "page< window:state|full,");
        Step(form, "key Escape", "page< window:state|window,");
        Step(form, "key F11", "page< window:state|full,");
        Step(form, "message ui:escape|", "page< window:state|window,");
        Step(form, "fullscreen on", "page< window:state|full,");
        Step(form, "fullscreen off", "page< window:state|window,");
        Close(form);
    }

    [Fact]
    public void ResizeDragsAndEdgesOnlyInANormalWindow()
    {
        MainForm form = Open();
        int errors = ErrorMark();
        Page(form, "message window:command|resize-top-left");
        WaitFor(() => Errors(errors).Contains("SendMessage"), "the resize drag");
        // 0x00a1 is WM_NCLBUTTONDOWN and 13 is HTTOPLEFT, so the command starts a top-left resize
        // drag.
        Assert.Contains(" 0x00a1 13 0", Errors(errors));
        Point corner = Ui(() => form.PointToScreen(Point.Empty));
        // 0x84 is WM_NCHITTEST. The client origin tests as HTTOPLEFT (13), a point on the right
        // edge 100 pixels down as HTRIGHT (11), and (100, 100) as HTCLIENT (1).
        Assert.Equal((IntPtr)13, Send(form, 0x84, IntPtr.Zero, At(corner)).Result);
        Assert.Equal((IntPtr)11, Send(form, 0x84, IntPtr.Zero, At(corner + new Size(Ui(() => form.ClientSize.Width) - 1, 100))).Result);
        Assert.Equal((IntPtr)1, Send(form, 0x84, IntPtr.Zero, At(corner + new Size(100, 100))).Result);

        Step(form, "message window:command|fullscreen", "page< window:state|full,");
        errors = ErrorMark();
        // In full screen the corner no longer acts as a resize edge, and resize-left sends no
        // drag.
        Assert.NotEqual((IntPtr)13, Send(form, 0x84, IntPtr.Zero, At(Ui(() => form.PointToScreen(Point.Empty)))).Result);
        Page(form, "message window:command|resize-left");
        Step(form, "message window:command|fullscreen", "page< window:state|window,");
        Assert.DoesNotContain("SendMessage", Errors(errors));
        Close(form);
    }

    [Fact]
    public void MaximizedWindowIsLimitedToTheMonitorWorkArea()
    {
        MainForm form = Ui(() => new MainForm());
        // Mono reports Maximized only for a window that is not mapped yet.
        Ui(() => form.WindowState = FormWindowState.Maximized);
        // A zeroed MINMAXINFO is copied to unmanaged memory, filled by WM_GETMINMAXINFO (0x24),
        // read back, and then freed.
        IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.MinMaxInfo>());
        Marshal.StructureToPtr(new NativeMethods.MinMaxInfo(), data, false);
        Send(form, 0x24, IntPtr.Zero, data);
        var limits = Marshal.PtrToStructure<NativeMethods.MinMaxInfo>(data);
        Marshal.FreeHGlobal(data);
        Rectangle screen = Ui(() => Screen.PrimaryScreen.Bounds);
        // The maximum position must be the origin and the maximum size the primary screen's
        // bounds.
        Assert.Equal((0, 0, screen.Width, screen.Height), (limits.MaxPosition.X, limits.MaxPosition.Y, limits.MaxSize.X, limits.MaxSize.Y));
        Close(form);
    }

    [Fact]
    public async Task SecondStartHandsOverToTheWindowOfThisInstall()
    {
        MainForm form = Open();
        int errors = ErrorMark();
        // Signalling this install's launcher path succeeds and posts the refresh message. A
        // launcher path under another folder finds no window.
        Assert.True(WindowShell.SignalRunningInstance(AppPaths.LauncherPath, refresh: true));
        Assert.Contains($" 0x{WindowShell.RefreshMessage:x4}", Errors(errors));
        Assert.False(WindowShell.SignalRunningInstance(Path.Combine(Root, "other", "GlitchPlayerR4.exe"), refresh: false));

        // What the posted messages do when they arrive: activate, and offer the refresh.
        Send(form, WindowShell.ActivateMessage, IntPtr.Zero, IntPtr.Zero);
        // Refusing the offer shows that the refresh message produced a dialog.
        Task offered = Answers(dialog => Choose(dialog, DialogResult.No));
        Send(form, WindowShell.RefreshMessage, IntPtr.Zero, IntPtr.Zero);
        await offered;
        Close(form);
    }

    [Fact]
    public async Task RendererFailureReloadsOnceAndBrowserExitClosesTheWindow()
    {
        MainForm form = Open();
        int mark = Mark();
        // Two renderer failures in a row must lead to only one reload, checked at the end by the
        // single load line.
        Page(form, "fail RenderProcessExited");
        Page(form, "fail RenderProcessExited");
        WaitForOutput(mark, "loaded ");
        // A browser exit shows a dialog, which is confirmed before the window is disposed.
        Task told = Answers(dialog => Choose(dialog, DialogResult.OK));
        Page(form, "fail BrowserProcessExited");
        await told;
        WaitFor(() => Ui(() => form.IsDisposed), "the window to close");
        Assert.Single(Regex.Matches(Out(mark), "loaded "));
    }

    [Fact]
    public void RendererFailureReloadsWhileTheTickCountIsNegative()
    {
        // libfaketime moves the monotonic clock with the wall clock: at this date Mono's tick count is
        // negative, as it is after 25 to 50 days of uptime.
        var start = new ProcessStartInfo("faketime", $"-f \"@2026-12-29 12:00:00\" mono \"{typeof(MainForm).Assembly.Location}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // A data folder of its own keeps this process apart from the other tests.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "uptime");
        using Process app = Process.Start(start)!;
        // Reads output lines, waiting up to 20 seconds for each. It returns true at the first load
        // line and false on a timeout or when output ends.
        bool Loaded()
        {
            for (Task<string> line; (line = app.StandardOutput.ReadLineAsync()).Wait(20_000) && line.Result is not null;)
            {
                if (line.Result.StartsWith("loaded ")) return true;
            }
            return false;
        }
        try
        {
            Assert.True(Loaded());
            app.StandardInput.WriteLine("fail RenderProcessExited");
            Assert.True(Loaded());
        }
        finally
        {
            // Asks the app to close, and kills it if it has not exited within 20 seconds.
            app.StandardInput.WriteLine("message window:command|close");
            if (!app.WaitForExit(20_000)) app.Kill();
        }
    }
}
