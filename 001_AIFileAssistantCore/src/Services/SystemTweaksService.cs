/*
 * Provides one-shot Windows maintenance actions: keeping the machine and display awake, flushing
 * the DNS cache, restarting Explorer, deleting icon cache files and creating a specially named
 * desktop folder. Each action reports success as a bool and turns any exception into false instead
 * of throwing. Off Windows, the awake toggle only records the requested flag, and the DNS,
 * Explorer and icon-cache actions do nothing and return true. The awake flag is static, so all
 * instances share one value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 系统优化工具服务
/// </summary>
public class SystemTweaksService
{
    /// <summary>
    /// 静态全局防锁屏/防熄屏状态
    /// </summary>
    private static bool _isCaffeineActive = false;

    /// <summary>
    /// Win32 call that sets the calling thread's execution state. When EsContinuous is included,
    /// the given flags stay in effect until another call with EsContinuous replaces them.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    [Flags]
    private enum ExecutionState : uint
    {
        EsSystemRequired = 0x00000001,
        EsDisplayRequired = 0x00000002,
        EsContinuous = 0x80000000
    }

    /// <summary>
    /// Reflects the last toggle made through any instance; the operating system is not queried.
    /// </summary>
    public bool IsCaffeineActive => _isCaffeineActive;

    /// <summary>
    /// 切换防锁屏/防熄屏功能（Coffee Mode）
    /// </summary>
    public bool ToggleCaffeine(bool enable)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (enable)
                {
                    // ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED
                    SetThreadExecutionState(ExecutionState.EsSystemRequired | ExecutionState.EsDisplayRequired | ExecutionState.EsContinuous);
                    _isCaffeineActive = true;
                }
                else
                {
                    // Passing EsContinuous alone clears the earlier system and display
                    // requirements, so sleep and screen-off can resume.
                    SetThreadExecutionState(ExecutionState.EsContinuous);
                    _isCaffeineActive = false;
                }
                return true;
            }
            _isCaffeineActive = enable;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 刷新 DNS 解析缓存
    /// </summary>
    public async Task<bool> FlushDnsCacheAsync()
    {
        // ipconfig /flushdns runs hidden on a pool thread, without the shell.
        return await Task.Run(() =>
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return true;
                }

                using var process = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                // Waits at most 5 s. If ipconfig is still running after that, reading ExitCode
                // throws and the catch returns false. A null process also yields false.
                process?.WaitForExit(5000);
                return process?.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>
    /// 重启 Windows Explorer 资源管理器外壳
    /// </summary>
    public async Task<bool> RestartExplorerAsync()
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return true;
                }

                // Ends every explorer process, ignoring any that cannot be killed, then starts one
                // new shell. The result is true once the start call returns, whether or not the
                // kills succeeded.
                foreach (var proc in Process.GetProcessesByName("explorer"))
                {
                    try { proc.Kill(); } catch { }
                }
                Process.Start("explorer.exe");
                return true;
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>
    /// 清理 Windows 桌面 & 资源管理器图标缓存 (解决图标花屏/白屏)
    /// 删除 IconCache.db & iconcache_* 文件
    /// </summary>
    public async Task<bool> RebuildIconCacheAsync()
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return true;
                }

                // 1. 定位缓存文件夹
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string iconCachePath = Path.Combine(localAppData, "IconCache.db");

                // 删除残余的小图标及大图标缓存
                bool allDeleted = true;
                if (File.Exists(iconCachePath))
                {
                    // Files in use are skipped, and the method then returns false.
                    try { File.Delete(iconCachePath); } catch { allDeleted = false; }
                }

                // Only files matching iconcache_*.db directly in this folder are deleted;
                // subfolders are not searched.
                string explorerCachePath = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");
                if (Directory.Exists(explorerCachePath))
                {
                    var cacheFiles = Directory.EnumerateFiles(explorerCachePath, "iconcache_*.db");
                    foreach (var file in cacheFiles)
                    {
                        try { File.Delete(file); } catch { allDeleted = false; }
                    }
                }
                // True when every file that was found was deleted. Finding no files at all also
                // gives true.
                return allDeleted;
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>
    /// 创建上帝模式文件夹
    /// </summary>
    public bool CreateGodModeShortcut()
    {
        try
        {
            // An existing folder with this name counts as success. An empty desktop path returns
            // false without creating anything.
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (!string.IsNullOrEmpty(desktop))
            {
                string godModeFolder = Path.Combine(desktop, "上帝模式.{ED7BA470-8E54-465E-825C-99712043E01C}");
                if (!Directory.Exists(godModeFolder))
                {
                    Directory.CreateDirectory(godModeFolder);
                }
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }
}
