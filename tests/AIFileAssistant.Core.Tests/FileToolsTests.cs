/*
 * Tests the file tools against real files in temporary folders: batch rename, hashing, splitting
 * and merging, text diff and encoding detection. Rename tests build previews first and then
 * execute them, checking that conflicts and unchanged names are skipped. Split tests round-trip
 * random bytes through parts and a JSON manifest, and also cover a source that shrinks mid-split.
 * Encoding tests write GBK and BOM-prefixed bytes and read back the detected code page.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class FileToolsTests
{
    /// <summary>
    /// Each file holds its own name as text, so after a rename its content tells which original it
    /// came from.
    /// </summary>
    private static string[] MakeFiles(TempDir dir, params string[] names) =>
        names.Select(n => { File.WriteAllText(dir.File(n), n); return dir.File(n); }).ToArray();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BatchRename_SequencePreviewThenCopyOrMove(bool createCopy)
    {
        using var dir = new TempDir();
        var files = MakeFiles(dir, "c.jpg", "a.jpg", "b.png");
        var service = new BatchRenameService();
        var config = new BatchRenameConfiguration { Mode = BatchRenameMode.Sequence, Prefix = "照片", CustomDate = new DateTime(2024, 3, 25) };

        // Sequence names are the prefix, the custom date and a four-digit counter, and each file
        // keeps its extension. Numbering follows the given order, so c.jpg, listed first, gets
        // 0001.
        var preview = service.GeneratePreview(files, config);
        var renamed = service.ExecuteRename(preview, createCopy);

        Assert.Equal(new[] { "照片-2024-03-25-0001.jpg", "照片-2024-03-25-0002.jpg", "照片-2024-03-25-0003.png" }, preview.Select(p => p.NewName));
        Assert.Equal(3, renamed);
        Assert.Equal("c.jpg", File.ReadAllText(dir.File("照片-2024-03-25-0001.jpg")));
        // Originals remain only when copying; a move removes them.
        Assert.All(files, f => Assert.Equal(createCopy, File.Exists(f)));
    }

    [Theory]
    [InlineData(BatchRenameMode.Replace, "report draft.txt", "", "report final.txt")]
    [InlineData(BatchRenameMode.Regex, "IMG_2024.txt", "", "photo-2024.txt")]
    [InlineData(BatchRenameMode.PrefixSuffix, "notes.txt", "", "new-notes-v2.txt")]
    [InlineData(BatchRenameMode.Extension, "notes.txt", ".md", "notes.md")]
    [InlineData(BatchRenameMode.Extension, "notes.txt", "md", "notes.md")]
    [InlineData(BatchRenameMode.Extension, "notes.txt", "", "notes")]
    public void BatchRename_ModesRewriteTheName(BatchRenameMode mode, string original, string extension, string expected)
    {
        // One configuration serves every row. The anchored pattern ^IMG_(\d+)$ still matches
        // IMG_2024.txt, so it is applied to the name without its extension. The Extension rows
        // show that a leading dot is optional and that an empty value drops the extension.
        var config = new BatchRenameConfiguration
        {
            Mode = mode, FindText = "draft", ReplaceText = "final", RegexPattern = @"^IMG_(\d+)$", RegexReplacement = "photo-$1",
            NewExtension = extension, PrefixText = "new-", SuffixText = "-v2",
        };

        // The preview is expected to work for a path whose file does not exist on disk.
        var item = Assert.Single(new BatchRenameService().GeneratePreview([Path.Combine("/nowhere", original)], config));

        Assert.Equal(expected, item.NewName);
        Assert.False(item.HasConflict);
    }

    [Fact]
    public void BatchRename_ConflictsAndUnchangedNamesAreSkipped()
    {
        using var dir = new TempDir();
        var files = MakeFiles(dir, "a.txt", "a.md", "b.log", "taken.txt");
        var service = new BatchRenameService();

        // Here a.txt, a.md and b.log are converted to .txt. a.txt is unchanged and flagged only
        // with a reason, and a.md collides with the name a.txt already claims, so only b.log is
        // renamed.
        var toTxt = service.GeneratePreview(files[..3], new BatchRenameConfiguration { Mode = BatchRenameMode.Extension, NewExtension = "txt" });
        Assert.Equal((false, "文件名未发生变化"), (toTxt[0].HasConflict, toTxt[0].ConflictReason));
        Assert.True(toTxt[1].HasConflict); // a.md -> a.txt, already claimed by the first item
        Assert.Equal(1, service.ExecuteRename(toTxt));
        Assert.True(File.Exists(dir.File("b.txt")));

        // Renaming b.txt to taken.txt collides with a file already on disk, so nothing is renamed.
        var onExisting = service.GeneratePreview([dir.File("b.txt")], new BatchRenameConfiguration { Mode = BatchRenameMode.Replace, FindText = "b", ReplaceText = "taken" });
        Assert.True(onExisting[0].HasConflict);
        Assert.Equal(0, service.ExecuteRename(onExisting));

        // An unparsable pattern marks the item as a conflict and leaves its new name equal to the
        // old one.
        var badRegex = service.GeneratePreview([files[0]], new BatchRenameConfiguration { Mode = BatchRenameMode.Regex, RegexPattern = "(" });
        Assert.True(badRegex[0].HasConflict);
        Assert.Equal("a.txt", badRegex[0].NewName);
    }

    [Fact]
    public async Task FileHash_KnownDigests_BatchSkipsMissingFiles()
    {
        using var dir = new TempDir();
        var abc = dir.File("abc.txt");
        File.WriteAllText(abc, "abc");
        var service = new FileHashService();

        var md5 = await service.ComputeHashAsync(abc, HashAlgorithmType.MD5);
        // Recorder collects every progress report. The missing file is left out of the results yet
        // still counted, since (2, 2) must be among the reports.
        var progress = new Recorder<(int completed, int total)>();
        var batch = await service.ComputeBatchAsync([abc, dir.File("missing.txt")], HashAlgorithmType.SHA256, progress);

        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5.HashString);
        Assert.Equal(3, md5.FileSizeBytes);
        var sha = Assert.Single(batch);
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", sha.HashString);
        Assert.Contains((2, 2), progress.Reports);
        // Unlike the batch call, hashing a single missing file throws.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.ComputeHashAsync(dir.File("missing.txt"), HashAlgorithmType.MD5));
    }

    /// <summary>
    /// Matching drops spaces and dashes and ignores case, so "AB-CD ef" equals "abcdEF"; a null
    /// digest never matches.
    /// </summary>
    [Theory]
    [InlineData("AB-CD ef", "abcdEF", true)]
    [InlineData(" abcd ", "ABCD", true)]
    [InlineData("abcd", "abce", false)]
    [InlineData(null, "abcd", false)]
    public void FileHash_VerifyMatchIgnoresCaseSpacesAndDashes(string? a, string b, bool expected) =>
        Assert.Equal(expected, FileHashService.VerifyMatch(a, b));

    /// <summary>
    /// Splitting 10,000 bytes into 4,000-byte chunks gives 4000, 4000 and 2000. Asking for three
    /// parts instead gives ceil(10,000 / 3) = 3334 twice and 3332 for the remainder.
    /// </summary>
    [Theory]
    [InlineData(4000L, 0, new long[] { 4000, 4000, 2000 })]
    [InlineData(0L, 3, new long[] { 3334, 3334, 3332 })]
    public async Task FileSplitter_SplitsWithManifest_AndMergesBack(long chunk, int parts, long[] sizes)
    {
        using var dir = new TempDir();
        var source = dir.File("data.bin");
        var bytes = RandomNumberGenerator.GetBytes(10_000);
        File.WriteAllBytes(source, bytes);
        var service = new FileSplitterService();

        var manifest = await service.SplitFileAsync(new FileSplitConfig(source, dir.File("parts"), chunk, parts));
        var merged = await service.MergeFilesAsync(manifest.Parts.Select(p => p.PartFilePath).ToList(), dir.File("merged.bin"));

        Assert.Equal(sizes, manifest.Parts.Select(p => new FileInfo(p.PartFilePath).Length));
        // Parts are named after the source plus .part and a three-digit number starting at 001.
        // The manifest beside them stores the lowercase hex SHA-256 of the whole source.
        Assert.Equal(dir.File("parts/data.bin.part002"), manifest.Parts[1].PartFilePath);
        var json = JsonDocument.Parse(File.ReadAllText(dir.File("parts/data.bin.split-manifest.json")));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), json.RootElement.GetProperty("MasterSha256").GetString());
        Assert.Equal(bytes, File.ReadAllBytes(merged));
    }

    [Fact]
    public async Task FileSplitter_EndsWhenTheSourceShrinksWhileItIsSplit()
    {
        using var dir = new TempDir();
        var source = dir.File("data.bin");
        File.WriteAllBytes(source, new byte[300_000]);
        // The progress callback cuts the source to 70,000 bytes on the first report;
        // FileShare.ReadWrite lets it open the file while the splitter may still hold it.
        var shrink = new OnReport(_ =>
        {
            using var stream = new FileStream(source, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            if (stream.Length > 70_000) stream.SetLength(70_000);
        });
        // The timeout makes the test fail instead of hanging if splitting never ends.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        var manifest = await new FileSplitterService().SplitFileAsync(new FileSplitConfig(source, dir.File("parts"), 100_000), shrink, timeout.Token);

        // With 100,000-byte chunks of a 300,000-byte file, only the 70,000 bytes still present are
        // written, as a single part.
        Assert.Equal(70_000, Assert.Single(manifest.Parts).PartSizeBytes);
        Assert.Equal(1, manifest.TotalParts);
    }

    private sealed class OnReport(Action<double> action) : IProgress<double>
    {
        public void Report(double value) => action(value);
    }

    [Fact]
    public async Task FileSplitter_RejectsEmptyFileAndMissingPart()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("empty.bin"), []);
        var service = new FileSplitterService();

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SplitFileAsync(new FileSplitConfig(dir.File("empty.bin"), dir.Path, 10)));
        // The second part is missing, so the merge throws and no output file is left behind.
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.MergeFilesAsync([dir.File("empty.bin"), dir.File("gone.part002")], dir.File("out.bin")));
        Assert.False(File.Exists(dir.File("out.bin")));
    }

    [Fact]
    public void TextDiff_MarksLinesInOrderWithOneBasedNumbers()
    {
        // LF and CRLF line endings compare equal. A removed line has no new number and empty new
        // text, an added line has the reverse, and numbering starts at 1.
        var diff = new TextDiffService().ComputeDiff("a\nb\nc", "a\r\nc\r\nd");

        Assert.Equal(new TextDiffLine[]
        {
            new(1, 1, DiffType.Unchanged, "a", "a"),
            new(2, null, DiffType.Removed, "b", ""),
            new(3, 2, DiffType.Unchanged, "c", "c"),
            new(null, 3, DiffType.Added, "", "d"),
        }, diff);
    }

    [Fact]
    public async Task TextEncoding_DetectsGbkAndConvertsToUtf8()
    {
        using var dir = new TempDir();
        var service = new TextEncodingService();
        const string text = "中文编码测试：乱码修复";
        // These are code page 936 bytes with no byte order mark, so detection must rely on the
        // content alone.
        File.WriteAllBytes(dir.File("gbk.txt"), Encoding.GetEncoding(936).GetBytes(text));

        var detected = await service.DetectEncodingAsync(dir.File("gbk.txt"));
        var target = await service.ConvertToUtf8Async(dir.File("gbk.txt"), dir.File("out/utf8.txt"));

        Assert.Equal((936, "GBK / GB2312", false), (detected.CodePage, detected.EncodingName, detected.HasBom));
        Assert.Equal(text, detected.PreviewSnippet);
        // The converted file is expected to be UTF-8 with no preamble.
        Assert.Equal(Encoding.UTF8.GetBytes(text), File.ReadAllBytes(target));
    }

    [Theory]
    [InlineData(65001, "UTF-8 with BOM")]
    [InlineData(1200, "UTF-16 LE")]
    [InlineData(1201, "UTF-16 BE")]
    public async Task TextEncoding_RecognizesByteOrderMarks(int codePage, string name)
    {
        using var dir = new TempDir();
        var encoding = Encoding.GetEncoding(codePage);
        // Each file starts with its encoding's preamble. It must be reported as HasBom with the
        // matching name, and it must not appear in the preview.
        File.WriteAllBytes(dir.File("bom.txt"), [.. encoding.GetPreamble(), .. encoding.GetBytes("标记")]);

        var detected = await new TextEncodingService().DetectEncodingAsync(dir.File("bom.txt"));

        Assert.Equal((codePage, name, true, "标记"), (detected.CodePage, detected.EncodingName, detected.HasBom, detected.PreviewSnippet));
    }
}
