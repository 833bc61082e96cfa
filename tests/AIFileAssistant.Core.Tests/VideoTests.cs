/*
 * Tests the video services that drive ffmpeg: real conversions and slimming of clips generated on
 * the fly, cancellation, pure argument builders, parsers for ffmpeg's progress lines, and the
 * behaviour when no ffmpeg is found. The end-to-end tests need ffmpeg and ffprobe on the PATH.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class VideoTests
{
    /// <summary>A two-second clip from ffmpeg's lavfi sources: a test pattern with a sine tone.</summary>
    private static string MakeClip(TempDir dir, string size = "320x240")
    {
        var clip = dir.File("clip.mp4");
        // Produces a two-second, 10 fps H.264 clip with an AAC tone; -shortest stops at the
        // shorter input.
        Command.Run("ffmpeg", "-v", "error", "-y",
            "-f", "lavfi", "-i", $"testsrc=duration=2:size={size}:rate=10",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", clip);
        return clip;
    }

    [Fact]
    public async Task ConvertAsync_MakesGifAndAudioFromAClip()
    {
        using var dir = new TempDir();
        var clip = MakeClip(dir);
        var service = new VideoConvertService();
        var progress = new List<double>();

        // The GIF is capped at 160 px wide, and the MP3 conversion collects every progress report
        // in a list.
        var gif = await service.ConvertAsync(clip, dir.File("clip.gif"), new VideoConvertOptions(VideoConvertTarget.Gif, MaxWidth: 160));
        var mp3 = await service.ConvertAsync(clip, dir.File("clip.mp3"), new VideoConvertOptions(VideoConvertTarget.Mp3), progress.Add);

        Assert.True(gif.Success, gif.Error);
        Assert.True(mp3.Success, mp3.Error);
        // GIF files start with the signature "GIF8".
        Assert.Equal("GIF8", File.ReadAllText(gif.OutputPath!)[..4]);
        Assert.True(mp3.OutputBytes > 0);
        // ffprobe prints each stream's codec type, confirming the MP3 holds an audio stream.
        Assert.Contains("audio", Command.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", mp3.OutputPath!));
        Assert.All(progress, p => Assert.InRange(p, 0, 1));
    }

    [Fact]
    public async Task ConvertAsync_CancelStopsFfmpeg()
    {
        using var dir = new TempDir();
        var silence = dir.File("silence.flac");
        // An hour of silence makes the conversion run long enough for cancellation to interrupt
        // it.
        Command.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "anullsrc=r=44100:cl=mono", "-t", "3600", "-c:a", "flac", silence);
        var output = dir.File("silence.mp3");
        long Written() => File.Exists(output) ? new FileInfo(output).Length : 0;
        using var cancel = new CancellationTokenSource();

        // The progress callback cancels at the first report; the expected error is the exact
        // cancelled message.
        var result = await new VideoConvertService().ConvertAsync(silence, output, new VideoConvertOptions(VideoConvertTarget.Mp3), _ => cancel.Cancel(), cancel.Token);
        // The output size is sampled 300 ms after the call returns and again 700 ms later; equal
        // sizes show ffmpeg is no longer writing.
        await Task.Delay(300);
        var afterCancel = Written();
        await Task.Delay(700);

        Assert.Equal("已取消", result.Error);
        Assert.Equal(afterCancel, Written());
    }

    [Fact]
    public async Task RunBatchAsync_WritesSlimmedMp4NoTallerThanTheTier()
    {
        using var dir = new TempDir();
        // A 960×720 clip under the 540p tier must come out 540 pixels tall, written next to the
        // input with the suffix _slimmed.
        var clip = MakeClip(dir, "960x720");

        var results = await new VideoSlimmingService().RunBatchAsync([clip], new VideoSlimOptions { Tier = VideoSlimTier.Compact540P });

        var result = Assert.Single(results);
        Assert.True(result.Success, result.Error);
        Assert.Equal(dir.File("clip_slimmed.mp4"), result.OutputPath);
        var height = Command.Run("ffprobe", "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=height", "-of", "csv=p=0", result.OutputPath);
        Assert.Equal(540, int.Parse(height.Trim()));
    }

    [Fact]
    public void ConvertArguments_TrimOnlyWhenSet_AndClampGifAndBitrate()
    {
        // A 999 kbps request is clamped to 320k, and no trim options are emitted when no trim is
        // set.
        var plain = VideoConvertService.BuildArguments("in.mp4", "out.mp3", new VideoConvertOptions(VideoConvertTarget.Mp3, AudioBitrateKbps: 999));
        Assert.DoesNotContain("-ss", plain);
        Assert.DoesNotContain("-t", plain);
        Assert.Equal("320k", plain[plain.ToList().IndexOf("-b:a") + 1]);

        // 99 fps is clamped to 50 and a 10 px width raised to 64; -ss comes before -i and -t after
        // it, and the output path is always last.
        var trimmed = VideoConvertService.BuildArguments("in.mp4", "out.gif", new VideoConvertOptions(VideoConvertTarget.Gif, 1.5, 3, Fps: 99, MaxWidth: 10)).ToList();
        Assert.True(trimmed.IndexOf("-ss") < trimmed.IndexOf("-i") && trimmed.IndexOf("-i") < trimmed.IndexOf("-t"));
        Assert.Equal("1.5", trimmed[trimmed.IndexOf("-ss") + 1]);
        Assert.StartsWith("fps=50,scale=64:-1", trimmed[trimmed.IndexOf("-vf") + 1]);
        Assert.Equal("out.gif", trimmed[^1]);

        // WAV output uses 16-bit PCM, and -vn drops the video.
        var wav = VideoConvertService.BuildArguments("in.mp4", "out.wav", new VideoConvertOptions(VideoConvertTarget.Wav));
        Assert.Contains("pcm_s16le", wav);
        Assert.Contains("-vn", wav);
    }

    [Fact]
    public void SlimArguments_AudioMapOrDrop_TierScale_AndCrfRange()
    {
        // With default options the builder uses libx264 at CRF 26, scales to at most 720 lines
        // while keeping an even width, and maps the first audio stream; the trailing "?" lets
        // ffmpeg carry on when there is none.
        var keep = VideoSlimmingService.BuildArguments("in.mp4", "out.mp4", new VideoSlimOptions()).ToList();
        Assert.Equal("0:a:0?", keep[keep.LastIndexOf("-map") + 1]);
        Assert.Equal("26", keep[keep.IndexOf("-crf") + 1]);
        Assert.Contains("scale=-2:'min(ih,720)'", keep);
        Assert.Contains("libx264", keep);

        // Removing audio replaces that map with -an, H.265 selects libx265, and the CRF override
        // replaces the default.
        var mute = VideoSlimmingService.BuildArguments("in.mp4", "out.mp4",
            new VideoSlimOptions { Codec = VideoSlimCodec.H265, RemoveAudio = true, CrfOverride = 40 }).ToList();
        Assert.Contains("-an", mute);
        Assert.DoesNotContain("0:a:0?", mute);
        Assert.Contains("libx265", mute);
        Assert.Equal("40", mute[mute.IndexOf("-crf") + 1]);

        // CRF overrides outside 0–51, such as 52 or -1, throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoSlimmingService.BuildArguments("a", "b", new VideoSlimOptions { CrfOverride = 52 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoSlimmingService.BuildArguments("a", "b", new VideoSlimOptions { CrfOverride = -1 }));
    }

    [Fact]
    public void ProgressLineParsers_ReadClockTimes()
    {
        // time=01:02:03.50 is 3600 + 120 + 3 + 0.5 = 3723.5 seconds.
        Assert.True(VideoConvertService.TryParseTimeLine("frame=  5 fps=0.0 size= 1kB time=01:02:03.50 bitrate=", out var converted));
        Assert.Equal(3723.5, converted, 3);
        Assert.False(VideoConvertService.TryParseTimeLine("no time here", out _));

        // Duration 00:01:07.88 is 67.88 seconds; the progress parser needs a time= field, so it
        // rejects a Duration line.
        Assert.True(VideoSlimmingService.TryParseDurationLine("  Duration: 00:01:07.88, start: 0.000000", out var duration));
        Assert.Equal(67.88, duration, 3);
        Assert.True(VideoSlimmingService.TryParseProgressLine("size=  256kB time=00:00:07.88 bitrate", out var elapsed));
        Assert.Equal(7.88, elapsed, 3);
        Assert.False(VideoSlimmingService.TryParseProgressLine("Duration: 00:00:01.00", out _));
        // 70 s elapsed of 67.88 s is clamped to 1, and a zero duration gives 0.
        Assert.Equal(1, VideoSlimmingService.ComputeProgressRatio(70, 67.88));
        Assert.Equal(0, VideoSlimmingService.ComputeProgressRatio(5, 0));
    }

    [Fact]
    public async Task MissingFfmpeg_IsReportedByConvert_AndThrownByBatch()
    {
        using var dir = new TempDir();
        var input = dir.File("in.mp4");
        File.WriteAllText(input, "x");

        // The locator returns null to simulate a missing ffmpeg: conversion reports it as a failed
        // result with the shared message, while slimming throws InvalidOperationException with its
        // own message.
        var converted = await new VideoConvertService(() => null).ConvertAsync(input, dir.File("out.gif"), new VideoConvertOptions(VideoConvertTarget.Gif));
        Assert.False(converted.Success);
        Assert.Equal(VideoConvertService.FfmpegMissingMessage, converted.Error);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new VideoSlimmingService(() => null).RunBatchAsync([input], new VideoSlimOptions()));
        Assert.Equal(VideoSlimmingService.FfmpegMissingMessage, error.Message);
    }
}
