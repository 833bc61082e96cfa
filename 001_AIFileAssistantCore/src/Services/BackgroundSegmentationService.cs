/*
 * Loads the segmentation model lazily into a single InferenceSession guarded by a lock, turns an
 * image into a per-pixel foreground probability array the same size as the image, and fades each
 * pixel's alpha by that array. Both public export methods go through RunAsync: check the model,
 * load the image, compute and apply the mask, then composite over a resized custom background,
 * over a solid or gradient fill, or keep it transparent, and write a suffixed PNG. Failures other
 * than cancellation come back as an ImageProcessResult carrying the message. Dispose releases the
 * session, and a later call creates a new one because GetSession checks for null again.
 */
using System.Collections.Concurrent;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using AIFileAssistant.Core.Imaging;
using SKBitmap = SkiaSharp.SKBitmap;
using SKColor = SkiaSharp.SKColor;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 人像/通用主体抠图服务。
///
/// 模型为 U²-Net 轻量版 u2netp（≈4.37MB），由 onnxruntime 本地推理：
/// 输入 1×3×320×320（ImageNet 均值方差归一化），输出 d0 前景概率图，
/// 反插回原图尺寸后乘回原图 alpha 生成透明背景 PNG；
/// 也可合成蓝底/红底/白底/蓝色渐变证件照或叠加到自定义背景。
///
/// 模型文件优先级：构造参数 → <程序目录>/models/<模型名>.onnx
///              → 向上回溯仓库的 assets/models/<模型名>.onnx（便于 dotnet run / 单元测试）。
/// 找不到时返回的 <see cref="ImageProcessResult"/> 附带明确提示，绝不抛出未处理异常。
/// </summary>
public class BackgroundSegmentationService : IDisposable
{
    /// <summary>
    /// Side length of the square input tensor; every image is resized to this before inference.
    /// </summary>
    public const int ModelInputSize = 320;
    /// <summary>
    /// Per-channel values in R, G, B order, applied after pixels are scaled to 0..1.
    /// </summary>
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

    /// <summary>
    /// Resolved once in the constructor; IsReady checks File.Exists again because the file can
    /// disappear later.
    /// </summary>
    private readonly string? _modelPath;
    /// <summary>
    /// Created on first use by GetSession and cleared by Dispose; both access it only under _gate.
    /// </summary>
    private InferenceSession? _session;
    public const string ModelMissingMessage = "未找到分割模型 u2netp.onnx（应在程序目录 models\\u2netp.onnx，约 4.3MB）。可从 https://github.com/danielgatis/rembg/releases/download/v0.0.0/u2netp.onnx 下载后放入该目录。";

    private readonly object _gate = new();

    public BackgroundSegmentationService(string? modelPath = null)
    {
        // A null or missing explicit path falls through to the search rather than failing here.
        _modelPath = LocateModel(modelPath);
    }

    public string? ModelPath => _modelPath;
    public bool IsReady => _modelPath is not null && File.Exists(_modelPath);

    /// <summary>在已知候选路径中按"显式参数 → 程序同级 models → 仓库运行资源"顺序定位 u2netp 模型文件。</summary>
    public static string? LocateModel(string? explicitPath = null)
    {
        // An explicit path is used only if the file exists; otherwise the search continues without
        // any error.
        if (!string.IsNullOrEmpty(explicitPath) && File.Exists(explicitPath)) return explicitPath;
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "models", "u2netp.onnx"),
            Path.Combine(AppContext.BaseDirectory, "assets", "models", "u2netp.onnx"),
        }.Select(Path.GetFullPath).ToList();
        // The two locations next to the executable are tried first, in order.
        var first = candidates.FirstOrDefault(File.Exists);
        if (first is not null) return first;

        // 向上回溯若干层查找仓库开发环境下的资源（dotnet run/单元测试时）
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks up to eight levels, starting with the base directory itself and then its parents;
        // the loop stops early at the filesystem root, where Parent is null.
        for (int i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            foreach (var candidate in new[]
            {
                Path.Combine(dir.FullName, "assets", "models", "u2netp.onnx"),
                Path.Combine(dir.FullName, "windows", "assets", "models", "u2netp.onnx"),
            })
            {
                if (File.Exists(candidate)) return candidate;
            }
        }
        // 最后回退到当前工作目录下的资源目录
        return new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "assets", "models", "u2netp.onnx"),
                Path.Combine(Directory.GetCurrentDirectory(), "windows", "assets", "models", "u2netp.onnx"),
            }
            .Select(Path.GetFullPath).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The lock ensures that concurrent callers create only one session. If the model is missing
    /// this throws, so a direct ComputeMaskAsync caller sees the exception in the task, while
    /// RunAsync checks IsReady beforehand.
    /// </summary>
    private InferenceSession GetSession()
    {
        lock (_gate)
        {
            if (_session is not null) return _session;
            if (!IsReady) throw new InvalidOperationException(ModelMissingMessage);
            _session = new InferenceSession(_modelPath!);
            return _session;
        }
    }

    /// <summary>
    /// 推理并把模型输出的概率图用双线性插值反插回 <paramref name="bitmap"/> 的宽高。
    /// 输出张量布局为长度 (W*H) 的一维数组，行主序便于所有平台直接绘制。
    /// </summary>
    public Task<float[]> ComputeMaskAsync(SKBitmap bitmap, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var session = GetSession();
            // Pixels are read from the resized 320×320 bitmap, so the index y*320+x addresses it
            // row by row.
            using var resized = SkiaImage.Resize(bitmap, ModelInputSize, ModelInputSize, true);
            var pixels = SkiaImage.ReadPixels(resized);

            // The tensor is laid out as batch, channel, row and column, with one image and three
            // channels.
            var tensor = new DenseTensor<float>(new[] { 1, 3, ModelInputSize, ModelInputSize });
            for (int y = 0; y < ModelInputSize; y++)
            {
                for (int x = 0; x < ModelInputSize; x++)
                {
                    var p = pixels[y * ModelInputSize + x];
                    // For example, a red value of 255 becomes (1 − 0.485) / 0.229 ≈ 2.249.
                    tensor[0, 0, y, x] = (p.Red / 255f - Mean[0]) / Std[0];
                    tensor[0, 1, y, x] = (p.Green / 255f - Mean[1]) / Std[1];
                    tensor[0, 2, y, x] = (p.Blue / 255f - Mean[2]) / Std[2];
                }
            }

            // The first declared input name and the first output are used, so no tensor names are
            // hard-coded.
            var inputName = session.InputMetadata.Keys.First();
            using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) });
            var output = results.First().AsTensor<float>();
            var dims = output.Dimensions;
            // Height and width come from the last two dimensions, but the indexing below expects a
            // four-dimensional output and reads batch 0, channel 0.
            int maskH = dims[dims.Length - 2], maskW = dims[dims.Length - 1];
            var low = new float[maskW * maskH];
            for (int yy = 0; yy < maskH; yy++)
                for (int xx = 0; xx < maskW; xx++)
                    low[yy * maskW + xx] = output[0, 0, yy, xx];

            // Cancellation is checked only after inference, just before the resize.
            cancellationToken.ThrowIfCancellationRequested();
            // For example, a 320×320 mask is stretched to 1280×960 so that it lines up index for
            // index with the source pixels.
            return ResizeMask(low, maskW, maskH, bitmap.Width, bitmap.Height);
        }, cancellationToken);
    }

    /// <summary>双线性插值反插 mask（行主序 float 数组）。</summary>
    public static float[] ResizeMask(float[] mask, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
    {
        var result = new float[dstWidth * dstHeight];
        // An empty source gives an all-zero mask of the target size, which makes every pixel
        // transparent later.
        if (srcWidth <= 0 || srcHeight <= 0) return result;

        // Corners map to corners: for 320 to 1280, sx = 319/1279 ≈ 0.2494, so target x = 1279
        // lands exactly on source x = 319. Math.Max avoids dividing by zero when the target is one
        // pixel wide.
        double sx = (double)(srcWidth - 1) / Math.Max(1, dstWidth - 1);
        double sy = (double)(srcHeight - 1) / Math.Max(1, dstHeight - 1);
        for (int y = 0; y < dstHeight; y++)
        {
            double fy = y * sy;
            int y0 = (int)Math.Floor(fy);
            // Clamping keeps the last row in bounds; in that row wy is 0, so the duplicated
            // neighbour has no weight.
            int y1 = Math.Min(srcHeight - 1, y0 + 1);
            double wy = fy - y0;
            for (int x = 0; x < dstWidth; x++)
            {
                double fx = x * sx;
                int x0 = (int)Math.Floor(fx);
                int x1 = Math.Min(srcWidth - 1, x0 + 1);
                double wx = fx - x0;

                // For example, fx = 10.25 gives x0 = 10, x1 = 11 and wx = 0.25, so top =
                // 0.75·m[10] + 0.25·m[11].
                double top = mask[y0 * srcWidth + x0] * (1 - wx) + mask[y0 * srcWidth + x1] * wx;
                double bottom = mask[y1 * srcWidth + x0] * (1 - wx) + mask[y1 * srcWidth + x1] * wx;
                result[y * dstWidth + x] = (float)(top * (1 - wy) + bottom * wy);
            }
        }
        return result;
    }

    /// <summary>
    /// 把抠图结果导出为 PNG 文件。
    /// <paramref name="fill"/> 控制输出背景：
    /// - <see cref="BackgroundFill.Transparent"/> 输出 PNG alpha=0 的透明图；
    /// - 其他取值在原图下方用 SkiaSharp 生成完全匹配原图尺寸的证件照色块再合成。
    /// </summary>
    public Task<ImageProcessResult> RemoveBackgroundAsync(
        string inputPath, string outputDir, BackgroundFill fill = BackgroundFill.Transparent,
        float threshold = 0.5f, CancellationToken cancellationToken = default)
    {
        // No background image is given here, so the fill decides the output.
        return RunAsync(inputPath, outputDir, fill, threshold, null, cancellationToken);
    }

    /// <summary>把自定义背景图合成为背景后导出。</summary>
    public Task<ImageProcessResult> ReplaceBackgroundAsync(
        string inputPath, string backgroundImagePath, string outputDir,
        float threshold = 0.5f, CancellationToken cancellationToken = default)
    {
        // The Transparent fill has no effect here, because RunAsync returns from the
        // background-image branch before it looks at the fill.
        return RunAsync(inputPath, outputDir, BackgroundFill.Transparent, threshold, backgroundImagePath, cancellationToken);
    }

    private async Task<ImageProcessResult> RunAsync(
        string inputPath, string outputDir, BackgroundFill fill,
        float threshold, string? backgroundImagePath, CancellationToken cancellationToken)
    {
        // Cancellation is rethrown, while every other exception becomes a result with a null
        // output path and the message.
        try
        {
            // A missing model is reported through the result rather than by throwing.
            if (!IsReady) return new ImageProcessResult(inputPath, null, 0, 0, 0, 0, ModelMissingMessage);

            ImagePipelineService.EnsureDirectory(outputDir);
            using var source = SkiaImage.Load(inputPath);
            // The input size is recorded so the result can compare input and output bytes.
            var inputBytes = new FileInfo(inputPath).Length;
            var mask = await ComputeMaskAsync(source, cancellationToken);
            // The threshold is clamped to 0.05..0.95, so 1.2 becomes 0.95, and the ±0.12 fade band
            // in ApplyMask keeps its width.
            ApplyMask(source, mask, Math.Clamp(threshold, 0.05f, 0.95f));

            string suffix;
            SKBitmap output;
            // The background is resized to the source size and copied, then the masked source is
            // drawn over that copy and saved as "_replaced.png"; the fill is never used on this
            // path.
            if (!string.IsNullOrEmpty(backgroundImagePath))
            {
                using var background = SkiaImage.Load(backgroundImagePath);
                using var resizedBackground = SkiaImage.Resize(background, source.Width, source.Height, true);
                using var copy = SkiaImage.Copy(resizedBackground);
                SkiaImage.Composite(source, copy);
                suffix = "_replaced";
                var bgPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputPath) + suffix + ".png");
                SkiaImage.Save(copy, bgPath);
                return new ImageProcessResult(inputPath, bgPath, inputBytes, new FileInfo(bgPath).Length, copy.Width, copy.Height, "");
            }

            if (fill != BackgroundFill.Transparent)
            {
                // A canvas of the source size is filled with the fill colour; for the gradient it
                // is then painted from white to the same blue as the Blue fill before compositing.
                output = SkiaImage.Create(source.Width, source.Height, FillColor(fill));
                if (fill == BackgroundFill.SoftBlueGradient)
                {
                    SkiaImage.PaintLinearGradient(output, new SKColor(255, 255, 255), new SKColor(25, 118, 210));
                }
                SkiaImage.Composite(source, output);
            }
            else
            {
                // The transparent output is a copy, so disposing it below does not affect source.
                output = SkiaImage.Copy(source);
            }

            // Both branches assign output, and this block disposes it after saving.
            using (output)
            {
                suffix = "_cutout";
                var outPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputPath) + suffix + ".png");
                SkiaImage.Save(output, outPath);
                return new ImageProcessResult(inputPath, outPath, inputBytes, new FileInfo(outPath).Length, output.Width, output.Height, "");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new ImageProcessResult(inputPath, null, 0, 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// The gradient starts from the same colour as Blue; Transparent and any other value map to a
    /// transparent colour.
    /// </summary>
    private static SKColor FillColor(BackgroundFill fill) => fill switch
    {
        BackgroundFill.White => new SKColor(255, 255, 255, 255),
        BackgroundFill.Red => new SKColor(211, 47, 47, 255),
        BackgroundFill.Blue => new SKColor(25, 118, 210, 255),
        BackgroundFill.SoftBlueGradient => new SKColor(25, 118, 210, 255),
        _ => SkiaSharp.SKColors.Transparent,
    };

    /// <summary>按"阈值软裁剪"思路：<c>mask≥阈值+0.12 → 保留；mask≤阈值-0.12 → 透明；中间线性过渡</c>。</summary>
    public static void ApplyMask(SKBitmap bitmap, float[] mask, float threshold)
    {
        var pixels = SkiaImage.ReadPixels(bitmap);
        var width = bitmap.Width;
        // The loop stops at the shorter of the pixel and mask arrays, and it assumes the mask has
        // the bitmap's size in row-major order.
        for (int i = 0; i < pixels.Length && i < mask.Length; i++)
        {
            // mask 是原图尺寸的 1 通道主体概率图。
            float m = mask[i];
            float alpha;
            // With threshold 0.5, m ≥ 0.62 keeps the pixel, m ≤ 0.38 clears it, and m = 0.5 gives
            // (0.5 − 0.38) / 0.24 = 0.5, so alpha 255 becomes 128.
            if (m >= threshold + 0.12f) alpha = 1f;
            else if (m <= threshold - 0.12f) alpha = 0f;
            else alpha = (m - (threshold - 0.12f)) / 0.24f;
            var c = pixels[i];
            // The existing alpha is multiplied rather than replaced, so pixels that were already
            // transparent stay transparent.
            pixels[i] = new SKColor(c.Red, c.Green, c.Blue, (byte)Math.Round(c.Alpha * alpha));
        }
        SkiaImage.WritePixels(bitmap, pixels);
    }

    /// <summary>
    /// Runs under the same lock as GetSession, so the session is never disposed while it is being
    /// created.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _session?.Dispose();
            _session = null;
        }
    }
}
