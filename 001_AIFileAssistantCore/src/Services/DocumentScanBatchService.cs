/*
 * Turns document photos into corrected PNG files one image per call. ProcessOne loads an image
 * through the loader delegate, looks for the document outline on a grayscale copy, warps the image
 * to that outline when one is found, applies the chosen filter and writes the result through the
 * saver delegate. The static helpers decide which files qualify and where each output goes, and
 * the instance holds only the two delegates.
 */
using AIFileAssistant.Core.DocumentScan;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 文档扫描批量处理服务：对一组文档照片执行「边缘检测 → 透视校正 → 色彩滤镜」并输出 PNG。
/// </summary>
/// <remarks>
/// 解码 / 编码通过委托注入——默认使用 <see cref="ScanImageCodec"/> 的 PNG 读写。
/// 单张失败不会中断整批：每张图的异常都会被捕获并记入 <see cref="Result.Error"/>。
/// </remarks>
public class DocumentScanBatchService
{
    /// <summary>
    /// Detected is true only when a quad was found. On failure, Success and Detected are both
    /// false, OutputBytes is 0 and Error holds the exception message.
    /// </summary>
    public sealed record Result(
        string InputPath, string OutputPath, bool Success, bool Detected,
        long InputBytes, long OutputBytes, string? Error = null);

    /// <summary>输出文件名后缀。</summary>
    public const string CorrectedSuffix = "_corrected";

    /// <summary>默认支持的图片扩展名。</summary>
    public static readonly string[] SupportedExtensions =
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    private readonly Func<string, RgbImage> _loader;
    private readonly Action<RgbImage, string> _saver;

    public DocumentScanBatchService(
        Func<string, RgbImage>? loader = null,
        Action<RgbImage, string>? saver = null)
    {
        _loader = loader ?? ScanImageCodec.LoadRgb;
        _saver = saver ?? ScanImageCodec.SavePng;
    }

    /// <summary>扫描扩展名是否受本服务支持（大小写不敏感）。</summary>
    public static bool IsSupported(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>把输入路径折算为输出路径：<c>{dir}/{stem}_corrected.png</c>（稳定可复现）。</summary>
    public static string OutputPathFor(string inputPath, string outputDir) =>
        Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputPath) + CorrectedSuffix + ".png");

    /// <summary>
    /// 建议批量扫描并发度：按 CPU 核估算、钳制到 [2, 8]。
    /// </summary>
    public static int SuggestedConcurrency(int processorCount) => Math.Clamp(processorCount / 2, 2, 8);

    /// <summary>处理单张照片。失败（读写异常/无法解码）返回 <see cref="Result.Success"/>=false。</summary>
    public Result ProcessOne(string inputPath, string outputDir, DocumentFilterMode filterMode)
    {
        string outputPath = OutputPathFor(inputPath, outputDir);
        // The input size is read before the try block, so it is reported even when decoding fails.
        // SafeSize gives 0 for a missing file.
        long inputBytes = SafeSize(inputPath);
        try
        {
            RgbImage src = _loader(inputPath);
            DocumentQuad? quad = DocumentRectangleDetector.Detect(src.ToGray(), ScanMode.Document);
            bool detected = quad is not null;

            // If the transformer returns null for a found quad, the unwarped source is kept. In
            // that case Detected can be true while the output is not corrected.
            RgbImage warped = detected
                ? (DocumentPerspectiveTransformer.Transform(src, quad!) ?? src)
                : src;

            RgbImage filtered = DocumentPerspectiveTransformer.ApplyFilter(filterMode, warped);
            _saver(filtered, outputPath);
            return new Result(inputPath, outputPath, true, detected, inputBytes, SafeSize(outputPath));
        }
        catch (Exception ex)
        {
            return new Result(inputPath, outputPath, false, false, inputBytes, 0, ex.Message);
        }
    }

    private static long SafeSize(string path)
    {
        // Any IO error while reading the size becomes 0, so measuring a size never turns a result
        // into a failure.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0L; }
        catch { return 0L; }
    }
}
