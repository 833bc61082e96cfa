/*
 * Detects a text file's encoding from its first bytes and rewrites files as UTF-8. Detection reads
 * at most 8 KB and tries, in order: a UTF-8, UTF-16 LE or UTF-16 BE byte-order mark; then a UTF-8
 * well-formedness check on the sample; and finally GBK. It returns a name, code page, confidence
 * and preview. ConvertToUtf8Async uses that detection when no source encoding name is given,
 * decodes the whole file, and writes it to the target with or without a BOM.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 编码检测结果
/// </summary>
public record EncodingDetectionResult(string EncodingName, int CodePage, bool HasBom, double Confidence, string PreviewSnippet);

/// <summary>
/// 文本文件编码检测与转换服务（支持 UTF-8, UTF-16, GBK 等 CJK 编码）
/// </summary>
public class TextEncodingService
{
    /// <summary>
    /// Runs once before the type is first used, so code page 936 is available to GetEncoding in
    /// both methods below.
    /// </summary>
    static TextEncodingService()
    {
        // 注册代码页编码提供者以支持 GBK (936), Big5 (950) 等所有传统编码
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 嗅探文件头部字节并检测文本文件编码（BOM Marker & UTF-8 组合启发式）
    /// </summary>
    public async Task<EncodingDetectionResult> DetectEncodingAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("文件未找到", filePath);
        }

        // Only one read of up to 8192 bytes is taken. A sample that is plain ASCII is reported as
        // UTF-8, whatever bytes come later in the file.
        var buffer = new byte[8192];
        int bytesRead;

        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            bytesRead = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
        }

        var span = buffer.AsSpan(0, bytesRead);

        // 1. BOM 检查
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
        {
            // Previews decode at most 200 bytes after the BOM, not 200 characters, so the last
            // character of a preview can be cut.
            var preview = Encoding.UTF8.GetString(span.Slice(3, Math.Min(200, span.Length - 3)));
            return new EncodingDetectionResult("UTF-8 with BOM", 65001, true, 1.0, preview);
        }

        if (span.Length >= 2 && span[0] == 0xFF && span[1] == 0xFE)
        {
            var preview = Encoding.Unicode.GetString(span.Slice(2, Math.Min(200, span.Length - 2)));
            return new EncodingDetectionResult("UTF-16 LE", 1200, true, 1.0, preview);
        }

        if (span.Length >= 2 && span[0] == 0xFE && span[1] == 0xFF)
        {
            var preview = Encoding.BigEndianUnicode.GetString(span.Slice(2, Math.Min(200, span.Length - 2)));
            return new EncodingDetectionResult("UTF-16 BE", 1201, true, 1.0, preview);
        }

        // 2. UTF-8 无 BOM 启发式检查
        if (IsValidUtf8(span, bytesRead == buffer.Length, out bool hasNonAscii))
        {
            var preview = Encoding.UTF8.GetString(span.Slice(0, Math.Min(200, span.Length)));
            return new EncodingDetectionResult(hasNonAscii ? "UTF-8" : "ASCII / UTF-8", 65001, false, hasNonAscii ? 0.95 : 1.0, preview);
        }

        // 3. 默认回退：尝试解码为 GBK (CP936)
        try
        {
            // A sample with no BOM that is not valid UTF-8 is labeled GBK with confidence 0.90.
            // Encoding.Default is used only when this path throws.
            var gbk = Encoding.GetEncoding(936);
            var preview = gbk.GetString(span.Slice(0, Math.Min(200, span.Length)));
            return new EncodingDetectionResult("GBK / GB2312", 936, false, 0.90, preview);
        }
        catch
        {
            var preview = Encoding.Default.GetString(span.Slice(0, Math.Min(200, span.Length)));
            return new EncodingDetectionResult(Encoding.Default.EncodingName, Encoding.Default.CodePage, false, 0.5, preview);
        }
    }

    /// <summary>
    /// 自动转换文本文件编码并以 UTF-8 (或指定 BOM) 格式保存
    /// </summary>
    public async Task<string> ConvertToUtf8Async(string sourceFilePath, string targetFilePath, string? sourceEncodingName = null, bool writeBom = false, CancellationToken cancellationToken = default)
    {
        // A given name is resolved by Encoding.GetEncoding, which throws for unknown names.
        // Without a name, detection supplies the code page.
        Encoding sourceEncoding;
        if (!string.IsNullOrEmpty(sourceEncodingName))
        {
            sourceEncoding = Encoding.GetEncoding(sourceEncodingName);
        }
        else
        {
            var detection = await DetectEncodingAsync(sourceFilePath, cancellationToken);
            sourceEncoding = Encoding.GetEncoding(detection.CodePage);
        }

        // The whole text is held in memory before the target is opened, so the target may be the
        // source path itself.
        var content = await File.ReadAllTextAsync(sourceFilePath, sourceEncoding, cancellationToken);
        var targetEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: writeBom);

        // Missing parent folders of the target are created. A bare file name has no directory part
        // and skips this step.
        var directory = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(targetFilePath, content, targetEncoding, cancellationToken);
        return targetFilePath;
    }

    /// <summary>
    /// 检测 ByteSpan 是否符合合法的 UTF-8 多字节序列格式
    /// （采样被截断时，末尾不完整的多字节序列不视为非法）
    /// </summary>
    private static bool IsValidUtf8(ReadOnlySpan<byte> bytes, bool isTruncated, out bool hasNonAscii)
    {
        hasNonAscii = false;
        int i = 0;

        // Each lead byte must be followed by the right number of continuation bytes of the form
        // 10xxxxxx. Leads of the form 110xxxxx, 1110xxxx and 11110xxx expect 2, 3 and 4 bytes; any
        // other byte of 0x80 or above, including a stray continuation byte, fails. Example: 0xE4
        // expects three bytes, so the next two must each give 0x80 when masked with 0xC0.
        while (i < bytes.Length)
        {
            var b = bytes[i];

            if (b <= 0x7F)
            {
                // 纯 ASCII 字符
                i++;
                continue;
            }
            else
            {
                hasNonAscii = true;

                // UTF-8 多字节起始位判断
                int expectedBytes;
                if ((b & 0xE0) == 0xC0) expectedBytes = 2;
                else if ((b & 0xF0) == 0xE0) expectedBytes = 3;
                else if ((b & 0xF8) == 0xF0) expectedBytes = 4;
                else return false; // 非法起始字节

                // Near the sample end, fewer bytes may remain than the lead expects. That is
                // accepted only for a truncated sample, and the index then moves to the end, which
                // stops the loop. Example: 2 bytes left for a 3-byte lead gives availableBytes 2.
                int availableBytes = Math.Min(expectedBytes, bytes.Length - i);
                if (availableBytes < expectedBytes && !isTruncated) return false;

                for (int j = 1; j < availableBytes; j++)
                {
                    if ((bytes[i + j] & 0xC0) != 0x80) return false; // 非法后续字节
                }

                i += availableBytes;
            }
        }

        return true;
    }
}
