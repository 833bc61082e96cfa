using AIFileAssistant.Core.Imaging;
using SkiaSharp;

namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// 文档扫描默认的图片读写：经 <see cref="SkiaImage"/> 在文件与 <see cref="RgbImage"/> 之间转换。
/// </summary>
public static class ScanImageCodec
{
    /// <summary>解码图片（按 EXIF 方向摆正）为 32 位 ARGB 像素缓冲。</summary>
    public static RgbImage LoadRgb(string path)
    {
        using var bitmap = SkiaImage.Load(path);
        var argb = Array.ConvertAll(SkiaImage.ReadPixels(bitmap), c => unchecked((int)(uint)c));
        return new RgbImage(bitmap.Width, bitmap.Height, argb);
    }

    /// <summary>把 ARGB 像素缓冲写成 PNG 文件。</summary>
    public static void SavePng(RgbImage image, string path)
    {
        var pixels = Array.ConvertAll(image.Argb, v => new SKColor(unchecked((uint)v)));
        using var bitmap = SkiaImage.FromPixels(pixels, image.Width, image.Height);
        SkiaImage.Save(bitmap, path, SKEncodedImageFormat.Png, 100);
    }
}
