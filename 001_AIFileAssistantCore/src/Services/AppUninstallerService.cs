/*
 * Reads uninstall entries from three registry roots through WindowsRegistryQuery and turns each
 * subkey that has both a display name and an uninstall command into an InstalledAppItem, sorted by
 * name. Uninstalling only launches that entry's command through cmd.exe, after
 * BuildUninstallCommandLine has switched msiexec install commands to removal. Residual scanning
 * looks for a folder named exactly like the app's DisplayName under the local, roaming and common
 * application-data folders, and cleanup deletes the scanned items that are still selected and adds
 * up their recorded sizes. The class keeps no instance state, so its methods can be called in any
 * order.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 应用管理的核心服务：
/// - <see cref="GetInstalledAppsAsync"/> 读取所有已安装软件（HKLM/HKCU Uninstall 注册表）；
/// - <see cref="UninstallAsync"/> 唤起系统卸载程序（标准卸载，msiexec 的 /I 会改为 /X）；
/// - <see cref="ScanResidualsAsync"/> 扫描 AppData/Local/Roaming、ProgramData 中已卸载软件残留；
/// - <see cref="CleanResidualsAsync"/> 深度清理选中残留（无法删除的项会被跳过）。
/// </summary>
public class AppUninstallerService
{
    /// <summary>
    /// 卸载信息所在的注册表节点（HKLM 的 64/32 位视图与 HKCU）。
    /// </summary>
    public static readonly IReadOnlyList<string> UninstallRegistryRoots = new[]
    {
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    /// <summary>枚举并按应用名称升序排序，按 InstallDate 与 EstimatedSize 统一格式化。</summary>
    public async Task<IReadOnlyList<InstalledAppItem>> GetInstalledAppsAsync(
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // apps collects results across all roots, while seen removes duplicates by "name|version"
        // ignoring case, so an app listed in several roots is kept from the first root in list
        // order.
        var apps = new List<InstalledAppItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in UninstallRegistryRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"正在读取卸载注册表：{root}");
            // The query returns one flat entry per registry value; grouping by KeyPath rebuilds
            // one set of values per uninstall subkey.
            var entries = await WindowsRegistryQuery.QueryAsync(root, cancellationToken);

            foreach (var group in entries.GroupBy(e => e.KeyPath))
            {
                // Lookup ignores case, so a value stored as "displayname" is still found.
                var values = group.ToDictionary(e => e.ValueName, e => e.ValueData, StringComparer.OrdinalIgnoreCase);
                if (!values.TryGetValue("DisplayName", out var displayName) || string.IsNullOrWhiteSpace(displayName)) continue;

                values.TryGetValue("DisplayVersion", out var version);
                values.TryGetValue("Publisher", out var publisher);
                values.TryGetValue("InstallLocation", out var location);
                values.TryGetValue("UninstallString", out var uninstallString);
                values.TryGetValue("DisplayIcon", out var displayIcon);
                values.TryGetValue("EstimatedSize", out var estimatedSize);

                // Entries without an UninstallString are dropped, because UninstallAsync would
                // have no command to run for them.
                if (string.IsNullOrWhiteSpace(uninstallString)) continue;
                var key = $"{displayName}|{version}";
                // For example, "Foo|1.0" found under HKLM and again under WOW6432Node is added
                // once; a missing version gives the key "Foo|".
                if (!seen.Add(key)) continue;

                long size = 0;
                // EstimatedSize is treated as KiB, so 2048 becomes 2,097,152 bytes; text that is
                // not a number, zero or a negative value leaves the size at 0.
                if (long.TryParse(estimatedSize, out var kib) && kib > 0) size = kib * 1024L;

                apps.Add(new InstalledAppItem(
                    group.Key,
                    displayName.Trim(),
                    string.IsNullOrWhiteSpace(version) ? "未知版本" : version.Trim(),
                    string.IsNullOrWhiteSpace(publisher) ? "未知发布者" : publisher.Trim(),
                    location ?? "",
                    uninstallString.Trim(),
                    size,
                    displayIcon ?? "",
                    ParseInstallDate(values.TryGetValue("InstallDate", out var d) ? d : null),
                    null));
            }
        }

        progress?.Report($"共发现 {apps.Count} 个可卸载应用");
        // Sorting uses the current culture, so the order follows the user's locale rather than
        // ordinal code points.
        return apps.OrderBy(a => a.DisplayName, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>InstallDate 形如 20240325 解析为本地日期；过滤空格与 0 长度。</summary>
    public static DateTime? ParseInstallDate(string? raw)
    {
        // Anything shorter than eight characters gives null; otherwise only the first eight
        // characters must match yyyyMMdd, and any text after them is ignored.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length < 8) return null;
        return DateTime.TryParseExact(
            raw.Trim()[..8], "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var dt) ? dt : null;
    }

    /// <summary>对 msiexec 自动改 /X 后再返回；其它命令保持原样（含引号路径与参数）。</summary>
    public static string BuildUninstallCommandLine(string uninstallString)
    {
        var command = (uninstallString ?? "").Trim();
        if (command.Length == 0) return "";
        // Only msiexec commands are rewritten; every other command is returned trimmed but
        // otherwise unchanged.
        if (Regex.IsMatch(command, "msiexec", RegexOptions.IgnoreCase))
        {
            // "/I{...}" becomes "/X{...}", and "/i {...}" becomes "/X {...}" because $1 carries
            // the whitespace and brace; a /I not followed by a brace is left as it is.
            command = Regex.Replace(command, @"/I(\s*\{)", "/X$1", RegexOptions.IgnoreCase);
        }
        return command;
    }

    /// <summary>
    /// 唤起系统默认的卸载程序（支持提权弹窗）。本方法只"发起卸载进程"，不收集残留。
    /// </summary>
    public Task<(bool Success, string Message)> UninstallAsync(InstalledAppItem app, CancellationToken cancellationToken = default)
    {
        // The token only affects scheduling of the task; once the process has been started it is
        // not cancelled.
        return Task.Run(() =>
        {
            var commandLine = BuildUninstallCommandLine(app.UninstallString);
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return (false, "该应用未提供卸载命令，请到「设置 → 应用」中卸载");
            }
            // The empty-command check runs first, so an app without a command gets that message on
            // every platform.
            if (!OperatingSystem.IsWindows())
            {
                return (false, "当前系统不支持直接调用卸载程序");
            }
            try
            {
                // The whole command is wrapped in quotes after /c, and shell execution allows
                // Windows to show its elevation prompt. Success only means the process started,
                // not that the uninstall finished.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + commandLine + "\"",
                    UseShellExecute = true,
                };
                Process.Start(psi);
                return (true, "已唤起系统卸载程序，请按提示完成卸载");
            }
            catch (Exception ex)
            {
                return (false, $"唤起卸载程序失败：{ex.Message}");
            }
        }, cancellationToken);
    }

    /// <summary>扫描匹配 DisplayName 的软件残留文件夹（AppData/Local, AppData/Roaming, ProgramData）。</summary>
    public async Task<IReadOnlyList<AppResidualItem>> ScanResidualsAsync(
        InstalledAppItem app, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            // Each candidate is a folder named exactly like DisplayName, so residues stored under
            // a publisher folder or a different name are not found.
            var residuals = new List<AppResidualItem>();
            var name = app.DisplayName;

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A special folder that GetFolderPath returns as empty is skipped instead of being
            // combined into a relative path.
            if (!string.IsNullOrEmpty(local)) CheckAndAddResidual(Path.Combine(local, name), AppResidualType.AppDataLocal, "本地运行缓存与日志", residuals);

            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(roaming)) CheckAndAddResidual(Path.Combine(roaming, name), AppResidualType.AppDataRoaming, "用户漫游配置与偏好设置", residuals);

            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(common)) CheckAndAddResidual(Path.Combine(common, name), AppResidualType.ProgramData, "全局共享数据与更新缓存", residuals);

            return residuals;
        }, cancellationToken);
    }

    /// <summary>清理选中的应用残留（优雅回退：遇到锁定文件则跳过）。</summary>
    public async Task<long> CleanResidualsAsync(
        IEnumerable<AppResidualItem> residuals, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            long freedBytes = 0;
            // Only items whose IsSelected is true are processed; the filter is evaluated lazily
            // while the loop runs.
            var selected = residuals.Where(r => r.IsSelected);
            foreach (var item in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A failed deletion is swallowed per item, so one locked folder neither stops the
                // loop nor adds to the total.
                try
                {
                    if (Directory.Exists(item.Path))
                    {
                        // Directories are deleted recursively, and the freed amount is the size
                        // recorded at scan time, not a new measurement; a path that no longer
                        // exists adds nothing.
                        Directory.Delete(item.Path, true);
                        freedBytes += item.EstimatedSizeBytes;
                    }
                    else if (File.Exists(item.Path))
                    {
                        File.Delete(item.Path);
                        freedBytes += item.EstimatedSizeBytes;
                    }
                }
                catch { /* 忽略由于文件被占用而无法删除的文件，不影响其他项 */ }
            }
            return freedBytes;
        }, cancellationToken);
    }

    /// <summary>
    /// Lists a folder only if it exists; its size is the sum of every file in all subdirectories,
    /// and if enumeration fails the folder is still listed with size 0.
    /// </summary>
    private static void CheckAndAddResidual(string path, AppResidualType type, string description, List<AppResidualItem> list)
    {
        if (!Directory.Exists(path)) return;

        long size = 0;
        try
        {
            // 估算目录大小
            var dirInfo = new DirectoryInfo(path);
            size = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { }

        list.Add(new AppResidualItem(path, description, type, size, true));
    }
}
