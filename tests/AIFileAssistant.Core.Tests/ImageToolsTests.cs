/*
 * Tests the image tools on small pictures drawn into temporary folders. It covers format
 * conversion, compression, resizing, stitching, watermarking, metadata reading and stripping, icon
 * generation with the ICO writer, and redaction. Most tests check output names and sizes and
 * sample exact pixels of the written files. Size arithmetic and the ICO layout are checked
 * directly through static helpers.
 */
using AIFileAssistant.Core.Services;
using AIFileAssistant.Core.Utils;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

public class ImageToolsTests
{
    private readonly ImagePipelineService _service = new();

    /// <summary>Vertical stripes of changing colour, so any blur or mosaic shows.</summary>
    private static string Stripes(string path, int width, int height) =>
        Pictures.Draw(path, width, height, SKColors.White, c =>
        {
            // Every 4 px a 2 px coloured stripe is drawn, leaving 2 px of white. The byte casts
            // wrap for larger x, so neighbouring stripes differ in colour.
            for (var x = 0; x < width; x += 4)
                Pictures.Rect(c, new SKColor((byte)(x * 7), (byte)(255 - x * 3), (byte)(x % 2 * 200)), x, 0, x + 2, height);
        });

    [Theory]
    [InlineData(ImageTargetFormat.Jpeg, ".jpg")]
    [InlineData(ImageTargetFormat.Png, ".png")]
    [InlineData(ImageTargetFormat.Webp, ".webp")]
    [InlineData(ImageTargetFormat.Bmp, ".bmp")]
    public async Task ConvertAsync_WritesEachFormatAtTheSameSize(ImageTargetFormat format, string extension)
    {
        using var dir = new TempDir();
        var input = Stripes(dir.File("in.png"), 40, 30);

        var result = Assert.Single(await _service.ConvertAsync([input], format, 90, dir.File("out")));

        Assert.True(result.Success, result.Error);
        // Output goes to the out subfolder as name_converted plus the format's extension, and the
        // encoded format's enum name must equal the target format's name.
        Assert.Equal(dir.File("out/in_converted" + extension), result.OutputPath);
        using var codec = SKCodec.Create(result.OutputPath);
        Assert.Equal(Enum.Parse<SKEncodedImageFormat>(format.ToString()), codec.EncodedFormat);
        Assert.Equal((40, 30), (codec.Info.Width, codec.Info.Height));
        using var before = Pictures.Open(input);
        using var after = Pictures.Open(result.OutputPath);
        // Only the lossless formats are compared pixel for pixel; x = 9 falls on a coloured
        // stripe.
        if (extension is ".png" or ".bmp") Assert.Equal(before.GetPixel(9, 5), after.GetPixel(9, 5));
    }

    [Theory]
    [InlineData(ImageTargetFormat.Jpeg, 0xFF)]
    [InlineData(ImageTargetFormat.Bmp, 0xFF)]
    [InlineData(ImageTargetFormat.Png, 0)]
    public async Task ConvertAsync_LaysTransparencyOnWhiteOnlyForFormatsWithoutAlpha(ImageTargetFormat format, byte cornerAlpha)
    {
        using var dir = new TempDir();
        var input = Pictures.Draw(dir.File("logo.png"), 20, 20, SKColors.Transparent, c => Pictures.Rect(c, SKColors.Red, 5, 5, 15, 15));

        var result = Assert.Single(await _service.ConvertAsync([input], format, 95, dir.Path));

        using var converted = Pictures.Open(result.OutputPath);
        var corner = converted.GetPixel(0, 0);
        // JPEG and BMP output must be opaque, with a near-white corner where the source was
        // transparent, while PNG keeps alpha 0. The red centre survives in all three.
        Assert.Equal(cornerAlpha, corner.Alpha);
        if (cornerAlpha == 0xFF) Assert.True(corner.Red > 245 && corner.Green > 245 && corner.Blue > 245, corner.ToString());
        Assert.True(converted.GetPixel(10, 10).Red > 240);
    }

    [Fact]
    public async Task CompressAsync_ShrinksAndLimitsTheLongEdge_ButNeverGrowsAFileItKeepsAsIs()
    {
        using var dir = new TempDir();
        var random = new Random(7);
        // The seeded Random makes the 4,000 rectangles repeat from run to run. Both Noisy calls
        // draw from the same generator, so the two pictures differ.
        string Noisy(string name, int width, int height, int quality) => Pictures.Draw(dir.File(name), width, height, SKColors.Gray, c =>
        {
            for (var i = 0; i < 4000; i++)
                Pictures.Rect(c, new SKColor((uint)random.Next() | 0xFF000000), random.Next(width), random.Next(height), random.Next(width), random.Next(height));
        }, SKEncodedImageFormat.Jpeg, quality);
        var noisy = Noisy("noisy.jpg", 400, 300, 100);
        // A flat picture already at quality 5 is expected to be copied unchanged under its
        // compressed name.
        var flat = Pictures.Draw(dir.File("flat.jpg"), 64, 64, SKColors.Teal, null, SKEncodedImageFormat.Jpeg, 5);
        var coarse = Noisy("coarse.jpg", 300, 300, 5); // re-encoded at 200 × 200, it comes out larger
        var gif = dir.File("checkers.gif");
        // Runs ffmpeg to make a 200 × 150 one-pixel checkerboard GIF, so this test needs ffmpeg on
        // the path.
        Command.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=white:s=200x150,format=gray,geq=lum='255*mod(X+Y\\,2)'", "-frames:v", "1", gif);

        // The call uses quality 40 with a 200 px long-edge limit. The 400 × 300 picture becomes
        // 200 × 150, the 300 × 300 one becomes 200 × 200, and the GIF is re-encoded as JPEG, shown
        // by the FF D8 start-of-image bytes.
        var results = await _service.CompressAsync([noisy, flat, coarse, gif], 40, 200, dir.File("out"));

        Assert.True(results[0].OutputBytes < results[0].InputBytes);
        Assert.Equal((200, 150), (results[0].Width, results[0].Height));
        Assert.Equal(dir.File("out/flat_compressed.jpg"), results[1].OutputPath);
        Assert.Equal(File.ReadAllBytes(flat), File.ReadAllBytes(results[1].OutputPath));
        Assert.Equal((200, 200), (results[2].Width, results[2].Height));
        Assert.Equal(dir.File("out/checkers_compressed.jpg"), results[3].OutputPath);
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(results[3].OutputPath)[..2]);
    }

    /// <summary>
    /// Each row uses a 4000 × 3000 source. 25 percent gives 1000 × 750, and 0 percent gives 40 ×
    /// 30, the same as 1 percent. Width 1000 without keeping aspect leaves the height at 3000, and
    /// a long edge of 5000 keeps the original size instead of enlarging.
    /// </summary>
    [Theory]
    [InlineData(ImageResizeMode.Percent, 25, true, 1000, 750)]
    [InlineData(ImageResizeMode.Percent, 0, true, 40, 30)]
    [InlineData(ImageResizeMode.Width, 1000, true, 1000, 750)]
    [InlineData(ImageResizeMode.Width, 1000, false, 1000, 3000)]
    [InlineData(ImageResizeMode.Height, 300, true, 400, 300)]
    [InlineData(ImageResizeMode.LongEdge, 1000, true, 1000, 750)]
    [InlineData(ImageResizeMode.LongEdge, 5000, true, 4000, 3000)]
    public void ComputeTargetSize_ForEachMode(ImageResizeMode mode, double value, bool keepAspect, int width, int height) =>
        Assert.Equal((width, height), ImagePipelineService.ComputeTargetSize(4000, 3000, mode, value, keepAspect));

    [Fact]
    public async Task ResizeAsync_WritesTheComputedSize()
    {
        using var dir = new TempDir();
        var input = Stripes(dir.File("in.png"), 40, 30);

        // Width 20 with aspect kept turns 40 × 30 into 20 × 15, written as name_resized.png.
        var result = Assert.Single(await _service.ResizeAsync([input], ImageResizeMode.Width, 20, true, dir.Path));

        Assert.Equal(dir.File("in_resized.png"), result.OutputPath);
        using var resized = Pictures.Open(result.OutputPath);
        Assert.Equal((20, 15), (resized.Width, resized.Height));
    }

    [Fact]
    public async Task StitchAsync_JoinsWithGapsEitherWay_AndFailsOnNoImages()
    {
        using var dir = new TempDir();
        var red = Pictures.Draw(dir.File("red.png"), 40, 30, SKColors.Red);
        var blue = Pictures.Draw(dir.File("blue.png"), 20, 10, SKColors.Blue);

        // Vertically the canvas is as wide as the widest picture, 40, and 30 + 5 + 10 = 45 high.
        // Horizontally it is 40 + 5 + 20 = 65 wide and 30 high.
        var vertical = await _service.StitchAsync([red, blue], StitchDirection.Vertical, 5, SKColors.Lime, dir.File("v.png"));
        var horizontal = await _service.StitchAsync([red, blue], StitchDirection.Horizontal, 5, SKColors.Lime, dir.File("h.png"));
        // With no inputs the result fails and no file is written.
        var none = await _service.StitchAsync([], StitchDirection.Vertical, 5, SKColors.Lime, dir.File("none.png"));

        Assert.Equal((40, 45), (vertical.Width, vertical.Height));
        Assert.Equal((65, 30), (horizontal.Width, horizontal.Height));
        using var v = Pictures.Open(vertical.OutputPath);
        // Rows 30–34 are the lime gap. The 20 px blue picture is centred in the 40 px width, so
        // (20, 40) is blue while (2, 40) beside it shows the gap colour.
        Assert.Equal(SKColors.Red, v.GetPixel(20, 10));
        Assert.Equal(SKColors.Lime, v.GetPixel(20, 32));
        Assert.Equal(SKColors.Blue, v.GetPixel(20, 40));
        Assert.Equal(SKColors.Lime, v.GetPixel(2, 40));
        Assert.False(none.Success);
        Assert.False(File.Exists(dir.File("none.png")));
    }

    [Fact]
    public async Task ApplyWatermarkAsync_DrawsTheMarkWhereItBelongs()
    {
        using var dir = new TempDir();
        var input = Pictures.Draw(dir.File("photo.png"), 200, 200, SKColors.White);
        var mark = File.ReadAllBytes(Pictures.Draw(dir.File("mark.png"), 40, 40, SKColors.Red));

        // A 40 × 40 red mark at full opacity in the bottom-right of a 200 × 200 picture must cover
        // (150, 150), yet leave both (40, 40) and the very corner (190, 190) white.
        var result = Assert.Single(await _service.ApplyWatermarkAsync([input], mark, WatermarkPosition.BottomRight, 1f, dir.Path));

        using var marked = Pictures.Open(result.OutputPath);
        Assert.Equal(SKColors.Red, marked.GetPixel(150, 150));
        Assert.Equal(SKColors.White, marked.GetPixel(40, 40));
        Assert.Equal(SKColors.White, marked.GetPixel(190, 190));
    }

    [Fact]
    public async Task PrivacyMetadata_FoundInJpeg_AndStrippedByReencoding()
    {
        using var dir = new TempDir();
        var plain = File.ReadAllBytes(Pictures.Draw(dir.File("plain.jpg"), 32, 32, SKColors.Orange, null, SKEncodedImageFormat.Jpeg, 90));
        // An APP1 Exif segment after SOI: a little-endian TIFF header and one ImageDescription entry.
        byte[] tiff = [(byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x0E, 0x01, 2, 0, 9, 0, 0, 0, 26, 0, 0, 0, 0, 0, 0, 0,
                       .. "GPS data\0"u8];
        byte[] app1 = [.. "Exif\0\0"u8, .. tiff];
        // The APP1 segment is spliced in after SOI, and its big-endian length counts its own two
        // length bytes. plain[2..] drops the plain JPEG's own SOI.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2), .. app1, .. plain[2..]];
        File.WriteAllBytes(dir.File("camera.jpg"), jpeg);

        var found = ImagePipelineService.ReadPrivacyMetadata(dir.File("camera.jpg"));
        var result = Assert.Single(await _service.StripMetadataAsync([dir.File("camera.jpg")], dir.Path));

        // Three metadata hits are expected, among them one mentioning EXIF and one mentioning GPS;
        // the re-encoded camera_clean.jpg must have none.
        Assert.Equal(3, found.Count);
        Assert.Contains(found, h => h.Contains("EXIF"));
        Assert.Contains(found, h => h.Contains("GPS"));
        Assert.Equal(dir.File("camera_clean.jpg"), result.OutputPath);
        Assert.Empty(ImagePipelineService.ReadPrivacyMetadata(result.OutputPath));
    }

    [Fact]
    public async Task GenerateAppIconsAsync_WritesPngSizesAndAFavicon()
    {
        using var dir = new TempDir();
        // The 64 × 32 source is not square, so each square icon must keep a transparent corner
        // with purple at its centre.
        var source = Pictures.Draw(dir.File("logo.png"), 64, 32, SKColors.Purple);

        var written = await _service.GenerateAppIconsAsync(source, dir.File("icons"));

        // Besides one PNG per entry of IconSizes, a favicon.ico and apple-touch-icon-180.png are
        // written.
        Assert.Equal(ImagePipelineService.IconSizes.Length + 2, written.Count);
        foreach (var size in ImagePipelineService.IconSizes)
        {
            using var icon = Pictures.Open(dir.File($"icons/icon-{size}.png"));
            Assert.Equal((size, size), (icon.Width, icon.Height));
            Assert.Equal(SKColors.Transparent.Alpha, icon.GetPixel(0, 0).Alpha);
            Assert.Equal(SKColors.Purple, icon.GetPixel(size / 2, size / 2));
        }
        var ico = File.ReadAllBytes(dir.File("icons/favicon.ico"));
        Assert.True(IcoWriter.IsValidIco(ico, out var count));
        Assert.Equal(3, count);
        // After the 6-byte header each directory entry is 16 bytes long, so the width bytes of the
        // three entries sit at 6, 22 and 38.
        Assert.Equal(new byte[] { 16, 32, 48 }, new[] { ico[6], ico[22], ico[38] });
        Assert.True(File.Exists(dir.File("icons/apple-touch-icon-180.png")));
    }

    [Fact]
    public void IcoWriter_StoresLargeSizesAsZero_AndPointsAtEachPayload()
    {
        // A size of 256 does not fit in a byte and is stored as 0. The first payload starts after
        // the header and two entries, at 6 + 32 = 38, read from offset 18. The second starts at 38
        // + 3 = 41, read from offset 34, and the payloads follow in order.
        var ico = IcoWriter.Build([(256, [1, 2, 3]), (48, [4, 5])]);

        Assert.Equal((0, 0, 48), (ico[6], ico[7], ico[22]));
        Assert.Equal(6 + 2 * 16, BitConverter.ToInt32(ico, 18));
        Assert.Equal(6 + 2 * 16 + 3, BitConverter.ToInt32(ico, 34));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, ico[^5..]);
        // A six-byte header with nothing after it is rejected, and building from an empty list
        // throws.
        Assert.False(IcoWriter.IsValidIco([0, 0, 2, 0, 1, 0], out _));
        Assert.Throws<ArgumentException>(() => IcoWriter.Build([]));
    }

    [Theory]
    [InlineData(RedactionStyle.Solid)]
    [InlineData(RedactionStyle.Mosaic)]
    [InlineData(RedactionStyle.Blur)]
    public async Task Redaction_ChangesOnlyTheRegion(RedactionStyle style)
    {
        using var dir = new TempDir();
        var input = Stripes(dir.File("shot.png"), 100, 80);

        // Region (0.2, 0.25, 0.5, 0.5) on a 100 × 80 image covers x 20–70 and y 20–60. The sampled
        // inside points lie within that box, and the outside points (19, 40), (71, 40), (50, 15)
        // and (50, 61) border it, so nothing may change beyond the box.
        var result = Assert.Single(await new PrivacyRedactionService().ApplyAsync([input], [new RedactionRegion(0.2, 0.25, 0.5, 0.5)], style, 8, dir.Path));

        Assert.Equal(dir.File("shot_redacted.png"), result.OutputPath);
        using var before = Pictures.Open(input);
        using var after = Pictures.Open(result.OutputPath);
        var inside = Enumerable.Range(21, 48).SelectMany(x => Enumerable.Range(21, 38).Select(y => (x, y))).ToList();
        Assert.Contains(inside, p => before.GetPixel(p.x, p.y) != after.GetPixel(p.x, p.y));
        if (style == RedactionStyle.Solid) Assert.All(inside, p => Assert.Equal(SKColors.Black, after.GetPixel(p.x, p.y)));
        foreach (var (x, y) in new[] { (5, 5), (19, 40), (71, 40), (50, 15), (50, 61), (95, 75) })
            Assert.Equal(before.GetPixel(x, y), after.GetPixel(x, y));
    }

    [Fact]
    public async Task Redaction_PixelRectIsClipped_AndNoRegionsFails()
    {
        // On a 101 px width, left 0.1 × 101 = 10.1 becomes 10 and right 0.35 × 101 = 35.35 becomes
        // 36, so the rect grows outward. A region starting at 0.9 and spanning 0.5 is clipped at
        // the image's 100 × 80 edge.
        Assert.Equal(new SKRectI(10, 0, 36, 10), PrivacyRedactionService.ToPixelRect(new RedactionRegion(0.1, 0, 0.25, 0.1), 101, 100));
        Assert.Equal(new SKRectI(90, 72, 100, 80), PrivacyRedactionService.ToPixelRect(new RedactionRegion(0.9, 0.9, 0.5, 0.5), 100, 80));

        // With no regions, the single input still yields one failed result carrying the
        // no-selection message.
        var results = await new PrivacyRedactionService().ApplyAsync(["a.png"], [], RedactionStyle.Solid, 8, "unused");

        var failed = Assert.Single(results);
        Assert.False(failed.Success);
        Assert.Equal("还没有框选任何区域", failed.Error);
    }
}
