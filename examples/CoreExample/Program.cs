/*
 * Runs the PDF, icon and hash services in order on paths from the command line. It returns exit
 * code 1 when fewer than two arguments are given or when the PDF step fails, so icons and the
 * digest are only produced after a PDF exists.
 */
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

// 示例：把几张图片合成 A4 PDF，用第一张图生成应用图标，并给出 PDF 的页数与 SHA-256。
if (args.Length < 2)
{
    Console.WriteLine("用法：dotnet run --project examples/CoreExample -- OUTDIR IMAGE...");
    return 1;
}

var outputDir = args[0];
var images = args[1..];
var pdfPath = Path.Combine(outputDir, "images.pdf");

var pdf = new PdfToolkitService().ImageToPdf(images, pdfPath, PdfPagePreset.A4);
if (!pdf.Success)
{
    Console.WriteLine(pdf.Error);
    return 1;
}

var iconDir = Path.Combine(outputDir, "icons");
var icons = await new ImagePipelineService().GenerateAppIconsAsync(images[0], iconDir);
var hash = await new FileHashService().ComputeHashAsync(pdfPath, HashAlgorithmType.SHA256);

Console.WriteLine($"PDF：{pdfPath}（{pdf.PageCount} 页）");
Console.WriteLine($"SHA-256：{hash.HashString}");
Console.WriteLine($"图标：{icons.Count} 个文件写入 {iconDir}");
return 0;
