/*
 * Flattens a document region given by four normalized corners into an upright rectangle, then
 * optionally applies a document filter to the result. Transform scales the corners to pixels and
 * sizes the output from the quad's edge lengths. SolveQuadToQuadHomography builds the map from
 * output pixels back to source positions. Bilinear then reads each source position. ApplyFilter
 * works on a copied ARGB array, and only the Enhanced mode also runs ApplyUnsharpMask over that
 * copy in place.
 */
namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// 文档拉平与滤镜：按四个角把任意四边形区域拉成一张矩形，并可对结果应用文档滤镜。
///
/// 拉平的模型是 document->image（每个输出像素向源图求解）：先用四个角求一个 3x3 单应矩阵，
/// 再按 「(目标坐标 -> 源坐标)」 公式对输出像素逐个采样（双线性）。
/// </summary>
public static class DocumentPerspectiveTransformer
{
    /// <summary>
    /// 按四个角（归一化坐标）进行拉平。输出宽高取对边长度中的较大者；
    /// 尺寸过小或四边形退化时返回 null。
    /// </summary>
    public static RgbImage? Transform(RgbImage image, DocumentQuad quad)
    {
        int srcWidth = image.Width;
        int srcHeight = image.Height;
        var tlSrc = new Point2D(quad.TopLeft.X * srcWidth, quad.TopLeft.Y * srcHeight);
        var trSrc = new Point2D(quad.TopRight.X * srcWidth, quad.TopRight.Y * srcHeight);
        var brSrc = new Point2D(quad.BottomRight.X * srcWidth, quad.BottomRight.Y * srcHeight);
        var blSrc = new Point2D(quad.BottomLeft.X * srcWidth, quad.BottomLeft.Y * srcHeight);

        // Each output side takes the longer of its two opposite edges. For example, on a 1000x800
        // image, a top edge from (100,80) to (900,80) gives 800, and a bottom edge from (90,700)
        // to (910,700) gives 820, so destWidth is 820.
        int destWidth = (int)Math.Max(Hypot(trSrc.X - tlSrc.X, trSrc.Y - tlSrc.Y),
                                       Hypot(brSrc.X - blSrc.X, brSrc.Y - blSrc.Y));
        int destHeight = (int)Math.Max(Hypot(blSrc.X - tlSrc.X, blSrc.Y - tlSrc.Y),
                                        Hypot(brSrc.X - trSrc.X, brSrc.Y - trSrc.Y));
        if (destWidth < 2 || destHeight < 2) return null;

        // The output rectangle is passed as src and the source quad as dst, so m maps an output
        // pixel (dx,dy) to a source position. Every output pixel then gets one sample and no holes
        // appear.
        var m = SolveQuadToQuadHomography(
            new List<Point2D>
            {
                new(0, 0),
                new(destWidth, 0),
                new(destWidth, destHeight),
                new(0, destHeight),
            },
            new List<Point2D> { tlSrc, trSrc, brSrc, blSrc });
        if (m == null) return null;

        var outputArgb = new int[destWidth * destHeight];
        for (int dy = 0; dy < destHeight; dy++)
        {
            for (int dx = 0; dx < destWidth; dx++)
            {
                double fx = m[0] * dx + m[1] * dy + m[2];
                double fy = m[3] * dx + m[4] * dy + m[5];
                double fw = m[6] * dx + m[7] * dy + 1;
                // When the projective divisor is near zero the pixel is skipped, so its array
                // entry stays 0.
                if (Math.Abs(fw) < 1e-9) continue;
                outputArgb[dy * destWidth + dx] = Bilinear(image, fx / fw, fy / fw);
            }
        }
        return new RgbImage(destWidth, destHeight, outputArgb);
    }

    private static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);

    /// <summary>
    /// 求把 src 点映射到 dst 点的单应矩阵系数 [m0..m7]（m8 固定为 1）。
    /// 消元过程中主元接近 0（退化四边形）时返回 null。
    ///
    /// <para>
    /// 每对点贡献两条方程：
    /// <code>
    ///   x = (m0 * u + m1 * v + m2) / (m6 * u + m7 * v + 1)
    ///   y = (m3 * u + m4 * v + m5) / (m6 * u + m7 * v + 1)
    /// </code>
    /// 展开后整理成 8 元线性方程组，用列主元高斯-约当消元求解。
    /// </para>
    /// </summary>
    public static double[]? SolveQuadToQuadHomography(
        IReadOnlyList<Point2D> src, IReadOnlyList<Point2D> dst)
    {
        // The system needs exactly eight equations, two from each of the four pairs, so any other
        // count is rejected before the matrix is built.
        if (src.Count != 4 || dst.Count != 4)
            throw new ArgumentException("homography requires exactly 4 point pairs");

        var aMatrix = new double[8][];
        for (int i = 0; i < 8; i++) aMatrix[i] = new double[9];
        for (int i = 0; i < 4; i++)
        {
            double u = src[i].X, v = src[i].Y;
            double x = dst[i].X, y = dst[i].Y;
            // Multiplying each equation by the denominator moves the m6 and m7 terms to the left
            // side. That makes every row linear in m0..m7, with x or y as the ninth,
            // right-hand-side column.
            aMatrix[2 * i] = new[] { u, v, 1, 0, 0, 0, -x * u, -x * v, x };
            aMatrix[2 * i + 1] = new[] { 0, 0, 0, u, v, 1, -y * u, -y * v, y };
        }

        for (int col = 0; col < 8; col++)
        {
            int pivot = col;
            // Partial pivoting picks the row with the largest magnitude in this column. Without
            // it, a small pivot would amplify rounding error.
            for (int k = col + 1; k < 8; k++)
                if (Math.Abs(aMatrix[k][col]) > Math.Abs(aMatrix[pivot][col])) pivot = k;
            if (Math.Abs(aMatrix[pivot][col]) < 1e-12) return null;
            (aMatrix[col], aMatrix[pivot]) = (aMatrix[pivot], aMatrix[col]);
            // The Gauss-Jordan step clears the column in every other row, above as well as below.
            // After all eight columns are done, the left block is diagonal.
            for (int r = 0; r < 8; r++)
            {
                if (r != col)
                {
                    double factor = aMatrix[r][col] / aMatrix[col][col];
                    for (int c = col; c < 9; c++) aMatrix[r][c] -= factor * aMatrix[col][c];
                }
            }
        }

        var result = new double[8];
        // Each unknown is its row's right-hand side divided by the remaining diagonal entry.
        for (int i = 0; i < 8; i++) result[i] = aMatrix[i][8] / aMatrix[i][i];
        return result;
    }

    /// <summary>源图上 (fx, fy) 处双线性采样 ARGB。越界夹取到边界。</summary>
    private static int Bilinear(RgbImage image, double fx, double fy)
    {
        int w = image.Width;
        int h = image.Height;
        // Clamping first keeps edge and out-of-range samples on the border. Capping x1 and y1
        // covers the last row and column. For example, fx=10.25 gives x0=10, x1=11 and tx=0.25.
        double cx = Math.Clamp(fx, 0, w - 1);
        double cy = Math.Clamp(fy, 0, h - 1);
        int x0 = (int)cx;
        int y0 = (int)cy;
        int x1 = Math.Min(x0 + 1, w - 1);
        int y1 = Math.Min(y0 + 1, h - 1);
        double tx = cx - x0;
        double ty = cy - y0;
        int p00 = image.Argb[y0 * w + x0];
        int p10 = image.Argb[y0 * w + x1];
        int p01 = image.Argb[y1 * w + x0];
        int p11 = image.Argb[y1 * w + x1];

        // Only one 8-bit channel at the given shift is interpolated, first along x in both rows
        // and then along y.
        int Ch(int shift)
        {
            double a = (p00 >> shift) & 0xff;
            double b = (p10 >> shift) & 0xff;
            double c = (p01 >> shift) & 0xff;
            double d = (p11 >> shift) & 0xff;
            double top = a * (1 - tx) + b * tx;
            double bot = c * (1 - tx) + d * tx;
            return Math.Clamp((int)(top * (1 - ty) + bot * ty), 0, 255);
        }

        // Alpha is forced to opaque, and the interpolated R, G and B are packed back in.
        return unchecked((int)0xff000000) | (Ch(16) << 16) | (Ch(8) << 8) | Ch(0);
    }

    /// <summary>
    /// 按模式对文档图像应用滤镜：Original 原样返回；Enhanced 提高饱和度、对比度与亮度并锐化；
    /// BlackAndWhite 输出高对比灰度；Grayscale 输出轻度增强对比的灰度。
    /// </summary>
    public static RgbImage ApplyFilter(DocumentFilterMode mode, RgbImage image)
    {
        // Original returns the same instance rather than a copy.
        if (mode == DocumentFilterMode.Original) return image;
        // 复制像素数组，避免修改原图。
        var pixels = (int[])image.Argb.Clone();
        double LumaOf(int argb) =>
            0.299 * ((argb >> 16) & 0xff) + 0.587 * ((argb >> 8) & 0xff) + 0.114 * (argb & 0xff);
        // The contrast is stretched around mid-grey 127.5. For example, v=200 with contrast 1.3
        // gives 1.3*(0.784-0.5)*255+127.5, which is about 221.8.
        double Contrast(double v, double contrast) => contrast * (v / 255.0 - 0.5) * 255.0 + 0.5 * 255.0;
        double Brightness(double v, double intensity) => v + intensity * 255.0;
        // Each channel is pushed away from the luma of the whole pixel k by factor s, and s above
        // 1 raises saturation.
        double Saturate(int v, int k, double s)
        {
            double luma = LumaOf(k);
            return luma + s * (v - luma);
        }

        switch (mode)
        {
            case DocumentFilterMode.Enhanced:
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        int c = pixels[i];
                        // The order is saturation, then contrast, then brightness, with one clamp
                        // at the end. Continuing the example, 221.8 plus 0.04*255 is about 232.
                        int Adjust(int shift) => Math.Clamp((int)Brightness(
                            Contrast(Saturate((c >> shift) & 0xff, c, 1.1), 1.3), 0.04), 0, 255);
                        pixels[i] = unchecked((int)0xff000000) | (Adjust(16) << 16) | (Adjust(8) << 8) | Adjust(0);
                    }
                    // Sharpening runs after the colour pass on the already-adjusted pixels, using
                    // the same image dimensions.
                    ApplyUnsharpMask(image.Width, image.Height, pixels, radius: 1f, intensity: 0.5f);
                    break;
                }
            case DocumentFilterMode.BlackAndWhite:
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        int luma = (int)LumaOf(pixels[i]);
                        // The luma is clamped before the strong 1.75 contrast and the +0.08
                        // brightness, and the result goes into all three channels to give grey.
                        int value = Math.Clamp((int)Brightness(Contrast(Math.Clamp(luma, 0, 255), 1.75), 0.08), 0, 255);
                        pixels[i] = unchecked((int)0xff000000) | (value << 16) | (value << 8) | value;
                    }
                    break;
                }
            case DocumentFilterMode.Grayscale:
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        int luma = (int)LumaOf(pixels[i]);
                        int value = Math.Clamp((int)Contrast(Math.Clamp(luma, 0, 255), 1.15), 0, 255);
                        pixels[i] = unchecked((int)0xff000000) | (value << 16) | (value << 8) | value;
                    }
                    break;
                }
        }
        return new RgbImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// 反锐化掩模：按原亮度与模糊后亮度之差就地调整各通道。
    /// </summary>
    private static void ApplyUnsharpMask(int width, int height, int[] argb, float radius, float intensity)
    {
        var gray = GrayImage.FromArgb(argb, width, height);
        // The float radius is truncated to an int and raised to at least 1 for the box blur.
        var blur = gray.BoxBlur(Math.Max(1, (int)radius));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                int c = argb[i];
                float luma = 0.299f * ((c >> 16) & 0xff) + 0.587f * ((c >> 8) & 0xff) + 0.114f * (c & 0xff);
                // The sharpening amount is the pixel's luma minus its blurred luma, scaled by
                // intensity. The same delta is added to R, G and B, so hue is kept while edges
                // gain contrast.
                float delta = (luma - blur[x, y]) * intensity;
                int Adjust(int shift) => Math.Clamp((int)(((c >> shift) & 0xff) + delta), 0, 255);
                argb[i] = unchecked((int)0xff000000) | (Adjust(16) << 16) | (Adjust(8) << 8) | Adjust(0);
            }
        }
    }

    public static RgbImage RotateClockwise(RgbImage image) => image.RotateClockwise();

    /// <summary>
    /// This uses the same luma weights as the local LumaOf inside ApplyFilter.
    /// </summary>
    internal static double Luma(int argb) =>
        0.299 * ((argb >> 16) & 0xff) + 0.587 * ((argb >> 8) & 0xff) + 0.114 * (argb & 0xff);
}
