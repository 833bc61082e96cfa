/*
 * Wraps SkiaSharp for decoding, resizing, cropping, blurring, pixelating, compositing and encoding
 * SKBitmap images. Most operations draw a source through an SKCanvas into a new bitmap, and many
 * clamp sizes to at least 1 pixel. Load reads the encoded orientation first and hands it to
 * ApplyOrigin, so callers get upright pixels. Encode picks a Skia encoder or the hand-written
 * EncodeBmp, and Save adds directory creation and an extension-based format. Returned bitmaps
 * belong to the caller. WritePixels, Composite, FillRect, DrawBitmapAt and PaintLinearGradient
 * instead draw into the bitmap they are given.
 */
using SkiaSharp;

namespace AIFileAssistant.Core.Imaging;

/// <summary>
/// 基于 SkiaSharp 的图形基础设施。
/// </summary>
public static class SkiaImage
{
    /// <summary>
    /// 解码图片（按 EXIF 方向摆正），返回新的
    /// SKBitmap（调用方使用后必须 Dispose）。
    /// </summary>
    public static SKBitmap Load(string path)
    {
        using var codec = SKCodec.Create(path);
        // If no codec can be created for the path, the orientation falls back to TopLeft and the
        // image is used as decoded.
        var origin = codec?.EncodedOrigin ?? SKEncodedOrigin.TopLeft;
        using var decoded = SKBitmap.Decode(path)
            ?? throw new InvalidOperationException("无法解码该图片（格式不支持或文件已损坏）。");
        // ApplyOrigin always returns a new bitmap, so the decoded one can be released by its using
        // scope.
        return ApplyOrigin(decoded, origin);
    }

    /// <summary>
    /// 从字节数组解码图片，返回一份拷贝（不处理 EXIF 方向）。
    /// </summary>
    public static SKBitmap Decode(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var decoded = SKBitmap.Decode(data)
            ?? throw new InvalidOperationException("无法解码图片数据。");
        // Copy gives a bitmap that stays valid after the decoded bitmap and the SKData are
        // disposed here.
        return Copy(decoded);
    }

    /// <summary>探测图片尺寸而不完全解码（按 EXIF 方向交换宽高）。</summary>
    public static (int Width, int Height)? Identify(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            // Any failure, whether no codec or an exception while opening the file, is reported as
            // null rather than thrown.
            if (codec is null) return null;
            var origin = codec.EncodedOrigin;
            // 转置方向（5-8）需要交换宽高。
            return origin is SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom
                or SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop
                ? (codec.Info.Height, codec.Info.Width)
                : (codec.Info.Width, codec.Info.Height);
        }
        catch
        {
            return null;
        }
    }

    public static SKBitmap Create(int width, int height, SKColor color)
    {
        // A zero or negative size is raised to 1, so the result is at least a 1x1 bitmap filled
        // with color.
        var bmp = new SKBitmap(Math.Max(1, width), Math.Max(1, height), SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(color);
        return bmp;
    }

    public static SKBitmap Copy(SKBitmap source)
    {
        var dst = new SKBitmap(source.Info);
        using var canvas = new SKCanvas(dst);
        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, 0, 0, SKSamplingOptions.Default);
        return dst;
    }

    public static SKBitmap Resize(SKBitmap source, int width, int height, bool highQuality = true)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var sampling = highQuality ? new SKSamplingOptions(SKCubicResampler.Mitchell) : new SKSamplingOptions(SKFilterMode.Nearest);
        // The direct Resize is tried first. If it returns null, the source is drawn stretched into
        // a fresh bitmap of the target size with the same sampling.
        var scaled = source.Resize(info, sampling);
        if (scaled is not null) return scaled;

        var dst = new SKBitmap(info);
        using var canvas = new SKCanvas(dst);
        using var image = SKImage.FromBitmap(source);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(image, new SKRect(0, 0, width, height), sampling, paint);
        return dst;
    }

    public static SKBitmap Crop(SKBitmap source, SKRectI rect)
    {
        rect = Normalize(source, rect);
        // An empty rectangle after normalizing, such as a crop fully outside the image, still
        // yields a 1x1 bitmap.
        var dst = new SKBitmap(Math.Max(1, rect.Width), Math.Max(1, rect.Height), SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(dst);
        using var image = SKImage.FromBitmap(source);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawImage(image,
            new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom),
            new SKRect(0, 0, rect.Width, rect.Height),
            SKSamplingOptions.Default,
            paint);
        return dst;
    }

    public static SKRectI Normalize(SKBitmap source, SKRectI rect)
    {
        // Each edge is clamped to the image bounds, and then inverted pairs are swapped. For
        // example, Left 50 and Right 20 on a 40-wide image become 20 and 40.
        int left = Math.Clamp(rect.Left, 0, source.Width);
        int top = Math.Clamp(rect.Top, 0, source.Height);
        int right = Math.Clamp(rect.Right, 0, source.Width);
        int bottom = Math.Clamp(rect.Bottom, 0, source.Height);
        if (right < left) (left, right) = (right, left);
        if (bottom < top) (top, bottom) = (bottom, top);
        return new SKRectI(left, top, right, bottom);
    }

    public static SKBitmap Blur(SKBitmap source, float sigma)
    {
        // Sigma is held between 0.5 and 80 before it becomes the blur filter's radius in both
        // axes.
        sigma = Math.Clamp(sigma, 0.5f, 80f);
        var dst = new SKBitmap(source.Info);
        using var canvas = new SKCanvas(dst);
        using var image = SKImage.FromBitmap(source);
        using var filter = SKImageFilter.CreateBlur(sigma, sigma);
        using var paint = new SKPaint { ImageFilter = filter };
        canvas.DrawImage(image, 0, 0, SKSamplingOptions.Default, paint);
        return dst;
    }

    /// <summary>
    /// 马赛克：缩小 N 倍再等比放大（最近邻）。块大小越大马赛克越强。
    /// </summary>
    public static SKBitmap Mosaic(SKBitmap source, int blockSize)
    {
        // For example, a 1000x600 image with blockSize 16 shrinks to 62x37 and is stretched back.
        // Nearest-neighbour sampling in both steps turns each small pixel into a flat block.
        blockSize = Math.Max(2, blockSize);
        int smallW = Math.Max(1, source.Width / blockSize);
        int smallH = Math.Max(1, source.Height / blockSize);

        using var small = Resize(source, smallW, smallH, highQuality: false);
        return Resize(small, source.Width, source.Height, highQuality: false);
    }

    /// <summary>读取 bitmap 的像素数组；无像素时返回空数组。</summary>
    public static SKColor[] ReadPixels(SKBitmap bitmap)
    {
        // A bitmap without pixels yields an empty array instead of null.
        return bitmap.Pixels ?? Array.Empty<SKColor>();
    }

    /// <summary>把像素数组写回同一块 bitmap（不会重新创建，供算法层进行就地修改）。</summary>
    public static void WritePixels(SKBitmap bitmap, SKColor[] pixels)
    {
        bitmap.Pixels = pixels;
    }

    /// <summary>用外部像素数组构造一个新 bitmap。</summary>
    public static SKBitmap FromPixels(SKColor[] pixels, int width, int height)
    {
        // The pixel array must hold width*height entries laid out row by row.
        var bmp = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        bmp.Pixels = pixels;
        return bmp;
    }

    /// <summary>按扩展名选择 SkiaSharp 编码格式。</summary>
    public static SKEncodedImageFormat FormatFor(string extension) => extension.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
        ".webp" => SKEncodedImageFormat.Webp,
        ".bmp" => SKEncodedImageFormat.Bmp,
        ".gif" => SKEncodedImageFormat.Gif,
        _ => SKEncodedImageFormat.Png,
    };

    /// <summary>
    /// The recognised extensions are .png, .jpg, .jpeg, .webp and .bmp. Although FormatFor maps
    /// .gif, it is not in this list.
    /// </summary>
    public static bool CanEncode(string extension) =>
        extension.ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp";

    public static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        // Quality is clamped to 1..100. The BMP path ignores it.
        quality = Math.Clamp(quality, 1, 100);
        // Skia has no BMP encoder, so BMP is written here.
        if (format == SKEncodedImageFormat.Bmp) return EncodeBmp(bitmap);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality)
            ?? throw new InvalidOperationException($"编码为 {format} 失败。");
        return data.ToArray();
    }

    /// <summary>32 位未压缩 BMP：BITMAPFILEHEADER + BITMAPINFOHEADER + 自下而上的 BGRA 像素行。</summary>
    private static byte[] EncodeBmp(SKBitmap bitmap)
    {
        var pixels = ReadPixels(bitmap);
        int width = bitmap.Width, height = bitmap.Height, imageSize = width * height * 4;
        // The 54-byte header is a 14-byte file header plus a 40-byte info header. Rows are width*4
        // bytes each, already 4-byte aligned, so no padding is written.
        using var stream = new MemoryStream(54 + imageSize);
        using var writer = new BinaryWriter(stream);
        writer.Write("BM"u8);
        // These are the total file size, the reserved field 0, and the offset 54 at which pixel
        // data starts.
        writer.Write(54 + imageSize); writer.Write(0); writer.Write(54);
        writer.Write(40); writer.Write(width); writer.Write(height);
        // The fields are 1 plane, 32 bits per pixel, compression 0 (uncompressed) and the pixel
        // data size.
        writer.Write((short)1); writer.Write((short)32); writer.Write(0); writer.Write(imageSize);
        // These are the horizontal and vertical resolution in pixels per metre, followed by zero
        // palette-used and zero important-colour counts.
        writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
        // A positive height in the header means rows are stored from the bottom up, so the last
        // image row is written first.
        for (int y = height - 1; y >= 0; y--)
        {
            for (int x = 0; x < width; x++)
            {
                var c = pixels[y * width + x];
                writer.Write(c.Blue); writer.Write(c.Green); writer.Write(c.Red); writer.Write(c.Alpha);
            }
        }
        writer.Flush();
        return stream.ToArray();
    }

    public static void Save(SKBitmap bitmap, string path, SKEncodedImageFormat format, int quality)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so creation is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var bytes = Encode(bitmap, format, quality);
        File.WriteAllBytes(path, bytes);
    }

    public static void Save(SKBitmap bitmap, string path)
    {
        var fmt = FormatFor(Path.GetExtension(path));
        // The format comes from the extension, with PNG for unknown ones, at quality 92.
        Save(bitmap, path, fmt, 92);
    }

    /// <summary>把 foreground 叠加到 background 左上角（含 opacity）。</summary>
    public static void Composite(SKBitmap foreground, SKBitmap background, float opacity = 1f)
    {
        using var canvas = new SKCanvas(background);
        using var overlay = SKImage.FromBitmap(foreground);
        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0f, 1f) * 255f)),
        };
        canvas.DrawImage(overlay, 0, 0, SKSamplingOptions.Default, paint);
    }

    public static void FillRect(SKBitmap target, SKRectI rect, SKColor color)
    {
        using var canvas = new SKCanvas(target);
        // Anti-aliasing is off so the rectangle edges land on whole pixels.
        using var paint = new SKPaint { Color = color, IsAntialias = false };
        canvas.DrawRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom), paint);
    }

    public static void DrawBitmapAt(SKBitmap target, SKBitmap source, int x, int y, float opacity = 1f)
    {
        using var canvas = new SKCanvas(target);
        using var image = SKImage.FromBitmap(source);
        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0f, 1f) * 255f)),
        };
        canvas.DrawImage(image, x, y, SKSamplingOptions.Default, paint);
    }

    public static void PaintLinearGradient(SKBitmap target, SKColor top, SKColor bottom)
    {
        using var canvas = new SKCanvas(target);
        // The gradient runs vertically from y=0 to the bitmap height, and Clamp holds the end
        // colours outside that span.
        using var shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0),
            new SKPoint(0, target.Height),
            new[] { top, bottom },
            null,
            SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader };
        canvas.DrawRect(new SKRect(0, 0, target.Width, target.Height), paint);
    }

    private static SKBitmap ApplyOrigin(SKBitmap source, SKEncodedOrigin origin)
    {
        // The upright case still returns a copy, so Load can always dispose the decoded bitmap.
        if (origin == SKEncodedOrigin.TopLeft) return Copy(source);

        // These four orientations swap rows and columns, so the output width and height are
        // exchanged.
        bool transpose = origin is SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom
            or SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop;
        int outW = transpose ? source.Height : source.Width;
        int outH = transpose ? source.Width : source.Height;
        var dst = new SKBitmap(outW, outH, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(dst);

        // Each case sets a canvas transform that maps the stored pixels onto the upright output.
        // Translating first moves the flipped or rotated drawing back inside the target bounds.
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                canvas.Translate(outW, 0);
                canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.BottomRight:
                canvas.Translate(outW, outH);
                canvas.RotateDegrees(180);
                break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Translate(0, outH);
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.LeftTop:
                canvas.RotateDegrees(90);
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.RightTop:
                canvas.Translate(outW, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                canvas.Translate(outW, outH);
                canvas.RotateDegrees(-90);
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.LeftBottom:
                canvas.Translate(0, outH);
                canvas.RotateDegrees(-90);
                break;
        }

        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, 0, 0, SKSamplingOptions.Default);
        return dst;
    }
}
