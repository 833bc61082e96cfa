namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// 32bpp ARGB pixel buffer, one <c>int</c> per pixel, stored row by row with no padding.
/// </summary>
public sealed class RgbImage
{
    public int Width { get; }
    public int Height { get; }
    public int[] Argb { get; }

    public RgbImage(int width, int height, int[] argb)
    {
        // The length check does not catch negative dimensions whose product still matches, and the
        // buffer is kept by reference, so later writes through Argb change this image.
        if (argb.Length != width * height) throw new ArgumentException("pixel buffer size mismatch");
        Width = width;
        Height = height;
        Argb = argb;
    }

    public RgbImage Copy() => new(Width, Height, (int[])Argb.Clone());

    /// <summary>Luminance conversion (ITU-R BT.601 coefficients).</summary>
    public GrayImage ToGray() => GrayImage.FromArgb(Argb, Width, Height);

    public static RgbImage Solid(int width, int height, int color)
    {
        var argb = new int[width * height];
        Array.Fill(argb, color);
        return new RgbImage(width, height, argb);
    }

    /// <summary>Fills the given axis-aligned rect (clipped to the image) with a solid color.</summary>
    public void FillRect(Rect2D rect, int color)
    {
        // Clamping x1 and y1 to at least x0 and y0 keeps the fill length non-negative when the
        // rect lies wholly outside the image or has negative size.
        int x0 = Math.Clamp((int)rect.X, 0, Width), y0 = Math.Clamp((int)rect.Y, 0, Height);
        int x1 = Math.Clamp((int)(rect.X + rect.W), x0, Width), y1 = Math.Clamp((int)(rect.Y + rect.H), y0, Height);
        for (int y = y0; y < y1; y++)
            Array.Fill(Argb, color, y * Width + x0, x1 - x0);
    }

    /// <summary>Rotates the image 90° clockwise; the result has width and height swapped.</summary>
    public RgbImage RotateClockwise()
    {
        var dst = new int[Argb.Length];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                dst[x * Height + (Height - 1 - y)] = Argb[y * Width + x];
        return new RgbImage(Height, Width, dst);
    }
}
