/*
 * Models a four-cornered document outline in image coordinates scaled so 0..1 spans the image on
 * each axis, and derives geometric measures from it. Corners run top-left, top-right,
 * bottom-right, bottom-left, and the convexity, area and edge measures rely on that order. Score
 * combines the shoelace area with the offset of the bounding-box center into one ranking value.
 */
namespace AIFileAssistant.Core.DocumentScan;

public sealed record DocumentQuad(DocPoint TopLeft, DocPoint TopRight, DocPoint BottomRight, DocPoint BottomLeft)
{
    public static readonly DocumentQuad FullImage = new(
        new DocPoint(0, 0), new DocPoint(1, 0), new DocPoint(1, 1), new DocPoint(0, 1));

    public static DocumentQuad DefaultInset(double margin = 0.06)
    {
        // The margin is clamped to 0.01..0.4 so the inset never collapses or inverts; the default
        // 0.06 gives corners from (0.06,0.06) to (0.94,0.94).
        double m = Math.Clamp(margin, 0.01, 0.4);
        return new DocumentQuad(new DocPoint(m, m), new DocPoint(1 - m, m), new DocPoint(1 - m, 1 - m), new DocPoint(m, 1 - m));
    }

    /// <summary>
    /// Returns the z component of (b-a)×(c-b): its sign gives the turn direction at b, and it is
    /// zero when the three points are collinear.
    /// </summary>
    public static double CrossProduct(DocPoint a, DocPoint b, DocPoint c)
    {
        double ax = b.X - a.X, ay = b.Y - a.Y;
        double bx = c.X - b.X, by = c.Y - b.Y;
        return ax * by - ay * bx;
    }

    internal static DocPoint Clamp(DocPoint p) => new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));

    public DocumentQuad Clamped => new(Clamp(TopLeft), Clamp(TopRight), Clamp(BottomRight), Clamp(BottomLeft));

    public bool IsConvex
    {
        get
        {
            DocPoint[] v = [TopLeft, TopRight, BottomRight, BottomLeft];
            int pos = 0, neg = 0;
            for (int i = 0; i < 4; i++)
            {
                // Convex only if all four corner turns share one sign beyond a 1e-4 tolerance; a
                // near-zero turn counts toward neither sign, so a degenerate corner fails the
                // test.
                double cp = CrossProduct(v[i], v[(i + 1) % 4], v[(i + 2) % 4]);
                if (cp > 1e-4) pos++;
                else if (cp < -1e-4) neg++;
            }
            return pos == 4 || neg == 4;
        }
    }

    public double AreaRatio
    {
        get
        {
            DocPoint[] v = [TopLeft, TopRight, BottomRight, BottomLeft];
            double sum = 0;
            // Shoelace formula: FullImage sums to 2 and halves to 1, so for corners inside the
            // image the result is the fraction of the image covered.
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                sum += v[i].X * v[j].Y;
                sum -= v[j].X * v[i].Y;
            }
            return Math.Abs(sum) / 2.0;
        }
    }

    public double AspectRatio
    {
        get
        {
            double topW = Math.Sqrt((TopRight.X - TopLeft.X) * (TopRight.X - TopLeft.X) + (TopRight.Y - TopLeft.Y) * (TopRight.Y - TopLeft.Y));
            double leftH = Math.Sqrt((BottomLeft.X - TopLeft.X) * (BottomLeft.X - TopLeft.X) + (BottomLeft.Y - TopLeft.Y) * (BottomLeft.Y - TopLeft.Y));
            // Divides the top edge length by the left edge length, returning 0 when the left edge
            // has zero length.
            return leftH <= 0 ? 0 : topW / leftH;
        }
    }

    public double BboxWidth => Math.Max(TopRight.X, BottomRight.X) - Math.Min(TopLeft.X, BottomLeft.X);
    public double BboxHeight => Math.Max(BottomLeft.Y, BottomRight.Y) - Math.Min(TopLeft.Y, TopRight.Y);

    public double CenterDist
    {
        get
        {
            // Uses the bounding-box midpoint, unlike CentroidDist, which averages the four
            // corners; both measure the distance from the image center (0.5,0.5).
            double cx = (Math.Min(TopLeft.X, BottomLeft.X) + Math.Max(TopRight.X, BottomRight.X)) / 2.0;
            double cy = (Math.Min(TopLeft.Y, TopRight.Y) + Math.Max(BottomLeft.Y, BottomRight.Y)) / 2.0;
            return Math.Sqrt((cx - 0.5) * (cx - 0.5) + (cy - 0.5) * (cy - 0.5));
        }
    }

    public double CentroidDist
    {
        get
        {
            double cx = (TopLeft.X + TopRight.X + BottomRight.X + BottomLeft.X) / 4.0;
            double cy = (TopLeft.Y + TopRight.Y + BottomRight.Y + BottomLeft.Y) / 4.0;
            return Math.Sqrt((cx - 0.5) * (cx - 0.5) + (cy - 0.5) * (cy - 0.5));
        }
    }

    /// <summary>
    /// DefaultInset() has area 0.88² ≈ 0.7744 and center distance 0, giving a score of about 1.549;
    /// each unit of center offset costs twice what a unit of area adds.
    /// </summary>
    public double Score => AreaRatio * 2.0 - CenterDist * 4.0;

    public DocPoint[] Vertices() => [TopLeft, TopRight, BottomRight, BottomLeft];

    /// <summary>
    /// InvariantCulture keeps a period as the decimal separator in every locale, with four decimals
    /// per coordinate.
    /// </summary>
    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "Quad(tl={0:F4},{1:F4} tr={2:F4},{3:F4} br={4:F4},{5:F4} bl={6:F4},{7:F4})",
            TopLeft.X, TopLeft.Y, TopRight.X, TopRight.Y, BottomRight.X, BottomRight.Y, BottomLeft.X, BottomLeft.Y);
}
