/*
 * Converts a video file into a GIF or an audio file by running an external ffmpeg process.
 * BuildArguments turns VideoConvertOptions into an ffmpeg command line. ConvertAsync checks the
 * source file and the ffmpeg location and creates the output folder. It then works out a progress
 * total and hands the arguments to the injected Runner, or to RunFfmpegAsync when none is given.
 * The default runner parses time= stamps from ffmpeg's stderr into elapsed seconds, and
 * ConvertAsync scales them to a 0..1 ratio. Failures inside the conversion step, including
 * cancellation and a non-zero ffmpeg exit, come back as a failed VideoConvertResult rather than as
 * exceptions.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// BuildArguments clamps out-of-range values: Fps to 1..50, MaxWidth to 64..1920 and the bitrate to
/// 64..320. A start or duration of 0 or less is left out of the command.
/// </summary>
public record VideoConvertOptions(
    /// <summary>转换格式（GIF / MP3 / WAV / M4A）</summary>
    VideoConvertTarget Target,
    /// <summary>起始时间（秒），0 表示从头</summary>
    double StartSeconds = 0,
    /// <summary>持续时间（秒），0 表示到结尾</summary>
    double DurationSeconds = 0,
    /// <summary>GIF 帧率（默认 12）</summary>
    int Fps = 12,
    /// <summary>GIF 输出宽度（默认 480）</summary>
    int MaxWidth = 480,
    /// <summary>音频码率（kbps，MP3=192，M4A=192，WAV 忽略）</summary>
    int AudioBitrateKbps = 192);

/// <summary>
/// Every failed result has a null OutputPath and 0 bytes, and a successful one has an empty Error.
/// </summary>
public record VideoConvertResult(
    string InputPath,
    string? OutputPath,
    bool Success,
    string Error = "",
    long OutputBytes = 0);

/// <summary>
/// 视频转换服务：以内置 FFmpeg 把视频转为 GIF / MP3 / WAV / M4A。
/// 构建命令与进度解析为静态纯函数（ffmpeg 存在才走真实转换），ConvertAsync 由内部 Runner 注入便于测试。
/// </summary>
public class VideoConvertService
{
    /// <summary>
    /// Returned as the Error when the locator yields null or an empty string.
    /// </summary>
    public const string FfmpegMissingMessage =
        "未检测到 ffmpeg。视频转换以内置 FFmpeg 执行，请先安装（推荐命令行：winget install ffmpeg）后重试。";

    /// <summary>执行 ffmpeg 进程的注入点：(程序路径, 参数列表, 进度回调, 取消) → 任务。</summary>
    public delegate Task Runner(string ffmpegPath, IReadOnlyList<string> arguments,
        Action<double>? onProgress, CancellationToken cancellationToken);

    /// <summary>
    /// Called on every ConvertAsync, so the ffmpeg location is looked up again for each conversion.
    /// </summary>
    private readonly Func<string?> _ffmpegLocator;
    /// <summary>
    /// When this is null, ConvertAsync falls back to RunFfmpegAsync.
    /// </summary>
    private readonly Runner? _runner;

    public VideoConvertService(Func<string?>? ffmpegLocator = null, Runner? runner = null)
    {
        _ffmpegLocator = ffmpegLocator ?? VideoSlimmingService.LocateFfmpeg;
        _runner = runner;
    }

    /// <summary>各格式输出扩展名。</summary>
    public static string ExtensionFor(VideoConvertTarget target) => target switch
    {
        VideoConvertTarget.Gif => ".gif",
        VideoConvertTarget.Mp3 => ".mp3",
        VideoConvertTarget.Wav => ".wav",
        VideoConvertTarget.M4a => ".m4a",
        _ => ".mp3"
    };

    /// <summary>构造 ffmpeg 参数（纯函数，零 ffmpeg 依赖）。</summary>
    public static IReadOnlyList<string> BuildArguments(string inputPath, string outputPath, VideoConvertOptions options)
    {
        // -y overwrites an existing output without prompting. -stats keeps ffmpeg writing the
        // time= lines that RunFfmpegAsync parses for progress.
        var args = new List<string> { "-y", "-hide_banner", "-stats" };
        // -ss goes before -i, so it seeks in the input. -t goes after -i, so it limits the output
        // length. For example, a start of 10 and a duration of 5 gives "-ss 10 -i in -t 5".
        if (options.StartSeconds > 0)
        {
            args.Add("-ss");
            args.Add(FormatSeconds(options.StartSeconds));
        }
        args.Add("-i");
        args.Add(inputPath);
        if (options.DurationSeconds > 0)
        {
            args.Add("-t");
            args.Add(FormatSeconds(options.DurationSeconds));
        }
        switch (options.Target)
        {
            case VideoConvertTarget.Gif:
                // For example, an Fps of 0 becomes 1 and a MaxWidth of 4000 becomes 1920.
                var fps = Math.Clamp(options.Fps, 1, 50);
                var width = Math.Clamp(options.MaxWidth, 64, 1920);
                args.Add("-vf");
                // A height of -1 keeps the aspect ratio. split sends one copy to palettegen and
                // the other, together with that palette, to paletteuse, so the GIF gets a palette
                // built from this clip.
                args.Add(
                    $"fps={fps},scale={width}:-1:flags=lanczos,split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=3");
                // A loop count of 0 makes the GIF repeat forever.
                args.Add("-loop");
                args.Add("0");
                break;
            case VideoConvertTarget.Mp3:
                // -vn drops the video stream. A requested bitrate of 500 becomes "320k".
                args.Add("-vn");
                args.Add("-c:a");
                args.Add("libmp3lame");
                args.Add("-b:a");
                args.Add($"{Math.Clamp(options.AudioBitrateKbps, 64, 320)}k");
                break;
            case VideoConvertTarget.Wav:
                args.Add("-vn");
                args.Add("-c:a");
                // WAV is 16-bit PCM at 44100 Hz, and AudioBitrateKbps has no effect here.
                args.Add("pcm_s16le");
                args.Add("-ar");
                args.Add("44100");
                break;
            case VideoConvertTarget.M4a:
                args.Add("-vn");
                args.Add("-c:a");
                args.Add("aac");
                args.Add("-b:a");
                args.Add($"{Math.Clamp(options.AudioBitrateKbps, 64, 320)}k");
                break;
        }
        // A target outside these four cases adds no codec options, so ffmpeg picks the format from
        // the output extension.
        args.Add(outputPath);
        return args;
    }

    /// <summary>输出路径：与输入同名仅扩展名替换，落到输出目录（纯函数）。</summary>
    public static string DefaultOutputPath(string inputPath, string outputDir, VideoConvertTarget target)
    {
        // For example, "C:\v\clip.mov" with the folder "D:\out" and Mp3 gives "D:\out\clip.mp3".
        // Because of -y, an existing file with that name is overwritten.
        return Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputPath) + ExtensionFor(target));
    }

    /// <summary>解析 ffmpeg stderr 的 time=HH:MM:SS.ms 行为秒。</summary>
    public static bool TryParseTimeLine(string line, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrEmpty(line)) return false;
        // The hour group accepts any number of digits. "time=00:01:30.50" gives 60 + 30.5 = 90.5,
        // and "time=N/A" does not match, so the method returns false.
        var m = Regex.Match(line, @"time=(\d+):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.Compiled);
        if (!m.Success) return false;
        seconds = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
            + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
            + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>(纯函数) 根据当前秒与总秒计算 0..1 进度，入参非法或总秒为 0 返回 0。</summary>
    public static double ComputeProgress(double elapsedSeconds, double totalSeconds)
    {
        // For example, 30 of 120 gives 0.25, and 150 of 120 is clamped to 1.
        if (totalSeconds <= 0) return 0;
        return Math.Clamp(elapsedSeconds / totalSeconds, 0, 1);
    }

    /// <summary>异步转换：入口校验 → 探测时长 → 执行 → 产物存在性校验。</summary>
    public async Task<VideoConvertResult> ConvertAsync(string inputPath, string outputPath, VideoConvertOptions options,
        Action<double>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // These early checks run before the try block.
        if (!File.Exists(inputPath)) return new VideoConvertResult(inputPath, null, false, "源文件不存在");
        var ffmpeg = _ffmpegLocator();
        if (string.IsNullOrEmpty(ffmpeg)) return new VideoConvertResult(inputPath, null, false, FfmpegMissingMessage);
        var outDir = Path.GetDirectoryName(outputPath);
        // An empty directory name means a bare file name, which is written relative to the current
        // directory.
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
        try
        {
            var runner = _runner ?? RunFfmpegAsync;
            // When trimming, the output length equals DurationSeconds, so that value is the
            // progress total. Otherwise ffprobe supplies the source length, less the start. A total
            // of 0 or below means the length is unknown, and no progress is reported.
            var total = options.DurationSeconds > 0 ? options.DurationSeconds : await ProbeDurationAsync(ffmpeg, inputPath, cancellationToken) - options.StartSeconds;
            await runner(ffmpeg, BuildArguments(inputPath, outputPath, options),
                elapsedSeconds =>
                {
                    // The runner passes elapsed seconds, and the ratio is computed here: for
                    // example, 30 s of a 120 s total gives 0.25.
                    if (total > 0) onProgress?.Invoke(Math.Clamp(elapsedSeconds / total, 0, 1));
                }, cancellationToken);
            // ffmpeg can exit with code 0 and still write nothing, for example when the requested
            // stream is absent.
            if (!File.Exists(outputPath))
                return new VideoConvertResult(inputPath, null, false, "ffmpeg 未产出文件，请检查源文件是否含视频流/音频流");
            return new VideoConvertResult(inputPath, outputPath, true, "", new FileInfo(outputPath).Length);
        }
        catch (OperationCanceledException)
        {
            // This also covers the exception thrown by WaitForExitAsync when the token fires after
            // the process is killed.
            return new VideoConvertResult(inputPath, null, false, "已取消");
        }
        catch (Exception ex)
        {
            // A non-zero exit in RunFfmpegAsync arrives here with the tail of stderr as its
            // message.
            return new VideoConvertResult(inputPath, null, false, ex.Message);
        }
    }

    private static async Task<double> ProbeDurationAsync(string ffmpegPath, string inputPath, CancellationToken cancellationToken)
    {
        try
        {
            // ffprobe is looked for next to ffmpeg, both as a bare name and with ".exe".
            var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpegPath) ?? "", "ffprobe");
            if (!File.Exists(ffprobe) && !File.Exists(ffprobe + ".exe"))
            {
                // 探测失败不阻塞转换：返回 0 表示未知进度
                return 0;
            }
            var psi = new ProcessStartInfo
            {
                FileName = ffprobe,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // With these flags, only the duration value is printed, without its key, for example
            // "125.400000".
            psi.ArgumentList.Add("-v"); psi.ArgumentList.Add("error");
            psi.ArgumentList.Add("-show_entries"); psi.ArgumentList.Add("format=duration");
            psi.ArgumentList.Add("-of"); psi.ArgumentList.Add("default=noprint_wrappers=1:nokey=1");
            psi.ArgumentList.Add(inputPath);
            using var process = Process.Start(psi);
            if (process == null) return 0;
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // Output that does not parse, such as "N/A", counts as an unknown length of 0.
            return double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0;
        }
        catch
        {
            // Any failure, including cancellation during the probe, gives 0. Progress is then not
            // reported, but the conversion still runs.
            return 0;
        }
    }

    private static async Task RunFfmpegAsync(string ffmpegPath, IReadOnlyList<string> arguments, Action<double>? onProgress, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each item as a separate argument, so paths containing spaces need no
        // quoting.
        foreach (var a in arguments) startInfo.ArgumentList.Add(a);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 ffmpeg 进程");
        // Cancelling ends the whole ffmpeg process tree, so nothing goes on writing the output.
        using var cancelRegistration = cancellationToken.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch { }
        });
        var error = new StringBuilder();
        // stdout and stderr are drained while the code waits for exit, so ffmpeg does not stall on
        // a full pipe.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = Task.Run(async () =>
        {
            string? line;
            // StreamReader also ends a line at a carriage return, so each refreshed stats line
            // arrives separately.
            while ((line = await process.StandardError.ReadLineAsync(cancellationToken)) != null)
            {
                error.AppendLine(line);
                // The runner reports raw seconds, and the caller turns them into a ratio.
                if (TryParseTimeLine(line, out var seconds)) onProgress?.Invoke(seconds);
            }
        }, cancellationToken);
        await Task.WhenAll(stdoutTask, stderrTask, process.WaitForExitAsync(cancellationToken));
        if (process.ExitCode != 0)
        {
            // Only the last few lines of stderr go into the error message, which usually hold
            // ffmpeg's reason for failing.
            var tail = error.ToString().Split('\n').TakeLast(4);
            throw new InvalidOperationException("ffmpeg 执行失败：" + string.Join(" ", tail).Trim());
        }
    }

    /// <summary>
    /// Uses invariant culture so the decimal separator is always a dot. For example, 12.34567
    /// becomes "12.346" and 5 becomes "5".
    /// </summary>
    private static string FormatSeconds(double seconds)
        => seconds.ToString("0.###", CultureInfo.InvariantCulture);
}
