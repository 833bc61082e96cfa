/*
 * Extension methods that map a tool category to display text and an icon key, each through a
 * switch expression with a catch-all default arm.
 */
namespace AIFileAssistant.Core.Models;

public static class ToolCategoryExtensions
{
    /// <summary>
    /// Unlisted categories get a generic title rather than throwing.
    /// </summary>
    public static string GetTitle(this ToolCategory category) => category switch
    {
        ToolCategory.Documents => "文档处理",
        ToolCategory.Enhancement => "图片与影音",
        ToolCategory.Organization => "存储与系统",
        ToolCategory.Conversion => "系统转换与实用",
        _ => "通用"
    };

    /// <summary>
    /// Unlisted categories get an empty subtitle.
    /// </summary>
    public static string GetSubtitle(this ToolCategory category) => category switch
    {
        ToolCategory.Documents => "PDF 合并拆分、页面整理与 OCR 识别",
        ToolCategory.Enhancement => "格式转换、智能压制、动图转换与图标生成",
        ToolCategory.Organization => "系统监控、垃圾清理、强力卸载与磁盘分析",
        ToolCategory.Conversion => "批量重命名、哈希比对、乱码修复与大文件切分",
        _ => ""
    };

    /// <summary>
    /// Unlisted categories fall back to the ToolIcon key.
    /// </summary>
    public static string GetIconKey(this ToolCategory category) => category switch
    {
        ToolCategory.Documents => "DocumentIcon",
        ToolCategory.Enhancement => "MagicIcon",
        ToolCategory.Organization => "DiskIcon",
        ToolCategory.Conversion => "SyncIcon",
        _ => "ToolIcon"
    };
}
