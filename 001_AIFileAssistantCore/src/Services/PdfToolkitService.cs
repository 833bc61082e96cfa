/*
 * Runs PDF operations with PDFsharp; each one reads one or more sources and saves a newly built
 * document to a path or folder the caller supplies. Most operations open their sources through
 * OpenForRead with an optional password, copy pages or draw onto them, and create the output
 * folder before saving. Failures come back as a failed PdfOperationResult, mostly worded by
 * FriendlyError, instead of being thrown. ParsePageRange and ParseBound turn a user page
 * expression into 1-based page numbers, and Split uses them through BuildSegments to write one
 * file per segment. Inspect and IsPasswordProtected only read and report.
 */
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// PDF 工具组（合并 / 拆分 / 页面整理 / 图片转 PDF / 水印 / 加解密）。
/// 引擎：PDFsharp（纯 .NET、无原生二进制、可打包）。
/// 所有输出写到调用方给定的新路径——本服务没有任何原地覆盖代码路径。
/// </summary>
public class PdfToolkitService
{
    /// <summary>把"1,3,5-8"这样的用户表达式解析为 1 起始页码（纯函数，便于测试）。</summary>
    /// <exception cref="FormatException">表达式非法（越界、倒序区间、无有效页码）。</exception>
    public static IReadOnlyList<int> ParsePageRange(string? expression, int pageCount)
    {
        // Checked first, so on a document with no pages even an empty expression fails instead of
        // returning an empty list.
        if (pageCount <= 0) throw new FormatException("文档没有可提取的页面。");
        // Empty or whitespace means every page: with pageCount 4 the result is 1,2,3,4.
        if (string.IsNullOrWhiteSpace(expression))
            return Enumerable.Range(1, pageCount).ToList();

        // 支持中英文分隔符与全角连字。
        // Spaces around a dash belong to the range, so they go before spaces become separators.
        var normalized = Regex.Replace(expression
            .Replace('，', ',')
            .Replace('；', ',')
            .Replace(';', ',')
            .Replace('—', '-')
            .Replace('–', '-'), @"\s*-\s*", "-")
            .Replace(' ', ',');

        // Example: "1，3 - 5 8" normalizes to "1,3-5,8" and yields 1,3,4,5,8. Pages keep the order
        // given, and duplicates are kept, so "2,2" yields 2,2.
        var pages = new List<int>();
        foreach (var token in normalized.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Trim removes tabs or other whitespace that the space-to-comma replacement leaves at
            // the edges of a token.
            var t = token.Trim();
            if (t.Length == 0) continue;

            if (t.Contains('-'))
            {
                // TrimEntries keeps an open bound as an empty string, which ParseBound reads as 1
                // or pageCount; "2-3-4" gives three parts and is rejected.
                var parts = t.Split('-', StringSplitOptions.TrimEntries);
                if (parts.Length != 2) throw new FormatException($"无法识别页码片段「{t}」。");
                var start = ParseBound(parts[0], pageCount, isStart: true, token: t);
                var end = ParseBound(parts[1], pageCount, isStart: false, token: t);
                // Both bounds are already within 1..pageCount here, so only their order is left to
                // check; "5-3" fails rather than being swapped.
                if (start > end)
                    throw new FormatException($"页码范围「{t}」的起点大于终点。");
                for (var p = start; p <= end; p++) pages.Add(p);
            }
            else
            {
                // A lone number is range-checked the same way; "end" or "last" alone yields
                // pageCount.
                var p = ParseBound(t, pageCount, isStart: true, token: t);
                pages.Add(p);
            }
        }

        // Reached only when every token was dropped, for example an expression made only of commas
        // such as ",,".
        if (pages.Count == 0) throw new FormatException("页码表达式里没有有效页码。");
        return pages;
    }

    /// <summary>
    /// Resolves one bound of a token. The words end or last, in any case, mean the last page. An
    /// empty side means the open end of the range. Any other text must be an integer in
    /// 1..pageCount. token is used only in error messages.
    /// </summary>
    private static int ParseBound(string text, int pageCount, bool isStart, string token)
    {
        if (string.Equals(text, "end", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "last", StringComparison.OrdinalIgnoreCase))
            return pageCount;
        if (text.Length == 0)
            return isStart ? 1 : pageCount; // "-5" 或 "5-"
        if (!int.TryParse(text, out var page))
            throw new FormatException($"无法识别页码「{text}」（出现在「{token}」中）。");
        if (page < 1 || page > pageCount)
            throw new FormatException($"页码 {page} 超出范围（本文档共 {pageCount} 页）。");
        return page;
    }

    // ---------------------------------------------------------------------
    // 基础读取
    // ---------------------------------------------------------------------

    /// <summary>读取页数、首页尺寸（PDF Point）与是否加密（纯读、不落盘）。</summary>
    public static PdfDocumentInfo Inspect(string path, string? password = null)
    {
        // Nothing is saved, so ReadOnly mode is enough; Inspect has no catch, so any failure to
        // open reaches the caller.
        using var doc = OpenForRead(path, password, PdfDocumentOpenMode.ReadOnly);
        // A document with no pages reports a width and height of 0.
        var first = doc.Pages.Count > 0 ? doc.Pages[0] : null;
        return new PdfDocumentInfo(
            doc.Pages.Count,
            first?.Width.Point ?? 0,
            first?.Height.Point ?? 0,
            doc.SecuritySettings.IsEncrypted);
    }

    // ---------------------------------------------------------------------
    // 合并
    // ---------------------------------------------------------------------

    /// <summary>按传入顺序把多个 PDF 合并为一个新文件；任一输入加密且未给密码时报错。</summary>
    public PdfOperationResult Merge(IReadOnlyList<string> inputs, string outputPath, string? password = null)
    {
        // Checked before any file is opened, so null or a single input fails without touching the
        // disk.
        if (inputs is null || inputs.Count < 2)
            return PdfOperationResult.Fail("至少需要两个 PDF 才能合并。");

        try
        {
            using var merged = new PdfDocument();
            var total = 0;
            // Every input is opened with the same password, and each source is disposed after its
            // pages are added, before the next input opens.
            foreach (var input in inputs)
            {
                using var src = OpenForRead(input, password, PdfDocumentOpenMode.Import);
                for (var i = 0; i < src.Pages.Count; i++)
                {
                    merged.AddPage(src.Pages[i]);
                    // total counts the copied pages across all inputs and becomes the page count
                    // in the result.
                    total++;
                }
            }

            // The output directory is created only after every input has opened and been copied,
            // so a bad input leaves nothing on disk.
            EnsureDirectory(outputPath);
            merged.Save(outputPath);
            return PdfOperationResult.Ok(outputPath, total);
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(FriendlyError(ex));
        }
    }

    // ---------------------------------------------------------------------
    // 拆分
    // ---------------------------------------------------------------------

    /// <summary>
    /// 按逗号分段切成多个 PDF，写到 outputDir。
    /// 表达式里的每一段（单页 "5" 或区间 "8-12"）对应一个输出文件：原名_p5.pdf / 原名_p8-12.pdf。
    /// 表达式为空、"all" 或 "全部" 时按页拆分（原名_p1.pdf … 原名_pN.pdf）。
    /// </summary>
    public IReadOnlyList<PdfOperationResult> Split(
        string inputPath,
        string? expression,
        string outputDir,
        string? password = null)
    {
        var results = new List<PdfOperationResult>();
        try
        {
            // The source is opened here only to learn the page count and to validate the
            // expression before any file is written.
            using var probe = OpenForRead(inputPath, password, PdfDocumentOpenMode.Import);
            var pageCount = probe.Pages.Count;
            if (pageCount == 0) return new[] { PdfOperationResult.Fail("源文档没有页面。") };
            // The folder is created before the expression is parsed, so a malformed expression can
            // still leave an empty folder behind.
            Directory.CreateDirectory(outputDir);

            var baseName = Path.GetFileNameWithoutExtension(inputPath);
            // Example with 10 pages and "1, 3-5, 8-end": the segments are p1 [1], p3-5 [3,4,5] and
            // p8-10 [8,9,10], written as name_p1.pdf, name_p3-5.pdf and name_p8-10.pdf.
            var segments = IsSplitAll(expression)
                ? Enumerable.Range(1, pageCount).Select(p => ($"p{p}", new List<int> { p })).ToList()
                : BuildSegments(expression!, pageCount);
            probe.Dispose();

            foreach (var (suffix, pages) in segments)
            {
                var path = Path.Combine(outputDir, $"{baseName}_{suffix}.pdf");
                // Each segment reopens the source and builds its document from that fresh import;
                // both are disposed at the end of the iteration.
                using var src = OpenForRead(inputPath, password, PdfDocumentOpenMode.Import);
                using var doc = new PdfDocument();
                foreach (var page in pages) doc.AddPage(src.Pages[page - 1]);
                doc.Save(path);
                results.Add(PdfOperationResult.Ok(path, pages.Count));
            }
            return results;
        }
        catch (FormatException fex)
        {
            // FormatException messages from the page parser are already written for users, so they
            // skip FriendlyError.
            return new[] { PdfOperationResult.Fail(fex.Message) };
        }
        catch (Exception ex)
        {
            // Any other failure, such as an unreadable source or an unwritable file, replaces the
            // whole list with one failure, while files saved for earlier segments stay on disk.
            return new[] { PdfOperationResult.Fail(FriendlyError(ex)) };
        }
    }

    /// <summary>
    /// An empty or whitespace expression, "all" in any case, or "全部" selects one file per page.
    /// </summary>
    private static bool IsSplitAll(string? expression)
        => string.IsNullOrWhiteSpace(expression)
           || expression.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)
           || expression.Trim() == "全部";

    /// <summary>
    /// Cuts the expression into comma-separated tokens, runs ParsePageRange on each one, and names
    /// each segment by its first and last page.
    /// </summary>
    private static List<(string Suffix, List<int> Pages)> BuildSegments(string expression, int pageCount)
    {
        // Dashes are left as they are, so each range stays whole as one segment, spaces around them
        // included. Full-width dashes are normalized later inside ParsePageRange.
        var normalized = Regex.Replace((expression ?? "")
            .Replace('，', ',')
            .Replace('；', ',')
            .Replace(';', ','), @"\s*([-—–])\s*", "$1")
            .Replace(' ', ',');

        var segments = new List<(string, List<int>)>();
        foreach (var token in normalized.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var pages = ParsePageRange(token, pageCount);
            // A single page gives "p5"; a range uses its first and last pages, so "-3" on any
            // document becomes "p1-3".
            var suffix = pages.Count == 1 ? $"p{pages[0]}" : $"p{pages[0]}-{pages[pages.Count - 1]}";
            segments.Add((suffix, pages.ToList()));
        }
        // Reached when the expression holds only separators, such as ";;".
        if (segments.Count == 0) throw new FormatException("页码表达式里没有有效页码。");
        return segments;
    }

    // ---------------------------------------------------------------------
    // 页面整理（删除 / 旋转后保存为新文件）
    // ---------------------------------------------------------------------

    /// <summary>
    /// 按计划重排页面：plan 的每一项对应源文件的一页（1 起始）及其叠加旋转角度。
    /// 例如删除第 3 页：plan 为 1..N 中除 3 外的各页；旋转某页则给对应项加 90°。
    /// </summary>
    public PdfOperationResult Organize(
        string inputPath,
        IReadOnlyList<PdfPagePlan> plan,
        string outputPath,
        string? password = null)
    {
        // An empty plan would produce a PDF with no pages, so it is refused before the source is
        // opened.
        if (plan is null || plan.Count == 0)
            return PdfOperationResult.Fail("整理后一页都不剩，已取消。");

        try
        {
            // 先探测页数，再按需打开；避免同一份文件被同时持有两个读句柄导致的奇怪锁。
            using (var probe = OpenForRead(inputPath, password, PdfDocumentOpenMode.Import))
            {
                var pageCount = probe.Pages.Count;
                probe.Dispose();
                // 源页无重复引用时共用一次打开；同一源页被多次引用时，每份副本各自打开源文档。
                var reuseSource = plan.Select(p => p.SourceIndex).Distinct().Count() == plan.Count;
                using var result = new PdfDocument();
                // shared is null when pages repeat, which sends every item to the per-item branch
                // below.
                using var shared = reuseSource ? OpenForRead(inputPath, password, PdfDocumentOpenMode.Import) : null;
                foreach (var item in plan)
                {
                    // Each index is checked as the loop reaches it; a bad one returns a failure
                    // without saving, and the pages already added are dropped.
                    if (item.SourceIndex < 1 || item.SourceIndex > pageCount)
                        return PdfOperationResult.Fail(
                            $"页码 {item.SourceIndex} 超出范围（共 {pageCount} 页）。");

                    PdfPage sourcePage;
                    PdfDocument? ownedSource = null;
                    if (shared is not null)
                    {
                        sourcePage = shared.Pages[item.SourceIndex - 1];
                    }
                    else
                    {
                        ownedSource = OpenForRead(inputPath, password, PdfDocumentOpenMode.Import);
                        sourcePage = ownedSource.Pages[item.SourceIndex - 1];
                    }

                    var added = result.AddPage(sourcePage);
                    // The per-item source is released right after its page is copied, so at most
                    // one extra source is open at a time.
                    ownedSource?.Dispose();

                    // The item's rotation is added to the page's existing rotation: an imported
                    // page at 90 with an item rotation of 270 ends at 0.
                    if (item.Rotation != 0)
                        added.Rotate = NormalizeRotation(added.Rotate + item.Rotation);
                }

                EnsureDirectory(outputPath);
                result.Save(outputPath);
                // The count comes from the result document, which equals plan.Count when every
                // index is valid.
                return PdfOperationResult.Ok(outputPath, result.Pages.Count);
            }
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(FriendlyError(ex));
        }
    }

    /// <summary>把任意角度规整到 0/90/180/270（纯函数，便于测试）。</summary>
    public static int NormalizeRotation(int degrees)
    {
        // Example: -90 gives 270 and 450 gives 90; 135 rounds down to 90 because the integer
        // division truncates to a multiple of 90.
        var r = degrees % 360;
        if (r < 0) r += 360;
        return (r / 90 * 90) % 360;
    }

    // ---------------------------------------------------------------------
    // 图片 → PDF
    // ---------------------------------------------------------------------

    /// <summary>把若干图片依次各放进一页（A4/Letter 自适应或按图片原尺寸），输出一个新 PDF。</summary>
    public PdfOperationResult ImageToPdf(
        IReadOnlyList<string> imagePaths,
        string outputPath,
        PdfPagePreset preset = PdfPagePreset.FitImage,
        double marginPoints = 24)
    {
        if (imagePaths is null || imagePaths.Count == 0)
            return PdfOperationResult.Fail("请先选择图片。");

        try
        {
            using var doc = new PdfDocument();
            var placed = 0;
            foreach (var src in imagePaths)
            {
                // Missing paths are skipped without any message; only images that are actually
                // drawn count toward placed.
                if (!File.Exists(src)) continue;
                using var image = XImage.FromFile(src);
                var page = doc.AddPage();

                double pageWidth, pageHeight;
                switch (preset)
                {
                    // A4 and Letter sizes are given in PDF points (1/72 inch).
                    case PdfPagePreset.A4:
                        pageWidth = 595.28; pageHeight = 841.89;
                        break;
                    case PdfPagePreset.Letter:
                        pageWidth = 612; pageHeight = 792;
                        break;
                    // FitImage, and any other preset value, sizes the page to the image with no
                    // margin, so the image fills the page: a 1920x1080 pixel image gives a
                    // 1440x810 point page, drawn at ratio 0.75.
                    default:
                        pageWidth = image.PixelWidth * 72.0 / 96.0; // 按像素 96dpi 换算为 PDF 点
                        pageHeight = image.PixelHeight * 72.0 / 96.0;
                        marginPoints = 0;
                        break;
                }
                page.Width = XUnit.FromPoint(pageWidth);
                page.Height = XUnit.FromPoint(pageHeight);

                using var gfx = XGraphics.FromPdfPage(page);
                var innerW = pageWidth - marginPoints * 2;
                var innerH = pageHeight - marginPoints * 2;
                // The smaller scale factor keeps the aspect ratio and fits the image inside the
                // margins. Example: on A4 with 24-point margins, a 1000x2000 image gets min(0.547,
                // 0.397) = 0.397 and is drawn at about 397x794 points.
                var ratio = Math.Min(innerW / image.PixelWidth, innerH / image.PixelHeight);
                var drawW = image.PixelWidth * ratio;
                var drawH = image.PixelHeight * ratio;
                // The image is centred on the whole page, so on the tight axis the gap equals the
                // margin and on the other axis it is larger.
                var x = (pageWidth - drawW) / 2;
                var y = (pageHeight - drawH) / 2;
                gfx.DrawImage(image, x, y, drawW, drawH);
                placed++;
            }

            // When every path was missing, nothing is saved and no output directory is created.
            if (placed == 0) return PdfOperationResult.Fail("没有可用的图片。");
            EnsureDirectory(outputPath);
            doc.Save(outputPath);
            return PdfOperationResult.Ok(outputPath, placed);
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(FriendlyError(ex));
        }
    }

    // ---------------------------------------------------------------------
    // 水印
    // ---------------------------------------------------------------------

    /// <summary>把一张透明底的水印图（文字或任意图片光栅化为 PNG 后的字节）叠加到每页，输出新 PDF。</summary>
    /// <param name="overlayPng">水印 PNG 字节。</param>
    public PdfOperationResult ApplyWatermark(
        string inputPath,
        byte[] overlayPng,
        PdfWatermarkLayout layout,
        double scaleRatio,
        string outputPath,
        string? password = null)
    {
        if (overlayPng is null || overlayPng.Length == 0)
            return PdfOperationResult.Fail("水印内容为空。");

        try
        {
            // Modify mode allows drawing directly onto the loaded pages, which are then saved to
            // outputPath.
            using var doc = OpenForRead(inputPath, password, PdfDocumentOpenMode.Modify);
            // A ratio of zero or less falls back to 0.35, and any value is then clamped to
            // 0.05..1.0 of the page width; 2, for example, becomes 1.0.
            scaleRatio = Math.Clamp(scaleRatio <= 0 ? 0.35 : scaleRatio, 0.05, 1.0);

            using var imageStream = new MemoryStream(overlayPng, writable: false);
            // The image is decoded once and drawn on every page.
            using var image = XImage.FromStream(imageStream);
            foreach (var page in doc.Pages)
            {
                // Append draws on top of the existing page content.
                using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                var pageWidth = page.Width.Point;
                var pageHeight = page.Height.Point;
                var markW = pageWidth * scaleRatio;
                // The height follows the image's aspect ratio, and Math.Max guards against a zero
                // pixel width. Example: a 595-point-wide page at 0.35 gives markW 208.25, and a
                // 400x100 image then gives markH of about 52.06.
                var markH = markW * image.PixelHeight / Math.Max(1, image.PixelWidth);

                switch (layout)
                {
                    // The corner layouts keep a fixed 24-point inset from the page edges.
                    case PdfWatermarkLayout.TopLeft:
                        gfx.DrawImage(image, 24, 24, markW, markH);
                        break;
                    case PdfWatermarkLayout.BottomRight:
                        gfx.DrawImage(image, pageWidth - markW - 24, pageHeight - markH - 24, markW, markH);
                        break;
                    case PdfWatermarkLayout.Tile:
                        // Tiles step by 1.5 times the mark size from a 24-point start and continue
                        // while the start lies on the page, so tiles at the right and bottom can
                        // run past the edge.
                        for (var y = 24.0; y < pageHeight; y += markH + markH / 2)
                            for (var x = 24.0; x < pageWidth; x += markW + markW / 2)
                                gfx.DrawImage(image, x, y, markW, markH);
                        break;
                    default: // Center
                        gfx.DrawImage(image, (pageWidth - markW) / 2, (pageHeight - markH) / 2, markW, markH);
                        break;
                }
            }

            EnsureDirectory(outputPath);
            doc.Save(outputPath);
            return PdfOperationResult.Ok(outputPath, doc.Pages.Count);
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(FriendlyError(ex));
        }
    }

    // ---------------------------------------------------------------------
    // 加解密
    // ---------------------------------------------------------------------

    /// <summary>给 PDF 加打开密码，输出新文件。</summary>
    public PdfOperationResult SetPassword(
        string inputPath,
        string userPassword,
        string? ownerPassword,
        string outputPath)
    {
        // At least one of the two passwords must be non-empty; a null user password given with an
        // owner password becomes an empty user password below.
        if (string.IsNullOrEmpty(userPassword) && string.IsNullOrEmpty(ownerPassword))
            return PdfOperationResult.Fail("请至少设置一个打开密码。");

        try
        {
            using var src = OpenForRead(inputPath, null, PdfDocumentOpenMode.Import);
            // The pages are copied into a new document, and the security settings below are
            // applied to that document before it is saved.
            using var doc = new PdfDocument();
            foreach (var page in src.Pages) doc.AddPage(page);
            doc.SecuritySettings.UserPassword = userPassword ?? "";
            // Without an owner password, a random GUID in 32-hex-digit form is used, and it is
            // never returned to the caller.
            doc.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(ownerPassword)
                ? Guid.NewGuid().ToString("N")
                : ownerPassword;

            EnsureDirectory(outputPath);
            doc.Save(outputPath);
            return PdfOperationResult.Ok(outputPath, doc.Pages.Count);
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(FriendlyError(ex));
        }
    }

    /// <summary>移除 PDF 的打开密码，输出新文件。</summary>
    public PdfOperationResult RemovePassword(string inputPath, string password, string outputPath)
    {
        try
        {
            using var src = OpenForRead(inputPath, password, PdfDocumentOpenMode.Import);
            // This check runs after a successful open: a file that opened without a password but
            // still reports encryption is refused.
            if (src.SecuritySettings.IsEncrypted && string.IsNullOrEmpty(password))
                return PdfOperationResult.Fail("该文档已加密，请提供打开密码。");

            // The pages go into a new document on which no passwords are set, and that document is
            // what gets saved.
            var doc = new PdfDocument();
            try
            {
                foreach (var page in src.Pages) doc.AddPage(page);
                EnsureDirectory(outputPath);
                doc.Save(outputPath);
                return PdfOperationResult.Ok(outputPath, doc.Pages.Count);
            }
            finally
            {
                doc.Dispose();
            }
        }
        catch (Exception ex)
        {
            return PdfOperationResult.Fail(FriendlyError(ex));
        }
    }

    /// <summary>试探性判断 PDF 是否需要密码才能打开（给文件浏览器显示锁图标用）。</summary>
    public static bool IsPasswordProtected(string path)
    {
        return IsPasswordProtectedCore(path);
    }

    private static bool IsPasswordProtectedCore(string path)
    {
        try
        {
            // Opens with no password only to see whether opening succeeds; the document is
            // discarded at once.
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            return false;
        }
        catch (PdfReaderException)
        {
            // Any PdfReaderException counts as protected.
            return true;
        }
        catch
        {
            // Any other failure, such as a missing file, is reported as not protected.
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // 工具
    // ---------------------------------------------------------------------

    private static PdfDocument OpenForRead(string path, string? password, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Import)
    {
        // A null or empty password selects the overload without one; the default Import mode is
        // the one used for copying pages out.
        return string.IsNullOrEmpty(password)
            ? PdfReader.Open(path, mode)
            : PdfReader.Open(path, password, mode);
    }

    private static void EnsureDirectory(string path)
    {
        // A bare file name has an empty directory part, so nothing is created and the file lands
        // in the current directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>把底层异常翻译成适合直接显示给用户的中文短句。</summary>
    private static string FriendlyError(Exception ex)
    {
        var message = ex.Message ?? "";
        // The password test runs first, so a reader or IO exception whose message mentions a
        // password gets the encrypted-file text instead of its own prefix.
        if (message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("密码", StringComparison.Ordinal))
            return "该文档已加密，请提供正确的打开密码。";
        if (ex is PdfReaderException)
            return "无法读取该 PDF：" + message;
        if (ex is IOException)
            return "文件被占用或无法写入：" + message;
        // Any other exception passes its raw message through unchanged.
        return message;
    }
}
