/*
 * Holds the outcome of processing one image and derives its success state and the share of bytes
 * saved from the stored fields.
 */
namespace AIFileAssistant.Core.Services;

/// <summary>图片处理单条结果：成功时含输出路径与前后字节数。</summary>
public record ImageProcessResult(string InputPath, string OutputPath, long InputBytes, long OutputBytes, int Width, int Height, string Error = "")
{
    public bool Success => string.IsNullOrEmpty(Error) && !string.IsNullOrEmpty(OutputPath);
    /// <summary>
    /// For example, 200,000 bytes in and 150,000 out gives 0.25. A larger output gives a negative
    /// ratio, and zero input gives 0.
    /// </summary>
    public double SavedRatio => InputBytes > 0 ? 1 - (double)OutputBytes / InputBytes : 0;
}
