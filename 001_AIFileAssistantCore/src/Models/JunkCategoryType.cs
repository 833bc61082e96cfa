/*
 * Kinds of removable junk, and whether a kind is safe to clean or needs review first.
 */
namespace AIFileAssistant.Core.Models;

public enum JunkCategoryType
{
    TempFiles = 0,
    RecycleBin,
    BrowserCache,
    WindowsUpdate,
    SystemLogsAndDumps,
    ThumbnailCache,
    LeftoverInstallers,
    DeveloperCaches,
}

public enum JunkSafetyLevel
{
    SafeToClean = 0,
    ReviewNeeded,
}
