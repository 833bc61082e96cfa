/*
 * Finds removable files in temporary, update-download, crash-dump, thumbnail-cache, browser-cache
 * and Downloads locations, then deletes the ones a caller marks as selected. ScanJunkAsync builds
 * one list of JunkItem records, mostly through the recursive ScanDirectory helper plus two inline
 * enumerations, and tags each record with a category and safety level before totalling sizes per
 * level. CleanItemsAsync deletes the selected items and adds up the sizes recorded at scan time.
 * The service holds no fields, so calls share no state. Access errors are swallowed at file,
 * directory and step level, so unreadable paths drop out instead of aborting the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 垃圾扫描结果摘要（分类与全盘可释放空间预估）
/// </summary>
public record JunkScanSummary(
    long SafeToCleanBytes,
    long ReviewNeededBytes,
    long TotalFreeableBytes,
    IReadOnlyList<JunkItem> Items);

/// <summary>
/// 智能系统垃圾扫描与深度清理服务（选中直删模型）
/// </summary>
public class JunkCleanerService
{
    /// <summary>
    /// 开始进行垃圾特征扫描（自动跳过近期写入的文件与无权限访问的目录）
    /// </summary>
    public async Task<JunkScanSummary> ScanJunkAsync(
        IProgress<string>? stepProgress = null,
        CancellationToken cancellationToken = default)
    {
        // The whole scan runs on a pool thread; the token is checked before the work starts and
        // before each later step, so a running scan stops at the next step.
        return await Task.Run(() =>
        {
            // Every step appends to this single list, so the summary reflects all locations in the
            // order they were scanned.
            var items = new List<JunkItem>();
            
            // 1. 扫描 TEMP 临时文件夹
            stepProgress?.Report("正在扫描用户临时目录 (%TEMP%)...");
            var tempPath = Path.GetTempPath();
            // With maxDepth 2, the temp root plus two levels of subfolders are read; deeper files
            // are not listed.
            ScanDirectory(tempPath, JunkCategoryType.TempFiles, JunkSafetyLevel.SafeToClean, "用户会话临时文件与脚本残留", items, maxDepth: 2);

            // 2. 扫描 Windows\Temp 与 SoftwareDistribution 补丁缓存
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // If the Windows folder cannot be resolved, both the system temp and update-cache
            // steps are skipped.
            if (!string.IsNullOrEmpty(winDir))
            {
                var winTemp = Path.Combine(winDir, "Temp");
                cancellationToken.ThrowIfCancellationRequested();
                stepProgress?.Report("正在扫描系统级临时目录...");
                ScanDirectory(winTemp, JunkCategoryType.TempFiles, JunkSafetyLevel.SafeToClean, "系统运行临时文件", items);

                var winUpdateCache = Path.Combine(winDir, "SoftwareDistribution", "Download");
                cancellationToken.ThrowIfCancellationRequested();
                stepProgress?.Report("正在扫描 Windows 更新补丁下载缓存...");
                ScanDirectory(winUpdateCache, JunkCategoryType.WindowsUpdate, JunkSafetyLevel.SafeToClean, "已安装的历史更新安装包", items, maxDepth: 2);
            }

            // 3. LocalAppData 缓存与崩溃转储
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                // 崩溃转储 .dmp
                var crashDumps = Path.Combine(localAppData, "CrashDumps");
                cancellationToken.ThrowIfCancellationRequested();
                stepProgress?.Report("正在扫描程序崩溃转储...");
                ScanDirectory(crashDumps, JunkCategoryType.SystemLogsAndDumps, JunkSafetyLevel.SafeToClean, "崩溃转储文件 (.dmp)", items);

                // 缩略图缓存 thumbcache_*.db
                var explorerCache = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");
                cancellationToken.ThrowIfCancellationRequested();
                stepProgress?.Report("正在扫描缩略图缓存...");
                if (Directory.Exists(explorerCache))
                {
                    try
                    {
                        // Unlike ScanDirectory, this loop applies no two-hour age filter and does
                        // not recurse, so every matching database at the top level is listed.
                        foreach (var f in Directory.EnumerateFiles(explorerCache, "thumbcache_*.db"))
                        {
                            var fi = new FileInfo(f);
                            items.Add(new JunkItem(
                                fi.FullName,
                                fi.FullName,
                                fi.Name,
                                fi.Length,
                                JunkCategoryType.ThumbnailCache,
                                JunkSafetyLevel.SafeToClean,
                                "文件资源管理器缩略图缓存数据库"));
                        }
                    }
                    catch
                    {
                        // 静默忽略读取权限不足
                    }
                }

                // 浏览器网络缓存 (Chrome / Edge)
                cancellationToken.ThrowIfCancellationRequested();
                stepProgress?.Report("正在扫描浏览器网络缓存...");
                var chromeCache = Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache", "Cache_Data");
                // Browser caches are marked ReviewNeeded, so their bytes count toward
                // ReviewNeededBytes rather than SafeToCleanBytes.
                ScanDirectory(chromeCache, JunkCategoryType.BrowserCache, JunkSafetyLevel.ReviewNeeded, "Chrome 网络临时缓存", items);
                
                var edgeCache = Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache", "Cache_Data");
                ScanDirectory(edgeCache, JunkCategoryType.BrowserCache, JunkSafetyLevel.ReviewNeeded, "Edge 浏览器网页缓存", items);
            }

            // 4. 下载目录遗留安装包 (*.exe/*.msi/*.iso/*.zip)
            var userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userPath))
            {
                var downloads = Path.Combine(userPath, "Downloads");
                cancellationToken.ThrowIfCancellationRequested();
                stepProgress?.Report("正在扫描下载目录遗留安装包...");
                if (Directory.Exists(downloads))
                {
                    try
                    {
                        var targetExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".msi", ".iso", ".zip" };
                        // Only the top level of Downloads is enumerated; installers in subfolders
                        // are not found.
                        foreach (var path in Directory.EnumerateFiles(downloads))
                        {
                            var ext = Path.GetExtension(path);
                            // The extension check ignores case, so "SETUP.EXE" matches; a file
                            // with no extension yields an empty string and never matches.
                            if (targetExtensions.Contains(ext))
                            {
                                var f = new FileInfo(path);
                                // 文件大小超过 20MB 视为无用的遗留安装包或系统镜像
                                if (f.Length > 20 * 1024 * 1024)
                                {
                                    // The size test is strict: 20 × 1024 × 1024 = 20,971,520
                                    // bytes, so a file of exactly that size is left out.
                                    items.Add(new JunkItem(
                                        f.FullName,
                                        f.FullName,
                                        f.Name,
                                        f.Length,
                                        JunkCategoryType.LeftoverInstallers,
                                        JunkSafetyLevel.ReviewNeeded,
                                        "可能已不再需要的大型安装包或归档"));
                                }
                            }
                        }
                    }
                    catch
                    {
                        // 静默忽略读取权限不足
                    }
                }
            }

            // Sizes are summed per safety level from the collected list, e.g. 300 MB of temp files
            // plus 1.2 GB of installers gives 300 MB safe and 1.2 GB for review.
            long safeToClean = items.Where(i => i.SafetyLevel == JunkSafetyLevel.SafeToClean).Sum(i => i.SizeBytes);
            long reviewNeeded = items.Where(i => i.SafetyLevel == JunkSafetyLevel.ReviewNeeded).Sum(i => i.SizeBytes);

            // The total is just the sum of the two per-level figures computed above.
            return new JunkScanSummary(safeToClean, reviewNeeded, safeToClean + reviewNeeded, items);
        }, cancellationToken);
    }

    /// <summary>
    /// 执行精细化清理（直接删除，不移入回收站；被占用的文件自动跳过）
    /// </summary>
    public async Task<long> CleanItemsAsync(
        IEnumerable<JunkItem> itemsToClean,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            // ToList materialises the selection once, so the source is enumerated a single time
            // and the count is fixed for progress reporting.
            var selected = itemsToClean.Where(i => i.IsSelected).ToList();
            long totalFreed = 0;
            int processed = 0;

            foreach (var item in selected)
            {
                // This check sits outside the try, so cancellation raises
                // OperationCanceledException instead of being swallowed; items already deleted
                // stay deleted.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (item.IsDirectory)
                    {
                        if (Directory.Exists(item.Path))
                        {
                            Directory.Delete(item.Path, recursive: true); // 普通彻底直删，绝不进入回收站
                            // The freed figure is the size recorded at scan time, not a fresh
                            // measurement of what was removed.
                            totalFreed += item.SizeBytes;
                        }
                    }
                    else
                    {
                        // A path that no longer exists adds nothing to the total but still counts
                        // toward progress.
                        if (File.Exists(item.Path))
                        {
                            File.Delete(item.Path); // 自动跳过占用/运行中的文件（IOException），确保其它任务正常推进
                            totalFreed += item.SizeBytes;
                        }
                    }
                }
                catch
                {
                    // 文件被占用（Access Denied / File In Use）或权限不足，直接跳过清理
                }
                finally
                {
                    processed++;
                    // Progress is a fraction from 0 to 1; with 4 selected items it reports 0.25,
                    // 0.5, 0.75 and 1.0, including for items that failed.
                    progress?.Report((double)processed / Math.Max(1, selected.Count));
                }
            }

            // Only deletions that did not throw contribute, so this can be less than the sum of
            // the selected sizes.
            return totalFreed;
        }, cancellationToken);
    }

    /// <summary>
    /// Recursively adds files from dirPath, and from subfolders up to maxDepth levels below it, to
    /// targetList. Files last written under two hours ago are skipped.
    /// </summary>
    private static void ScanDirectory(
        string? dirPath,
        JunkCategoryType category,
        JunkSafetyLevel safety,
        string detail,
        List<JunkItem> targetList,
        int maxDepth = 1,
        int currentDepth = 0)
    {
        // Missing or unresolved paths return quietly, which lets callers pass locations that may
        // not exist on this machine.
        if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath))
        {
            return;
        }

        try
        {
            // 先全量读取当前层级的所有文件
            foreach (var f in Directory.EnumerateFiles(dirPath))
            {
                try
                {
                    // The age test uses local time; a file last written 90 minutes ago gives 1.5
                    // hours and is skipped.
                    var fi = new FileInfo(f);
                    // 跳过 2 小时内刚创建或正在由系统写入的活跃文件
                    if ((DateTime.Now - fi.LastWriteTime).TotalHours >= 2.0)
                    {
                        targetList.Add(new JunkItem(
                            fi.FullName,
                            fi.FullName,
                            fi.Name,
                            fi.Length,
                            category,
                            safety,
                            detail));
                    }
                }
                catch
                {
                    // 读取文件信息失败时跳过该文件
                }
            }

            // 递归遍历子目录深度（控制在 maxDepth 最大防范死循环与性能灾难）
            if (currentDepth < maxDepth)
            {
                // Depth trace for maxDepth 1: the root is at depth 0 and recurses; subfolders run
                // at depth 1, list their files, and stop because 1 is not less than 1.
                foreach (var subDir in Directory.EnumerateDirectories(dirPath))
                {
                    // Each recursive call has its own try, so an unreadable subfolder is skipped
                    // without stopping its siblings.
                    ScanDirectory(subDir, category, safety, detail, targetList, maxDepth, currentDepth + 1);
                }
            }
        }
        catch
        {
            // 由于权限屏蔽（如访问其他用户的临时目录或系统隐藏目录），直接优雅跳过异常
        }
    }
}
