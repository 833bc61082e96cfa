using System;
using System.Collections.Generic;
using System.Linq;

namespace AIFileAssistant.Core.DocumentScan
{
    /// <summary>
    /// Rectangle and page detector for camera/phone photos of paper.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Detect(GrayImage, ScanMode, int, float[], IReadOnlyList{DocumentQuad})"/>
    /// is the single entry point covering both modes. It downscales the image, gathers
    /// candidates from geometric and segmentation passes on the original and on contrast-boosted
    /// copies, and evaluates them. In <c>ScanMode.Document</c> the best shape-filtered candidate
    /// wins, with a row-band fallback. In <c>ScanMode.Page</c> a plain page-sized centered
    /// detection wins; otherwise a wide document detection is split at its text gutter and
    /// one page quad is returned.
    /// </para>
    /// </remarks>
    public static class DocumentRectangleDetector
    {
        public const int DefaultMaxDim = 1400;

        /// <summary>The fallback contrast boosts <see cref="Detect(GrayImage, ScanMode, int, float[], IReadOnlyList{DocumentQuad})"/>
        /// searches when the caller supplies none: two contrast boosts to surface a low-contrast paper edge.</summary>
        public static readonly float[] DefaultContrastLevels = { 1.3f, 1.5f };

        /// <summary>One detection's two quad tiers. <see cref="Rects"/> holds the geometric-pass candidates;
        /// <see cref="Segmentation"/> holds the segmentation-pass candidates.</summary>
        public sealed record CandidateSet(IReadOnlyList<DocumentQuad> Rects, IReadOnlyList<DocumentQuad> Segmentation);

        public static DocumentQuad? Detect(int[] argb, int width, int height, ScanMode mode = ScanMode.Document,
                                           int maxDim = DefaultMaxDim, float[]? contrastLevels = null,
                                           IReadOnlyList<DocumentQuad>? externalTextQuads = null)
            => Detect(GrayImage.FromArgb(argb, width, height), mode, maxDim, contrastLevels, externalTextQuads);

        public static DocumentQuad? Detect(GrayImage gray, ScanMode mode = ScanMode.Document,
                                           int maxDim = DefaultMaxDim, float[]? contrastLevels = null,
                                           IReadOnlyList<DocumentQuad>? externalTextQuads = null)
        {
            contrastLevels ??= DefaultContrastLevels;
            var workingGray = GrayImage.DownscaleToMaxDim(gray, maxDim);
            var candidates = CollectCandidates(workingGray, contrastLevels);
            return Evaluate(workingGray, candidates, mode, externalTextQuads);
        }

        /// <summary>
        /// Gathers candidates in two tiers: <c>Rects</c> from the geometric passes (two on the original,
        /// then one per <paramref name="contrastLevels"/> boost), and <c>Segmentation</c> from the
        /// segmentation pass on the original and on the first boost only. Each pass returns at most
        /// 24 candidates.
        /// </summary>
        public static CandidateSet CollectCandidates(GrayImage workingGray, float[] contrastLevels)
        {
            var rects = new List<DocumentQuad>();
            var segmentation = new List<DocumentQuad>();

            // Foreground tier
            rects.AddRange(QuadrangleExtractor.GeometricPass(workingGray, 30f, 0.06, 24));
            rects.AddRange(QuadrangleExtractor.GeometricPass(workingGray, 45f, 0.06, 24));

            // Segmentation on the original
            segmentation.AddRange(QuadrangleExtractor.SegmentationPass(workingGray, 24, 0.08));

            for (int level = 0; level < contrastLevels.Length; level++)
            {
                var boosted = workingGray.ContrastBoost(contrastLevels[level]);
                rects.AddRange(QuadrangleExtractor.GeometricPass(boosted, 35f, 0.06, 24));
                // Every level feeds Rects; only the first feeds the segmentation tier.
                if (level == 0)
                    segmentation.AddRange(QuadrangleExtractor.SegmentationPass(boosted, 24, 0.08));
            }

            return new CandidateSet(rects, segmentation);
        }

        /// <summary>True when both opposite side pairs of a four-corner candidate are parallel within 0.25.</summary>
        public static bool IsPlausibleDocumentShape(DocumentQuad q)
        {
            // Compares the horizontal offset of the left edge with that of the right edge; 0.25 is
            // in the same units as the quad coordinates, so with normalized coordinates the two
            // edges may lean apart by up to a quarter of the image width.
            double sideLeanGap = Math.Abs(q.BottomLeft.X - q.TopLeft.X - (q.BottomRight.X - q.TopRight.X));
            // Compares the vertical rise of the top edge with that of the bottom edge under the
            // same 0.25 tolerance.
            double edgeRiseGap = Math.Abs(q.TopRight.Y - q.TopLeft.Y - (q.BottomRight.Y - q.BottomLeft.Y));
            return sideLeanGap <= 0.25 && edgeRiseGap <= 0.25;
        }

        /// <summary>
        /// Picks the best document/page quad from a pooled candidate list.
        /// <c>Page</c> returns the best-scoring page-sized centered candidate, or null.
        /// <c>Document</c> returns the best-scoring candidate passing the primary shape filter; a row-band
        /// fallback built from <paramref name="bandCandidates"/> (else <paramref name="candidates"/>) replaces
        /// it when it scores more than 0.1 higher, or stands in when no primary candidate qualifies.
        /// </summary>
        public static DocumentQuad? EvaluateCandidates(IReadOnlyList<DocumentQuad> candidates,
                                                       IReadOnlyList<DocumentQuad>? bandCandidates = null,
                                                       ScanMode mode = ScanMode.Document)
        {
            static double Score(DocumentQuad q) => q.Score;

            var plausible = candidates.Where(IsPlausibleDocumentShape).ToList();

            if (mode == ScanMode.Page)
            {
                // Page mode accepts smaller shapes than the document filter (area 0.1 to 0.45), so
                // a single page of a spread qualifies while a full spread, usually above 0.45,
                // falls through.
                var pageCandidates = plausible
                    .Where(q => q.AreaRatio >= 0.1 && q.AreaRatio <= 0.45
                                && q.AspectRatio >= 0.45 && q.AspectRatio <= 1.3
                                && q.CenterDist < 0.3)
                    .ToList();
                // Ties in Score go to the first maximum in candidate order, so Rects candidates
                // win over Segmentation candidates when both tiers are pooled.
                return pageCandidates.Count == 0 ? null : pageCandidates.MaxBy(Score)!.Clamped;
            }

            // --- Document branch ---

            // Primary shape filter
            var primary = plausible
                .Where(q =>
                {
                    double ar = q.AreaRatio;
                    double asp = q.AspectRatio;
                    return ar >= 0.22 && ar <= 0.85
                        && asp >= 0.45 && asp <= 1.8
                        && q.CenterDist < 0.28;
                })
                .ToList();

            DocumentQuad? result = primary.Count == 0
                ? null
                : primary.MaxBy(Score)!.Clamped;

            // Row-band fallback derived from the band candidates
            static (double l, double r) XSpan(DocumentQuad q) => (
                Math.Min(q.TopLeft.X, q.BottomLeft.X),
                Math.Max(q.TopRight.X, q.BottomRight.X)
            );
            static (double t, double b) YSpan(DocumentQuad q) => (
                Math.Min(q.TopLeft.Y, q.TopRight.Y),
                Math.Max(q.BottomLeft.Y, q.BottomRight.Y)
            );

            // Only wide, short strips (aspect at least 1.6) feed the bands, so they can be stacked
            // into a taller shape that the primary filter would accept.
            var soft = (bandCandidates ?? candidates)
                .Where(IsPlausibleDocumentShape)
                .Where(q => q.BboxWidth >= 0.45 && q.BboxWidth <= 0.97
                            && q.BboxHeight >= 0.05
                            && q.AspectRatio >= 1.6
                            && q.CenterDist < 0.3)
                .ToList();

            DocumentQuad? fallback = null;
            if (soft.Count > 0)
            {
                // Group candidates greedily into row bands by horizontal overlap and vertical closeness
                var bands = new List<List<DocumentQuad>>();

                // Largest candidates go first so each band is anchored by its biggest member; a
                // later candidate joins the first band it fits and never moves afterwards.
                foreach (var c in soft.OrderByDescending(q => q.AreaRatio))
                {
                    var (l, r) = XSpan(c);
                    var (t, b) = YSpan(c);
                    bool placed = false;
                    foreach (var band in bands)
                    {
                        var bandLeft = band.Min(q => XSpan(q).l);
                        var bandRight = band.Max(q => XSpan(q).r);
                        var bandTop = band.Min(q => YSpan(q).t);
                        var bandBottom = band.Max(q => YSpan(q).b);
                        // Overlap is measured against the narrower span, so a short strip lying
                        // fully under a wide one gives a ratio of 1.0.
                        double overlap = Math.Min(r, bandRight) - Math.Max(l, bandLeft);
                        double smaller = Math.Min(r - l, bandRight - bandLeft);
                        // Zero when the vertical spans touch or overlap; otherwise the gap between
                        // them, which may be at most 0.25.
                        double vDist = Math.Max(0, Math.Max(t, bandTop) - Math.Min(b, bandBottom));
                        // The smaller > 0 check guards against division by zero for degenerate
                        // zero-width spans.
                        if (smaller > 0 && overlap / smaller >= 0.6 && vDist <= 0.25)
                        {
                            band.Add(c);
                            placed = true;
                            break;
                        }
                    }
                    if (!placed)
                        bands.Add(new List<DocumentQuad> { c });
                }

                DocumentQuad? bestFallback = null;
                double bestFallbackScore = 0;
                foreach (var band in bands)
                {
                    double bandLeft = band.Min(q => XSpan(q).l);
                    double bandRight = band.Max(q => XSpan(q).r);
                    double bandTop = band.Min(q => YSpan(q).t);
                    double bandBottom = band.Max(q => YSpan(q).b);
                    // Corners take per-corner extreme Y values but shared band-wide X values, so
                    // the derived quad has vertical sides even when its members are tilted.
                    var derived = new DocumentQuad(
                        new DocPoint(bandLeft, band.Min(q => q.TopLeft.Y)),
                        new DocPoint(bandRight, band.Min(q => q.TopRight.Y)),
                        new DocPoint(bandRight, band.Max(q => q.BottomRight.Y)),
                        new DocPoint(bandLeft, band.Max(q => q.BottomLeft.Y)));
                    double widestBandCandidate = band.Max(q => XSpan(q).r - XSpan(q).l);
                    // The width cap rejects bands whose union is more than 30% wider than their
                    // widest member. For example, members of widths 0.5 and 0.5 offset by 0.3 give
                    // a union of 0.8, which exceeds 0.65, so the band is rejected.
                    if (derived.IsConvex && derived.AreaRatio >= 0.15 && derived.AreaRatio <= 0.85
                        && derived.AspectRatio >= 0.45 && derived.AspectRatio <= 1.8
                        && bandRight - bandLeft <= widestBandCandidate * 1.3)
                    {
                        double s = Score(derived);
                        if (bestFallback == null || s > bestFallbackScore)
                        {
                            bestFallback = derived;
                            bestFallbackScore = s;
                        }
                    }
                }
                fallback = bestFallback?.Clamped;
            }

            // Merge primary and fallback: prefer fallback only when it scores >0.1 above primary
            if (result != null && fallback != null)
                return Score(fallback) > Score(result) + 0.1 ? fallback : result;

            return result ?? fallback;
        }

        /// <summary>
        /// Picks the final quad from the collected candidates for the given mode.
        /// </summary>
        /// <remarks>
        /// In Page mode a wide detection is split at the text gutter taken from text-block gaps
        /// (FoldFromTextGaps) and arbitrated via <see cref="ArbitrateGutter"/>.
        /// </remarks>
        public static DocumentQuad? Evaluate(GrayImage workingGray, CandidateSet candidates, ScanMode mode,
                                             IReadOnlyList<DocumentQuad>? externalTextQuads = null)
        {
            // Order matters because EvaluateCandidates breaks score ties by position; Rects come
            // first.
            var combined = candidates.Rects.Concat(candidates.Segmentation).ToList();

            switch (mode)
            {
                case ScanMode.Document:
                    return EvaluateCandidates(combined, bandCandidates: candidates.Rects, mode: ScanMode.Document);

                case ScanMode.Page:
                    // A candidate already shaped like one page is returned as is, before any
                    // spread splitting is attempted.
                    var plain = EvaluateCandidates(combined, bandCandidates: candidates.Rects, mode: ScanMode.Page);
                    if (plain != null) return plain;

                    var primary = EvaluateCandidates(combined, bandCandidates: candidates.Rects, mode: ScanMode.Document);
                    if (primary == null) return null;

                    // Spread-shaped: wide (aspect >= 1.35) and reasonably large
                    if (primary.AreaRatio >= 0.25 && primary.AspectRatio >= 1.35)
                        return SplitSpreadAtGutter(primary, candidates.Rects.Concat(externalTextQuads ?? Enumerable.Empty<DocumentQuad>()).ToList(), workingGray);

                    return null;

                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }

        /// <summary>
        /// Splits the spread quad at a gutter taken from interior text gaps (FoldFromTextGaps) and picked via
        /// <see cref="ArbitrateGutter"/>, then builds the two page quads. The page with the smaller
        /// centroid distance wins; when the distances differ by less than 0.03, the larger page wins.
        /// <para><paramref name="workingGray"/>: the working image matching the analysed
        /// 0-1 coordinate space; when supplied, its column-std profile arbitrates among the text-gap folds.</para>
        /// </summary>
        public static DocumentQuad? SplitSpreadAtGutter(DocumentQuad spread, IReadOnlyList<DocumentQuad> rectCandidates, GrayImage? workingGray)
        {
            static DocPoint Lerp(DocPoint p, DocPoint q, double tt) => new DocPoint(p.X + (q.X - p.X) * tt, p.Y + (q.Y - p.Y) * tt);

            double L = Math.Min(spread.TopLeft.X, spread.BottomLeft.X);
            double R = Math.Max(spread.TopRight.X, spread.BottomRight.X);
            // Spreads no wider than 0.2 are not split.
            if (R - L <= 0.2) return null;

            double gutter = (L + R) / 2.0;
            var folds = FoldFromTextGaps(rectCandidates, spread);

            float[]? profile = workingGray == null ? null : GutterVarianceProfile(workingGray, spread);
            gutter = ArbitrateGutter(folds, profile, gutter);

            // The gutter is converted to a fraction of the bounding width and then interpolated
            // along the top and bottom edges, so the split line follows a skewed spread.
            double t = (gutter - L) / (R - L);
            DocPoint topMid = Lerp(spread.TopLeft, spread.TopRight, t);
            DocPoint botMid = Lerp(spread.BottomLeft, spread.BottomRight, t);

            var leftQ = new DocumentQuad(spread.TopLeft, topMid, botMid, spread.BottomLeft);
            var rightQ = new DocumentQuad(topMid, spread.TopRight, spread.BottomRight, botMid);

            double distLeft = leftQ.CentroidDist;
            double distRight = rightQ.CentroidDist;

            // Within 0.03 the centroid distances count as equal and the larger page is taken; when
            // the areas are equal, the left page wins.
            var result = (Math.Abs(distLeft - distRight) < 0.03)
                ? (leftQ.AreaRatio >= rightQ.AreaRatio ? leftQ : rightQ)
                : (distLeft < distRight ? leftQ : rightQ);
            return result.Clamped;
        }

        /// <summary>Gutter candidates (x positions) from the gaps between merged intervals of text-line-like
        /// boxes in the spread's middle band (15%-85% of its height). A line is 4%-45% wide, at most 7% tall and
        /// at least twice as wide as tall; intervals closer than 1.5% merge; gap midpoints within 4% of either
        /// spread edge are dropped. Fewer than two intervals yield an empty list.</summary>
        public static List<double> FoldFromTextGaps(IReadOnlyList<DocumentQuad> candidates, DocumentQuad spread)
        {
            double L = Math.Min(spread.TopLeft.X, spread.BottomLeft.X);
            double R = Math.Max(spread.TopRight.X, spread.BottomRight.X);
            double T = Math.Min(spread.TopLeft.Y, spread.TopRight.Y);
            double B = Math.Max(spread.BottomLeft.Y, spread.BottomRight.Y);
            if (R - L <= 0.2) return new List<double>();

            var intervals = new List<(double left, double right)>();
            foreach (var q in candidates)
            {
                double qL = Math.Min(q.TopLeft.X, q.BottomLeft.X);
                double qR = Math.Max(q.TopRight.X, q.BottomRight.X);
                double qT = Math.Min(q.TopLeft.Y, q.TopRight.Y);
                double qB = Math.Max(q.BottomLeft.Y, q.BottomRight.Y);
                double width = qR - qL;
                double height = qB - qT;
                // Boxes of 0.04 to 0.45 in width, at most 0.07 in height and at least twice as
                // wide as tall pass; the 0.001 floor avoids dividing by a zero height.
                if (width < 0.04 || width > 0.45 || height > 0.07 || width / Math.Max(height, 0.001) < 2) continue;
                double midY = (qT + qB) / 2.0;
                if (midY < T + (B - T) * 0.15 || midY > T + (B - T) * 0.85) continue; // skip lines in the outer 15%
                // Clip the interval to the spread span.
                double left = Math.Max(qL, L), right = Math.Min(qR, R);
                if (right <= left) continue;
                intervals.Add((left, right));
            }
            if (intervals.Count < 2) return new List<double>();

            // Chain-merge overlapping intervals.
            var sorted = intervals.OrderBy(iv => iv.left).ToList();
            var merged = new List<(double left, double right)> { sorted[0] };
            foreach (var iv in sorted.Skip(1))
            {
                // The last interval is popped and then re-added, either extended or followed by
                // the new one; this keeps the merged list sorted and disjoint.
                var last = merged[^1];
                merged.RemoveAt(merged.Count - 1);
                // Intervals separated by a gap of 0.015 or less are joined, so small spaces
                // between words do not become fold candidates.
                if (iv.left <= last.right + 0.015) merged.Add((last.left, Math.Max(last.right, iv.right)));
                else { merged.Add(last); merged.Add(iv); }
            }
            if (merged.Count < 2) return new List<double>();

            double spreadWidth = R - L;
            var folds = new List<double>();
            for (int i = 0; i < merged.Count - 1; i++)
            {
                // Each fold sits midway across the gap between neighbouring text columns.
                double mid = (merged[i].right + merged[i + 1].left) / 2.0;
                if (mid < L + spreadWidth * 0.04 || mid > R - spreadWidth * 0.04) continue;
                folds.Add(mid);
            }
            return folds;
        }

        /// <summary>Per-column std profile over the spread for gutter arbitration.</summary>
        /// <remarks><paramref name="workingGray"/> is the working image sharing the coordinate space of the
        /// supplied quad.</remarks>
        public static float[]? GutterVarianceProfile(GrayImage workingGray, DocumentQuad spread, int samples = 512, int rows = 768)
            => workingGray.ColumnStdProfile(spread, samples, rows);

        /// <summary>Arbitrates among fold candidates using local-std profile minimum around each x.</summary>
        public static double ArbitrateGutter(IReadOnlyList<double> foldCandidates, float[]? profile, double fallbackGutter)
        {
            if (foldCandidates.Count == 0) return fallbackGutter;
            // Without a profile, the leftmost fold is taken, because folds come in ascending x
            // order.
            if (profile == null) return foldCandidates[0];
            int n = profile.Length;

            // minimum of profile over [x - 0.02, x + 0.02]
            double LocalStd(double x)
            {
                // x is treated as a 0-1 fraction of the profile width; the window is ±0.02 and is
                // clamped to the array bounds.
                int lo = Math.Max(0, (int)((x - 0.02) * (n - 1)));
                int hi = Math.Min(n - 1, (int)((x + 0.02) * (n - 1)));
                double m = double.MaxValue;
                for (int i = lo; i <= hi; i++) if (profile[i] < m) m = profile[i];
                return m;
            }

            double bestStd = double.NaN;
            double bestX = double.NaN;
            foreach (var x in foldCandidates)
            {
                double stdVal = LocalStd(x);
                // The strict comparison keeps the earliest fold on ties, and the NaN start accepts
                // the first fold unconditionally.
                if (double.IsNaN(bestStd) || stdVal < bestStd) { bestStd = stdVal; bestX = x; }
            }
            // bestX stays NaN only if every LocalStd was NaN, in which case the midpoint fallback
            // is returned.
            if (!double.IsNaN(bestX)) return bestX;
            return fallbackGutter;
        }
    }
}
