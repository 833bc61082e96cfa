using System;

namespace AIFileAssistant.Core.Models;

/// <summary>
/// 批量重命名模式。
/// </summary>
public enum BatchRenameMode
{
    /// <summary>
    /// 按序号重命名
    /// </summary>
    Sequence,
    
    /// <summary>
    /// 添加前后缀
    /// </summary>
    PrefixSuffix,
    
    /// <summary>
    /// 批量替换文本
    /// </summary>
    Replace,
    
    /// <summary>
    /// 使用正则表达式
    /// </summary>
    Regex,
    
    /// <summary>
    /// 修改扩展名
    /// </summary>
    Extension,
    
    /// <summary>
    /// 应用 AI 迭代扫描返回的词汇
    /// </summary>
    AiRename
}

/// <summary>
/// 批量重命名配置
/// </summary>
public record BatchRenameConfiguration
{
    /// <summary>
    /// 重命名模式
    /// </summary>
    public BatchRenameMode Mode { get; init; }
    
    /// <summary>
    /// 命名前缀
    /// </summary>
    public string Prefix { get; init; } = "文件";
    
    /// <summary>
    /// 是否包含日期
    /// </summary>
    public bool IncludeDate { get; init; } = true;
    
    /// <summary>
    /// 起始序号
    /// </summary>
    public int StartAt { get; init; } = 1;
    
    /// <summary>
    /// 数字位数
    /// </summary>
    public int Digits { get; init; } = 4;
    
    /// <summary>
    /// 指定日期
    /// </summary>
    public DateTime CustomDate { get; init; } = DateTime.Now;
    
    /// <summary>
    /// 前缀文本
    /// </summary>
    public string PrefixText { get; init; } = "";
    
    /// <summary>
    /// 后缀文本
    /// </summary>
    public string SuffixText { get; init; } = "";
    
    /// <summary>
    /// 是否在原文件名中包含日期
    /// </summary>
    public bool IncludeDateInOriginal { get; init; } = false;
    
    /// <summary>
    /// 查找文本
    /// </summary>
    public string FindText { get; init; } = "";
    
    /// <summary>
    /// 替换文本
    /// </summary>
    public string ReplaceText { get; init; } = "";
    
    /// <summary>
    /// 正则表达式模式
    /// </summary>
    public string RegexPattern { get; init; } = "";
    
    /// <summary>
    /// 正则表达式替换
    /// </summary>
    public string RegexReplacement { get; init; } = "";
    
    /// <summary>
    /// 新扩展名
    /// </summary>
    public string NewExtension { get; init; } = "";
}
