using System;

namespace AIFileAssistant.Core.Models;

/// <summary>
/// 不可变已处理项数据实体，记录一次工具处理的输入、输出、时间与结果。
/// </summary>
public record ProcessedItemRecord(
    string Id,
    string ToolId,
    string ToolTitle,
    string InputPath,
    string OutputPath,
    DateTime ProcessedAt,
    bool IsSuccess,
    string Detail = "")
{
    /// <summary>UI 状态映射文本投影属性。</summary>
    public string StatusText => IsSuccess ? "成功" : "失败";
}
