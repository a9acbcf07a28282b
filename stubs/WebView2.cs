// Stand-in for the Microsoft.Web.WebView2 package, compiled only where the Edge WebView2 browser
// cannot run (Mono under Xvfb). It is no browser and renders no HTML: it keeps the scripts and
// folder mappings that the host registers, loads a URI only when a mapping leads to an existing
// file, prints what the host posts to the page as "page< MESSAGE", and takes what the page would
// do from standard input, one line at a time (see README.md). Only the members the project calls.
using System.Collections.ObjectModel;
using System.Drawing.Imaging;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead,
        MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited,
        UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited,
        PpapiBrokerProcessExited, UnknownProcessExited,
    }

    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
        public string? AdditionalBrowserArguments { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsReputationCheckingRequired { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool IsUserInitiated { get; } = isUserInitiated;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool IsUserInitiated { get; } = isUserInitiated;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri) : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; } = kind;
        public string Uri { get; } = uri;
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }

    public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
        public CoreWebView2ProcessFailedReason Reason { get; } = CoreWebView2ProcessFailedReason.Unexpected;
    }

    public sealed class CoreWebView2File(string path)
    {
        public string Path { get; } = path;
    }

    public sealed class CoreWebView2ObjectCollectionView(IList<object> items) : ReadOnlyCollection<object>(items);

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string? text, IList<object> objects) : EventArgs
    {
        public string Source { get; } = source;
        public CoreWebView2ObjectCollectionView AdditionalObjects { get; } = new(objects);

        // As documented for the real one: a message that is not a string throws ArgumentException.
        public string TryGetWebMessageAsString() => text ?? throw new ArgumentException("The message posted is not a string.");
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 owner;
        private readonly List<string> scripts = new();
        private readonly Dictionary<string, string> mappings = new(StringComparer.OrdinalIgnoreCase);
        private string document = "about:blank";

        internal CoreWebView2(WinForms.WebView2 owner) => this.owner = owner;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<object?>? ContainsFullScreenElementChanged;

        public CoreWebView2Settings Settings { get; } = new();
        public bool ContainsFullScreenElement { get; private set; }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult("script-" + scripts.Count);
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) => mappings[hostName] = Path.GetFullPath(folderPath);

        public void Navigate(string uri) => StartNavigation(uri, false);

        public void Reload() => StartNavigation(document, false);

        public void PostWebMessageAsString(string webMessageAsString) => Console.WriteLine("page< " + webMessageAsString);

        // The control as drawn: its background, since no page is rendered.
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var frame = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height));
            owner.DrawToBitmap(frame, new Rectangle(Point.Empty, frame.Size));
            frame.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }

        // Like the browser's, a navigation runs after the call that asked for it has returned.
        private void StartNavigation(string uri, bool userInitiated) => owner.BeginInvoke(() =>
        {
            int registered = scripts.Count;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Console.WriteLine("navigation cancelled " + uri);
                return;
            }
            bool loaded = MapToFile(uri) is string file && File.Exists(file);
            if (loaded)
            {
                // The page speaks once it has loaded: standard input is read from then on.
                if (document == "about:blank") StartReadingInput();
                document = uri;
                ContainsFullScreenElement = false;
            }
            Console.WriteLine((loaded ? "loaded " : "load failed ") + uri + " with " + registered + " document scripts");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(loaded));
        });

        private string? MapToFile(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed) ||
                !mappings.TryGetValue(parsed.Host, out string? folder)) return null;
            string file = Path.GetFullPath(Path.Combine(folder, System.Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/'))));
            return file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? file : null;
        }

        // Standard input drives the page side; tests hand their lines here directly.
        internal void StartReadingInput() => new Thread(() =>
        {
            try
            {
                for (string? line; (line = Console.In.ReadLine()) is not null;)
                {
                    string command = line;
                    // Without the flow, the line runs in the UI thread's own context, as the browser's
                    // events do; Mono would otherwise run it in this thread's, and the host's awaits
                    // would resume off the UI thread.
                    using (ExecutionContext.SuppressFlow()) owner.BeginInvoke(() => Drive(command));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();

        public void Drive(string line)
        {
            string[] words = line.Split([' '], 3);
            string first = words.Length > 1 ? words[1] : "";
            string rest = line.Substring(Math.Min(line.Length, words[0].Length + 1));
            string last = words.Length > 2 ? words[2] : "";
            switch (words[0])
            {
                case "message": Receive(document, rest); break;
                case "message-from": Receive(first, last); break;
                case "object": Receive(document, null); break;
                case "file": Receive(document, last, new CoreWebView2File(Path.GetFullPath(first))); break;
                case "navigate": StartNavigation(rest, true); break;
                case "window":
                    var window = new CoreWebView2NewWindowRequestedEventArgs(rest, true);
                    NewWindowRequested?.Invoke(this, window);
                    Console.WriteLine("window handled=" + window.Handled);
                    break;
                case "frame":
                    var frame = new CoreWebView2NavigationStartingEventArgs(rest, true);
                    FrameNavigationStarting?.Invoke(this, frame);
                    Console.WriteLine("frame cancelled=" + frame.Cancel);
                    break;
                case "permission":
                    var permission = new CoreWebView2PermissionRequestedEventArgs(
                        (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), first, true), last);
                    PermissionRequested?.Invoke(this, permission);
                    Console.WriteLine("permission " + permission.State + " saved=" + permission.SavesInProfile);
                    break;
                case "fullscreen":
                    ContainsFullScreenElement = rest == "on";
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                    break;
                case "fail":
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(
                        (CoreWebView2ProcessFailedKind)Enum.Parse(typeof(CoreWebView2ProcessFailedKind), rest, true)));
                    break;
                case "key":
                    var key = new KeyEventArgs((Keys)Enum.Parse(typeof(Keys), rest, true));
                    owner.RaiseKeyDown(key);
                    Console.WriteLine("key handled=" + key.Handled);
                    break;
                default:
                    Console.Error.WriteLine("unknown page line: " + line);
                    break;
            }
        }

        private void Receive(string source, string? text, params object[] objects)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, text, objects));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void RaiseKeyDown(KeyEventArgs e) => OnKeyDown(e);
    }
}
