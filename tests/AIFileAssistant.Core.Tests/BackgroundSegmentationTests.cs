/*
 * Tests background removal, background fill and background replacement on one drawn subject
 * picture in a temporary folder. It also checks the failed result when the model file disappears
 * after construction, and the static mask helpers on hand-built arrays. Service tests read pixels
 * back from the written PNGs, while helper tests check resized mask values and alpha ramps
 * directly.
 */
using AIFileAssistant.Core.Services;
using SkiaSharp;

namespace AIFileAssistant.Core.Tests;

/// <summary>
/// Runs through ONNX Runtime on stubs/u2netp-standin.onnx, copied beside the tests as
/// models/u2netp.onnx: its mask is bright = foreground, so a white square on a dark ground is the subject.
/// </summary>
public class BackgroundSegmentationTests
{
    private static readonly SKColor Dark = new(20, 20, 20);

    /// <summary>
    /// The white rectangle spans x 30–70 and y 20–60 of a 100 × 80 image, so (50, 40) lies inside
    /// the subject and (5, 5) is background in every test below.
    /// </summary>
    private static string Subject(TempDir dir) =>
        Pictures.Draw(dir.File("subject.png"), 100, 80, Dark, c => Pictures.Rect(c, SKColors.White, 30, 20, 70, 60));

    [Fact]
    public async Task RemoveBackgroundAsync_KeepsTheSubjectAndClearsTheBackground()
    {
        using var dir = new TempDir();
        using var service = new BackgroundSegmentationService();

        var result = await service.RemoveBackgroundAsync(Subject(dir), dir.Path);

        Assert.True(result.Success, result.Error);
        Assert.Equal(dir.File("subject_cutout.png"), result.OutputPath);
        using var cutout = Pictures.Open(result.OutputPath);
        Assert.Equal(255, cutout.GetPixel(50, 40).Alpha);
        Assert.Equal(SKColors.White, cutout.GetPixel(50, 40));
        Assert.Equal(0, cutout.GetPixel(5, 5).Alpha);
    }

    [Fact]
    public async Task BackgroundFillAndReplacement_PaintTheBackgroundOnly()
    {
        using var dir = new TempDir();
        using var service = new BackgroundSegmentationService();
        var subject = Subject(dir);
        var green = Pictures.Draw(dir.File("green.png"), 30, 30, new SKColor(0, 200, 0));

        var blue = await service.RemoveBackgroundAsync(subject, dir.Path, BackgroundFill.Blue);
        // The replacement picture is only 30 × 30, yet the result must keep the subject's 100 × 80
        // size, with green reaching the far corner (95, 75).
        var replaced = await service.ReplaceBackgroundAsync(subject, green, dir.Path);

        using var bluePicture = Pictures.Open(blue.OutputPath);
        Assert.Equal(new SKColor(25, 118, 210), bluePicture.GetPixel(5, 5));
        Assert.Equal(SKColors.White, bluePicture.GetPixel(50, 40));
        Assert.Equal(dir.File("subject_replaced.png"), replaced.OutputPath);
        using var replacedPicture = Pictures.Open(replaced.OutputPath);
        Assert.Equal((100, 80), (replacedPicture.Width, replacedPicture.Height));
        Assert.Equal(new SKColor(0, 200, 0), replacedPicture.GetPixel(95, 75));
        Assert.Equal(SKColors.White, replacedPicture.GetPixel(50, 40));
    }

    [Fact]
    public async Task MissingModel_IsReportedWithoutThrowing()
    {
        using var dir = new TempDir();
        var model = dir.File("u2netp.onnx");
        // The copy gives the service a model path that exists when it is constructed; deleting the
        // file afterwards must produce a failed result carrying ModelMissingMessage rather than an
        // exception.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "models", "u2netp.onnx"), model);
        using var service = new BackgroundSegmentationService(model);
        File.Delete(model); // gone after the service found it

        var result = await service.RemoveBackgroundAsync(Subject(dir), dir.Path);

        Assert.False(result.Success);
        Assert.Equal(BackgroundSegmentationService.ModelMissingMessage, result.Error);
    }

    [Fact]
    public void ResizeMaskKeepsCorners_AndApplyMaskRampsAroundTheThreshold()
    {
        // A 2 × 2 mask grown to 5 × 4 keeps its four values at the corners (indices 0, 4, 15 and
        // 19). Index 2, halfway along the top row between 0 and 1, comes out as 0.5.
        var resized = BackgroundSegmentationService.ResizeMask([0f, 1f, 0.5f, 0.25f], 2, 2, 5, 4);
        Assert.Equal(20, resized.Length);
        Assert.Equal(new[] { 0f, 1f, 0.5f, 0.25f }, new[] { resized[0], resized[4], resized[15], resized[19] });
        Assert.Equal(0.5f, resized[2], 3);

        using var bitmap = new SKBitmap(5, 1, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        bitmap.Erase(SKColors.Red);
        // With threshold 0.5, a mask value of 0.5 gives alpha 128, while 0.38 and below give 0 and
        // 0.62 and above give 255. The red channel stays at full strength because the bitmap is
        // unpremultiplied.
        BackgroundSegmentationService.ApplyMask(bitmap, [0.38f, 0.5f, 0.62f, 0.1f, 0.9f], 0.5f);
        var alphas = Enumerable.Range(0, 5).Select(x => (int)bitmap.GetPixel(x, 0).Alpha).ToArray();
        Assert.Equal(new[] { 0, 128, 255, 0, 255 }, alphas);
        Assert.Equal(SKColors.Red.Red, bitmap.GetPixel(1, 0).Red);
    }
}
