namespace AIFileAssistant.Core.Models;

/// <summary>
/// 视频瘦身结果：输入/输出路径与字节数、是否成功以及失败时的错误信息。
/// </summary>
public record VideoSlimResult(
    string InputPath,
    string OutputPath,
    long InputBytes,
    long OutputBytes,
    bool Success,
    string? Error = null)
{
    /// <summary>压缩比 = 1 - OutputBytes / InputBytes，越大越好。</summary>
    public double SavedRatio => Success && InputBytes > 0
        ? 1.0 - (double)OutputBytes / InputBytes
        : 0.0;
}
