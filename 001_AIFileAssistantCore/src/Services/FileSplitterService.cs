/*
 * Splits a file into numbered part files plus a JSON manifest, and joins parts back into one file.
 * SplitFileAsync reads the source once and writes each buffer to the current part. The same buffer
 * feeds both a per-part SHA256 and a whole-file SHA256, and the manifest is written beside the
 * parts at the end. MergeFilesAsync concatenates the given part files byte for byte, in list
 * order, into one output. Both methods report progress as a fraction from 0 to 1.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 文件分卷清单（原始文件信息、整体 SHA256 与各分卷信息）
/// </summary>
public record SplitManifest(
    string OriginalFileName,
    long TotalSizeBytes,
    int TotalParts,
    string MasterSha256,
    List<SplitPartInfo> Parts);

/// <summary>
/// 超大文件无损分片服务（支持超大视频/数据包）
/// </summary>
public class FileSplitterService
{
    private const int BufferSize = 65536;

    /// <summary>
    /// 执行二进制/文本无损切割
    /// </summary>
    public async Task<SplitManifest> SplitFileAsync(
        FileSplitConfig config,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(config.SourceFilePath))
        {
            throw new FileNotFoundException("源文件不存在", config.SourceFilePath);
        }

        var fileInfo = new FileInfo(config.SourceFilePath);
        long totalSize = fileInfo.Length;
        // An empty source is rejected, since the part loop below would write no part for it.
        if (totalSize == 0)
        {
            throw new InvalidOperationException("无法切分空文件");
        }

        // A positive ChunkSizeBytes wins; otherwise the size comes from PartCount (at least 1),
        // rounded up so the parts cover every byte. For example, 10 bytes over 3 parts gives a
        // chunk of 4, so the parts hold 4, 4 and 2 bytes.
        long chunkSize = config.ChunkSizeBytes;
        if (chunkSize <= 0)
        {
            int partCount = Math.Max(1, config.PartCount);
            chunkSize = (long)Math.Ceiling((double)totalSize / partCount);
        }

        Directory.CreateDirectory(config.OutputDirectory);
        var parts = new List<SplitPartInfo>();

        var buffer = new byte[BufferSize];
        string masterHash;

        await using var sourceStream = new FileStream(
            config.SourceFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: BufferSize,
            useAsync: true);

        using var masterSha = SHA256.Create();
        int partIndex = 1;
        long totalBytesRead = 0;
        // This estimate is stored on every SplitPartInfo, while the manifest's TotalParts is taken
        // from parts.Count. In the example above both are 3.
        int totalPartsEstimated = (int)Math.Ceiling((double)totalSize / chunkSize);

        while (totalBytesRead < totalSize)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // D3 pads the index to at least three digits, as in name.ext.part001. From 1000 on,
            // the name grows to four digits.
            string partFileName = $"{fileInfo.Name}.part{partIndex:D3}";
            string partFilePath = Path.Combine(config.OutputDirectory, partFileName);

            long bytesWrittenInCurrentPart = 0;

            await using (var partStream = new FileStream(
                partFilePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: BufferSize,
                useAsync: true))
            using (var partSha = SHA256.Create())
            {
                while (bytesWrittenInCurrentPart < chunkSize && totalBytesRead < totalSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each read is capped by the buffer, by what is left of the current chunk and
                    // by what is left of the expected length. That way a part never goes past
                    // chunkSize bytes.
                    int toRead = (int)Math.Min(buffer.Length, Math.Min(chunkSize - bytesWrittenInCurrentPart, totalSize - totalBytesRead));
                    int bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, toRead), cancellationToken);
                    // If the file shrinks while being read, a zero read ends this part, and the
                    // short part then ends the split below.
                    if (bytesRead == 0) break;

                    // 写入当前分卷
                    await partStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);

                    // 计算分卷级 SHA256 并增量哈希
                    partSha.TransformBlock(buffer, 0, bytesRead, null, 0);
                    // Both hashes receive the same bytes in the same order, so the master digest
                    // equals the SHA256 of everything read from the source.
                    masterSha.TransformBlock(buffer, 0, bytesRead, null, 0);

                    bytesWrittenInCurrentPart += bytesRead;
                    totalBytesRead += bytesRead;

                    progress?.Report((double)totalBytesRead / totalSize);
                }

                // An empty final block must be processed before Hash can be read. Each part digest
                // covers only that part's bytes.
                partSha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                string partHash = Convert.ToHexString(partSha.Hash ?? Array.Empty<byte>()).ToLowerInvariant();

                parts.Add(new SplitPartInfo(
                    partIndex,
                    totalPartsEstimated,
                    partFilePath,
                    bytesWrittenInCurrentPart,
                    partHash));
            }

            partIndex++;
            // Only the source running out leaves a part short, so no further part is opened.
            if (bytesWrittenInCurrentPart < chunkSize) break;
        }

        // The master hash is finalized only after the last part, so its digest spans every byte
        // written across all parts.
        masterSha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        masterHash = Convert.ToHexString(masterSha.Hash ?? Array.Empty<byte>()).ToLowerInvariant();

        var manifest = new SplitManifest(fileInfo.Name, totalSize, parts.Count, masterHash, parts);

        // 生成分卷清单文件（包含分卷索引与原始 SHA256 哈希）
        string manifestJsonPath = Path.Combine(config.OutputDirectory, $"{fileInfo.Name}.split-manifest.json");
        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        string manifestJson = JsonSerializer.Serialize(manifest, jsonOptions);
        // The manifest is named after the source file and overwrites any earlier manifest of that
        // name in the output directory.
        await File.WriteAllTextAsync(manifestJsonPath, manifestJson, cancellationToken);

        return manifest;
    }

    /// <summary>
    /// 将零散分卷文件合并还原为原始文件（无损还原）
    /// </summary>
    public async Task<string> MergeFilesAsync(
        IReadOnlyList<string> partFilePaths,
        string outputFilePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (partFilePaths == null || partFilePaths.Count == 0)
        {
            throw new ArgumentException("分卷文件列表不能为空", nameof(partFilePaths));
        }

        string? dir = Path.GetDirectoryName(outputFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        long totalSize = 0;
        // Every part is checked and sized before the output is opened, so a missing part throws
        // without creating or truncating the output file. The summed length is the progress
        // denominator.
        foreach (var path in partFilePaths)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("分卷文件丢失: " + path);
            }
            totalSize += new FileInfo(path).Length;
        }

        var buffer = new byte[BufferSize];
        long totalBytesWritten = 0;

        await using var outputStream = new FileStream(
            outputFilePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: BufferSize,
            useAsync: true);

        foreach (var path in partFilePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await using var partStream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: BufferSize,
                useAsync: true);

            int bytesRead;
            // Each part is copied whole, in the order given, with nothing between parts.
            // Rebuilding the source needs the list in part-index order.
            while ((bytesRead = await partStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesWritten += bytesRead;
                // Max(1, ...) keeps the division defined when every part is empty.
                progress?.Report((double)totalBytesWritten / Math.Max(1, totalSize));
            }
        }

        return outputFilePath;
    }
}
