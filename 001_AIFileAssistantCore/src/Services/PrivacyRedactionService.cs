/*
 * Hides user-selected rectangles in images through SkiaImage helpers and saves a redacted copy of
 * each input. ApplyAsync loads each file and converts every normalized region to pixels with
 * ToPixelRect. It then covers each region with black, pixelates it or blurs it, editing one bitmap
 * in region order. Each result is written to outputDir with a _redacted suffix, and a failure on
 * one file becomes an error result instead of stopping the batch.
 */
using AIFileAssistant.Core.Imaging;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>用户框选的一块区域，坐标与尺寸均为相对图片宽高的 0–1 归一化值。</summary>
public record RedactionRegion(double X, double Y, double Width, double Height);

/// <summary>
/// 隐私涂抹：按用户框选的归一化矩形把选区抠掉。
/// 框选坐标是相对图片宽高的 0–1 归一化坐标，
/// 服务负责换算回像素坐标；选区超出图片自动裁到边界内。
/// 三种处理风格：纯色块覆盖（彻底不可还原）、马赛克像素化、高斯模糊。
/// </summary>
public class PrivacyRedactionService
{
    /// <summary>马赛克默认像素块大小（原图像素）。</summary>
    public const int DefaultMosaicBlockSize = 16;

    /// <summary>
    /// 批量涂抹：对每张图挨个应用同一组框选区域，输出到 outputDir。
    /// 不修改原始文件；尽量保持原格式，无法编码的格式改存 PNG。
    /// </summary>
    public Task<IReadOnlyList<ImageProcessResult>> ApplyAsync(
        IReadOnlyList<string> inputPaths,
        IReadOnlyList<RedactionRegion> regions,
        RedactionStyle style,
        int intensity,
        string outputDir,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // With no regions nothing is loaded or written, and a single result with an empty input
        // path carries the message.
        if (regions is null || regions.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<ImageProcessResult>>(new[]
            {
                new ImageProcessResult("", null, 0, 0, 0, 0, "还没有框选任何区域")
            });
        }

        ImagePipelineService.EnsureDirectory(outputDir);
        var results = new List<ImageProcessResult>();
        var done = 0;

        foreach (var input in inputPaths)
        {
            // Cancellation is checked only between files, so a file already being processed
            // finishes.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var bitmap = SkiaImage.Load(input);
                var originalSize = new FileInfo(input).Length;

                // All regions are applied in order to the same bitmap, so where regions overlap
                // the area is processed again, for example blurred and then pixelated.
                foreach (var region in regions)
                {
                    var rect = ToPixelRect(region, bitmap.Width, bitmap.Height);
                    // Regions narrower or shorter than 2 pixels after clipping are skipped; this
                    // includes regions lying wholly outside the image.
                    if (rect.Width < 2 || rect.Height < 2) continue;
                    switch (style)
                    {
                        case RedactionStyle.Mosaic:
                            // For mosaic, intensity is the block size and is at least 2; for blur
                            // it is the sigma and is at least 1.
                            ApplyMosaic(bitmap, rect, Math.Max(2, intensity));
                            break;
                        case RedactionStyle.Blur:
                            ApplyBlur(bitmap, rect, Math.Max(1, intensity));
                            break;
                        default:
                            SkiaImage.FillRect(bitmap, rect, SKColors.Black);
                            break;
                    }
                }

                var ext = Path.GetExtension(input).ToLowerInvariant();
                // An input whose extension cannot be encoded is written as name_redacted.png;
                // every output is saved with quality 92.
                if (!SkiaImage.CanEncode(ext)) ext = ".png";
                var outputPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(input) + "_redacted" + ext);
                SkiaImage.Save(bitmap, outputPath, SkiaImage.FormatFor(ext), 92);

                results.Add(new ImageProcessResult(
                    InputPath: input,
                    OutputPath: outputPath,
                    InputBytes: originalSize,
                    OutputBytes: new FileInfo(outputPath).Length,
                    Width: bitmap.Width,
                    Height: bitmap.Height,
                    Error: ""));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the whole batch rather than becoming a
                // per-file error.
                throw;
            }
            catch (Exception ex)
            {
                results.Add(new ImageProcessResult(input, null, 0, 0, 0, 0, ex.Message));
            }
            finally
            {
                // Progress reports how many files are finished, failures included.
                progress?.Report(++done);
            }
        }

        // All the work above runs synchronously, so the returned task has already completed.
        return Task.FromResult<IReadOnlyList<ImageProcessResult>>(results);
    }

    /// <summary>把归一化框选区换算成像素矩形（并裁到图片尺寸内）。</summary>
    public static SKRectI ToPixelRect(RedactionRegion region, int imageWidth, int imageHeight)
    {
        // Starts are floored and sizes rounded up, so partly covered pixels are included. Example:
        // region (0.9, 0.1, 0.2, 0.5) on a 1000x800 image gives x 900, y 80, w 200 clipped to 100
        // and h 400, i.e. the rectangle from 900,80 to 1000,480.
        var x = (int)Math.Floor(Math.Clamp(region.X, 0, 1) * imageWidth);
        var y = (int)Math.Floor(Math.Clamp(region.Y, 0, 1) * imageHeight);
        var w = (int)Math.Ceiling(Math.Clamp(region.Width, 0, 1) * imageWidth);
        var h = (int)Math.Ceiling(Math.Clamp(region.Height, 0, 1) * imageHeight);
        w = Math.Min(w, imageWidth - x);
        h = Math.Min(h, imageHeight - y);
        return new SKRectI(x, y, x + Math.Max(0, w), y + Math.Max(0, h));
    }

    /// <summary>
    /// Follows the same crop, process and paste-back order as ApplyBlur, with blockSize as the
    /// mosaic cell size in original pixels.
    /// </summary>
    private static void ApplyMosaic(SKBitmap bitmap, SKRectI rect, int blockSize)
    {
        using var crop = SkiaImage.Crop(bitmap, rect);
        using var pixelated = SkiaImage.Mosaic(crop, blockSize);
        SkiaImage.DrawBitmapAt(bitmap, pixelated, rect.Left, rect.Top);
    }

    /// <summary>对选区区域做高斯模糊：截出矩形 → 模糊 → 贴回原位。</summary>
    private static void ApplyBlur(SKBitmap bitmap, SKRectI rect, int sigma)
    {
        using var crop = SkiaImage.Crop(bitmap, rect);
        using var blurred = SkiaImage.Blur(crop, sigma);
        SkiaImage.DrawBitmapAt(bitmap, blurred, rect.Left, rect.Top);
    }
}
