/*
 * Hosts a borderless WinForms window around a WebView2 browser that loads a bundled web UI from a
 * virtual host name and lets only that document talk to the native side. Startup runs OnShown,
 * then InitializeWebViewAsync, then ConfigureCore, which locks down browser settings and wires
 * navigation, permission, message and crash handlers before the first navigation. Page messages
 * arrive as a type and a payload and are dispatched to window commands, local media conversion,
 * preset export and freeze-frame capture, with answers posted back as "type|payload" strings. The
 * handlers share the fullScreen flag, the current conversion and its request id, and two busy
 * flags that keep modal dialogs from stacking. WndProc adds edge hit-testing for resizing,
 * maximize limits and two registered activate and refresh messages.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace GlitchPlayerR4;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Width in pixels of the band just inside the client edge that WndProc reports as a resize
    /// border. With no native frame this band is the only mouse resize area; at a 1280-pixel-wide
    /// client, x below 6 or at 1274 and above counts as left or right.
    /// </summary>
    private const int BorderSize = 6;
    private readonly WebView2 view = new();
    /// <summary>
    /// Stays null until InitializeWebViewAsync assigns it, which happens before the first Navigate,
    /// so page messages that reach ConvertLocalMediaAsync find it set.
    /// </summary>
    private LocalMediaConverter? mediaConverter;
    /// <summary>
    /// Only one conversion runs at a time: a new request cancels this source and replaces it, and
    /// mediaRequestId holds the page's id for it so that a cancel message only matches the live
    /// request.
    /// </summary>
    private CancellationTokenSource? mediaConversion;
    private string? mediaRequestId;
    /// <summary>
    /// Set once and never cleared, so the startup sequence runs at most once per form even if Shown
    /// is raised again.
    /// </summary>
    private bool initializing;
    private bool fullScreen;
    /// <summary>
    /// Bounds and window state captured by EnterFullScreen and put back by ExitFullScreen.
    /// </summary>
    private Rectangle restoreBounds;
    private FormWindowState restoreWindowState;
    /// <summary>
    /// Environment.TickCount of the last renderer reload; compared in OnProcessFailed to limit how
    /// often reloads happen.
    /// </summary>
    private int lastRendererRecoveryTick;
    // The adapter name the player currently runs on; compared so a display change
    // re-measures the monitor estimate only when the window really changes screens.
    private string? refreshDevice;
    /// <summary>
    /// The last display-refresh message sent to the page, so that an unforced call skips posting an
    /// identical one.
    /// </summary>
    private string? postedRefresh;
    /// <summary>
    /// True from the start of a capture until its save dialog has closed; it blocks a second
    /// capture and also blocks RefreshPlayer.
    /// </summary>
    private bool freezeFrameBusy;

    public MainForm()
    {
        Text = "Glitch Player R4";
        Name = "GlitchPlayerR4";
        StartPosition = FormStartPosition.CenterScreen;
        // With no native title bar or frame, the page draws its own chrome and WndProc supplies
        // the resize borders.
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(480, 320);
        Size = new Size(1280, 800);
        Padding = Padding.Empty;
        BackColor = Color.FromArgb(0x08, 0x0A, 0x0F);
        KeyPreview = true;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);

        view.Dock = DockStyle.Fill;
        // Matches the form's BackColor so the area behind the browser shows the same dark color
        // before the page paints.
        view.DefaultBackgroundColor = Color.FromArgb(0x08, 0x0A, 0x0F);
        Controls.Add(view);

        Shown += OnShown;
        FormClosing += OnFormClosing;
        // Resizing reapplies the stored shield setting; moving only re-reports refresh rates, and
        // PostDisplayRefresh(false) returns early unless the window has reached another monitor.
        Resize += (_, _) => ApplyCaptureShield();
        LocationChanged += (_, _) => PostDisplayRefresh(false);
        // SystemEvents is static and keeps a reference to the handler, so the FormClosed
        // unsubscription lets the closed form be released.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        FormClosed += (_, _) =>
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    }

    /// <summary>
    /// Async void startup handler. The listed exception types are logged, shown to the user and end
    /// with closing the form; the initializing flag keeps a second Shown from starting again.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e)
    {
        if (initializing) return;
        initializing = true;
        try
        {
            WindowShell.ConfigureWindow(Handle, AppPaths.LauncherPath);
            await InitializeWebViewAsync();
            // Runs after the WebView exists, so the shield setting applies to the fully created
            // window.
            ApplyCaptureShield();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
                                               or COMException or ArgumentException)
        {
            HostLog.Write(AppPaths.HostLog, "WebView2 startup failed: " + ex);
            MessageBox.Show(
                "Glitch Player could not start its WebView2 runtime. Install or repair the Microsoft Edge WebView2 Runtime, then try again.\n\n" + ex.Message,
                "Glitch-Player-R4", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Order matters: handlers are attached in ConfigureCore and the converter is created before
    /// Navigate, so the very first navigation and any early page message meet a fully wired host. A
    /// missing UI folder or index.html throws FileNotFoundException, which OnShown does not catch.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        string indexFile = Path.Combine(AppPaths.WebUiDir, "index.html");
        if (!Directory.Exists(AppPaths.WebUiDir) || !File.Exists(indexFile))
        {
            throw new FileNotFoundException("The bundled web UI is missing.", indexFile);
        }

        // The extra browser flags let media autoplay without a click, keep the page running when
        // the window is covered or in the background, and stop Chromium from handling hardware
        // media keys itself.
        var options = new CoreWebView2EnvironmentOptions
        {
            AllowSingleSignOnUsingOSPrimaryAccount = false,
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required "
                + "--disable-features=CalculateNativeWinOcclusion,HardwareMediaKeyHandling "
                + "--disable-backgrounding-occluded-windows --disable-renderer-backgrounding",
        };
        // The browser profile lives in ProfileDir; null for the executable folder means the
        // installed WebView2 runtime is used.
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null, AppPaths.ProfileDir, options);
        await view.EnsureCoreWebView2Async(environment);

        CoreWebView2 core = view.CoreWebView2;
        ConfigureCore(core);
        await CursorGuard.AttachAsync(core);
        // The UI is served from player-r4.local, and converted media from media-r4.local, a
        // different origin; that is why the media host allows cross-origin access while the UI
        // host denies it.
        core.SetVirtualHostNameToFolderMapping("player-r4.local", AppPaths.WebUiDir,
            CoreWebView2HostResourceAccessKind.DenyCors);
        core.SetVirtualHostNameToFolderMapping("media-r4.local", AppPaths.MediaCacheDir,
            CoreWebView2HostResourceAccessKind.Allow);
        mediaConverter = new LocalMediaConverter(AppPaths.MediaCacheDir, LoadMediaKey());
        // Deletes leftover partial and stale cache files at startup, before the page can ask for a
        // new conversion.
        CleanupMediaCache();
        DefenderGuard.AllowAppDocumentNavigation(core);
        core.Navigate("https://player-r4.local/index.html");
    }

    /// <summary>
    /// Switches off dev tools, host objects, context menus, zoom, swipe, autofill and browser
    /// accelerator keys, keeps reputation checking on, and enables non-client regions so the page
    /// can mark its own drag areas.
    /// </summary>
    private void ConfigureCore(CoreWebView2 core)
    {
        CoreWebView2Settings settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsReputationCheckingRequired = true;
        settings.IsNonClientRegionSupportEnabled = true;
        // Keys pressed while the browser has focus reach the host through the control's KeyDown,
        // so the same F11, Alt+Enter and Escape handling as ProcessCmdKey runs here too.
        view.KeyDown += (_, e) =>
        {
            if (HandleWindowKey(e.KeyData)) e.Handled = true;
        };

        DefenderGuard.Attach(core);
        CaptureGuard.HardenBrowser(core);
        CursorGuard.HardenBrowser(core);

        core.NavigationStarting += OnNavigationStarting;
        core.FrameNavigationStarting += OnFrameNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        core.PermissionRequested += OnPermissionRequested;
        core.ProcessFailed += OnProcessFailed;
        // A successful load, including a reload, starts with fresh page state, so the refresh rate
        // is posted forced and the current window state is sent again.
        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                PostDisplayRefresh(true);
                PostWindowState();
            }
        };
        // A page element going full screen drives the window's own full-screen mode; leaving it
        // only exits when the window is actually full screen.
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            if (core.ContainsFullScreenElement) EnterFullScreen();
            else if (fullScreen) ExitFullScreen();
        };
        // Runs in every new document before its own scripts and removes the chrome.webview bridge
        // from any document not on the app host, so only the app page can post messages; the
        // returned task is not awaited.
        _ = core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(()=>{try{if(location.hostname!=='player-r4.local'&&window.chrome&&window.chrome.webview)delete window.chrome.webview}catch(e){}})();");
    }

    /// <summary>
    /// Only the app document may load at top level. Anything else is cancelled and logged, and a
    /// user-initiated link that policy allows is offered to the default browser, deferred with
    /// BeginInvoke so the modal question opens after this event has returned.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (AppPolicy.IsAppDocument(e.Uri)) return;

        e.Cancel = true;
        HostLog.Write(AppPaths.HostLog, "blocked top-level navigation: " + AppPolicy.Shorten(e.Uri));
        if (e.IsUserInitiated && AppPolicy.IsAllowedExternalUri(e.Uri))
        {
            string uri = e.Uri;
            BeginInvoke(() => ConfirmExternalOpen(uri));
        }
    }

    private void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (AppPolicy.IsAllowedFrameUri(e.Uri)) return;

        e.Cancel = true;
        HostLog.Write(AppPaths.HostLog, "blocked frame navigation: " + AppPolicy.Shorten(e.Uri));
    }

    /// <summary>
    /// Marking the request handled means WebView2 never opens a popup window of its own; allowed
    /// user clicks go to the same deferred confirmation as blocked navigations.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (e.IsUserInitiated && AppPolicy.IsAllowedExternalUri(e.Uri))
        {
            string uri = e.Uri;
            BeginInvoke(() => ConfirmExternalOpen(uri));
        }
        else HostLog.Write(AppPaths.HostLog, "blocked new window: " + AppPolicy.Shorten(e.Uri));
    }

    /// <summary>
    /// Every permission request is refused, and SavesInProfile = false keeps the refusal from being
    /// remembered, so each later request is refused and logged again.
    /// </summary>
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        e.State = CoreWebView2PermissionState.Deny;
        e.SavesInProfile = false;
        HostLog.Write(AppPaths.HostLog, $"denied permission {e.PermissionKind}: {AppPolicy.Shorten(e.Uri)}");
    }

    /// <summary>
    /// Shared by ConfirmExternalOpen and RefreshPlayer so that only one of their modal dialogs is
    /// open at a time; a second request is dropped, not queued.
    /// </summary>
    private bool windowDialogBusy;

    /// <summary>
    /// The URI is checked again because it runs later on the UI thread. The question defaults to
    /// No, and UseShellExecute hands the URI to the system's default handler.
    /// </summary>
    private void ConfirmExternalOpen(string uri)
    {
        if (!AppPolicy.IsAllowedExternalUri(uri)) return;
        if (windowDialogBusy)
        {
            HostLog.Write("ignored external link while a confirmation is active");
            return;
        }
        windowDialogBusy = true;
        try
        {
            if (MessageBox.Show(this, $"Open this link in your default browser?\n\n{AppPolicy.Shorten(uri)}",
                "Glitch-Player-R4", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or SecurityException)
        {
            HostLog.Write(AppPaths.HostLog, "could not open confirmed external link: " + ex.Message);
            MessageBox.Show("The link could not be opened by the default browser.", "Glitch-Player-R4",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            windowDialogBusy = false;
        }
    }

    /// <summary>
    /// Async void, so while a conversion or capture is awaited, further messages can be handled.
    /// Messages from other documents, non-string messages and ones TrySplitMessage rejects are
    /// dropped after logging; unknown types fall through the switch and do nothing.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!AppPolicy.IsAppDocument(e.Source))
        {
            HostLog.Write(AppPaths.HostLog,
                "ignored WebMessageReceived from a non-app document: " + AppPolicy.Shorten(e.Source));
            return;
        }

        string message;
        try
        {
            // TryGetWebMessageAsString throws ArgumentException when the page posted a non-string
            // value such as an object.
            message = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            HostLog.Write("ignored non-string WebView2 message");
            return;
        }

        if (!AppPolicy.TrySplitMessage(message, out string type, out string payload))
        {
            HostLog.Write("ignored invalid or oversized WebView2 message");
            return;
        }
        switch (type)
        {
            case "window:command":
                if (AppPolicy.IsWindowCommand(payload))
                {
                    // Deferred so that window changes and dialogs run after this event has
                    // returned.
                    BeginInvoke(() => RunWindowCommand(payload));
                }
                else HostLog.Write("rejected invalid window command");
                break;

            case "media:convert":
                await ConvertLocalMediaAsync(payload, e);
                break;

            case "media:cancel":
                CancelMediaConversion(payload);
                break;

            case "presets:export":
                ExportPresets(payload);
                break;

            case "freeze:capture":
                await CaptureFreezeFrameAsync(payload);
                break;

            case "log":
                if (AppPolicy.IsLogEvent(payload))
                {
                    HostLog.Write("renderer: " + payload);
                }
                else HostLog.Write("ignored invalid renderer log code");
                break;

            case "ui:escape":
                if (fullScreen) ExitFullScreen();
                break;
        }
    }

    /// <summary>
    /// The page must send the file itself as a single CoreWebView2File attached to the message; the
    /// path comes from that object, never from the JSON payload. On a parse failure id may be null
    /// and the error is still posted with that null id.
    /// </summary>
    private async Task ConvertLocalMediaAsync(string json, CoreWebView2WebMessageReceivedEventArgs message)
    {
        if (!AppPolicy.TryParseConvertRequest(json, out string? id, out string mode))
        {
            PostMediaResult(id, "Invalid local media conversion request.");
            return;
        }
        if (message.AdditionalObjects.Count != 1 ||
            message.AdditionalObjects[0] is not CoreWebView2File file)
        {
            PostMediaResult(id, "Choose one local file in the app before converting it.");
            return;
        }

        // Cancelling the previous source makes its awaited ConvertAsync end in cancellation, which
        // its own catch swallows; its finally then sees mediaConversion pointing at this newer
        // source and leaves the new fields alone.
        mediaConversion?.Cancel();
        var conversion = new CancellationTokenSource();
        mediaConversion = conversion;
        mediaRequestId = id;
        try
        {
            string cacheName = await mediaConverter!.ConvertAsync(file.Path, mode, conversion.Token);
            // Skips posting when this request was cancelled during the await or the form was
            // disposed; the cleanup then removes partial and stale cache files.
            if (!conversion.IsCancellationRequested && !IsDisposed)
            {
                CleanupMediaCache();
                view.CoreWebView2.PostWebMessageAsString("media:result|" +
                    JsonSerializer.Serialize(new { id, url = "https://media-r4.local/" + cacheName }));
            }
        }
        catch (OperationCanceledException) when (conversion.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or COMException or Win32Exception)
        {
            HostLog.Write(AppPaths.HostLog, "local media conversion failed: " + ex);
            PostMediaResult(id, ex.Message);
        }
        finally
        {
            // A newer request may have replaced the fields while this one ran, for example request
            // A replaced by B, so A clears them only if it is still the current one. The source
            // itself is always disposed.
            if (ReferenceEquals(mediaConversion, conversion))
            {
                mediaConversion = null;
                mediaRequestId = null;
            }
            conversion.Dispose();
        }
    }

    /// <summary>
    /// Posts "media:result|" with JSON holding the id and an error text; success results are posted
    /// inline in ConvertLocalMediaAsync with a url instead.
    /// </summary>
    private void PostMediaResult(string? id, string? error)
    {
        if (IsDisposed || view.CoreWebView2 is null) return;
        try
        {
            view.CoreWebView2.PostWebMessageAsString("media:result|" +
                JsonSerializer.Serialize(new { id, error }));
        }
        catch (InvalidOperationException ex)
        {
            HostLog.Write(AppPaths.HostLog, "could not post media result: " + ex.Message);
        }
    }

    /// <summary>
    /// A cancel with an invalid id or an id that no longer matches the running request does
    /// nothing, so a stale cancel cannot stop a newer conversion.
    /// </summary>
    private void CancelMediaConversion(string? id)
    {
        if (AppPolicy.IsRequestId(id) && mediaRequestId == id)
        {
            mediaConversion?.Cancel();
        }
    }


    /// <summary>
    /// The validated JSON is written unchanged, encoded as UTF-8 without a byte order mark, to a
    /// path the user picks outside the app folders.
    /// </summary>
    private void ExportPresets(string? json)
    {
        if (!AppPolicy.IsValidPresetExport(json))
        {
            HostLog.Write("rejected invalid preset export request");
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "Export Glitch Player presets",
            Filter = "JSON preset files (*.json)|*.json",
            DefaultExt = "json",
            AddExtension = true,
            FileName = "glitchCanvasPresets_v2.json",
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (!ChooseSavePathOutsideApp(dialog))
        {
            return;
        }
        try
        {
            File.WriteAllText(dialog.FileName, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            HostLog.Write(AppPaths.HostLog, "preset export failed: " + ex);
            MessageBox.Show("The preset file could not be saved.\n\n" + ex.Message,
                "Glitch-Player-R4", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows the dialog until the user picks a path outside the app's base directory, the
    /// launcher's folder and the data folder, or cancels, which returns false; a rejected pick
    /// shows a warning and loops.
    /// </summary>
    private bool ChooseSavePathOutsideApp(SaveFileDialog dialog)
    {
        while (true)
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            string selected = dialog.FileName;
            string installDir = Path.GetDirectoryName(AppPaths.LauncherPath)!;
            if (!AppPolicy.IsInsideFolder(selected, AppContext.BaseDirectory) &&
                !AppPolicy.IsInsideFolder(selected, installDir) &&
                !AppPolicy.IsInsideFolder(selected, AppPaths.DataDir))
            {
                return true;
            }
            MessageBox.Show(
                "Choose a folder outside the app's install and data folders. Updates replace the install folder, and uninstall can remove both.",
                "Glitch-Player-R4", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Capture steps: validate the id, refuse while a capture is busy, grab the WebView's rendered
    /// content as PNG, post the result, then offer a save dialog. The busy flag stays set until the
    /// dialog closes, so it also spans the user's time in the dialog.
    /// </summary>
    private async Task CaptureFreezeFrameAsync(string? id)
    {
        if (!AppPolicy.IsRequestId(id))
        {
            HostLog.Write("rejected invalid freeze frame request");
            return;
        }
        if (freezeFrameBusy)
        {
            PostFreezeResult(id, "A freeze frame is already being saved.");
            return;
        }
        CoreWebView2? core = view.CoreWebView2;
        if (core is null) return;

        freezeFrameBusy = true;
        try
        {
            byte[] png;
            try
            {
                using var stream = new MemoryStream();
                // CapturePreviewAsync writes an image of the WebView's current rendering into the
                // stream.
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                png = stream.ToArray();
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException)
            {
                HostLog.Write(AppPaths.HostLog, "freeze frame capture failed: " + ex);
                PostFreezeResult(id, "The frame could not be captured.");
                return;
            }
            if (IsDisposed) return;

            // An empty PNG counts as a failed capture: the error is posted and no dialog opens.
            PostFreezeResult(id, png.Length == 0 ? "The frame could not be captured." : null);
            if (png.Length == 0) return;

            // Post the response before opening the native dialog so the menu's
            // capturing state is not held behind a modal Save dialog.
            await Task.Yield();
            // The form may have closed while yielding, so it is checked again before a dialog is
            // created on it.
            if (IsDisposed) return;

            using var dialog = new SaveFileDialog
            {
                Title = "Save freeze frame",
                Filter = "PNG image (*.png)|*.png",
                DefaultExt = "png",
                AddExtension = true,
                FileName = "glitch-player-freeze-" +
                           DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png",
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };
            if (!ChooseSavePathOutsideApp(dialog))
            {
                return;
            }
            try
            {
                File.WriteAllBytes(dialog.FileName, png);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                HostLog.Write(AppPaths.HostLog, "freeze frame save failed: " + ex);
                MessageBox.Show("The freeze frame could not be saved.\n\n" + ex.Message,
                    "Glitch-Player-R4", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Clears the flag on every exit path, including a cancelled dialog or a failed write.
            freezeFrameBusy = false;
        }
    }

    private void PostFreezeResult(string? id, string? error)
    {
        if (IsDisposed || view.CoreWebView2 is null) return;
        try
        {
            view.CoreWebView2.PostWebMessageAsString("freeze:captured|" +
                JsonSerializer.Serialize(new { id, ok = error is null, error }));
        }
        catch (InvalidOperationException ex)
        {
            HostLog.Write(AppPaths.HostLog, "could not post freeze frame result: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns a 32-byte key kept in the data folder, creating it on first run. A file of any other
    /// length stops startup with an IOException instead of being replaced.
    /// </summary>
    private static byte[] LoadMediaKey()
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        if (File.Exists(AppPaths.MediaKeyFile))
        {
            byte[] existing = File.ReadAllBytes(AppPaths.MediaKeyFile);
            if (existing.Length != 32)
            {
                throw new IOException("The local media cache key is invalid. Remove media-key.bin and restart the app.");
            }
            return existing;
        }

        byte[] key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // CreateNew fails if the file already exists, so when two instances race, only one
            // writes its key; the loser catches the IOException, wipes its own random bytes and
            // reads the winner's key.
            using var stream = new FileStream(AppPaths.MediaKeyFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(key);
        }
        catch (IOException) when (File.Exists(AppPaths.MediaKeyFile))
        {
            CryptographicOperations.ZeroMemory(key);
            key = File.ReadAllBytes(AppPaths.MediaKeyFile);
            if (key.Length != 32)
            {
                throw new IOException("The local media cache key is invalid. Remove media-key.bin and restart the app.");
            }
        }
        return key;
    }

    /// <summary>
    /// Deletes every partial conversion output, plus any cache file last written more than 30 days
    /// before now in UTC. A failure on one file is logged and the loop moves on; a failure listing
    /// the folder is logged and ends the cleanup.
    /// </summary>
    private static void CleanupMediaCache()
    {
        try
        {
            DateTime cutoff = DateTime.UtcNow.AddDays(-30);
            foreach (FileInfo file in new DirectoryInfo(AppPaths.MediaCacheDir).GetFiles())
            {
                if (file.Name.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase) ||
                    file.Name.EndsWith(".partial.m4a", StringComparison.OrdinalIgnoreCase) ||
                    file.LastWriteTimeUtc < cutoff)
                {
                    try { file.Delete(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        HostLog.Write(AppPaths.HostLog, "media cache cleanup failed: " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HostLog.Write(AppPaths.HostLog, "could not inspect media cache: " + ex.Message);
        }
    }
    /// <summary>
    /// If the browser process itself exits, the app cannot go on and closes after telling the user.
    /// Every other failure kind is answered with at most one reload per 10 seconds.
    /// </summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        HostLog.Write(AppPaths.HostLog, $"WebView2 process failure ({e.ProcessFailedKind}): {e.Reason}");
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            MessageBox.Show(
                "The WebView2 browser process stopped. The app will close; restart it to continue.",
                "Glitch-Player-R4", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        // Renderer reloads are limited to one per 10 seconds, so a page that crashes on load
        // cannot loop reloads. Read unsigned, the elapsed time stays correct when TickCount is
        // negative or wraps around.
        int now = Environment.TickCount;
        // Example: last tick 2,147,480,000 and a wrapped current tick of -2,147,483,000 give an
        // int difference that, read as uint, is 4,296 ms, so no reload happens yet.
        if ((uint)(now - lastRendererRecoveryTick) < 10_000) return;
        lastRendererRecoveryTick = now;
        try
        {
            view.CoreWebView2?.Reload();
        }
        catch (InvalidOperationException ex)
        {
            HostLog.Write(AppPaths.HostLog, "renderer recovery failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the same window keys while the form itself has focus; unhandled keys fall through to
    /// the base processing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => HandleWindowKey(keyData) || base.ProcessCmdKey(ref msg, keyData);

    /// <summary>
    /// F11 and Alt+Enter toggle full screen; Escape is consumed only while full screen, so
    /// otherwise it still reaches the page. The action is deferred with BeginInvoke and true is
    /// returned to mark the key handled.
    /// </summary>
    private bool HandleWindowKey(Keys keyData)
    {
        bool toggle = keyData == Keys.F11 || keyData == (Keys.Alt | Keys.Enter);
        if (!toggle && (keyData != Keys.Escape || !fullScreen))
        {
            return false;
        }
        BeginInvoke(() =>
        {
            if (toggle) ToggleFullScreen();
            else ExitFullScreen();
        });
        return true;
    }
    private void ToggleFullScreen()
    {
        if (fullScreen) ExitFullScreen();
        else EnterFullScreen();
    }

    /// <summary>
    /// Ignored when already full screen or minimized. The window then covers the full bounds of its
    /// current monitor, not only its work area, and the page is told the new state.
    /// </summary>
    private void EnterFullScreen()
    {
        if (fullScreen || WindowState == FormWindowState.Minimized) return;
        fullScreen = true;
        restoreBounds = Bounds;
        restoreWindowState = WindowState;
        SuspendLayout();
        Padding = Padding.Empty;
        FormBorderStyle = FormBorderStyle.None;
        Bounds = Screen.FromControl(this).Bounds;
        ResumeLayout(performLayout: true);
        PostWindowState();
    }

    /// <summary>
    /// Restores the saved bounds first and then the saved state, so a window that was maximized
    /// before returns to maximized.
    /// </summary>
    private void ExitFullScreen()
    {
        if (!fullScreen) return;
        fullScreen = false;
        SuspendLayout();
        Padding = Padding.Empty;
        Bounds = restoreBounds;
        WindowState = restoreWindowState;
        ResumeLayout(performLayout: true);
        PostWindowState();
    }

    /// <summary>
    /// Maximize is ignored in full screen because ExitFullScreen restores its own saved state.
    /// </summary>
    private void ToggleMaximize()
    {
        if (fullScreen) return;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }
    /// <summary>
    /// Any stored value other than "on" counts as off, so a missing or unknown setting toggles to
    /// "on".
    /// </summary>
    private void ToggleCaptureShield()
    {
        bool next = Settings.Get("shield", "off") != "on";
        Settings.Set("shield", next ? "on" : "off");
        ApplyCaptureShield();
        PostWindowState();
    }

    /// <summary>
    /// Needs a window handle, so calls before the handle exists or after disposal do nothing; a
    /// failed apply is only logged.
    /// </summary>
    private void ApplyCaptureShield()
    {
        if (!IsHandleCreated || IsDisposed) return;
        bool shield = Settings.Get("shield", "off") == "on";
        if (!CaptureGuard.Apply(this, shield))
        {
            HostLog.Write(AppPaths.HostLog,
                "SetWindowDisplayAffinity failed (shield " + (shield ? "on" : "off") + ").");
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Both registered messages restore and activate the window; the refresh message also runs
        // RefreshPlayer, whose confirmation dialog opens after WndProc has returned thanks to
        // BeginInvoke.
        if (m.Msg == WindowShell.RefreshMessage || m.Msg == WindowShell.ActivateMessage)
        {
            bool refresh = m.Msg == WindowShell.RefreshMessage;
            BeginInvoke(() =>
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                if (refresh) RefreshPlayer();
            });
            return;
        }
        // Answers the non-client hit-test itself only in a normal window, since full-screen and
        // maximized windows have no borders to drag.
        if (m.Msg == 0x0084 && !fullScreen && WindowState == FormWindowState.Normal)
        {
            // LParam packs screen x in the low word and y in the high word as signed 16-bit
            // values, so monitors left of or above the primary give negatives: a low word of
            // 0xFFF6 gives x = -10.
            short x = unchecked((short)(m.LParam.ToInt64() & 0xFFFF));
            short y = unchecked((short)((m.LParam.ToInt64() >> 16) & 0xFFFF));
            Point point = PointToClient(new Point(x, y));
            bool left = point.X < BorderSize;
            bool right = point.X >= ClientSize.Width - BorderSize;
            bool top = point.Y < BorderSize;
            bool bottom = point.Y >= ClientSize.Height - BorderSize;
            // Corners are tested before edges so a point inside two bands gets the diagonal code;
            // the codes match the ones RunWindowCommand uses for its resize names.
            if (top && left) m.Result = (IntPtr)13;
            else if (top && right) m.Result = (IntPtr)14;
            else if (bottom && left) m.Result = (IntPtr)16;
            else if (bottom && right) m.Result = (IntPtr)17;
            else if (left) m.Result = (IntPtr)10;
            else if (right) m.Result = (IntPtr)11;
            else if (top) m.Result = (IntPtr)12;
            else if (bottom) m.Result = (IntPtr)15;
            else m.Result = (IntPtr)1;
            return;
        }
        // While maximized, limits the borderless window to its monitor's work area so it does not
        // cover the taskbar. MaxPosition is relative to the monitor's origin: a monitor at x 1920
        // whose work area starts at 1968 gives X = 48.
        if (m.Msg == 0x0024 && WindowState == FormWindowState.Maximized)
        {
            IntPtr monitor = NativeMethods.MonitorFromWindow(Handle, 2u);
            var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
            if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref info))
            {
                var limits = Marshal.PtrToStructure<NativeMethods.MinMaxInfo>(m.LParam);
                limits.MaxPosition = new NativeMethods.Point { X = info.Work.Left - info.Monitor.Left, Y = info.Work.Top - info.Monitor.Top };
                limits.MaxSize = new NativeMethods.Point { X = info.Work.Right - info.Work.Left, Y = info.Work.Bottom - info.Work.Top };
                Marshal.StructureToPtr(limits, m.LParam, fDeleteOld: false);
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Posts "window:state|" followed by "full" or "window", a comma and "on" or "off" for the
    /// shield, such as "window:state|full,off".
    /// </summary>
    private void PostWindowState()
    {
        if (view.CoreWebView2 is null) return;
        try
        {
            bool shield = Settings.Get("shield", "off") == "on";
            view.CoreWebView2.PostWebMessageAsString("window:state|" +
                (fullScreen ? "full" : "window") + "," +
                (shield ? "on" : "off"));
        }
        catch (InvalidOperationException ex)
        {
            HostLog.Write("could not post window state: " + ex.Message);
        }
    }

    /// <summary>
    /// Commands were already checked by IsWindowCommand. The resize names map to the same codes
    /// WndProc returns; releasing capture and sending the button-down message with that code hands
    /// the drag to Windows' own sizing, and only in a normal window.
    /// </summary>
    private void RunWindowCommand(string command)
    {
        switch (command)
        {
            case "minimize": WindowState = FormWindowState.Minimized; break;
            case "maximize": ToggleMaximize(); break;
            case "fullscreen": ToggleFullScreen(); break;
            case "close": Close(); break;
            case "shield": ToggleCaptureShield(); break;
            case "refresh": RefreshPlayer(); break;
            default:
                int hit = command switch
                {
                    "resize-left" => 10,
                    "resize-right" => 11,
                    "resize-top" => 12,
                    "resize-bottom" => 15,
                    "resize-top-left" => 13,
                    "resize-top-right" => 14,
                    "resize-bottom-left" => 16,
                    "resize-bottom-right" => 17,
                    _ => 0,
                };
                if (hit != 0 && !fullScreen && WindowState == FormWindowState.Normal)
                {
                    NativeMethods.ReleaseCapture();
                    NativeMethods.SendMessage(Handle, 0x00A1, hit, 0);
                }
                break;
        }
    }

    /// <summary>
    /// Does nothing while another dialog or a freeze frame is busy. After the user confirms, which
    /// defaults to No, the running conversion is cancelled and its id cleared so nothing from it
    /// reaches the reloaded page; the reload then triggers NavigationCompleted to re-post state.
    /// </summary>
    private void RefreshPlayer()
    {
        if (windowDialogBusy || freezeFrameBusy || view.CoreWebView2 is null) return;
        windowDialogBusy = true;
        try
        {
            if (MessageBox.Show(this,
                    "Stop the current media and return to the logo screen?\n\nUnsaved effect changes will be lost. Saved presets are kept.",
                    "Refresh Glitch Player",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            mediaConversion?.Cancel();
            mediaRequestId = null;
            view.CoreWebView2.Reload();
        }
        catch (InvalidOperationException ex)
        {
            HostLog.Write("refresh failed: " + ex.Message);
            MessageBox.Show(this, "The player could not refresh. Close and reopen it.",
                "Glitch-Player-R4", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            windowDialogBusy = false;
        }
    }

    /// <summary>
    /// May be raised while the form is closing, hence the handle check. Clearing refreshDevice
    /// makes the next call re-read rates even on the same monitor; it stays unforced, so an
    /// unchanged message is not posted again.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(() =>
        {
            refreshDevice = null;
            PostDisplayRefresh(false);
        });
    }

    /// Reports the refresh rate of the monitor the window runs on, plus the
    /// other monitors' rates.
    private void PostDisplayRefresh(bool force)
    {
        CoreWebView2? core = view.CoreWebView2;
        if (core is null || !IsHandleCreated || IsDisposed) return;

        // The device name of the monitor Windows associates with the window; comparing it to
        // refreshDevice is what lets moves within one monitor return early.
        string device = Screen.FromHandle(Handle).DeviceName;
        if (!force && device == refreshDevice) return;
        refreshDevice = device;

        IEnumerable<uint> others = Screen.AllScreens
            .Where(screen => screen.DeviceName != device)
            .Select(screen => ReadRefreshHz(screen.DeviceName));
        string? message = AppPolicy.BuildDisplayRefreshMessage(ReadRefreshHz(device), others);
        // A null message posts nothing and leaves postedRefresh as it was.
        if (message is null || (!force && message == postedRefresh)) return;
        postedRefresh = message;
        try { core.PostWebMessageAsString(message); }
        catch (InvalidOperationException ex)
        {
            HostLog.Write(AppPaths.HostLog, "could not post the display refresh rate: " + ex.Message);
        }
    }

    /// <summary>
    /// The structure's Size field must be set before the call; any failure returns 0, so an
    /// unreadable monitor reports 0 Hz.
    /// </summary>
    private static uint ReadRefreshHz(string device)
    {
        var mode = new NativeMethods.DevMode { Size = (ushort)Marshal.SizeOf<NativeMethods.DevMode>() };
        return NativeMethods.EnumDisplaySettings(device, -1, ref mode)
            ? mode.DisplayFrequency : 0;
    }

    /// <summary>
    /// Cancelling lets a running conversion end through its cancellation catch; setting the field
    /// to null makes that conversion's finally skip clearing the fields.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        mediaConversion?.Cancel();
        mediaConversion?.Dispose();
        mediaConversion = null;
    }
}
