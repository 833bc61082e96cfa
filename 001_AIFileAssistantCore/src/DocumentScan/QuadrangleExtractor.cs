namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// VeryScanner-style quadrangle discovery WITHOUT EMGU/OpenCV. Two observation sources feed
/// the same robust consensus path in <see cref="DocumentRectangleDetector"/>:
///  1. Geometric — Sobel edges + component hull + min-area rect (and Douglas–Peucker).
///  2. Segmentation — connected regions of an Otsu-scaled threshold → same geometry path.
/// Vertices are returned normalized in [0,1] top-left; aspect via <see cref="DocumentQuad.AspectRatio"/>.
/// </summary>
public static class QuadrangleExtractor
{
    /// <summary>Scales the Douglas–Peucker epsilon from the quad tolerance.</summary>
    public static double EpsilonFactorFor(float quadToleranceDegrees) => quadToleranceDegrees / 1_500.0;

    /// <summary>
    /// Returns both a Douglas–Peucker quad and a min-area-rect quad per surviving edge component,
    /// filtered, deduplicated by corner key and ordered largest area first; an image with no edge
    /// components yields an empty list.
    /// </summary>
    public static List<DocumentQuad> GeometricPass(
        GrayImage gray,
        float quadToleranceDegrees,
        double minSizeRatio = 0.06,
        int maxObservations = 24)
    {
        var w = gray.Width; var h = gray.Height;
        // Light blur before Sobel so single-pixel noise does not cross the hysteresis threshold.
        var blurred = gray.BoxBlur(1);
        var edges = HysteresisEdges(SobelMagnitude(blurred), w, h);
        // One-pixel dilation closes small gaps so a page border splits into fewer components.
        edges = Dilate(edges, w, h, 1);

        // Minus one marks unvisited; labels start at zero.
        var visited = new int[w * h]; Array.Fill(visited, -1);
        var comps = new List<Component>();
        var minSide = MinSidePx(w, h, minSizeRatio);
        // Explicit stack sized to the pixel count; each pixel is pushed at most once because it is
        // marked visited on push, so it cannot overflow.
        var stack = new int[w * h];

        var labelBase = 0;
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var idx = y * w + x;
            if (!edges[idx] || visited[idx] >= 0) continue;

            var comp = new Component(labelBase++);
            var sp = 0;
            stack[sp++] = idx;
            visited[idx] = comp.LabelIndex;

            while (sp > 0)
            {
                var cur = stack[--sp];
                var cy = cur / w; var cx = cur % w;
                comp.Add(cx, cy, w, h);
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var nx = cx + dx; var ny = cy + dy;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    var nIdx = ny * w + nx;
                    if (edges[nIdx] && visited[nIdx] < 0)
                    {
                        visited[nIdx] = comp.LabelIndex;
                        stack[sp++] = nIdx;
                    }
                }
            }

            // Drops components whose bounding box is shorter than minSide or that hold fewer than
            // 16 pixels; for a 1000×800 frame at 0.06, minSide is 60 px.
            if (comp.MaxSide >= minSide && comp.Count >= 16)
                comps.Add(comp);
        }

        var epsilonFactor = EpsilonFactorFor(quadToleranceDegrees);
        var quads = new List<DocumentQuad>();

        foreach (var c in comps)
        {
            // Hull points are normalized to [0,1] so all later geometry and thresholds are
            // resolution independent.
            var hull = PolygonGeometry.ConvexHull(Normalized(c.Points, w, h));
            // Fewer than four hull vertices cannot form a quad.
            if (hull.Count < 4) continue;

            var quad = PolygonGeometry.QuadFromHull(hull, epsilonFactor);
            if (quad is not null) quads.Add(quad);

            var boxed = PolygonGeometry.MinAreaRectQuad(hull);
            if (boxed is not null) quads.Add(boxed);
        }

        // Aspect outside 0.12–4.5 is rejected here, unlike the segmentation pass.
        return quads
            .Where(q => q.IsConvex)
            .Where(q => q.AspectRatio >= 0.12 && q.AspectRatio <= 4.5)
            .Where(q => !TouchesFrameBorderSlab(q))
            .DistinctBy(DedupKey)
            .OrderByDescending(q => q.AreaRatio)
            .Take(maxObservations)
            .ToList();
    }

    /// <summary>
    /// Segmentation-convex path — a full-frame foreground/background split (Otsu
    /// threshold scaled three ways, both polarities) and the convex hulls of its large
    /// connected regions. Solid paper on a contrasting or busy background connects its
    /// border edges through the background texture, so the Sobel→hull→rect path can fuse
    /// the paper with the background or find nothing at all; thresholding avoids that.
    /// No aspect-ratio gate here; the consensus stage decides what is a plausible sheet.
    /// </summary>
    public static List<DocumentQuad> SegmentationPass(GrayImage gray, int maxObservations = 24, double minAreaRatio = 0.08)
    {
        var w = gray.Width; var h = gray.Height;
        var otsu = gray.OtsuThreshold();
        var quads = new List<DocumentQuad>();

        foreach (var multiplier in new[] { 0.8, 1.0, 1.25 })
        {
            // Level is clamped to 8–247 so a scaled Otsu value never makes the mask all true or
            // all false; for Otsu 120 the levels are 96, 120 and 150.
            var level = Math.Clamp(otsu * multiplier, 8, 247);
            // Both polarities are tried so dark paper on a light background is found too.
            foreach (var brightIsForeground in new[] { true, false })
            {
                var mask = new bool[w * h];
                for (var i = 0; i < mask.Length; i++)
                {
                    var bright = gray.Pixels[i] >= level;
                    mask[i] = brightIsForeground ? bright : !bright;
                }

                quads.AddRange(LargestRegionQuads(mask, w, h, minAreaRatio));
            }
        }

        return quads
            .Where(q => q.IsConvex)
            .DistinctBy(DedupKey)
            .OrderByDescending(q => q.AreaRatio)
            .Take(maxObservations)
            .ToList();
    }

    /// <summary>
    /// Convex quads over a mask's large connected regions (8-connectivity, hull →
    /// minimum-area rect and DP) — the body of <see cref="SegmentationPass"/>.
    /// <paramref name="mask"/> is expected at GrayImage resolution (width × height).
    /// </summary>
    private static List<DocumentQuad> LargestRegionQuads(bool[] mask, int w, int h, double minAreaRatio)
    {
        var visited = new bool[mask.Length];
        var stack = new int[mask.Length];
        var quads = new List<DocumentQuad>();

        // Stride the scan for throughput; a mask is built six times per detection frame.
        for (var y = 0; y < h; y += 2)
        for (var x = 0; x < w; x += 2)
        {
            var start = y * w + x;
            if (!mask[start] || visited[start]) continue;

            // Label is unused here; visited is a plain bool array.
            var comp = new Component(quads.Count);
            var sp = 0;
            stack[sp++] = start;
            visited[start] = true;
            while (sp > 0)
            {
                var cur = stack[--sp];
                var cy = cur / w; var cx = cur % w;
                comp.Add(cx, cy, w, h);
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var nx = cx + dx; var ny = cy + dy;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    var ni = ny * w + nx;
                    if (mask[ni] && !visited[ni])
                    {
                        visited[ni] = true;
                        stack[sp++] = ni;
                    }
                }
            }

            // Keeps regions that cover at least minAreaRatio of the frame and at least 64 pixels;
            // with 0.08 on 640×480 that is 24,576 pixels.
            if ((double)comp.Count / (w * h) < minAreaRatio || comp.Count < 64) continue;
            var hull = PolygonGeometry.ConvexHull(Normalized(comp.Points, w, h));
            if (hull.Count < 4) continue;

            var boxed = PolygonGeometry.MinAreaRectQuad(hull);
            if (boxed is not null) quads.Add(boxed);
            // Fixed epsilon factor of 0.02, independent of quad tolerance.
            var dp = PolygonGeometry.QuadFromHull(hull, 0.02);
            if (dp is not null) quads.Add(dp);
        }

        return quads.Where(r => !TouchesFrameBorderSlab(r)).ToList();
    }

    private static List<Point2D> Normalized(List<Point2D> pts, int w, int h) =>
        pts.Select(p => new Point2D(p.X / w, p.Y / h)).ToList();

    /// <summary>
    /// Four-decimal invariant-culture key over two opposite corners, so quads equal to 1e-4 there
    /// collapse to one regardless of locale.
    /// </summary>
    internal static string DedupKey(DocumentQuad q) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0:F4},{1:F4},{2:F4},{3:F4}",
            q.TopLeft.X, q.TopLeft.Y, q.BottomRight.X, q.BottomRight.Y);

    /// <summary>
    /// Rejects quads that touch two or more frame edges, and horizontal slabs that span
    /// almost the full width while touching the left or right edge.
    /// </summary>
    private static bool TouchesFrameBorderSlab(DocumentQuad q)
    {
        var touches = 0;
        var left = Math.Min(q.TopLeft.X, q.BottomLeft.X);
        var right = Math.Max(q.TopRight.X, q.BottomRight.X);
        var top = Math.Min(q.TopLeft.Y, q.TopRight.Y);
        var bottom = Math.Max(q.BottomLeft.Y, q.BottomRight.Y);
        // Edges within 1% of the frame count as touching.
        if (left <= 0.01) touches++;
        if (right >= 0.99) touches++;
        if (top <= 0.01) touches++;
        if (bottom >= 0.99) touches++;
        if (touches >= 2) return true;

        // Still reject a horizontal slab that spans (almost) the full width on its own.
        var horizontalSpan = right - left;
        // For example, left 0.005 and right 0.95 spans 0.945 and is rejected.
        return horizontalSpan >= 0.94 && (left <= 0.01 || right >= 0.99);
    }

    private sealed class Component
    {
        public Component(int labelIndex) { LabelIndex = labelIndex; MinX = int.MaxValue; MaxX = -1; MinY = int.MaxValue; MaxY = -1; Points = new List<Point2D>(1024); }
        public int LabelIndex { get; }
        public int Count;
        public int MinX, MaxX, MinY, MaxY;
        public List<Point2D> Points { get; }
        /// <summary>
        /// Bounding-box extent in pixels, used against minSide.
        /// </summary>
        public double MaxSide => Math.Max(MaxX - MinX, MaxY - MinY);

        public void Add(int x, int y, int w, int h)
        {
            Count++;
            if (x < MinX) MinX = x; if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y; if (y > MaxY) MaxY = y;
            // Only even-coordinate pixels are kept as points; at 40,000 they are cut down to their
            // convex hull, which bounds hull cost and loses no hull vertex. Count still counts
            // every pixel.
            if ((x & 1) == 0 && (y & 1) == 0)
            {
                Points.Add(new Point2D(x, y));
                if (Points.Count >= 40_000)
                {
                    var hull = PolygonGeometry.ConvexHull(Points);
                    Points.Clear();
                    Points.AddRange(hull);
                }
            }
        }
    }

    /// <summary>
    /// Floor of 6 px keeps tiny images from accepting speck components.
    /// </summary>
    private static double MinSidePx(int w, int h, double ratio) => Math.Max(6, ratio * Math.Max(w, h));

    private static float[] SobelMagnitude(GrayImage img)
    {
        var w = img.Width; var h = img.Height;
        var mag = new float[w * h];
        // One-pixel border is skipped and stays zero magnitude.
        for (var y = 1; y < h - 1; y++)
        for (var x = 1; x < w - 1; x++)
        {
            float p00 = img[x - 1, y - 1], p10 = img[x, y - 1], p20 = img[x + 1, y - 1];
            float p01 = img[x - 1, y], p21 = img[x + 1, y];
            float p02 = img[x - 1, y + 1], p12 = img[x, y + 1], p22 = img[x + 1, y + 1];
            var gx = p20 + 2f * p21 + p22 - (p00 + 2f * p01 + p02);
            var gy = p02 + 2f * p12 + p22 - (p00 + 2f * p10 + p20);
            mag[y * w + x] = (float)Math.Sqrt(gx * gx + gy * gy);
        }
        return mag;
    }

    /// <summary>Connects weak edges touching strong edges (Canny-style hysteresis).</summary>
    private static bool[] HysteresisEdges(float[] mag, int w, int h)
    {
        var hist = new int[257];
        // Magnitudes above 256 share the last bin.
        foreach (var v in mag) hist[Math.Min(256, (int)v)]++;
        var total = mag.Length;
        // High threshold is the 97th-percentile magnitude, at least 25; the 40 default stays only
        // if the loop never reaches the cut.
        var highCut = (int)(total * 0.97);
        var run = 0; var high = 40f;
        for (var i = 0; i < hist.Length; i++)
        {
            run += hist[i];
            if (run >= highCut) { high = Math.Max(25, i); break; }
        }
        // Low threshold is 40% of high; for high 50, low is 20.
        var low = high * 0.4f;

        var edges = new bool[total];
        for (var i = 0; i < total; i++) edges[i] = mag[i] >= high;

        var changed = true;
        // Repeats full sweeps until no weak pixel joins, so chains grow from strong edges in any
        // direction.
        while (changed)
        {
            changed = false;
            for (var y = 1; y < h - 1; y++)
            for (var x = 1; x < w - 1; x++)
            {
                var idx = y * w + x;
                if (edges[idx] || mag[idx] < low) continue;
                var touches = false;
                for (var dy = -1; dy <= 1 && !touches; dy++)
                for (var dx = -1; dx <= 1; dx++)
                    if (edges[(y + dy) * w + (x + dx)]) { touches = true; break; }
                if (touches) { edges[idx] = true; changed = true; }
            }
        }
        return edges;
    }

    private static bool[] Dilate(bool[] mask, int w, int h, int radius)
    {
        var cur = mask;
        for (var r = 0; r < radius; r++)
        {
            // A fresh array per pass keeps newly set pixels from growing again within the same
            // pass.
            var next = new bool[cur.Length];
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (!cur[y * w + x]) continue;
                for (var dy = -1; dy <= 1; dy++)
                {
                    var ny = y + dy; if (ny < 0 || ny >= h) continue;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx; if (nx < 0 || nx >= w) continue;
                        next[ny * w + nx] = true;
                    }
                }
            }
            cur = next;
        }
        return cur;
    }
}
