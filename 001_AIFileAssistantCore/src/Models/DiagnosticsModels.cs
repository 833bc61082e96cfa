/*
 * Defines immutable data records for the diagnostics dashboard: a timed snapshot of CPU, memory,
 * disk and network use, per-process resource details, scanned junk entries and leftover
 * application items. An extension class supplies each junk category's display title and its
 * default safety level, which can fill a JunkItem's SafetyLevel.
 */
namespace AIFileAssistant.Core.Models;

/// <summary>
/// 系统实时资源状态快照（仪表盘监控数据）。
/// </summary>
public record SystemResourceSnapshot(
    double CpuUsagePercent,
    long MemoryUsedBytes,
    long MemoryTotalBytes,
    double MemoryUsagePercent,
    long DiskUsedBytes,
    long DiskTotalBytes,
    double DiskUsagePercent,
    long NetworkUploadSpeedBps,
    long NetworkDownloadSpeedBps,
    DateTime Timestamp,
    bool CpuAvailable = true);

/// <summary>
/// 进程资源占用详情。
/// </summary>
public record ProcessResourceInfo(
    int Id,
    string Name,
    long WorkingSetBytes,
    double CpuPercent,
    string Description,
    string CompanyName,
    string? FilePath);

/// <summary>
/// Junk 类别扩展方法。
/// </summary>
public static class JunkCategoryTypeExtensions
{
    /// <summary>
    /// Maps a category to its Chinese display title; any value not matched here falls through to
    /// the generic "other items" title instead of throwing.
    /// </summary>
    public static string GetTitle(this JunkCategoryType category) => category switch
    {
        JunkCategoryType.TempFiles => "系统与用户临时文件",
        JunkCategoryType.RecycleBin => "Windows 回收站",
        JunkCategoryType.BrowserCache => "浏览器网络缓存",
        JunkCategoryType.WindowsUpdate => "Windows 更新补丁残留",
        JunkCategoryType.SystemLogsAndDumps => "系统错误转储与日志",
        JunkCategoryType.ThumbnailCache => "文件资源管理器缩略图缓存",
        JunkCategoryType.LeftoverInstallers => "遗留安装包 (exe/msi/iso)",
        JunkCategoryType.DeveloperCaches => "开发者依赖与编译缓存",
        _ => "其他杂物"
    };

    /// <summary>
    /// Only TempFiles, ThumbnailCache, SystemLogsAndDumps and WindowsUpdate default to SafeToClean;
    /// RecycleBin, BrowserCache, LeftoverInstallers, DeveloperCaches and any new category fall to
    /// ReviewNeeded unless added here.
    /// </summary>
    public static JunkSafetyLevel GetDefaultSafetyLevel(this JunkCategoryType category) => category switch
    {
        JunkCategoryType.TempFiles => JunkSafetyLevel.SafeToClean,
        JunkCategoryType.ThumbnailCache => JunkSafetyLevel.SafeToClean,
        JunkCategoryType.SystemLogsAndDumps => JunkSafetyLevel.SafeToClean,
        JunkCategoryType.WindowsUpdate => JunkSafetyLevel.SafeToClean,
        _ => JunkSafetyLevel.ReviewNeeded
    };
}

/// <summary>
/// 扫描到的垃圾文件或目录项。
/// </summary>
public record JunkItem(
    string Id,
    string Path,
    string Name,
    long SizeBytes,
    JunkCategoryType Category,
    JunkSafetyLevel SafetyLevel,
    string Detail = "",
    bool IsDirectory = false,
    bool IsSelected = true);

/// <summary>
/// 软件残留项。
/// </summary>
public record AppResidualItem(
    string Path,
    string Description,
    AppResidualType Type,
    long EstimatedSizeBytes,
    bool IsSelected = true);
