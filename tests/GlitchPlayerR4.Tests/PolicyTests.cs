using Xunit;

namespace GlitchPlayerR4.Tests;

public class PolicyTests
{
    [Theory]
    [InlineData("https://player-r4.local/index.html", true, true, false)]
    [InlineData("https://PLAYER-R4.local/a", true, true, false)]
    [InlineData("https://player-r4.local:444/", false, false, false)]
    [InlineData("http://player-r4.local/", false, false, false)]
    [InlineData("https://media-r4.local/a.mp4", false, false, false)]
    [InlineData("about:blank", false, true, false)]
    [InlineData("https://example.com/", false, false, true)]
    [InlineData("http://example.com/", false, false, true)]
    [InlineData("https://user:secret@example.com/", false, false, false)]
    [InlineData("ftp://example.com/", false, false, false)]
    [InlineData("javascript:alert(1)", false, false, false)]
    [InlineData(null, false, false, false)]
    public void UrisAreSortedIntoAppFrameAndExternal(string? uri, bool app, bool frame, bool external)
        => Assert.Equal((app, frame, external),
            (AppPolicy.IsAppDocument(uri), AppPolicy.IsAllowedFrameUri(uri), AppPolicy.IsAllowedExternalUri(uri)));

    [Theory]
    [InlineData("window:command|close", true, "window:command", "close")]
    [InlineData("ui:escape", true, "ui:escape", "")]
    [InlineData("a|b|c", true, "a", "b|c")]
    [InlineData("|close", false, "", "close")]
    [InlineData(null, false, "", "")]
    public void MessagesSplitIntoTypeAndPayload(string? message, bool valid, string type, string payload)
    {
        Assert.Equal(valid, AppPolicy.TrySplitMessage(message, out string splitType, out string splitPayload));
        if (valid) Assert.Equal((type, payload), (splitType, splitPayload));
        Assert.True(AppPolicy.TrySplitMessage("a|" + new string('x', 1_048_574), out _, out _));
        Assert.False(AppPolicy.TrySplitMessage("a|" + new string('x', 1_048_575), out _, out _));
    }

    [Fact]
    public void PayloadsKeepToTheirAlphabets()
    {
        Assert.True(AppPolicy.IsWindowCommand("resize-bottom-right"));
        Assert.False(AppPolicy.IsWindowCommand("resize-middle"));
        Assert.True(AppPolicy.IsLogEvent("media-error:v2_1.x"));
        Assert.False(AppPolicy.IsLogEvent("Media"));
        Assert.False(AppPolicy.IsLogEvent(new string('a', 65)));
        Assert.False(AppPolicy.IsLogEvent(""));
        Assert.True(AppPolicy.IsRequestId(new string('Z', 64)));
        Assert.False(AppPolicy.IsRequestId(new string('Z', 65)));
        Assert.False(AppPolicy.IsRequestId("a.b"));
        Assert.False(AppPolicy.IsRequestId(null));
    }

    [Theory]
    [InlineData("{\"id\":\"a-1\",\"mode\":\"audio\"}", true, "a-1", "audio")]
    [InlineData("{\"id\":\"a-1\",\"mode\":\"image\"}", false, "a-1", "")]
    [InlineData("{\"id\":\"a 1\",\"mode\":\"video\"}", false, null, "")]
    [InlineData("{\"id\":5,\"mode\":\"video\"}", false, null, "")]
    [InlineData("[\"a-1\"]", false, null, "")]
    [InlineData("{", false, null, "")]
    public void ConvertRequestsNameARequestAndAKind(string json, bool valid, string? id, string mode)
    {
        Assert.Equal(valid, AppPolicy.TryParseConvertRequest(json, out string? parsedId, out string parsedMode));
        Assert.Equal((id, mode), (parsedId, parsedMode));
    }

    [Theory]
    [InlineData("{\"version\":2,\"presets\":[]}", true)]
    [InlineData("{\"presets\":{}}", false)]
    [InlineData("[]", false)]
    [InlineData("{\"presets\":[", false)]
    [InlineData(null, false)]
    public void PresetExportsHoldAPresetsArray(string? json, bool valid)
        => Assert.Equal(valid, AppPolicy.IsValidPresetExport(json));

    [Theory]
    [InlineData("/app/presets.json", "/app", true)]
    [InlineData("/app", "/app/", true)]
    [InlineData("/APP/x/y.png", "/app", true)]
    [InlineData("/app2/presets.json", "/app", false)]
    [InlineData("/home/presets.json", "/app", false)]
    public void FoldersContainOnlyWhatLiesBelowThem(string path, string folder, bool inside)
        => Assert.Equal(inside, AppPolicy.IsInsideFolder(path, folder));

    [Fact]
    public void DisplayRefreshNeedsACurrentRateAndDropsUnknownOthers()
    {
        Assert.Null(AppPolicy.BuildDisplayRefreshMessage(0, [60]));
        Assert.Equal("display:refresh|{\"hz\":144,\"others\":[60,75]}", AppPolicy.BuildDisplayRefreshMessage(144, [60, 0, 75]));
    }

    [Fact]
    public void ShortenedUrisKeepTwoHundredCharacters()
    {
        Assert.Equal("", AppPolicy.Shorten(null));
        Assert.Equal(new string('a', 200), AppPolicy.Shorten(new string('a', 200)));
        Assert.Equal(new string('a', 200) + "…", AppPolicy.Shorten(new string('a', 201)));
    }
}
