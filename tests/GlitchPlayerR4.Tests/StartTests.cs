using Xunit;
using static GlitchPlayerR4.Tests.Harness;

namespace GlitchPlayerR4.Tests;

public class StartTests
{
    [Fact]
    public void ShownWindowLoadsTheAppPageAndPostsItsStateAndRefreshRate()
    {
        int mark = Mark();
        MainForm form = Open();
        string output = Out(mark);
        // The four document scripts (the host's own and the guards') are registered before the page loads.
        Assert.Contains("loaded https://player-r4.local/index.html with 4 document scripts", output);
        Assert.Contains("page< display:refresh|{\"hz\":60,\"others\":[]}", output);
        Assert.Contains("page< window:state|window,", output);
        Close(form);
    }

    [Fact]
    public async Task StartupSweepsTheCacheKeepsItsKeyAndRefusesABrokenOne()
    {
        Close(Open());
        byte[] key = File.ReadAllBytes(AppPaths.MediaKeyFile);
        string partial = Path.Combine(AppPaths.MediaCacheDir, "left.partial.mp4");
        string old = Path.Combine(AppPaths.MediaCacheDir, "old.m4a");
        string fresh = Path.Combine(AppPaths.MediaCacheDir, "fresh.mp4");
        foreach (string file in new[] { partial, old, fresh }) File.WriteAllText(file, "x");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-31));

        Close(Open());
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        Assert.Equal(key, File.ReadAllBytes(AppPaths.MediaKeyFile));

        File.WriteAllBytes(AppPaths.MediaKeyFile, new byte[5]);
        try
        {
            Task told = Answers(dialog => Choose(dialog, DialogResult.OK));
            MainForm broken = Ui(() =>
            {
                var created = new MainForm();
                created.Show();
                return created;
            });
            await told;
            WaitFor(() => Ui(() => broken.IsDisposed), "the window to close");
            Assert.Contains("Remove media-key.bin and restart the app.", Log());
        }
        finally
        {
            File.WriteAllBytes(AppPaths.MediaKeyFile, key);
        }
    }
}
