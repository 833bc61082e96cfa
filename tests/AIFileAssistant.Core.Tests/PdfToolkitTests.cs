/*
 * Tests the PDF toolkit service end to end: building PDFs from images, inspecting them, merging,
 * splitting, reorganizing, watermarking and password handling, plus the pure page-range and
 * rotation helpers. Most tests start from a three-page PDF that the service itself builds from
 * images of distinct widths, then read the result back with PdfSharp to check page order and size.
 * Expected error strings are compared verbatim, so changing the service's messages breaks these
 * tests.
 */
using AIFileAssistant.Core.Services;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class PdfToolkitTests
{
    private readonly PdfToolkitService _service = new();

    /// <summary>A three-page PDF made by the service: pages 72, 144 and 216 pt wide, so each is recognisable.</summary>
    private string ThreePages(TempDir dir, string name = "doc.pdf")
    {
        // The images are 96, 192 and 288 px wide and come out as pages of 72, 144 and 216 pt, a
        // factor of 0.75 pt per pixel; the same factor turns the 200×100 photo below into a 150×75
        // pt page.
        var images = new[] { 96, 192, 288 }.Select(w => Pictures.Draw(dir.File($"w{w}.png"), w, 48, SKColors.SteelBlue)).ToList();
        return _service.ImageToPdf(images, dir.File(name)).OutputPath!;
    }

    /// <summary>
    /// Opens in Import mode and rounds each width to whole points, so the widths act as page
    /// identifiers in order.
    /// </summary>
    private static double[] PageWidths(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => Math.Round(p.Width.Point)).ToArray();
    }

    [Fact]
    public void ImageToPdf_FitImageAndA4_ThenInspect()
    {
        using var dir = new TempDir();
        var jpeg = Pictures.Draw(dir.File("photo.jpg"), 200, 100, SKColors.Tomato, null, SKEncodedImageFormat.Jpeg, 90);

        // The missing PNG is listed first: the test expects it to be skipped while the JPEG still
        // yields one page, whereas a list holding only missing files must fail.
        var fit = _service.ImageToPdf([dir.File("missing.png"), jpeg], dir.File("fit.pdf"));
        // The "out" subfolder does not exist beforehand, so this also checks that the service
        // creates the output folder; the A4 preset gives 595.28 × 841.89 pt pages regardless of
        // image size.
        var a4 = _service.ImageToPdf([jpeg, jpeg], dir.File("out/a4.pdf"), PdfPagePreset.A4);
        var none = _service.ImageToPdf([dir.File("missing.png")], dir.File("none.pdf"));

        Assert.True(fit.Success, fit.Error);
        Assert.Equal(new PdfDocumentInfo(1, 150, 75, false), PdfToolkitService.Inspect(fit.OutputPath!));
        var info = PdfToolkitService.Inspect(a4.OutputPath!);
        Assert.Equal((2, 595.28, 841.89), (info.PageCount, Math.Round(info.FirstPageWidthPt, 2), Math.Round(info.FirstPageHeightPt, 2)));
        Assert.False(none.Success);
        Assert.False(PdfToolkitService.IsPasswordProtected(a4.OutputPath!));
    }

    [Fact]
    public void Merge_JoinsInOrder_AndNeedsTwoInputs()
    {
        using var dir = new TempDir();
        var doc = ThreePages(dir);

        // Merging the same file twice must keep input order, giving widths 72, 144, 216 repeated,
        // and a single input is refused with that exact message.
        var merged = _service.Merge([doc, doc], dir.File("merged.pdf"));
        var single = _service.Merge([doc], dir.File("single.pdf"));

        Assert.Equal(6, merged.PageCount);
        Assert.Equal(new double[] { 72, 144, 216, 72, 144, 216 }, PageWidths(merged.OutputPath!));
        Assert.False(single.Success);
        Assert.Equal("至少需要两个 PDF 才能合并。", single.Error);
    }

    [Fact]
    public void Split_BySegmentsAndByPage()
    {
        using var dir = new TempDir();
        var doc = ThreePages(dir);

        // The full-width comma must be accepted as a separator; each segment becomes its own file
        // named after the source and the segment, such as doc_p2-3.pdf, inside a folder the
        // service must create.
        var segments = _service.Split(doc, "1，2-3", dir.File("parts"));
        var all = _service.Split(doc, "all", dir.File("pages"));
        // Page 4 of a three-page file yields one failed result rather than an exception.
        var bad = _service.Split(doc, "4", dir.File("bad"));
        // An em dash with spaces around it is read like "2-3".
        var spaced = _service.Split(doc, "2 — 3", dir.File("spaced"));

        Assert.Equal(new[] { dir.File("parts/doc_p1.pdf"), dir.File("parts/doc_p2-3.pdf") }, segments.Select(r => r.OutputPath));
        Assert.Equal(new double[] { 144, 216 }, PageWidths(segments[1].OutputPath!));
        Assert.Equal(3, all.Count);
        Assert.Equal(new double[] { 216 }, PageWidths(dir.File("pages/doc_p3.pdf")));
        Assert.False(Assert.Single(bad).Success);
        Assert.Equal(dir.File("spaced/doc_p2-3.pdf"), Assert.Single(spaced).OutputPath);
    }

    [Fact]
    public void Organize_ReordersDeletesAndRotates_AndRejectsUnknownPages()
    {
        using var dir = new TempDir();
        var doc = ThreePages(dir);

        // Page 3 appears twice and page 2 not at all, so organizing both duplicates and drops
        // pages; -90 is normalized to 270, and Width stays unrotated, which is why the widths read
        // 216, 72, 216.
        var organized = _service.Organize(doc, [new(3), new(1, 90), new(3, -90)], dir.File("organized.pdf"));
        var outOfRange = _service.Organize(doc, [new(1), new(4)], dir.File("bad.pdf"));

        Assert.True(organized.Success, organized.Error);
        Assert.Equal(new double[] { 216, 72, 216 }, PageWidths(organized.OutputPath!));
        using (var result = PdfReader.Open(organized.OutputPath!, PdfDocumentOpenMode.Import))
            Assert.Equal(new[] { 0, 90, 270 }, result.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate));
        Assert.False(outOfRange.Success);
        // A rejected plan, here page 4, must leave no output file behind, and an empty plan is
        // rejected too.
        Assert.False(File.Exists(dir.File("bad.pdf")));
        Assert.False(_service.Organize(doc, [], dir.File("empty.pdf")).Success);
    }

    /// <summary>
    /// Angles round down to a quarter turn after wrapping into 0–359: 100 becomes 90, 359 becomes
    /// 270, 450 wraps to 90 and -90 to 270.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(-90, 270)]
    [InlineData(450, 90)]
    [InlineData(100, 90)]
    [InlineData(359, 270)]
    public void NormalizeRotation_ToQuarterTurns(int degrees, int expected) =>
        Assert.Equal(expected, PdfToolkitService.NormalizeRotation(degrees));

    [Fact]
    public void ApplyWatermark_KeepsThePages()
    {
        using var dir = new TempDir();
        var doc = ThreePages(dir);
        var mark = File.ReadAllBytes(Pictures.Draw(dir.File("mark.png"), 20, 10, SKColors.Red));

        var marked = _service.ApplyWatermark(doc, mark, PdfWatermarkLayout.Tile, 0.3, dir.File("marked.pdf"));

        Assert.True(marked.Success, marked.Error);
        Assert.Equal(new double[] { 72, 144, 216 }, PageWidths(marked.OutputPath!));
        // A larger output file is the evidence that the mark was embedded, while page count and
        // widths stay unchanged; empty image bytes must fail.
        Assert.True(new FileInfo(marked.OutputPath!).Length > new FileInfo(doc).Length);
        Assert.False(_service.ApplyWatermark(doc, [], PdfWatermarkLayout.Center, 0.3, dir.File("none.pdf")).Success);
    }

    [Fact]
    public void Passwords_SetThenRemove()
    {
        using var dir = new TempDir();
        var doc = ThreePages(dir);

        // Sets an open password containing non-ASCII characters and passes null as the third
        // argument; a wrong password must give the exact encrypted-document message, the right one
        // must yield an unprotected three-page copy.
        var locked = _service.SetPassword(doc, "秘密123", null, dir.File("locked.pdf"));
        var wrong = _service.RemovePassword(locked.OutputPath!, "wrong", dir.File("wrong.pdf"));
        var opened = _service.RemovePassword(locked.OutputPath!, "秘密123", dir.File("opened.pdf"));

        Assert.True(locked.Success, locked.Error);
        Assert.True(PdfToolkitService.IsPasswordProtected(locked.OutputPath!));
        Assert.Equal("该文档已加密，请提供正确的打开密码。", wrong.Error);
        Assert.True(opened.Success, opened.Error);
        Assert.False(PdfToolkitService.IsPasswordProtected(opened.OutputPath!));
        Assert.Equal(3, PdfToolkitService.Inspect(opened.OutputPath!).PageCount);
        // An empty password is refused.
        Assert.False(_service.SetPassword(doc, "", null, dir.File("x.pdf")).Success);
    }

    /// <summary>
    /// With 10 pages, an open start means page 1 and an open end or "end" means page 10; full-width
    /// commas, semicolons and dashes as well as spaces act as separators, and whitespace alone
    /// selects every page.
    /// </summary>
    [Theory]
    [InlineData("1,3,5-8", new[] { 1, 3, 5, 6, 7, 8 })]
    [InlineData("5-", new[] { 5, 6, 7, 8, 9, 10 })]
    [InlineData("-3", new[] { 1, 2, 3 })]
    [InlineData("8-end", new[] { 8, 9, 10 })]
    [InlineData("1，2；4—5 9", new[] { 1, 2, 4, 5, 9 })]
    [InlineData("2 - 4, 7", new[] { 2, 3, 4, 7 })]
    [InlineData(" ", new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 })]
    public void ParsePageRange_Accepts(string expression, int[] pages) =>
        Assert.Equal(pages, PdfToolkitService.ParsePageRange(expression, 10));

    /// <summary>
    /// Page 0, pages past the total, reversed ranges, two dashes, non-numbers and separators with
    /// no numbers all throw FormatException.
    /// </summary>
    [Theory]
    [InlineData("0")]
    [InlineData("11")]
    [InlineData("5-3")]
    [InlineData("1-2-3")]
    [InlineData("x")]
    [InlineData(",,,")]
    public void ParsePageRange_Rejects(string expression) =>
        Assert.Throws<FormatException>(() => PdfToolkitService.ParsePageRange(expression, 10));
}
