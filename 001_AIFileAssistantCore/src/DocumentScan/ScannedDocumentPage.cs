namespace AIFileAssistant.Core.DocumentScan;

/// <summary>
/// One scanned sheet: the original frame, the four-corner region the user
/// confirmed, the enhancement filter and the resulting render.
/// </summary>
public sealed record ScannedDocumentPage(Guid Id, RgbImage RawImage, DocumentQuad Quad, DocumentFilterMode FilterMode, RgbImage ProcessedImage)
{
    /// <summary>
    /// A new page starts with the full-frame quad, the Original filter, and the raw image as its
    /// render.
    /// </summary>
    public ScannedDocumentPage(RgbImage image)
        : this(Guid.NewGuid(), image, DocumentQuad.FullImage, DocumentFilterMode.Original, image)
    {
    }

    public ScannedDocumentPage Reprocess(DocumentQuad? quad = null, DocumentFilterMode? filterMode = null)
    {
        // Null arguments keep the current value.
        var nextQuad = quad ?? Quad;
        var nextFilter = filterMode ?? FilterMode;
        // Falls back to the unwarped raw image when the transform returns null.
        var warped = DocumentPerspectiveTransformer.Transform(RawImage, nextQuad) ?? RawImage;
        return this with { Quad = nextQuad, FilterMode = nextFilter, ProcessedImage = DocumentPerspectiveTransformer.ApplyFilter(nextFilter, warped) };
    }

    /// <summary>
    /// Rotates the page 90° clockwise: pixel content through
    /// <see cref="DocumentPerspectiveTransformer.RotateClockwise"/> (raw and
    /// processed, so the filter invariant holds), the quad corners through the
    /// same mapping (x, y) → (1 − y, x).
    /// </summary>
    public ScannedDocumentPage RotatedClockwise()
    {
        var raw = DocumentPerspectiveTransformer.RotateClockwise(RawImage);
        var processed = DocumentPerspectiveTransformer.RotateClockwise(ProcessedImage);
        // Each new corner takes the rotated point of the corner before it, so TopLeft stays
        // top-left after rotation; for example, (0.2, 0.1) maps to (0.9, 0.2).
        var quad = new DocumentQuad(
            new DocPoint(1.0 - Quad.BottomLeft.Y, Quad.BottomLeft.X),
            new DocPoint(1.0 - Quad.TopLeft.Y, Quad.TopLeft.X),
            new DocPoint(1.0 - Quad.TopRight.Y, Quad.TopRight.X),
            new DocPoint(1.0 - Quad.BottomRight.Y, Quad.BottomRight.X));
        // The Id is kept, so the rotated page stays the same page.
        return new ScannedDocumentPage(Id, raw, quad, FilterMode, processed);
    }
}
