/*
 * Computes file checksums as lowercase hex strings. ComputeHashAsync streams one file through the
 * chosen algorithm and times it. ComputeBatchAsync runs that over many files in parallel and keeps
 * the results that succeed. VerifyMatch compares two hash strings loosely, and CreateAlgorithm
 * maps the enum to an algorithm instance that each call disposes.
 */
using System.Security.Cryptography;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 文件哈希校验服务
/// </summary>
public class FileHashService
{
    /// <summary>缓冲区大小：64KB</summary>
    private const int BufferSize = 65536;

    /// <summary>
    /// 计算单个文件的哈希值
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="algorithmType">哈希算法类型</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>哈希计算结果</returns>
    public async Task<FileHashResult> ComputeHashAsync(
        string filePath,
        HashAlgorithmType algorithmType,
        CancellationToken cancellationToken = default)
    {
        // A missing file throws FileNotFoundException carrying the path, before timing starts.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("未找到待校验的文件", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        // The elapsed time covers opening the stream and hashing, but not the hex formatting.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        using var algorithm = CreateAlgorithm(algorithmType);

        byte[] hashBytes = await algorithm.ComputeHashAsync(stream, cancellationToken);

        sw.Stop();
        string hashString = Convert.ToHexString(hashBytes).ToLowerInvariant();

        return new FileHashResult(
            filePath,
            fileInfo.Name,
            fileInfo.Length,
            algorithmType,
            hashString,
            sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// 计算多个文件的哈希值（并发优化）
    /// </summary>
    /// <param name="filePaths">文件路径集合</param>
    /// <param name="algorithmType">哈希算法类型</param>
    /// <param name="progress">进度回调 (已完成数量, 总数量)</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>哈希计算结果列表</returns>
    public async Task<IReadOnlyList<FileHashResult>> ComputeBatchAsync(
        IReadOnlyList<string> filePaths,
        HashAlgorithmType algorithmType,
        IProgress<(int completed, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Results are appended in completion order, not input order. A file that throws is left
        // out, so the list can be shorter than filePaths.
        var results = new List<FileHashResult>();
        int completed = 0;
        int total = filePaths.Count;

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
            CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync(filePaths, parallelOptions, async (path, ct) =>
        {
            try
            {
                var result = await ComputeHashAsync(path, algorithmType, ct);
                // List<T> is not thread-safe, so the concurrent workers append under this lock.
                lock (results)
                {
                    results.Add(result);
                }
            }
            catch
            {
                // 忽略无法访问的文件（权限不足或被系统保护），保持批量运算继续
            }
            finally
            {
                // The count is taken in finally, so skipped files still advance progress. When
                // every file was attempted, the last count reached is total.
                int current = Interlocked.Increment(ref completed);
                progress?.Report((current, total));
            }
        });

        return results;
    }

    /// <summary>
    /// 校验两个哈希值是否完全匹配（忽略大小写与空格）
    /// </summary>
    public static bool VerifyMatch(string? hashA, string? hashB)
    {
        if (string.IsNullOrWhiteSpace(hashA) || string.IsNullOrWhiteSpace(hashB))
        {
            return false;
        }

        // Trimming and removing hyphens and spaces reduces both "AB-CD" and " ab cd " to
        // ABCD/abcd, which then compare equal ignoring case. Other separators, such as a tab
        // inside the string, are kept.
        string cleanA = hashA.Trim().Replace("-", "").Replace(" ", "");
        string cleanB = hashB.Trim().Replace("-", "").Replace(" ", "");

        return string.Equals(cleanA, cleanB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any enum value not listed falls back to SHA256.
    /// </summary>
    private static HashAlgorithm CreateAlgorithm(HashAlgorithmType type) => type switch
    {
        HashAlgorithmType.MD5 => MD5.Create(),
        HashAlgorithmType.SHA1 => SHA1.Create(),
        HashAlgorithmType.SHA256 => SHA256.Create(),
        HashAlgorithmType.SHA512 => SHA512.Create(),
        _ => SHA256.Create()
    };
}
