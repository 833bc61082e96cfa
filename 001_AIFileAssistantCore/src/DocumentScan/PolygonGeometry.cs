namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// Convex-hull / polygon-approximation helpers. Quad output is ordered clockwise from
/// the top-left corner.
/// </summary>
public static class PolygonGeometry
{
    /// <summary>Andrew's monotone chain convex hull.</summary>
    public static List<Point2D> ConvexHull(IReadOnlyList<Point2D> points)
    {
        // Duplicates are removed first, because repeated points would give zero cross products and
        // could leave a doubled vertex in the hull.
        var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        // With two or fewer distinct points there is no polygon; the sorted points come back as
        // they are.
        if (pts.Count <= 2) return pts;
        var lower = new List<Point2D>();
        foreach (var p in pts)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        var upper = new List<Point2D>();
        for (int i = pts.Count - 1; i >= 0; i--)
        {
            var p = pts[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0) upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }
        // Each chain ends with the first point of the other chain, so dropping one from each stops
        // the two extremes appearing twice.
        lower.RemoveAt(lower.Count - 1); upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Positive when o→a→b turns counter-clockwise in a y-up frame; in image coordinates, with y
    /// down, that turn appears clockwise.
    /// </summary>
    public static double Cross(Point2D o, Point2D a, Point2D b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    public static double Perimeter(IReadOnlyList<Point2D> pts)
    {
        double sum = 0;
        // The modulo closes the ring, so the last point joins back to the first.
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            sum += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        return sum;
    }

    private static double PerpendicularDistance(Point2D pt, Point2D lineStart, Point2D lineEnd)
    {
        double dx = lineEnd.X - lineStart.X, dy = lineEnd.Y - lineStart.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A degenerate segment has no direction, so the plain distance to its start point is used.
        if (len < 1e-9) return Math.Sqrt((pt.X - lineStart.X) * (pt.X - lineStart.X) + (pt.Y - lineStart.Y) * (pt.Y - lineStart.Y));
        return Math.Abs((pt.X - lineStart.X) * dy - (pt.Y - lineStart.Y) * dx) / len;
    }

    /// <summary>Ramer-Douglas-Peucker — keeps points whose perpendicular distance from the line
    /// between the current segment's end points exceeds <paramref name="epsilon"/>.</summary>
    public static List<Point2D> ApproxPolyDP(IReadOnlyList<Point2D> pts, double epsilon)
    {
        if (pts.Count < 3) return pts.ToList();
        int count = pts.Count;
        var keep = new bool[count];
        // The end points are always kept, so the result never has fewer than two points.
        keep[0] = keep[count - 1] = true;
        // Stack-based recursion
        var stack = new Stack<int>();
        var stackEnd = new Stack<int>();
        int start = 0, end = count - 1;
        while (true)
        {
            // Find farthest point from the line [start..end]
            double maxDist = 0; int farthest = 0;
            // Segments with no interior point leave maxDist at 0 and are never split again.
            for (int k = start + 1; k < end; k++)
            {
                double d = PerpendicularDistance(pts[k], pts[start], pts[end]);
                if (d > maxDist) { maxDist = d; farthest = k; }
            }
            // The check is strictly greater, so a point exactly epsilon away is dropped.
            if (maxDist > epsilon)
            {
                // Push the later segment first so the earlier one is processed first.
                stack.Push(farthest); stackEnd.Push(end);
                stack.Push(start); stackEnd.Push(farthest);
                keep[farthest] = true;
            }
            if (stack.Count == 0) break;
            start = stack.Pop(); end = stackEnd.Pop();
        }
        var output = new List<Point2D>();
        for (int i = 0; i < count; i++) if (keep[i]) output.Add(pts[i]);
        return output;
    }

    /// <summary>Grows epsilon (starting at <paramref name="epsilonFactor"/> times the perimeter)
    /// until the RDP approximation has exactly four points (<c>null</c> when not attainable).</summary>
    public static DocumentQuad? QuadFromHull(IReadOnlyList<Point2D> hull, double epsilonFactor)
    {
        // A hull of under four points cannot give a quad.
        if (hull.Count < 4) return null;
        double eps = epsilonFactor * Perimeter(hull);
        // The hull is a closed ring, so it is simplified with its first point repeated at the end,
        // and that repeat is dropped again; neighbouring end points are then not both kept.
        var ring = hull.Append(hull[0]).ToList();
        // Epsilon grows by 1.5 per attempt, so eight attempts reach about 17 times the starting
        // tolerance; a wider tolerance never brings back points, so fewer than four means four
        // cannot be had.
        for (int iter = 0; iter < 8; iter++)
        {
            var approx = ApproxPolyDP(ring, eps);
            approx.RemoveAt(approx.Count - 1);
            if (approx.Count == 4) return ToDocumentQuad(approx);
            if (approx.Count < 4) return null;
            eps *= 1.5;
        }
        return null;
    }

    /// <summary>Sorts the four points by angle around their centroid, starting at the vertex
    /// minimising x+y (so idx0 = top-left), and swaps the second and fourth points when the
    /// second lies left of the fourth.</summary>
    public static DocumentQuad ToDocumentQuad(IReadOnlyList<Point2D> pts)
    {
        // This divides by 4, so it assumes exactly four points.
        double cx = pts.Sum(p => p.X) / 4, cy = pts.Sum(p => p.Y) / 4;
        var ring = pts.OrderBy(p => Math.Atan2(p.Y - cy, p.X - cx)).ToList();
        // Find vertex minimizing x+y, then rotate so it's first
        int start = 0;
        double best = double.MaxValue;
        for (int i = 0; i < ring.Count; i++)
        {
            double s = ring[i].X + ring[i].Y;
            if (s < best) { best = s; start = i; }
        }
        // Modulo 4 here also assumes a ring of exactly four points.
        var ordered = Enumerable.Range(0, 4).Select(k => ring[(start + k) % 4]).ToList();
        // In image coordinates (y down) angle order runs clockwise on screen; the swap makes the
        // point after top-left the right-hand neighbour whatever the winding.
        if (ordered[1].X < ordered[3].X) (ordered[1], ordered[3]) = (ordered[3], ordered[1]);
        return new DocumentQuad(ordered[0].ToDocPoint(), ordered[1].ToDocPoint(), ordered[2].ToDocPoint(), ordered[3].ToDocPoint());
    }

    /// <summary>Smallest-area rectangle search over hull edge orientations.</summary>
    public static DocumentQuad? MinAreaRectQuad(IReadOnlyList<Point2D> hull)
    {
        if (hull.Count < 3) return null;
        double best = double.MaxValue;
        DocumentQuad? bestQuad = null;
        int n = hull.Count;
        for (int i = 0; i < n; i++)
        {
            var a = hull[i]; var b = hull[(i + 1) % n];
            double ex = b.X - a.X, ey = b.Y - a.Y;
            double l = Math.Sqrt(ex * ex + ey * ey);
            // Zero-length edges have no direction and are skipped; if all are, the result is null.
            if (l < 1e-9) continue;
            ex /= l; ey /= l;
            // This maps frame coordinates back to image space through the inverse of the rotation
            // above.
            Point2D Inv(double along, double across) => new(along * ex - across * ey, along * ey + across * ex);
            double minAlong = double.MaxValue, maxAlong = double.MinValue, minAcross = double.MaxValue, maxAcross = double.MinValue;
            foreach (var pt in hull)
            {
                // This projects onto the edge direction (along) and its normal (across); the box is
                // axis-aligned in that rotated frame.
                double along = pt.X * ex + pt.Y * ey, across = -pt.X * ey + pt.Y * ex;
                if (along < minAlong) minAlong = along; if (along > maxAlong) maxAlong = along;
                if (across < minAcross) minAcross = across; if (across > maxAcross) maxAcross = across;
            }
            // Strictly smaller area wins, so on a tie the first edge found is kept.
            double area = (maxAlong - minAlong) * (maxAcross - minAcross);
            if (area < best)
            {
                best = area;
                var x00 = Inv(minAlong, minAcross); var x10 = Inv(maxAlong, minAcross);
                var x11 = Inv(maxAlong, maxAcross); var x01 = Inv(minAlong, maxAcross);
                bestQuad = ToDocumentQuad([x00, x10, x11, x01]);
            }
        }
        return bestQuad;
    }
}
