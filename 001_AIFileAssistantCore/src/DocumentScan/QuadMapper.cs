/*
 * Converts quad corners between fractions of an image's width and height and pixel coordinates of
 * a width × height image; pixel values are rounded, while rectangles come back unrounded.
 */
namespace AIFileAssistant.Core.DocumentScan;

/// <summary>Conversions between normalized quad geometry and source pixel coordinates.</summary>
public static class QuadMapper
{
    public static List<(double X, double Y)> QuadToPixels(DocumentQuad quad, int width, int height) =>
        quad.Vertices()
            .Select(p => (Math.Round(p.X * width), Math.Round(p.Y * height)))
            .ToList();

    /// <summary>
    /// Divides by the image size, so left 100 on width 400 gives 0.25; corners run (l,t), (r,t),
    /// (r,b), (l,b).
    /// </summary>
    public static DocumentQuad RectToQuad(double left, double top, double right, double bottom, int width, int height)
    {
        var l = left / width; var t = top / height;
        var r = right / width; var b = bottom / height;
        return new DocumentQuad(new DocPoint(l, t), new DocPoint(r, t), new DocPoint(r, b), new DocPoint(l, b));
    }
}
