/*
 * Opens Windows Explorer on a file or folder, and builds the text of a .reg script that adds
 * context-menu entries launching a given executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 唤起 Windows 资源管理器及生成右键菜单注册表脚本的辅助类。
/// </summary>
public static class WindowsExplorerHelper
{
    /// <summary>
    /// 唤起原生资源管理器并选中（高亮）目标文件。
    /// </summary>
    public static bool RevealInExplorer(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (File.Exists(filePath))
                {
                    // /select opens the containing folder with the file highlighted; the path is
                    // quoted so that spaces survive.
                    Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                    return true;
                }
                else if (Directory.Exists(filePath))
                {
                    // A folder is opened itself rather than selected inside its parent.
                    Process.Start("explorer.exe", $"\"{filePath}\"");
                    return true;
                }
            }
            else
            {
                // On other platforms nothing is launched, so the call returns false.
                var directory = Path.GetDirectoryName(filePath) ?? filePath;
                Console.WriteLine($"[ExplorerHelper] Reveal request for: {filePath} in {directory}");
                return false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ExplorerHelper] Error revealing path: {ex.Message}");
        }

        // Reached when the path is neither an existing file nor an existing folder, or when
        // launching Explorer threw.
        return false;
    }

    /// <summary>
    /// 生成把本工具集成到 Windows 资源管理器右键菜单的 .reg 注册脚本文本。
    /// </summary>
    public static string GenerateShellContextMenuReg(string exePath)
    {
        // Backslashes are doubled because quoted .reg string values treat a backslash as an
        // escape, so C:\Tools\app.exe becomes C:\\Tools\\app.exe.
        var safeExePath = exePath.Replace("\\", "\\\\");
        // In this verbatim string each "" yields one quote, so \"" becomes an escaped quote in the
        // .reg file. %1 receives the clicked item and %V the folder whose background was clicked.
        return $@"Windows Registry Editor Version 5.00

; ==============================================================================
; 全能工具岛 (AI All-in-One Toolbox) - Windows 资源管理器右键集成菜单
; ==============================================================================

; 1. 任意文件的右键菜单
[HKEY_CLASSES_ROOT\*\shell\AIFileAssistant]
@=""使用全能工具岛处理""
""Icon""=""\""{safeExePath}\""""

[HKEY_CLASSES_ROOT\*\shell\AIFileAssistant\command]
@=""\""{safeExePath}\"" --open-file \""%1\""""

; 2. 任意文件夹的右键菜单
[HKEY_CLASSES_ROOT\Directory\shell\AIFileAssistant]
@=""在全能工具岛中打开目录""
""Icon""=""\""{safeExePath}\""""

[HKEY_CLASSES_ROOT\Directory\shell\AIFileAssistant\command]
@=""\""{safeExePath}\"" --open-dir \""%1\""""

; 3. 文件夹背景空白处的右键菜单
[HKEY_CLASSES_ROOT\Directory\Background\shell\AIFileAssistant]
@=""在全能工具岛中分析此文件夹""
""Icon""=""\""{safeExePath}\""""

[HKEY_CLASSES_ROOT\Directory\Background\shell\AIFileAssistant\command]
@=""\""{safeExePath}\"" --open-dir \""%V\""""
";
    }
}
