namespace AIFileAssistant.Core.DocumentScan;

/// <summary>Immutable axis-aligned rectangle in document pixel space.</summary>
public readonly record struct Rect2D(double X, double Y, double W, double H);

/// <summary>
/// Grayscale pixel buffer: one <c>float</c> (0–255) per pixel, stored row by row.
/// </summary>
public sealed class GrayImage
{
    public int Width { get; }
    public int Height { get; }
    public float[] Pixels { get; }

    public GrayImage(int width, int height, float[] pixels)
    {
        if (pixels.Length != width * height) throw new ArgumentException("pixel buffer size mismatch");
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    /// <summary>
    /// There is no bounds check for x; an x at or past Width silently reads the next row.
    /// </summary>
    public float this[int x, int y] => Pixels[y * Width + x];

    // ── Construction ──────────────────────────────────────────────

    public static GrayImage FromArgb(int[] argb, int width, int height)
    {
        var px = new float[width * height];
        for (int i = 0; i < px.Length; i++)
        {
            int v = argb[i];
            int r = (v >> 16) & 0xFF, g = (v >> 8) & 0xFF, b = v & 0xFF;
            // Bits 0–23 hold blue, green and red; alpha is ignored, so fully transparent pixels
            // still get their colour's luminance.
            px[i] = 0.299f * r + 0.587f * g + 0.114f * b;
        }
        return new GrayImage(width, height, px);
    }

    /// <summary>Proportional box downsample when either dimension exceeds
    /// <paramref name="maxDim"/>; returns the original image otherwise.</summary>
    public static GrayImage DownscaleToMaxDim(GrayImage src, int maxDim)
    {
        int dim = Math.Max(src.Width, src.Height);
        if (dim <= maxDim) return src;

        // For example, 4000×3000 with maxDim 1000 gives factor 0.25 and a 1000×750 result;
        // truncation can make a side one pixel short.
        double factor = (double)maxDim / dim;
        int nw = Math.Max(1, (int)(src.Width * factor));
        int nh = Math.Max(1, (int)(src.Height * factor));
        return ResizeBox(src, nw, nh);
    }

    /// <summary>Box resize (area average) to <paramref name="nw"/> × <paramref name="nh"/>.</summary>
    public static GrayImage ResizeBox(GrayImage src, int nw, int nh)
    {
        var dst = new float[nw * nh];
        double xs = (double)src.Width / nw, ys = (double)src.Height / nh;
        for (int y = 0; y < nh; y++)
        {
            int y0 = Math.Min((int)(y * ys), src.Height - 1);
            int y1 = Math.Min((int)((y + 1) * ys), src.Height);
            // When upscaling, a source span can be empty; it is widened to one pixel so cnt is
            // never zero.
            if (y1 <= y0) y1 = y0 + 1;
            for (int x = 0; x < nw; x++)
            {
                int x0 = Math.Min((int)(x * xs), src.Width - 1);
                int x1 = Math.Min((int)((x + 1) * xs), src.Width);
                if (x1 <= x0) x1 = x0 + 1;
                double sum = 0; int cnt = 0;
                for (int yy = y0; yy < y1; yy++)
                {
                    int row = yy * src.Width;
                    for (int xx = x0; xx < x1; xx++) { sum += src.Pixels[row + xx]; cnt++; }
                }
                dst[y * nw + x] = (float)(sum / cnt);
            }
        }
        return new GrayImage(nw, nh, dst);
    }

    /// <summary>Returns a new image where each pixel is pushed toward
    /// <c>(level*(v-0.5)+0.5)</c> (equivalent to a symmetric contrast stretch around mid-grey).</summary>
    public GrayImage ContrastBoost(float level)
    {
        var dst = new float[Pixels.Length];
        for (int i = 0; i < Pixels.Length; i++)
        {
            float n = Pixels[i] / 255f;
            // Clamping comes before rescaling, so with level above 1 the darkest and lightest
            // tones saturate at 0 and 255.
            dst[i] = Math.Clamp(level * (n - 0.5f) + 0.5f, 0f, 1f) * 255f;
        }
        return new GrayImage(Width, Height, dst);
    }

    /// <summary>Two-pass separable box blur with clamp edges. <paramref name="radius"/> is
    /// the kernel half-width (so output mean filter width = <c>2r + 1</c>).</summary>
    public GrayImage BoxBlur(int radius = 1)
    {
        // Radii below 1 are raised to 1, so the image is always blurred by at least a 3-wide
        // kernel.
        int r = Math.Max(1, radius);
        var tmp = new float[Pixels.Length];
        var dst = new float[Pixels.Length];
        int k = 2 * r + 1;
        // Horizontal pass
        for (int y = 0; y < Height; y++)
        {
            int rowOff = y * Width;
            for (int x = 0; x < Width; x++)
            {
                float acc = 0;
                // Edge pixels are repeated instead of zero-padded, so borders keep their
                // brightness.
                for (int dx = -r; dx <= r; dx++) acc += Pixels[rowOff + Math.Clamp(x + dx, 0, Width - 1)];
                tmp[rowOff + x] = acc / k;
            }
        }
        // Vertical pass
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                int outOff = y * Width;
                float acc = 0;
                for (int dy = -r; dy <= r; dy++) acc += tmp[Math.Clamp(y + dy, 0, Height - 1) * Width + x];
                dst[outOff + x] = acc / k;
            }
        return new GrayImage(Width, Height, dst);
    }

    // ── Statistics ────────────────────────────────────────────────

    /// <summary>Per-level pixel counts (0…255).</summary>
    public int[] Histogram()
    {
        var hist = new int[256];
        // Values are truncated before binning, so 254.9 counts as 254; out-of-range values go to
        // the end bins.
        foreach (var p in Pixels) hist[Math.Clamp((int)p, 0, 255)]++;
        return hist;
    }

    /// <summary>Otsu threshold — the split level that maximises inter-class variance.</summary>
    public int OtsuThreshold()
    {
        var hist = Histogram();
        int total = Pixels.Length;
        double sumAll = 0;
        for (int i = 0; i < 256; i++) sumAll += (double)i * hist[i];
        double sumBack = 0;
        long wBack = 0;
        double bestVar = 0; int threshold = 0;
        for (int t = 0; t < 256; t++)
        {
            wBack += hist[t];
            // Leading empty levels are skipped so the background mean never divides by zero.
            if (wBack == 0) continue;
            long wFore = total - wBack;
            // Once every pixel is in the background no split is left, and the loop stops.
            if (wFore == 0) break;
            sumBack += (double)t * hist[t];
            double mb = sumBack / wBack;
            double mf = (sumAll - sumBack) / wFore;
            double between = (double)wBack * wFore * (mb - mf) * (mb - mf);
            // Strict comparison keeps the lowest level on ties; a single-level image returns 0.
            if (between > bestVar) { bestVar = between; threshold = t; }
        }
        return threshold;
    }

    /// <summary>Greyscale level under which a <paramref name="q"/> fraction of pixels sit
    /// (e.g. <c>0.93</c> ≈ "93% of pixels are this bright or darker").</summary>
    public float Percentile(double q)
    {
        var hist = Histogram();
        int total = Pixels.Length;
        // The target is truncated, so q of 0 returns the first level; an empty image also returns
        // 0.
        int target = (int)(Math.Clamp(q, 0, 1) * total);
        int cum = 0;
        for (int i = 0; i < hist.Length; i++)
        {
            cum += hist[i];
            if (cum >= target) return i;
        }
        return 255;
    }

    /// <summary>Per-column standard deviation (scaled to 0–1) of the image resized to
    /// <paramref name="samples"/> × <paramref name="rows"/>, taken over the middle half of the
    /// vertical extent of <paramref name="span"/> (normalised 0–1 coordinates).
    /// Returns <c>null</c> when that band is too thin.</summary>
    public float[]? ColumnStdProfile(DocumentQuad span, int samples = 512, int rows = 768)
    {
        var dc = ResizeBox(this, samples, rows);

        // Middle half of the quad's vertical extent
        float yLo = (float)Math.Min(span.TopLeft.Y, span.TopRight.Y);
        float yHi = (float)Math.Max(span.BottomLeft.Y, span.BottomRight.Y);
        // Coordinates are assumed to be normalised 0–1; a span of 0.2–0.6 gives rows at 0.3–0.5,
        // that is 230–384 of 768.
        float ySub0 = Math.Max(0, yLo + (yHi - yLo) * 0.25f);
        float ySub1 = Math.Min(1f, yLo + (yHi - yLo) * 0.75f);
        int r0 = Math.Clamp((int)(ySub0 * rows), 0, rows - 1);
        // Forcing r1 at least two rows past r0 can only fail near the bottom edge, which the check
        // below catches.
        int r1 = Math.Min(Math.Max((int)(ySub1 * rows), r0 + 2), rows);
        if (r1 - r0 <= 1) return null;

        int visible = r1 - r0;
        var colStd = new float[samples];
        for (int c = 0; c < samples; c++)
        {
            double s = 0, sq = 0;
            for (int r = r0; r < r1; r++) { double v = dc.Pixels[r * samples + c]; s += v; sq += v * v; }
            // Variance from E[v²]−mean² can dip slightly below zero from rounding, hence the Max
            // before the square root.
            double mean = s / visible, var = (sq / visible) - (mean * mean);
            colStd[c] = (float)(Math.Sqrt(Math.Max(0, var)) / 255.0);
        }
        return colStd;
    }
}
