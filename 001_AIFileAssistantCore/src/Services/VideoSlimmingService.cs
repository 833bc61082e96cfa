/*
 * Shrinks a batch of videos into smaller MP4 copies by running one external ffmpeg process per
 * file. RunBatchAsync locates ffmpeg once and lets items through a semaphore. Each item gets its
 * output path from DefaultOutputPath and its arguments from BuildArguments, which reads a fixed
 * tier profile. The runner, ExecuteFfmpegAsync by default, reads ffmpeg's stderr; a Duration line
 * must be parsed before time= lines become 0–1 progress ratios. Each file ends as a
 * VideoSlimResult: ordinary failures become unsuccessful results, while cancellation deletes the
 * partial output and propagates.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

public class VideoSlimmingService
{
    /// <summary>
    /// RunBatchAsync throws this as the exception message when the locator returns null or an empty
    /// string.
    /// </summary>
    public const string FfmpegMissingMessage =
        "未检测到 ffmpeg。视频瘦身以内置 FFmpeg 压制引擎执行，请先安装（推荐命令行：winget install ffmpeg）后重试。";

    /// <summary>实际执行 ffmpeg 的入口，注入它以便不依赖本机 ffmpeg 做测试。</summary>
    public delegate Task FFmpegRunner(
        string ffmpegPath,
        IReadOnlyList<string> arguments,
        Action<double>? onProgress,
        CancellationToken cancellationToken);

    /// <summary>
    /// One profile per tier. GetProfile picks with First, so a tier missing from this array makes
    /// it throw InvalidOperationException. BuildArguments divides the bit-rate values by 1000 to
    /// get ffmpeg's k units, so 3_000_000 becomes 3000k.
    /// </summary>
    private static readonly VideoSlimTierProfile[] Profiles =
    [
        new(VideoSlimTier.Compact540P, "极小体积 (适合微信)", 540, 30, 1_500_000, 3_000_000, 96_000),
        new(VideoSlimTier.Standard720P, "高清推荐 (平衡)", 720, 26, 3_000_000, 6_000_000, 128_000),
        new(VideoSlimTier.High1080P, "超清瘦身", 1080, 23, 6_000_000, 12_000_000, 160_000),
    ];

    // Duration: 00:00:13.49   /   time=00:00:07.88
    private static readonly Regex DurationRegex = new(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);
    /// <summary>
    /// Both patterns capture hours, minutes and seconds, where the seconds may have a fraction;
    /// TryParseClock parses group 3 as a double and groups 1 and 2 as integers.
    /// </summary>
    private static readonly Regex TimeRegex = new(@"time=\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);

    /// <summary>
    /// Returns a path to ffmpeg, or null or empty when none is found; LocateFfmpeg is used unless a
    /// locator is injected.
    /// </summary>
    private readonly Func<string?> _ffmpegLocator;
    /// <summary>
    /// When this is null, RunBatchAsync falls back to ExecuteFfmpegAsync, which launches the real
    /// process.
    /// </summary>
    private readonly FFmpegRunner? _runner;

    public VideoSlimmingService(Func<string?>? ffmpegLocator = null, FFmpegRunner? runner = null)
    {
        _ffmpegLocator = ffmpegLocator ?? LocateFfmpeg;
        _runner = runner;
    }

    public static VideoSlimTierProfile GetProfile(VideoSlimTier tier) =>
        Profiles.First(p => p.Tier == tier);

    public static IReadOnlyList<VideoSlimTierProfile> AllProfiles => Profiles;

    /// <summary>
    /// 推荐并发数：一条 1080P 压制本身就会吃满多个线程，并发过高只会互相争抢，
    /// 反而更慢。按核数除以 4 取保守值，范围 1~4。
    /// </summary>
    public static int SuggestedConcurrency(int processorCount) =>
        Math.Clamp(processorCount / 4, 1, 4);

    /// <summary>
    /// 拼装 ffmpeg 参数。画面只取第一条视频流（<c>-map 0:v:0</c>）。<c>scale=-2:'min(ih,H)'</c> 永远
    /// 只缩小不放大，源视频本来就比档位小时不会被反向拉伸。
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(string inputPath, string outputPath, VideoSlimOptions options)
    {
        var profile = GetProfile(options.Tier);
        // An override takes precedence over the tier's CRF, and either value is checked against
        // the 0–51 CRF range before any argument is built.
        var crf = options.CrfOverride ?? profile.Crf;
        if (crf is < 0 or > 51)
        {
            throw new ArgumentOutOfRangeException(nameof(options), $"CRF 需在 0~51 之间，当前 {crf}");
        }

        // Every codec value other than H265 maps to libx264.
        var codec = options.Codec == VideoSlimCodec.H265 ? "libx265" : "libx264";
        // CRF 已经决定了体积档位，取 fast 保证批量速度。
        var arguments = new List<string>
        {
            "-hide_banner", "-stats", "-y",
            "-i", inputPath,
            "-map", "0:v:0",
            "-c:v", codec,
            "-preset", "fast",
            "-crf", crf.ToString(CultureInfo.InvariantCulture),
            "-maxrate", $"{profile.MaxRateBps / 1000}k",
            "-bufsize", $"{profile.BufSizeBps / 1000}k",
            "-vf", $"scale=-2:'min(ih,{profile.MaxHeight})'",
        };

        // -an disables audio output. Otherwise only the first audio stream is mapped and
        // re-encoded to AAC at the tier's rate, so 128_000 becomes 128k.
        if (options.RemoveAudio)
        {
            arguments.Add("-an");
        }
        else
        {
            // 源视频可能根本没有音轨，用 0:a:0? 的问号保证这种情况下不会报错。
            arguments.Add("-map");
            arguments.Add("0:a:0?");
            arguments.Add("-c:a");
            arguments.Add("aac");
            arguments.Add("-b:a");
            arguments.Add($"{profile.AudioBitrateBps / 1000}k");
        }

        // faststart 把 moov 索引挪到文件头，网页/微信分享时才能边下边播。
        arguments.Add("-movflags");
        arguments.Add("+faststart");
        // The output path goes last because ffmpeg reads the final bare argument as the output
        // file, after all of its output options.
        arguments.Add(outputPath);

        return arguments;
    }

    /// <summary>输出放在源文件同目录，文件名带后缀，避免覆盖源文件。</summary>
    public static string DefaultOutputPath(string inputPath)
    {
        // GetDirectoryName returns null for a root path, hence the fallback to the current
        // directory. For example, D:\v\clip.mov becomes D:\v\clip_slimmed.mp4; the extension is
        // always .mp4.
        var directory = Path.GetDirectoryName(inputPath) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(inputPath);
        return Path.Combine(directory, $"{stem}_slimmed.mp4");
    }

    /// <summary>解析 ffmpeg 头部的 <c>Duration: 00:00:13.49</c>。</summary>
    public static bool TryParseDurationLine(string line, out double seconds) =>
        TryParseClock(DurationRegex, line, out seconds);

    /// <summary>解析进度行的 <c>time=00:00:07.88</c>。</summary>
    public static bool TryParseProgressLine(string line, out double seconds) =>
        TryParseClock(TimeRegex, line, out seconds);

    private static bool TryParseClock(Regex regex, string line, out double seconds)
    {
        // seconds stays 0 on every false return, so callers must check the return value.
        seconds = 0;
        var match = regex.Match(line);
        if (!match.Success)
        {
            return false;
        }

        if (!double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var secondsPart))
        {
            return false;
        }

        // For example, "Duration: 01:02:03.5" gives 1*3600 + 2*60 + 3.5 = 3723.5 seconds.
        seconds = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
                  + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                  + secondsPart;
        return true;
    }

    /// <summary>进度换算，钳在 0~1 之间（ffmpeg 最后一行的 time 偶尔会略超出 Duration）。</summary>
    public static double ComputeProgressRatio(double elapsedSeconds, double durationSeconds)
    {
        // A zero or negative duration, meaning none was parsed yet, yields 0 instead of a division
        // by zero. Otherwise 7.88 of 13.49 seconds gives about 0.584.
        if (durationSeconds <= 0)
        {
            return 0;
        }

        return Math.Clamp(elapsedSeconds / durationSeconds, 0, 1);
    }

    public async Task<IReadOnlyList<VideoSlimResult>> RunBatchAsync(
        IReadOnlyList<string> inputPaths,
        VideoSlimOptions options,
        IProgress<(string InputPath, double Ratio)>? onItemProgress = null,
        int? maxConcurrency = null,
        CancellationToken cancellationToken = default)
    {
        // This returns before ffmpeg is located, so an empty batch succeeds even when ffmpeg is
        // absent.
        if (inputPaths.Count == 0)
        {
            return Array.Empty<VideoSlimResult>();
        }

        var ffmpegPath = _ffmpegLocator();
        if (string.IsNullOrEmpty(ffmpegPath))
        {
            throw new InvalidOperationException(FfmpegMissingMessage);
        }

        var runner = _runner ?? ExecuteFfmpegAsync;
        // An explicit limit is still clamped to 1–16. Without one, 8 cores give 8/4 = 2 parallel
        // encodes.
        var concurrency = Math.Clamp(maxConcurrency ?? SuggestedConcurrency(Environment.ProcessorCount), 1, 16);
        using var gate = new SemaphoreSlim(concurrency);

        // All items start at once but wait on the gate, so at most the chosen number of encodes
        // run together. Task.WhenAll returns the results in input order.
        var tasks = inputPaths.Select(async input =>
        {
            var output = DefaultOutputPath(input);
            try
            {
                // If cancellation fires during the wait, WaitAsync throws before a slot is taken
                // and the inner finally is never entered, so Release only runs for acquired slots.
                await gate.WaitAsync(cancellationToken);
                try
                {
                    // The input path is captured so that each progress report names its file.
                    var progress = onItemProgress is null ? null : new Action<double>(ratio => onItemProgress.Report((input, ratio)));
                    await runner(ffmpegPath, BuildArguments(input, output, options), progress, cancellationToken);
                    // A run that returns normally but leaves no file counts as a failure with
                    // output size 0.
                    return File.Exists(output)
                        ? new VideoSlimResult(input, output, SizeOf(input), SizeOf(output), true, null)
                        : new VideoSlimResult(input, output, SizeOf(input), 0, false, "压制结束但未产出文件");
                }
                finally
                {
                    gate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // The partial output is removed, then the cancellation propagates, so the awaited
                // WhenAll ends cancelled rather than returning results.
                TryDelete(output);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as the non-zero-exit exception from ExecuteFfmpegAsync,
                // becomes an unsuccessful result carrying the exception message, so one bad file
                // does not stop the batch.
                TryDelete(output);
                return new VideoSlimResult(input, output, SizeOf(input), 0, false, ex.Message);
            }
        });

        return (await Task.WhenAll(tasks)).ToList();
    }

    /// <summary>
    /// 真正把 ffmpeg 跑起来并消费进度。进度取自 stderr 里的 <c>time=</c>，结尾的
    /// 错误信息也在 stderr，这里保留一份尾巴用于失败诊断。
    /// </summary>
    private static async Task ExecuteFfmpegAsync(
        string ffmpegPath,
        IReadOnlyList<string> arguments,
        Action<double>? onProgress,
        CancellationToken cancellationToken)
    {
        // Arguments are passed through ArgumentList, so paths containing spaces reach ffmpeg as
        // single arguments without manual quoting.
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 ffmpeg: " + ffmpegPath);
        // Cancellation kills ffmpeg together with its child processes. Errors from the kill, for
        // example when the process has already exited, are ignored.
        using var cancelRegistration = cancellationToken.Register(() =>
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        });

        var duration = 0.0;
        var errorTail = new StringBuilder();
        // stderr is consumed on its own task while stdout is drained below, so neither redirected
        // pipe fills up and stalls ffmpeg.
        var readErr = Task.Run(async () =>
        {
            string? line;
            // ReadLineAsync also ends a line at a bare carriage return, so each rewrite of
            // ffmpeg's -stats line arrives as a separate time= line.
            while ((line = await process.StandardError.ReadLineAsync(cancellationToken)) is not null)
            {
                // Duration 和 time= 在同一条流里交错输出，先按出现顺序挨个识别。
                if (duration <= 0 && TryParseDurationLine(line, out var parsedDuration))
                {
                    duration = parsedDuration;
                }
                else if (duration > 0 && TryParseProgressLine(line, out var elapsed))
                {
                    // Progress is reported only once a duration is known, because the ratio
                    // divides by it.
                    onProgress?.Invoke(ComputeProgressRatio(elapsed, duration));
                }
                else
                {
                    // Lines that are neither duration nor progress are kept for diagnosis. Once
                    // the tail passes 6000 characters it is cleared and restarted, so only recent
                    // output survives.
                    if (errorTail.Length > 6000)
                    {
                        errorTail.Clear();
                    }
                    errorTail.AppendLine(line);
                }
            }
        }, cancellationToken);

        // Both streams are read to the end before waiting for exit, so errorTail is complete by
        // the time the exit code is checked.
        await process.StandardOutput.ReadToEndAsync(cancellationToken);
        await readErr;
        await process.WaitForExitAsync(cancellationToken);

        // A non-zero exit throws with the collected stderr tail, or with just the exit code when
        // nothing was kept.
        if (process.ExitCode != 0)
        {
            var detail = errorTail.ToString().Trim();
            throw new InvalidOperationException(detail.Length > 0 ? detail : $"ffmpeg 退出码 {process.ExitCode}");
        }

        // The final 1 is reported explicitly because the last time= line may fall short of the
        // duration, or no duration may have been parsed at all.
        onProgress?.Invoke(1);
    }

    /// <summary>
    /// 定位 ffmpeg：先查 PATH，再扫各包管理器的常见落地目录，最后用 which/where 兜底。
    /// </summary>
    public static string? LocateFfmpeg()
    {
        var candidates = new List<string>();

        // PATH entries are tried first, in order, with .exe appended only on Windows.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            candidates.Add(Path.Combine(dir.Trim(), OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg"));
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Fixed install locations come next; paths that belong to the other operating system
        // simply fail File.Exists.
        candidates.AddRange(new[]
        {
            @"C:\ffmpeg\bin\ffmpeg.exe",
            @"C:\ProgramData\chocolatey\bin\ffmpeg.exe",
            Path.Combine(home, @"scoop\shims\ffmpeg.exe"),
            "/opt/homebrew/bin/ffmpeg",
            "/usr/local/bin/ffmpeg",
        });

        // The first candidate that exists is returned.
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // As a last resort this asks where or which, and returns null when that finds nothing.
        return Which("ffmpeg");
    }

    private static string? Which(string command)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "where" : "which",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                ArgumentList = { command },
            });
            if (process is null)
            {
                return null;
            }

            // Only the first line is used, because where can list several matches; the wait for
            // exit is capped at two seconds.
            var firstLine = process.StandardOutput.ReadLine();
            process.WaitForExit(2000);
            return string.IsNullOrWhiteSpace(firstLine) ? null : firstLine.Trim();
        }
        catch
        {
            // Any failure to start or read the lookup is reported as not found.
            return null;
        }
    }

    /// <summary>
    /// A missing file counts as size 0.
    /// </summary>
    private static long SizeOf(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Deletion errors are swallowed, so cleanup never replaces the failure or
                // cancellation already being handled.
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
