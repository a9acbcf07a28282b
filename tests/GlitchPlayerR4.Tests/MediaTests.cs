using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;
using static GlitchPlayerR4.Tests.Harness;

namespace GlitchPlayerR4.Tests;

public class MediaTests
{
    private static int Packets(string file, string stream)
    {
        using Process probe = Process.Start(new ProcessStartInfo("ffprobe",
            $"-v error -select_streams {stream} -count_packets -show_entries stream=nb_read_packets -of csv=p=0 {file}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        string count = probe.StandardOutput.ReadToEnd().Trim();
        probe.WaitForExit();
        return count.Length == 0 ? 0 : int.Parse(count);
    }

    private static string Request(MainForm form, string line, string id)
    {
        int mark = Mark();
        Page(form, line);
        WaitForOutput(mark, $"media:result|{{\"id\":\"{id}\"");
        return Out(mark);
    }

    [Fact]
    public void ConvertsIntoTheKeyedCacheAndAnswersARepeatFromIt()
    {
        MainForm form = Open();
        string name = Regex.Match(Request(form, Convert(VideoClip(), "v1", "video"), "v1"),
            "\"url\":\"https://media-r4.local/([0-9a-f]{64}\\.mp4)\"").Groups[1].Value;
        string file = Path.Combine(AppPaths.MediaCacheDir, name);
        Assert.True(Packets(file, "v") > 0);
        DateTime written = File.GetLastWriteTimeUtc(file);
        Assert.Contains(name, Request(form, Convert(VideoClip(), "v2", "video"), "v2"));
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));

        string audio = Regex.Match(Request(form, Convert(AudioClip(), "a1", "audio"), "a1"), "[0-9a-f]{64}\\.m4a").Value;
        Assert.True(Packets(Path.Combine(AppPaths.MediaCacheDir, audio), "a") > 0);
        Close(form);
    }

    [Fact]
    public void CancelledOrSupersededConversionsPostNothingAndLeaveNoPartialFile()
    {
        MainForm form = Open();
        string longClip = Clip("long.avi", "-f lavfi -i testsrc=duration=30:size=1280x720:rate=30 -c:v mpeg4");
        bool Partial() => Directory.GetFiles(AppPaths.MediaCacheDir, "*.partial.*").Length > 0;
        int mark = Mark();
        Page(form, Convert(longClip, "c1", "video"));
        WaitFor(Partial, "a partial output");
        Page(form, "message media:cancel|c1");
        WaitFor(() => !Partial(), "the partial output to go");

        Page(form, Convert(longClip, "c2", "video"));
        WaitFor(Partial, "a partial output");
        Request(form, Convert(AudioClip(), "c3", "audio"), "c3");
        WaitFor(() => !Partial(), "the partial output to go");
        Assert.DoesNotContain("\"id\":\"c1\"", Out(mark));
        Assert.DoesNotContain("\"id\":\"c2\"", Out(mark));
        Close(form);
    }

    [Fact]
    public void ErrorsAnswerTheRequestThatCausedThem()
    {
        MainForm form = Open();
        string silent = Clip("silent.avi", "-f lavfi -i testsrc=duration=1:size=320x240:rate=25 -c:v mpeg4");
        string broken = Path.Combine(Root, "broken.avi");
        byte[] data = File.ReadAllBytes(silent);
        Array.Clear(data, 2048, data.Length - 4096);
        File.WriteAllBytes(broken, data);
        (string Line, string Id, string Error)[] cases =
        [
            ("message media:convert|{\"id\":\"e1\",\"mode\":\"video\"}", "e1", "Choose one local file in the app"),
            (Convert(AudioClip(), "e2", "image"), "e2", "Invalid local media conversion request."),
            (Convert(Path.Combine(Root, "missing.avi"), "e3", "video"), "e3", "no longer exists"),
            (Convert(AudioClip(), "e4", "video"), "e4", "could not read the video"),
            (Convert(silent, "e5", "audio"), "e5", "cannot decode/encode this file"),
            (Convert(broken, "e6", "video"), "e6", "Windows native media conversion failed"),
        ];
        foreach ((string line, string id, string error) in cases)
        {
            Assert.Contains(error, Request(form, line, id));
        }
        Close(form);
    }

    [Fact]
    public async Task ConverterTrustsOnlyANonEmptyCacheFileAndKnownKinds()
    {
        string cache = Path.Combine(Root, "rules");
        var converter = new LocalMediaConverter(cache, new byte[32]);
        await Assert.ThrowsAsync<ArgumentException>(() => converter.ConvertAsync(AudioClip(), "image", CancellationToken.None));

        string target = Path.Combine(cache, await converter.ConvertAsync(AudioClip(), "audio", CancellationToken.None));
        File.WriteAllBytes(target, []);
        await converter.ConvertAsync(AudioClip(), "audio", CancellationToken.None);
        Assert.True(Packets(target, "a") > 0);

        File.WriteAllText(target, "cached");
        await converter.ConvertAsync(AudioClip(), "audio", CancellationToken.None);
        Assert.Equal("cached", File.ReadAllText(target));
    }
}
