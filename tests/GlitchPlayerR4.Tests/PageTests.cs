using System.Text;
using Xunit;
using static GlitchPlayerR4.Tests.Harness;

namespace GlitchPlayerR4.Tests;

public class PageTests
{
    [Fact]
    public void PageMessagesAreLoggedOrIgnoredByTheirSourceAndShape()
    {
        MainForm form = Open();
        int log = Log().Length;
        Page(form, "message log|media-error");
        Page(form, "message log|Media Error");
        Page(form, "message-from https://elsewhere.example/ log|media-error");
        Page(form, "object {\"type\":\"log\"}");
        Page(form, "message " + new string('x', 1_048_577));
        string written = Log().Substring(log);
        Assert.Contains("renderer: media-error", written);
        Assert.Contains("ignored invalid renderer log code", written);
        Assert.Contains("ignored WebMessageReceived from a non-app document: https://elsewhere.example/", written);
        Assert.Contains("ignored non-string WebView2 message", written);
        Assert.Contains("ignored invalid or oversized WebView2 message", written);
        Close(form);
    }

    [Fact]
    public async Task NavigationsWindowsFramesAndPermissionsOffTheAppAreRefused()
    {
        MainForm form = Open();
        int mark = Mark();
        int log = Log().Length;
        // Only a user-initiated link to an allowed site is offered to the default browser, after a confirmation.
        Task offered = Answers(dialog => Choose(dialog, DialogResult.No));
        Page(form, "navigate https://example.com/page");
        await offered;
        Page(form, "window javascript:alert(1)");
        Page(form, "frame https://ads.example/");
        Page(form, "frame about:blank");
        Page(form, "permission Camera https://player-r4.local/index.html");
        string output = Out(mark);
        Assert.Contains("navigation cancelled https://example.com/page", output);
        Assert.Contains("window handled=True", output);
        Assert.Contains("frame cancelled=True", output);
        Assert.Contains("frame cancelled=False", output);
        Assert.Contains("permission Deny saved=False", output);
        Assert.Contains("blocked new window: javascript:alert(1)", Log().Substring(log));
        Close(form);
    }

    [Fact]
    public async Task PresetsAreSavedOutsideTheAppFoldersAsUtf8WithoutBom()
    {
        MainForm form = Open();
        const string Presets = "{\"version\":2,\"presets\":[{\"name\":\"Neon é\"}]}";
        string inside = Path.Combine(AppPaths.DataDir, "presets.json");
        string outside = Path.Combine(Root, "presets.json");
        Task answered = Answers(
            dialog => SaveAs(dialog, inside),
            warning => Choose(warning, DialogResult.OK),
            dialog => SaveAs(dialog, outside));
        Page(form, "message presets:export|" + Presets);
        await answered;
        byte[] saved = File.ReadAllBytes(outside);
        Assert.Equal(Encoding.UTF8.GetBytes(Presets), saved);
        Assert.False(File.Exists(inside));

        int log = Log().Length;
        Page(form, "message presets:export|{\"presets\":{}}");
        Assert.Contains("rejected invalid preset export request", Log().Substring(log));
        Close(form);
    }

    [Fact]
    public async Task FreezeFrameIsPostedThenSavedAsPngAndASecondRequestIsBusy()
    {
        MainForm form = Open();
        string file = Path.Combine(Root, "frame.png");
        int mark = Mark();
        Task answered = Answers(dialog =>
        {
            Page(form, "message freeze:capture|f2");
            SaveAs(dialog, file);
        });
        Page(form, "message freeze:capture|f1");
        await answered;
        WaitFor(() => File.Exists(file) && new FileInfo(file).Length > 8, "the saved frame");
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(file).Take(4));
        string output = Out(mark);
        Assert.Contains("page< freeze:captured|{\"id\":\"f1\",\"ok\":true,\"error\":null}", output);
        Assert.Contains("page< freeze:captured|{\"id\":\"f2\",\"ok\":false,\"error\":\"A freeze frame is already being saved.\"}", output);
        Close(form);
    }
}
