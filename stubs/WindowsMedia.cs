// Stand-in for the Windows SDK's Windows.Storage and Windows.Media transcoding projection, compiled
// only off Windows. Only the members LocalMediaConverter calls; the real work is handed on to
// Debian's ffprobe (stream checks, dimensions) and ffmpeg (H.264/AAC in MP4, AAC in M4A).
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
        void Cancel();
    }

    public interface IAsyncOperation<TResult>
    {
        void Cancel();
    }

    // The work starts at once, as a WinRT operation does; Cancel stops it.
    internal sealed class Operation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        private readonly CancellationTokenSource cancellation = new();

        public Operation(Func<CancellationToken, Task<TResult>> start) => Task = start(cancellation.Token);

        public Task<TResult> Task { get; }

        public void Cancel() => cancellation.Cancel();

        public static Operation<TResult> Run(Func<TResult> work) => new(_ => System.Threading.Tasks.Task.Run(work));
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
            => Await((Operation<TResult>)source, cancellationToken);

        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken)
            => Await((Operation<bool>)source, cancellationToken);

        private static async Task<TResult> Await<TResult>(Operation<TResult> operation, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(operation.Cancel))
            {
                return await operation.Task;
            }
        }
    }
}

namespace Windows.Storage
{
    using Windows.Storage.FileProperties;

    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }

    public sealed class StorageFile
    {
        internal StorageFile(string path) => Path = path;

        public string Path { get; }
        public StorageItemContentProperties Properties => new(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => Operation<StorageFile>.Run(() =>
            File.Exists(path) ? new StorageFile(System.IO.Path.GetFullPath(path)) : throw new FileNotFoundException("The file does not exist.", path));
    }

    public sealed class StorageFolder
    {
        private StorageFolder(string path) => Path = path;

        public string Path { get; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => Operation<StorageFolder>.Run(() =>
            Directory.Exists(path) ? new StorageFolder(System.IO.Path.GetFullPath(path)) : throw new DirectoryNotFoundException("The folder does not exist: " + path));

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => Operation<StorageFile>.Run(() =>
        {
            string path = System.IO.Path.Combine(Path, desiredName);
            new FileStream(path, options == CreationCollisionOption.FailIfExists ? FileMode.CreateNew : FileMode.Create).Dispose();
            return new StorageFile(path);
        });
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class VideoProperties
    {
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public sealed class StorageItemContentProperties(string path)
    {
        // 0 x 0 where the file has no video stream.
        public IAsyncOperation<VideoProperties> GetVideoPropertiesAsync() => new Operation<VideoProperties>(async cancellation =>
        {
            string[] size = (await FFmpeg.RunAsync("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 " + FFmpeg.Quote(path), cancellation))
                .Trim().Split(',');
            return size.Length == 2 && uint.TryParse(size[0], out uint width) && uint.TryParse(size[1], out uint height)
                ? new VideoProperties { Width = width, Height = height } : new VideoProperties();
        });
    }

    internal static class FFmpeg
    {
        public static string Quote(string path) => "\"" + path + "\"";

        // Cancelling kills the tool; a run that fails surfaces as COMException, as the transcoder's failures do.
        public static Task<string> RunAsync(string tool, string arguments, CancellationToken cancellation) => Task.Run(() =>
        {
            var start = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            using Process process = Process.Start(start)!;
            using (cancellation.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                cancellation.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new COMException(tool + " failed: " + errors.Result.Trim());
                return output;
            }
        }, cancellation);
    }
}

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { Auto, HD1080p, HD720p, Wvga, Ntsc, Pal, Vga, Qvga }
    public enum AudioEncodingQuality { Auto, High, Medium, Low }

    public sealed class VideoEncodingProperties
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
    }

    public sealed class AudioEncodingProperties
    {
        public uint ChannelCount { get; set; }
        public uint SampleRate { get; set; }
        public uint Bitrate { get; set; }
    }

    public sealed class MediaEncodingProfile
    {
        public VideoEncodingProperties Video { get; private set; } = null!;
        public AudioEncodingProperties Audio { get; private set; } = new() { ChannelCount = 2, SampleRate = 44_100, Bitrate = 192_000 };

        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
            => new() { Video = new VideoEncodingProperties { Width = 1280, Height = 720 } };

        public static MediaEncodingProfile CreateM4a(AudioEncodingQuality quality) => new();
    }
}

namespace Windows.Media.Transcoding
{
    using Windows.Media.MediaProperties;
    using Windows.Storage;
    using Windows.Storage.FileProperties;

    public enum TranscodeFailureReason { None, Unknown, InvalidProfile, CodecNotFound }

    public sealed class MediaTranscoder
    {
        public bool AlwaysReencode { get; set; }

        // The input can be transcoded when ffprobe finds a decodable stream of the kind the profile needs.
        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile)
            => new Operation<PrepareTranscodeResult>(async cancellation =>
            {
                string streams = await FFmpeg.RunAsync("ffprobe",
                    "-v error -select_streams " + (profile.Video is null ? "a" : "v") + " -show_entries stream=codec_name -of csv=p=0 " + FFmpeg.Quote(source.Path), cancellation);
                bool decodable = streams.Split('\n').Any(codec => codec.Trim().Length > 0 && codec.Trim() != "none");
                return new PrepareTranscodeResult(decodable, source, destination, profile);
            });
    }

    public sealed class PrepareTranscodeResult
    {
        private readonly StorageFile source;
        private readonly StorageFile destination;
        private readonly MediaEncodingProfile profile;

        internal PrepareTranscodeResult(bool canTranscode, StorageFile source, StorageFile destination, MediaEncodingProfile profile)
        {
            CanTranscode = canTranscode;
            FailureReason = canTranscode ? TranscodeFailureReason.None : TranscodeFailureReason.CodecNotFound;
            this.source = source;
            this.destination = destination;
            this.profile = profile;
        }

        public bool CanTranscode { get; }
        public TranscodeFailureReason FailureReason { get; }

        public IAsyncAction TranscodeAsync() => new Operation<bool>(async cancellation =>
        {
            AudioEncodingProperties audio = profile.Audio;
            string video = profile.Video is { } size
                ? $"-c:v libx264 -pix_fmt yuv420p -vf scale={size.Width}:{size.Height}"
                : "-vn";
            await FFmpeg.RunAsync("ffmpeg", $"-nostdin -v error -y -i {FFmpeg.Quote(source.Path)} -map 0:v:0? -map 0:a:0? {video} " +
                $"-c:a aac -ac {audio.ChannelCount} -ar {audio.SampleRate} -b:a {audio.Bitrate} -f mp4 {FFmpeg.Quote(destination.Path)}", cancellation);
            return true;
        });
    }
}
