/*
 * Tests the document scan path from corner detection through straightening and filtering, and its
 * helpers on hand-built data. Photos are drawn as a light quadrilateral with known corners on a
 * dark desk, so detected corners and output sizes can be checked within a tolerance. Other tests
 * feed hull points, large gray buffers and small ARGB arrays to check ring closing, segmentation,
 * Otsu thresholds, page cropping and rotation, the four filters and degenerate homographies.
 */
using AIFileAssistant.Core.DocumentScan;
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class DocumentScanTests
{
    /// <summary>A photo of a light, slightly tilted sheet (about 231 × 191 px) on a dark desk.</summary>
    private static string Photo(string path) =>
        Pictures.Draw(path, 400, 300, new SKColor(40, 40, 45), c =>
        {
            using var sheet = new SKPath();
            // Corners are drawn clockwise from the top-left, which is the order the detector test
            // expects back.
            sheet.MoveTo(90, 50);
            sheet.LineTo(320, 70);
            sheet.LineTo(300, 260);
            sheet.LineTo(70, 240);
            sheet.Close();
            using var paint = new SKPaint { Color = new SKColor(235, 235, 225), IsAntialias = true };
            c.DrawPath(sheet, paint);
        });

    [Fact]
    public void ProcessOne_DetectsTheSheet_AndWritesItStraightened()
    {
        using var dir = new TempDir();
        var photo = Photo(dir.File("receipt.png"));

        var result = new DocumentScanBatchService().ProcessOne(photo, dir.Path, DocumentFilterMode.Original);

        Assert.True(result.Success, result.Error);
        Assert.True(result.Detected);
        Assert.Equal(dir.File("receipt_corrected.png"), result.OutputPath);
        using var corrected = Pictures.Open(result.OutputPath);
        Assert.InRange(corrected.Width, 215, 245);
        Assert.InRange(corrected.Height, 175, 205);
        Assert.True(corrected.GetPixel(corrected.Width / 2, corrected.Height / 2).Red > 200);
        // The desk's red channel is 40, so a bright pixel near the corner (10, 10) shows the crop
        // lies inside the sheet rather than keeping desk around it.
        Assert.True(corrected.GetPixel(10, 10).Red > 150);
    }

    [Fact]
    public void ProcessOne_WithoutPaperWritesTheFilteredOriginal_AndFailsOnUnreadableFiles()
    {
        using var dir = new TempDir();
        var blank = Pictures.Draw(dir.File("blank.png"), 120, 90, new SKColor(90, 60, 30));
        File.WriteAllText(dir.File("broken.png"), "not a picture");
        var service = new DocumentScanBatchService();

        // A plain brown picture has no sheet to find. It must still succeed with Detected false,
        // be written at its full 120 × 90 size and come out gray.
        var plain = service.ProcessOne(blank, dir.Path, DocumentFilterMode.Grayscale);
        // A text file with a .png name must give a failed result with an error message instead of
        // throwing.
        var broken = service.ProcessOne(dir.File("broken.png"), dir.Path, DocumentFilterMode.Original);

        Assert.True(plain.Success);
        Assert.False(plain.Detected);
        using var gray = Pictures.Open(plain.OutputPath);
        Assert.Equal((120, 90), (gray.Width, gray.Height));
        var pixel = gray.GetPixel(60, 45);
        Assert.Equal(pixel.Red, pixel.Blue);
        Assert.False(broken.Success);
        Assert.False(broken.Detected);
        Assert.NotNull(broken.Error);
    }

    [Theory]
    [InlineData(ScanMode.Document)]
    [InlineData(ScanMode.Page)]
    public void Detector_FindsTheSheetCornersInBothModes(ScanMode mode)
    {
        using var dir = new TempDir();
        var image = ScanImageCodec.LoadRgb(Photo(dir.File("photo.png")));

        var quad = DocumentRectangleDetector.Detect(image.Argb, image.Width, image.Height, mode);

        Assert.NotNull(quad);
        // Detect returns a quad in 0–1 coordinates; QuadToPixels scales it back so each corner can
        // be compared with the drawn one within 12 px.
        var corners = QuadMapper.QuadToPixels(quad, image.Width, image.Height);
        var expected = new[] { (90.0, 50.0), (320.0, 70.0), (300.0, 260.0), (70.0, 240.0) };
        for (var i = 0; i < 4; i++)
        {
            Assert.InRange(corners[i].X, expected[i].Item1 - 12, expected[i].Item1 + 12);
            Assert.InRange(corners[i].Y, expected[i].Item2 - 12, expected[i].Item2 + 12);
        }
    }

    [Fact]
    public void QuadFromHull_ClosesTheRing_WhenItsEndsMeetNearACorner()
    {
        // Convex hulls start at the leftmost point; the last point, (0.11, 0.52), lies close beside it.
        var hull = new List<Point2D> { new(0.1, 0.5), new(0.5, 0.1), new(0.9, 0.5), new(0.5, 0.9), new(0.11, 0.52) };

        // The fifth point lies about 0.022 from the first. The expected quad drops it and keeps
        // the four diamond corners, compared after sorting, so neither the starting vertex nor the
        // direction is asserted.
        var quad = PolygonGeometry.QuadFromHull(hull, 0.02);

        Assert.NotNull(quad);
        Assert.Equal(new DocPoint[] { new(0.1, 0.5), new(0.5, 0.1), new(0.9, 0.5), new(0.5, 0.9) }.OrderBy(p => (p.X, p.Y)),
            quad.Vertices().OrderBy(p => (p.X, p.Y)));
    }

    [Fact]
    public void SegmentationPass_HullCoversALargeRegionWhole()
    {
        // A 1200 × 850 page in a 1400 × 1050 frame, the largest working image the detector uses.
        var pixels = new float[1400 * 1050];
        // Pixels in columns 100–1299 and rows 100–949 are bright, which gives a region 1200/1400 ≈
        // 0.857 wide and 850/1050 ≈ 0.810 high, as the bounding-box ranges below bracket.
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = i % 1400 is >= 100 and < 1300 && i / 1400 is >= 100 and < 950 ? 220 : 30;

        var largest = QuadrangleExtractor.SegmentationPass(new GrayImage(1400, 1050, pixels))[0];

        Assert.InRange(largest.BboxWidth, 0.84, 0.87);
        Assert.InRange(largest.BboxHeight, 0.79, 0.82);
    }

    [Fact]
    public void GrayImage_OtsuOnAHugeBrightImage_AndProfileOfABandAtTheBottomEdge()
    {
        var pixels = new float[3000 * 3000];
        Array.Fill(pixels, 255f);
        // Of 9,000,000 pixels, 250,000 are 40, 250,000 are 200 and the rest are 255; Otsu must
        // still settle on 40.
        Array.Fill(pixels, 40f, 0, 250_000);
        Array.Fill(pixels, 200f, 250_000, 250_000);
        // A band from y 0.999 to 1 is far thinner than one row of a 10 × 10 image, and its column
        // profile is expected to be null.
        var bottom = new DocumentQuad(new(0, 0.999), new(1, 0.999), new(1, 1), new(0, 1));

        Assert.Equal(40, new GrayImage(3000, 3000, pixels).OtsuThreshold());
        Assert.Null(new GrayImage(10, 10, new float[100]).ColumnStdProfile(bottom));
    }

    [Fact]
    public void Page_ReprocessAndRotateClockwise()
    {
        // Each pixel is opaque with red = column × 6 (0 to 234), no green and blue 0x80, so
        // columns can be told apart after cropping and rotating.
        var image = new RgbImage(40, 20, Enumerable.Range(0, 800).Select(i => unchecked((int)0xFF000000) | (i % 40 * 6 << 16) | 0x80).ToArray());
        var page = new ScannedDocumentPage(image);
        // This is the normalized quad (0, 0)–(0.5, 1), the left 20 × 20 half of the 40 × 20 image.
        var half = QuadMapper.RectToQuad(0, 0, 20, 20, 40, 20);

        var cropped = page.Reprocess(half, DocumentFilterMode.BlackAndWhite);
        var rotated = cropped.RotatedClockwise();

        Assert.Equal((20, 20), (cropped.ProcessedImage.Width, cropped.ProcessedImage.Height));
        // Reprocess returns a new page and leaves the source page's processed image as the same
        // instance.
        Assert.Same(image, page.ProcessedImage);
        Assert.Equal((20, 40), (rotated.RawImage.Width, rotated.RawImage.Height));
        // Turning clockwise sends the raw image's bottom-left pixel (row 19, column 0, index 19 ×
        // 40) to the top-left. The quad's left half becomes the top half, (0, 0)–(1, 0.5), and the
        // page Id is kept.
        Assert.Equal(image.Argb[19 * 40], rotated.RawImage.Argb[0]);
        Assert.Equal(cropped.Id, rotated.Id);
        Assert.Equal(new DocumentQuad(new(0, 0), new(1, 0), new(1, 0.5), new(0, 0.5)), rotated.Quad);
    }

    [Theory]
    [InlineData(DocumentFilterMode.Original)]
    [InlineData(DocumentFilterMode.Enhanced)]
    [InlineData(DocumentFilterMode.BlackAndWhite)]
    [InlineData(DocumentFilterMode.Grayscale)]
    public void ApplyFilter_EachMode(DocumentFilterMode mode)
    {
        // Index 14 is row 2, column 2 of the 6 × 6 image, an interior pixel.
        var image = RgbImage.Solid(6, 6, unchecked((int)0xFF_C8_64_32)); // (200, 100, 50)

        var filtered = DocumentPerspectiveTransformer.ApplyFilter(mode, image);
        var c = filtered.Argb[14];
        var (r, g, b) = ((c >> 16) & 0xFF, (c >> 8) & 0xFF, c & 0xFF);

        switch (mode)
        {
            case DocumentFilterMode.Original:
                Assert.Same(image, filtered);
                break;
            case DocumentFilterMode.Enhanced:
                Assert.True(r > 200 && b < 50, $"{r},{g},{b}");
                break;
            default:
                Assert.True(r == g && g == b);
                Assert.Equal(mode == DocumentFilterMode.BlackAndWhite ? 141 : 123, r); // luma 124
                break;
        }
        Assert.Equal(unchecked((int)0xFF_C8_64_32), image.Argb[14]);
    }

    [Fact]
    public void ApplyFilter_EnhancedSharpensAnEdge()
    {
        // Columns 0–2 hold 0x50 and columns 3–5 hold 0xA0. In row 2, indices 14 and 15 sit on
        // either side of the edge, while 12 and 17 lie away from it.
        var argb = Enumerable.Range(0, 36).Select(i => i % 6 < 3 ? unchecked((int)0xFF_50_50_50) : unchecked((int)0xFF_A0_A0_A0)).ToArray();

        var filtered = DocumentPerspectiveTransformer.ApplyFilter(DocumentFilterMode.Enhanced, new RgbImage(6, 6, argb)).Argb;

        Assert.True((filtered[15] & 0xFF) > (filtered[17] & 0xFF), "the bright side of the edge should stand out");
        Assert.True((filtered[14] & 0xFF) < (filtered[12] & 0xFF), "the dark side of the edge should sink");
    }

    [Fact]
    public void Homography_DegenerateQuadsGiveNull()
    {
        var square = new List<Point2D> { new(0, 0), new(1, 0), new(1, 1), new(0, 1) };
        var line = new List<Point2D> { new(0, 0), new(1, 1), new(2, 2), new(3, 3) };

        // Mapping a square to itself is solvable, while four collinear target points must give
        // null; Transform likewise gives null when all four corners coincide.
        Assert.NotNull(DocumentPerspectiveTransformer.SolveQuadToQuadHomography(square, square));
        Assert.Null(DocumentPerspectiveTransformer.SolveQuadToQuadHomography(square, line));
        Assert.Null(DocumentPerspectiveTransformer.Transform(RgbImage.Solid(10, 10, -1), new DocumentQuad(new(0.5, 0.5), new(0.5, 0.5), new(0.5, 0.5), new(0.5, 0.5))));
    }
}
