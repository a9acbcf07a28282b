/*
 * Converts a local video or audio file into a cached MP4 or M4A with the Windows media transcoder
 * and returns the cache file name, not a full path. The name is a keyed HMAC of the source's full
 * path, length, last write time and kind, so an unchanged source reuses its entry and an edited
 * one gets a new one. Output goes to a uniquely named partial file. It is checked for size and for
 * real samples by walking its ISO-BMFF boxes, then moved onto the cache name, and the partial file
 * is deleted on every exit path.
 */
namespace GlitchPlayerR4;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;

internal sealed class LocalMediaConverter
{
    private readonly string cache;
    private readonly byte[] key;

    public LocalMediaConverter(string cache, byte[] key)
    {
        // Absolute cache directory; returned names and partial files both sit directly inside it.
        this.cache = Path.GetFullPath(cache);
        if (key is null || key.Length != 32) throw new ArgumentException("A 32-byte cache key is required.", nameof(key));
        // The key is copied, so later changes to the caller's array cannot alter cache names.
        this.key = key.ToArray();
        // Does nothing if the directory already exists.
        Directory.CreateDirectory(this.cache);
    }

    public async Task<string> ConvertAsync(string source, string kind, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (kind is not ("video" or "audio")) throw new ArgumentException("Invalid media kind.");
        var info = new FileInfo(source);
        if (!info.Exists) throw new FileNotFoundException("The selected media file no longer exists.");
        string identity = $"windows-native-h264-aac-v2|{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{kind}";
        using var hmac = new HMACSHA256(key);
        byte[] digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(identity));
        // The 32-byte digest becomes 64 lowercase hex characters plus ".mp4" for video or ".m4a"
        // for audio.
        string name = Convert.ToHexString(digest).ToLowerInvariant() + (kind == "video" ? ".mp4" : ".m4a");
        string target = Path.Combine(cache, name);
        // Cache hit: an existing non-empty file is reused without transcoding, while an empty one
        // is treated as missing and rebuilt.
        if (File.Exists(target) && new FileInfo(target).Length > 0) return name;
        // A GUID in "N" format gives 32 hex characters, e.g. "<32 hex>.partial.mp4", so concurrent
        // conversions of the same source write separate files.
        string temporary = Guid.NewGuid().ToString("N") + ".partial" + Path.GetExtension(name);
        string temporaryPath = Path.Combine(cache, temporary);
        try
        {
            var input = await Windows.Storage.StorageFile.GetFileFromPathAsync(info.FullName).AsTask(cancellation);
            var outputFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(cache).AsTask(cancellation);
            var output = await outputFolder.CreateFileAsync(temporary, Windows.Storage.CreationCollisionOption.FailIfExists).AsTask(cancellation);
            var profile = kind == "video"
                ? Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD720p)
                : Windows.Media.MediaProperties.MediaEncodingProfile.CreateM4a(Windows.Media.MediaProperties.AudioEncodingQuality.High);
            if (kind == "video")
            {
                var video = await input.Properties.GetVideoPropertiesAsync().AsTask(cancellation);
                if (video.Width == 0 || video.Height == 0) throw new IOException("Windows could not read the video's dimensions or codec.");
                // H.264/YUV420 ffmpeg/MediaFoundation pipelines require even dimensions.
                profile.Video.Width = (video.Width + 1) & ~1u;
                // Odd sizes round up and even ones stay: 1279 becomes 1280 & ~1 = 1280, and 1280
                // becomes 1281 & ~1 = 1280.
                profile.Video.Height = (video.Height + 1) & ~1u;
            }
            // These audio settings apply to both profiles, so video output also gets stereo 48 kHz
            // audio at 192 kbps.
            profile.Audio.ChannelCount = 2;
            profile.Audio.SampleRate = 48_000;
            profile.Audio.Bitrate = 192_000;
            // AlwaysReencode makes the transcoder encode even when the input already matches the
            // profile.
            var transcoder = new Windows.Media.Transcoding.MediaTranscoder { AlwaysReencode = true };
            var prepared = await transcoder.PrepareFileTranscodeAsync(input, output, profile).AsTask(cancellation);
            if (!prepared.CanTranscode)
                throw new IOException("Windows native conversion cannot decode/encode this file (" + Describe(prepared.FailureReason) + "). Install the appropriate licensed Windows codec or convert the file separately. Windows N requires the Media Feature Pack.");
            await prepared.TranscodeAsync().AsTask(cancellation);
            // A cancellation that arrives during transcoding stops here, before the result enters
            // the cache; finally then removes the partial file.
            cancellation.ThrowIfCancellationRequested();
            if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0) throw new IOException("Windows native conversion produced no playable output.");
            // Require real media samples before the UI selects it.
            if (!HasMediaSamples(temporaryPath, kind))
                throw new IOException("Windows native conversion produced no " + kind + " frames. The installed Windows codec cannot convert this input; use a separately licensed codec/converter.");
            // Overwrite is allowed, so if another conversion already placed the same name, this
            // output replaces it.
            File.Move(temporaryPath, target, true);
            return name;
        }
        catch (Exception exception) when (exception is COMException or NotSupportedException)
        {
            // Only COM and NotSupported failures are wrapped; cancellation and the IOExceptions
            // thrown above pass through unchanged.
            throw new IOException("Windows native media conversion failed: " + exception.Message + " Check installed Windows media components/codecs.", exception);
        }
        finally
        {
            // After a successful move the partial path no longer exists; delete failures are
            // swallowed so they don't replace the original exception.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Any failure reason other than the two listed gets the generic decoder message.
    /// </summary>
    private static string Describe(Windows.Media.Transcoding.TranscodeFailureReason reason) => reason switch
    {
        Windows.Media.Transcoding.TranscodeFailureReason.CodecNotFound => "no installed Windows codec can read this format",
        Windows.Media.Transcoding.TranscodeFailureReason.InvalidProfile => "Windows rejected the output profile",
        _ => "no installed Windows decoder matches this file's video or audio format"
    };

    // Walk ISO-BMFF child boxes and inspect each moov/trak/mdia/minf/stbl sample-size table.
    private static bool HasMediaSamples(string path, string kind)
    {
        using var stream = File.OpenRead(path);
        // Compared with the handler type in each track's hdlr box to pick tracks of the requested
        // kind.
        uint handler = kind == "video" ? 0x76696465u : 0x736F756Eu;
        foreach (var movie in Boxes(0, stream.Length).Where(box => box.Kind == "moov"))
        {
            foreach (var track in Boxes(movie.Start, movie.End).Where(box => box.Kind == "trak"))
            {
                foreach (var media in Boxes(track.Start, track.End).Where(box => box.Kind == "mdia"))
                {
                    // Materialised because the children are scanned twice, and the lazy Boxes walk
                    // would otherwise reread the stream.
                    var children = Boxes(media.Start, media.End).ToArray();
                    // hdlr is a full box: 4 bytes of version and flags, 4 pre-defined bytes, then
                    // the handler type at offset 8; tracks of the other kind are skipped.
                    if (!children.Any(box => box.Kind == "hdlr" && box.End - box.Start >= 12 && BigEndian(stream, box.Start + 8) == handler)) continue;
                    foreach (var information in children.Where(box => box.Kind == "minf"))
                    {
                        foreach (var table in Boxes(information.Start, information.End).Where(box => box.Kind == "stbl"))
                        {
                            foreach (var sizes in Boxes(table.Start, table.End).Where(box => box.Kind == "stsz"))
                            {
                                // In stsz, the sample count follows version/flags and the default
                                // sample size at offset 8; any non-zero count is enough.
                                if (sizes.End - sizes.Start >= 12 && BigEndian(stream, sizes.Start + 8) > 0) return true;
                            }
                        }
                    }
                }
            }
        }
        // Also reached when there is no moov box or no matching track.
        return false;

        static uint BigEndian(Stream stream, long offset)
        {
            // Position is set on every read because the nested Boxes enumerators share one stream
            // and move it between steps.
            stream.Position = offset;
            Span<byte> value = stackalloc byte[4];
            stream.ReadExactly(value);
            return BinaryPrimitives.ReadUInt32BigEndian(value);
        }
        IEnumerable<(string Kind, long Start, long End)> Boxes(long start, long end)
        {
            long offset = start;
            // A box needs at least its 8-byte size-and-type header inside the range.
            while (offset + 8 <= end)
            {
                long size = BigEndian(stream, offset);
                stream.Position = offset + 4;
                byte[] typeBytes = new byte[4];
                stream.ReadExactly(typeBytes);
                int header = 8;
                // A size of 1 means a 64-bit size follows the type, which makes the header 16
                // bytes.
                if (size == 1)
                {
                    stream.Position = offset + 8;
                    byte[] large = new byte[8];
                    stream.ReadExactly(large);
                    ulong parsed = BinaryPrimitives.ReadUInt64BigEndian(large);
                    if (parsed > long.MaxValue) throw new IOException("Invalid native output box length.");
                    size = (long)parsed;
                    header = 16;
                }
                // A size of 0 means the box runs to the end of the enclosing range.
                if (size == 0) size = end - offset;
                // Rejects a size smaller than its header (e.g. 4 with an 8-byte header) or one
                // that overruns the parent, so offset always advances and the loop ends.
                if (size < header || size > end - offset) throw new IOException("Invalid native output container.");
                // Start is the payload just after the header, and End is exclusive.
                yield return (Encoding.ASCII.GetString(typeBytes), offset + header, offset + size);
                offset += size;
            }
        }
    }
}
