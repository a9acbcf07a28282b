using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static GlitchPlayerR4.Tests.Harness;

namespace GlitchPlayerR4.Tests;

public class GuardTests
{
    [Fact]
    public void CaptureShieldPersistsIsPostedAndAppliedOnEveryResize()
    {
        MainForm form = Open();
        int mark = Mark();
        Page(form, "message window:command|shield");
        WaitForOutput(mark, "page< window:state|window,on");
        Assert.Contains("\"shield\":\"on\"", File.ReadAllText(Path.Combine(AppPaths.DataDir, "settings.json")));
        int errors = ErrorMark();
        Ui(() => form.Size = new Size(900, 600));
        Assert.Contains($"SetWindowDisplayAffinity 0x{Ui(() => form.Handle).ToInt64():x} 0x11", Errors(errors));

        mark = Mark();
        Page(form, "message window:command|shield");
        WaitForOutput(mark, "page< window:state|window,off");
        Close(form);
    }

    [Fact]
    public void NavigationIsCancelledUntilTheHostAllowsTheAppDocument()
    {
        const string App = "https://player-r4.local/index.html";
        int mark = Mark();
        CoreWebView2 core = Ui(() =>
        {
            var view = new WebView2();
            _ = view.Handle;
            view.EnsureCoreWebView2Async();
            DefenderGuard.Attach(view.CoreWebView2);
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("player-r4.local", AppPaths.WebUiDir, CoreWebView2HostResourceAccessKind.DenyCors);
            view.CoreWebView2.Navigate(App);
            return view.CoreWebView2;
        });
        WaitForOutput(mark, "navigation cancelled " + App);
        Ui(() =>
        {
            DefenderGuard.AllowAppDocumentNavigation(core);
            core.Navigate("https://example.com/");
            core.Navigate(App);
        });
        WaitForOutput(mark, "loaded " + App);
        Assert.Contains("navigation cancelled https://example.com/", Out(mark));
    }
}
