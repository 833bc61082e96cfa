/*
 * Runs image operations that decode inputs through SkiaImage, change the pixels and write
 * re-encoded files into an output directory, along with stitching, metadata probing and icon
 * generation. Convert, compress, resize, watermark and strip each pass a lambda to RunBatchAsync.
 * RunBatchAsync owns loading, disposal, progress, byte counts and per-file error capture, and the
 * lambda only writes the output and returns its path. StitchAsync and GenerateAppIconsAsync load
 * and dispose their own bitmaps. Output names are the input's base name plus an operation suffix,
 * with a fallback extension when SkiaImage.CanEncode rejects the source's.
 */
using AIFileAssistant.Core.Imaging;
using AIFileAssistant.Core.Utils;
using SkiaSharp;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 图片处理管线：格式转换 / 压缩 / 尺寸调整 / 拼接长图 / 水印 / 元数据净化 / ICO 生成。
/// 全部走自写 SkiaSharp 封装（<see cref="SkiaImage"/>），保证现场从源码跑与打包后完全一致。
/// </summary>
public class ImagePipelineService
{
    /// <summary>可作为输入的扩展名。</summary>
    public static readonly string[] SupportedExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif"];

    /// <summary>ICO 默认包含的多尺寸集合。</summary>
    public static readonly int[] IconSizes = [16, 24, 32, 48, 64, 128, 256, 512];

    /// <summary>
    /// The extension is lower-cased before the lookup, so "PHOTO.JPG" is accepted, while a path
    /// with no extension yields an empty string and is rejected.
    /// </summary>
    public static bool IsSupported(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>目标格式 → 文件扩展名。</summary>
    public static string ExtensionFor(ImageTargetFormat format) => format switch
    {
        ImageTargetFormat.Jpeg => ".jpg",
        ImageTargetFormat.Png => ".png",
        ImageTargetFormat.Webp => ".webp",
        ImageTargetFormat.Bmp => ".bmp",
        _ => ".png",
    };

    /// <summary>目标格式 → SkiaSharp 编码格式。</summary>
    public static SKEncodedImageFormat EncoderFor(ImageTargetFormat format) => format switch
    {
        ImageTargetFormat.Jpeg => SKEncodedImageFormat.Jpeg,
        ImageTargetFormat.Png => SKEncodedImageFormat.Png,
        ImageTargetFormat.Webp => SKEncodedImageFormat.Webp,
        ImageTargetFormat.Bmp => SKEncodedImageFormat.Bmp,
        _ => SKEncodedImageFormat.Png,
    };

    /// <summary>输出文件名：原名 + 后缀 + 目标扩展名，落到指定输出目录。</summary>
    public static string BuildOutputPath(string inputPath, string outputDir, string suffix, string extension)
    {
        // Only the base name is kept, so "cat.png" with "_resized" and ".png" becomes
        // outputDir/cat_resized.png. Inputs that share a base name but differ in folder or
        // extension map to the same output path.
        var name = Path.GetFileNameWithoutExtension(inputPath) + suffix + extension;
        return Path.Combine(outputDir, name);
    }

    public static void EnsureDirectory(string dir)
    {
        // Empty or whitespace paths are skipped, so callers can pass Path.GetDirectoryName of a
        // bare file name, which is empty.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>批量转换：解码后按目标格式编码输出（透明像素在不支持 alpha 的格式上自动白底）。</summary>
    public Task<IReadOnlyList<ImageProcessResult>> ConvertAsync(
        IReadOnlyList<string> inputPaths, ImageTargetFormat format, int quality, string outputDir,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => RunBatchAsync(inputPaths, outputDir, progress, cancellationToken, (bitmap, path) =>
        {
            var outPath = BuildOutputPath(path, outputDir, "_converted", ExtensionFor(format));
            // JPEG and BMP keep no alpha, so the picture is laid on white first.
            using var flat = format is ImageTargetFormat.Jpeg or ImageTargetFormat.Bmp
                ? SkiaImage.Create(bitmap.Width, bitmap.Height, SKColors.White)
                : null;
            // Composite draws the decoded image onto the white canvas, so transparent areas come
            // out white. For PNG and WebP, flat stays null and the decoded bitmap is saved
            // directly.
            if (flat is not null) SkiaImage.Composite(bitmap, flat);
            SkiaImage.Save(flat ?? bitmap, outPath, EncoderFor(format), quality);
            return outPath;
        });

    /// <summary>批量压缩：按目标质量重新编码（保留原格式）；可选同时限制最大边。</summary>
    public Task<IReadOnlyList<ImageProcessResult>> CompressAsync(
        IReadOnlyList<string> inputPaths, int quality, int maxLongEdge, string outputDir,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => RunBatchAsync(inputPaths, outputDir, progress, cancellationToken, (bitmap, path) =>
        {
            SKBitmap? scaled = null;
            var source = bitmap;
            // Scaling only happens when a positive limit is exceeded, and 0 or below disables it.
            // For example, 4000x3000 with a limit of 2000 becomes a 2000x1500 copy.
            if (maxLongEdge > 0 && Math.Max(bitmap.Width, bitmap.Height) > maxLongEdge)
            {
                var (tw, th) = FitInside(bitmap.Width, bitmap.Height, maxLongEdge);
                scaled = SkiaImage.Resize(bitmap, tw, th);
                source = scaled;
            }
            try
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // BMP is forced to JPEG as well as formats SkiaImage cannot encode. A .bmp input
                // therefore ends as name_compressed.jpg, the later same-extension check fails, and
                // the JPEG stays.
                if (!SkiaImage.CanEncode(ext) || ext == ".bmp")
                {
                    ext = ".jpg"; // GIF/BMP 压缩不划算，统一输出 jpg
                }
                var outPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(path) + "_compressed" + ext);
                SkiaImage.Save(source, outPath, SkiaImage.FormatFor(ext), quality);
                // 格式与尺寸未变时，压缩后若反而更大则保留原文件拷贝
                var sourceLength = new FileInfo(path).Length;
                // The size check runs against the source file on disk, not the decoded bitmap. If
                // re-encoding in the same format at the same size didn't shrink it, the original
                // bytes are copied over the output.
                if (scaled is null && ext == Path.GetExtension(path).ToLowerInvariant() && new FileInfo(outPath).Length >= sourceLength)
                {
                    // Because the original bytes are copied rather than re-encoded, the source's
                    // embedded metadata is kept in this case.
                    File.Copy(path, outPath, overwrite: true);
                }
                return outPath;
            }
            finally
            {
                // scaled exists only when resizing ran, and disposing it here also covers a
                // throwing Save. The original bitmap is left to RunBatchAsync's using.
                scaled?.Dispose();
            }
        });

    /// <summary>批量尺寸调整：按模式计算目标尺寸，保留原格式（无法编码的格式输出 PNG）。</summary>
    public Task<IReadOnlyList<ImageProcessResult>> ResizeAsync(
        IReadOnlyList<string> inputPaths, ImageResizeMode mode, double value, bool keepAspect, string outputDir,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => RunBatchAsync(inputPaths, outputDir, progress, cancellationToken, (bitmap, path) =>
        {
            var (tw, th) = ComputeTargetSize(bitmap.Width, bitmap.Height, mode, value, keepAspect);
            using var resized = SkiaImage.Resize(bitmap, tw, th, keepAspect);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Quality is fixed at 92 here instead of being taken from the caller, and unencodable
            // extensions are written as PNG.
            if (!SkiaImage.CanEncode(ext))
            {
                ext = ".png";
            }
            var outPath = BuildOutputPath(path, outputDir, "_resized", ext);
            SkiaImage.Save(resized, outPath, SkiaImage.FormatFor(ext), 92);
            return outPath;
        });

    /// <summary>根据模式计算目标尺寸（保证不小于 1）。</summary>
    public static (int width, int height) ComputeTargetSize(int width, int height, ImageResizeMode mode, double value, bool keepAspect)
    {
        // value is clamped to at least 1 before any mode, so zero or negative sizes and
        // percentages behave as 1.
        value = Math.Max(1, value);
        switch (mode)
        {
            case ImageResizeMode.Percent:
            {
                // For example, 800x600 at 50 gives factor 0.5 and 400x300. Each edge is rounded
                // and then floored at 1, so tiny percentages never produce a zero size.
                var factor = value / 100.0;
                return (Math.Max(1, (int)Math.Round(width * factor)), Math.Max(1, (int)Math.Round(height * factor)));
            }
            case ImageResizeMode.Width:
            {
                var w = Math.Max(1, (int)Math.Round(value));
                // Without keepAspect the height stays at the source value. With it, 800x600 at
                // width 400 gives h = round(600 * 0.5) = 300, and widths above the source enlarge
                // the image.
                var h = keepAspect ? Math.Max(1, (int)Math.Round(height * (w / (double)width))) : height;
                return (w, h);
            }
            case ImageResizeMode.Height:
            {
                var h = Math.Max(1, (int)Math.Round(value));
                // This mirrors the Width case: 800x600 at height 300 with keepAspect gives w =
                // round(800 * 0.5) = 400.
                var w = keepAspect ? Math.Max(1, (int)Math.Round(width * (h / (double)height))) : width;
                return (w, h);
            }
            case ImageResizeMode.LongEdge:
            {
                var longEdge = Math.Max(width, height);
                // LongEdge never enlarges: an image whose longer side already fits is returned
                // unchanged, unlike the Width and Height modes.
                if (longEdge <= value)
                {
                    return (width, height);
                }
                // For example, 3000x2000 with value 1500 gives factor 0.5 and 1500x1000.
                var factor = value / longEdge;
                return (Math.Max(1, (int)Math.Round(width * factor)), Math.Max(1, (int)Math.Round(height * factor)));
            }
            default:
                // Unrecognised modes keep the source size.
                return (width, height);
        }
    }

    /// <summary>把尺寸收进最大边不超过 maxLongEdge，保持比例。</summary>
    private static (int width, int height) FitInside(int width, int height, int maxLongEdge)
    {
        var longEdge = Math.Max(width, height);
        if (longEdge <= maxLongEdge)
        {
            return (width, height);
        }
        // This is the LongEdge calculation with an integer limit. Casting to double keeps
        // 1000/3000 at 0.333 instead of integer 0.
        var factor = maxLongEdge / (double)longEdge;
        return (Math.Max(1, (int)Math.Round(width * factor)), Math.Max(1, (int)Math.Round(height * factor)));
    }

    /// <summary>两张及以上图片拼接为一张长图（纵向自上而下 / 横向左到右，可加间距与底色）。</summary>
    public async Task<ImageProcessResult> StitchAsync(
        IReadOnlyList<string> inputPaths, StitchDirection direction, int gapPixels, SKColor background,
        string outputPath, CancellationToken cancellationToken = default)
    {
        // An empty list returns a failed result instead of throwing, because Max over no bitmaps
        // would throw later.
        if (inputPaths.Count == 0)
        {
            return new ImageProcessResult("", null, 0, 0, 0, 0, "没有可拼接的图片");
        }
        var loaded = new List<SKBitmap>();
        try
        {
            foreach (var path in inputPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Images are decoded one at a time on the thread pool, but all of them stay in
                // memory until the finally block releases them.
                loaded.Add(await Task.Run(() => SkiaImage.Load(path), cancellationToken));
            }
            // Negative gaps become zero so that images never overlap.
            gapPixels = Math.Max(0, gapPixels);
            // 纵向：宽度取最大、高度为和＋间距；横向反之。
            var outWidth = direction == StitchDirection.Vertical
                ? loaded.Max(i => i.Width)
                : loaded.Sum(i => i.Width) + gapPixels * (loaded.Count - 1);
            // Vertical example: 400x300 and 200x100 with a gap of 10 give a 400-wide canvas of
            // height 300 + 100 + 10 = 410.
            var outHeight = direction == StitchDirection.Vertical
                ? loaded.Sum(i => i.Height) + gapPixels * (loaded.Count - 1)
                : loaded.Max(i => i.Height);
            // The canvas is filled with background first, and that colour shows in the gaps and
            // beside narrower images.
            using var canvasBitmap = SkiaImage.Create(Math.Max(1, outWidth), Math.Max(1, outHeight), background);
            var cursor = 0;
            foreach (var bmp in loaded)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cursor advances along the stacking axis, and each image is centred across
                // it. In the example above, the 200-wide image lands at x = 100, y = 310.
                var x = direction == StitchDirection.Vertical ? (outWidth - bmp.Width) / 2 : cursor;
                var y = direction == StitchDirection.Vertical ? cursor : (outHeight - bmp.Height) / 2;
                SkiaImage.DrawBitmapAt(canvasBitmap, bmp, x, y);
                cursor += (direction == StitchDirection.Vertical ? bmp.Height : bmp.Width) + gapPixels;
            }
            // Only the output's folder is created, and a bare file name gives an empty string,
            // which is skipped.
            EnsureDirectory(Path.GetDirectoryName(outputPath) ?? "");
            SkiaImage.Save(canvasBitmap, outputPath);
            // Input bytes are summed only over files that still exist, and the result names the
            // first input as its source.
            var inBytes = inputPaths.Where(File.Exists).Sum(p => new FileInfo(p).Length);
            return new ImageProcessResult(inputPaths[0], outputPath, inBytes,
                new FileInfo(outputPath).Length, canvasBitmap.Width, canvasBitmap.Height);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, while any other error becomes a failed result
            // carrying its message.
            throw;
        }
        catch (Exception ex)
        {
            return new ImageProcessResult(inputPaths.FirstOrDefault() ?? "", null, 0, 0, 0, 0, ex.Message);
        }
        finally
        {
            foreach (var bmp in loaded)
            {
                // Every decoded bitmap is released whether stitching succeeded, failed or was
                // cancelled.
                bmp.Dispose();
            }
        }
    }

    /// <summary>批量加水印：把水印 PNG 按位置/平铺叠到源图上，按原扩展名编码输出。</summary>
    public Task<IReadOnlyList<ImageProcessResult>> ApplyWatermarkAsync(
        IReadOnlyList<string> inputPaths, byte[] overlayPng, WatermarkPosition position, float opacity, string outputDir,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => RunBatchAsync(inputPaths, outputDir, progress, cancellationToken, (bitmap, path) =>
        {
            // The overlay is decoded again for each input image and disposed once that image is
            // done.
            using var overlay = SkiaImage.Decode(overlayPng);
            // A caller's 0 becomes 0.05 and 2 becomes 1. The clamp rewrites the captured
            // parameter, but it gives the same value on every call.
            opacity = Math.Clamp(opacity, 0.05f, 1f);
            if (position == WatermarkPosition.Tile)
            {
                // Tiling steps by one and a half overlay sizes. A 100x40 mark is drawn at x = 0,
                // 150, 300 and y = 0, 60, 120, and tiles near the right or bottom edge extend past
                // the image.
                for (var y = 0; y < bitmap.Height; y += overlay.Height + overlay.Height / 2)
                {
                    for (var x = 0; x < bitmap.Width; x += overlay.Width + overlay.Width / 2)
                    {
                        SkiaImage.DrawBitmapAt(bitmap, overlay, x, y, opacity);
                    }
                }
            }
            else
            {
                const int margin = 24;
                var (x, y) = position switch
                {
                    WatermarkPosition.TopLeft => (margin, margin),
                    WatermarkPosition.TopRight => (bitmap.Width - overlay.Width - margin, margin),
                    WatermarkPosition.BottomLeft => (margin, bitmap.Height - overlay.Height - margin),
                    WatermarkPosition.BottomRight => (bitmap.Width - overlay.Width - margin, bitmap.Height - overlay.Height - margin),
                    _ => ((bitmap.Width - overlay.Width) / 2, (bitmap.Height - overlay.Height) / 2),
                };
                // Coordinates are clamped to 0, so an overlay larger than the image is anchored at
                // the top-left instead of starting off-canvas.
                SkiaImage.DrawBitmapAt(bitmap, overlay, Math.Max(0, x), Math.Max(0, y), opacity);
            }
            // The watermark was drawn into the decoded bitmap itself, which is saved here, and the
            // source file is only read.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (!SkiaImage.CanEncode(ext))
            {
                ext = ".jpg"; // GIF 加水印后改为 jpg 输出
            }
            var outPath = Path.Combine(outputDir, $"{Path.GetFileNameWithoutExtension(path)}_watermark{ext}");
            SkiaImage.Save(bitmap, outPath, SkiaImage.FormatFor(ext), 92);
            return outPath;
        });

    /// <summary>
    /// 批量净化元数据：重新编码像素数据，原文件自带的 EXIF、XMP 段随之丢弃。
    /// </summary>
    public Task<IReadOnlyList<ImageProcessResult>> StripMetadataAsync(
        IReadOnlyList<string> inputPaths, string outputDir,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => RunBatchAsync(inputPaths, outputDir, progress, cancellationToken, (bitmap, path) =>
        {
            // Metadata removal comes from decoding to pixels and encoding them anew, so nothing
            // from the source file's non-pixel segments is copied across.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (!SkiaImage.CanEncode(ext))
            {
                ext = ".jpg";
            }
            var outPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(path) + "_clean" + ext);
            SkiaImage.Save(bitmap, outPath, SkiaImage.FormatFor(ext), 92);
            return outPath;
        });

    /// <summary>扫描原文件内的常见隐私元数据段（字节级 ASCII 标记扫描，够看"是否含 GPS/相机信息"）。</summary>
    public static IReadOnlyList<string> ReadPrivacyMetadata(string path)
    {
        var hits = new List<string>();
        try
        {
            using var fs = File.OpenRead(path);
            // Only the first 64 KiB is scanned, or the whole file if it is smaller, so markers
            // placed later in the file are not seen.
            var sampleLength = (int)Math.Min(64L * 1024, fs.Length);
            var buffer = new byte[sampleLength];
            fs.ReadExactly(buffer, 0, sampleLength);
            // ASCII decoding lets a plain substring search find marker text among binary bytes.
            // Matching ignores case, so any byte run spelling "gps" also counts.
            var text = System.Text.Encoding.ASCII.GetString(buffer);
            if (text.Contains("Exif", StringComparison.OrdinalIgnoreCase))
            {
                hits.Add("检测到 EXIF 元数据（可能含拍摄设备、时间与定位信息）");
            }
            if (text.Contains("GPS", StringComparison.OrdinalIgnoreCase))
            {
                hits.Add("检测到 GPS 相关字段（可能含拍摄地点坐标）");
            }
            if (text.Contains("XMP", StringComparison.OrdinalIgnoreCase))
            {
                hits.Add("检测到 XMP 元数据（可能含编辑历史与软件信息）");
            }
            if (hits.Count > 0)
            {
                // The closing note is appended only after at least one match, so a file with no
                // markers yields an empty list.
                hits.Add("说明：导出时会重新编码，以上元数据全部丢弃；逐字段查看请用专业工具。");
            }
        }
        catch
        {
            // 只读元数据探测失败，不影响主流程
        }
        // A missing or unreadable file returns an empty list instead of throwing.
        return hits;
    }

    /// <summary>把一张图生成多尺寸 PNG 与 Windows 图标（.ico，多尺寸嵌入）。</summary>
    public async Task<IReadOnlyList<string>> GenerateAppIconsAsync(string sourcePath, string outputDir, CancellationToken cancellationToken = default)
    {
        EnsureDirectory(outputDir);
        var written = new List<string>();
        using var source = await Task.Run(() => SkiaImage.Load(sourcePath), cancellationToken);
        // Each size in IconSizes is written as icon-{size}.png at quality 100, padded to a square
        // by ResizeSquare.
        foreach (var size in IconSizes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var sized = ResizeSquare(source, size);
            var pngPath = Path.Combine(outputDir, $"icon-{size}.png");
            SkiaImage.Save(sized, pngPath, SKEncodedImageFormat.Png, 100);
            written.Add(pngPath);
        }
        // .ico 用 16/32/48 三档足够且体积小
        var frames = new List<(int size, byte[] png)>();
        // These three frames are PNG-encoded in memory and passed with their sizes to
        // IcoWriter.Build, whose bytes become favicon.ico.
        foreach (var size in new[] { 16, 32, 48 })
        {
            using var sized = ResizeSquare(source, size);
            frames.Add((size, SkiaImage.Encode(sized, SKEncodedImageFormat.Png, 100)));
        }
        var icoPath = Path.Combine(outputDir, "favicon.ico");
        await File.WriteAllBytesAsync(icoPath, IcoWriter.Build(frames), cancellationToken);
        written.Add(icoPath);

        // 同时给个 180 的方形 PNG（Apple touch icon）
        using var touch = ResizeSquare(source, 180);
        var touchPath = Path.Combine(outputDir, "apple-touch-icon-180.png");
        SkiaImage.Save(touch, touchPath, SKEncodedImageFormat.Png, 100);
        written.Add(touchPath);
        // Paths come back in write order: the IconSizes PNGs, then the .ico, then the 180 PNG.
        return written;
    }

    /// <summary>按等比缩放 + 透明边框填充到正方形（不裁剪图像内容）。</summary>
    private static SKBitmap ResizeSquare(SKBitmap source, int size)
    {
        var canvasBitmap = SkiaImage.Create(size, size, SKColors.Transparent);
        // The smaller scale fits the longer side to size. For example, 400x200 into 64 gives scale
        // 0.16 and a 64x32 image placed at y = 16, with transparent bands above and below.
        var scale = Math.Min(size / (double)source.Width, size / (double)source.Height);
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));
        using var resized = SkiaImage.Resize(source, w, h);
        SkiaImage.DrawBitmapAt(canvasBitmap, resized, (size - w) / 2, (size - h) / 2);
        // The caller owns the returned bitmap and must dispose it, while the intermediate resize
        // is disposed here.
        return canvasBitmap;
    }

    /// <summary>
    /// 批量处理的统一骨架：逐张解码 → 交给转换动作 → 记录结果（含单张失败的错误信息，不中断整批）。
    /// transform 返回输出路径；同时记录输入/输出体积与输出图尺寸。
    /// </summary>
    private static async Task<IReadOnlyList<ImageProcessResult>> RunBatchAsync(
        IReadOnlyList<string> inputPaths, string outputDir, IProgress<int>? progress,
        CancellationToken cancellationToken, Func<SKBitmap, string, string> transform)
    {
        EnsureDirectory(outputDir);
        var results = new List<ImageProcessResult>();
        var done = 0;
        foreach (var path in inputPaths)
        {
            // Cancellation, checked here or raised by the load, is rethrown, so a cancelled batch
            // loses the results of files already done.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var bitmap = await Task.Run(() => SkiaImage.Load(path), cancellationToken);
                var inBytes = new FileInfo(path).Length;
                var outPath = transform(bitmap, path);
                // Progress counts finished files, failures included, so it reaches
                // inputPaths.Count on a full run.
                progress?.Report(++done);
                // Dimensions are read back from the written file. If Identify returns null, the
                // decoded input's size is reported instead.
                var outInfo = SkiaImage.Identify(outPath);
                results.Add(new ImageProcessResult(path, outPath, inBytes, new FileInfo(outPath).Length,
                    outInfo?.Width ?? bitmap.Width, outInfo?.Height ?? bitmap.Height));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                progress?.Report(++done);
                // A failed file records null output and zero sizes, and the loop moves on to the
                // next path.
                results.Add(new ImageProcessResult(path, null, 0, 0, 0, 0, ex.Message));
            }
        }
        return results;
    }
}
