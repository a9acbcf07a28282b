using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlitchPlayerR4.Tests;

// One UI thread with a message loop for every form, a data folder of the tests' own, and what the
// stand-ins print: the browser's on standard output, user32's on standard error (file descriptor 2).
internal static class Harness
{
    private static readonly StringBuilder Output = new();
    private static readonly string ErrorFile;
    private static readonly Control Invoker;

    static Harness()
    {
        string root = Path.Combine(Path.GetTempPath(), "glitch-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        ErrorFile = Path.Combine(root, "stderr.txt");
        dup2(open(ErrorFile, 0x441, 0x1A4), 2);
        Console.SetOut(new Capture());
        // The thread touches no static member: the class is still being initialized until it is ready.
        // The control is made there, as Program makes its form, so that the Windows Forms context is
        // that thread's.
        // A failure there (no X display) fails the tests instead of leaving them waiting.
        var invoker = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            try
            {
                var control = new Control();
                _ = control.Handle;
                invoker.SetResult(control);
            }
            catch (Exception ex)
            {
                invoker.SetException(ex);
                return;
            }
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Invoker = invoker.Task.Result;
    }

    public static string Root => Path.GetDirectoryName(ErrorFile)!;

    public static int Mark()
    {
        lock (Output) return Output.Length;
    }

    public static string Out(int from)
    {
        lock (Output) return Output.ToString(from, Output.Length - from);
    }

    public static int ErrorMark() => (int)new FileInfo(ErrorFile).Length;

    public static string Errors(int from)
    {
        using var stream = new FileStream(ErrorFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = from;
        return new StreamReader(stream).ReadToEnd();
    }

    public static string Log() => File.Exists(AppPaths.HostLog) ? File.ReadAllText(AppPaths.HostLog) : "";

    public static void WaitFor(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("Waited in vain for " + what);
            Thread.Sleep(20);
        }
    }

    public static void WaitForOutput(int from, string text) => WaitFor(() => Out(from).Contains(text), text);

    // Without the flow, the action runs in the UI thread's own context, not in the test's.
    public static T Ui<T>(Func<T> action)
    {
        using (ExecutionContext.SuppressFlow()) return (T)Invoker.Invoke(action);
    }

    public static void Ui(Action action) => Ui(() => { action(); return true; });

    // A form shown as Program shows it, once its page has loaded.
    public static MainForm Open()
    {
        int mark = Mark();
        MainForm form = Ui(() =>
        {
            var created = new MainForm();
            created.Show();
            return created;
        });
        WaitForOutput(mark, "page< window:state|");
        return form;
    }

    public static void Close(MainForm form) => Ui(form.Dispose);

    public static WebView2 View(MainForm form) => form.Controls.OfType<WebView2>().Single();

    // What the page does, handed to the browser stand-in as its standard input would.
    public static void Page(MainForm form, string line) => Ui(() => View(form).CoreWebView2.Drive(line));

    public static Message Send(MainForm form, int message, IntPtr wParam, IntPtr lParam)
    {
        object[] arguments = [Message.Create(form.Handle, message, wParam, lParam)];
        Ui(() => typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, arguments));
        return (Message)arguments[0];
    }

    private static readonly HashSet<Form> Answered = new();

    // Answers the next modal dialogs (Mono's own MessageBox and file dialogs) one by one, as a user
    // would. A timer of the UI thread keeps ticking inside a dialog's modal loop.
    public static Task Answers(params Action<Form>[] answers)
    {
        var pending = new Queue<Action<Form>>(answers);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Ui(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            Form? last = null;
            timer.Tick += (_, _) =>
            {
                // Mono shows a file dialog's form again when the dialog is reopened.
                Answered.RemoveWhere(form => !form.Visible);
                if (pending.Count == 0)
                {
                    // Done once the last dialog has closed, so that the code that showed it has gone on.
                    if (last!.Visible) return;
                    timer.Dispose();
                    done.SetResult(true);
                    return;
                }
                Form? dialog = Application.OpenForms.Cast<Form>()
                    .FirstOrDefault(open => open.Modal && open.Visible && !Answered.Contains(open));
                if (dialog is null) return;
                Answered.Add(dialog);
                last = dialog;
                pending.Dequeue()(dialog);
            };
            timer.Start();
        });
        return done.Task;
    }

    public static void Choose(Form dialog, DialogResult result) => dialog.DialogResult = result;

    // The click runs after the timer's tick, so that a prompt it opens can be answered in turn.
    public static void SaveAs(Form dialog, string path)
    {
        Controls(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Button save = Controls(dialog).OfType<Button>().First(button => button.Text == "Save");
        dialog.BeginInvoke(new Action(save.PerformClick));
    }

    private static IEnumerable<Control> Controls(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));

    public static string Clip(string name, string arguments)
    {
        string path = Path.Combine(Root, name);
        if (!File.Exists(path))
        {
            using Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments + " " + path) { UseShellExecute = false })!;
            ffmpeg.WaitForExit();
        }
        return path;
    }

    public static string VideoClip() => Clip("clip.avi", "-f lavfi -i testsrc=duration=1:size=322x240:rate=25 -f lavfi -i sine=duration=1 -c:v mpeg4 -c:a mp3");

    public static string AudioClip() => Clip("tone.wav", "-f lavfi -i sine=duration=1");

    public static string Convert(string path, string id, string mode) => $"file {path} media:convert|{{\"id\":\"{id}\",\"mode\":\"{mode}\"}}";

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags, int mode);

    [DllImport("libc")]
    private static extern int dup2(int from, int to);

    private sealed class Capture : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (Output) Output.Append(value);
        }

        public override void Write(string? value)
        {
            lock (Output) Output.Append(value);
        }
    }
}
