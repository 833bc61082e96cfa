/*
 * Builds a rename plan in which each input path gets a new name according to the chosen mode and a
 * conflict flag with a reason, in the same order as the input. ExecuteRename then copies or moves
 * only the entries that have no conflict and whose path changed, and counts the operations that
 * succeed. The preview reflects the disk at preview time; files that change afterwards are handled
 * during execution by skipping missing sources and counting failed copies or moves as not done.
 */
using System.IO;
using System.Text.RegularExpressions;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 实现批量重命名的预览生成、规则校验以及实际的物理重命名执行。
/// </summary>
public class BatchRenameService
{
    /// <summary>
    /// 根据指定的重命名配置，为文件路径列表生成重命名预览列表
    /// </summary>
    public IReadOnlyList<RenamePreviewItem> GeneratePreview(IReadOnlyList<string> filePaths, BatchRenameConfiguration config)
    {
        // A null or empty list gives an empty preview instead of throwing.
        if (filePaths == null || filePaths.Count == 0)
            return Array.Empty<RenamePreviewItem>();

        var items = new List<RenamePreviewItem>();
        // Targets are compared ignoring case, like the unchanged-name and ExecuteRename checks.
        var targetPathsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The date is formatted once so every item uses the same text.
        string dateStr = config.CustomDate.ToString("yyyy-MM-dd");

        for (int i = 0; i < filePaths.Count; i++)
        {
            var fullPath = filePaths[i];
            var orgName = Path.GetFileName(fullPath);
            var orgNameOnly = Path.GetFileNameWithoutExtension(fullPath);
            var orgExt = Path.GetExtension(fullPath);
            var dir = Path.GetDirectoryName(fullPath) ?? "";

            string newNameOnly;
            string newExt = orgExt;

            switch (config.Mode)
            {
                case BatchRenameMode.Sequence:
                    string prefix = string.IsNullOrWhiteSpace(config.Prefix) ? "文件" : config.Prefix.Trim();
                    // For example, StartAt 1, Digits 3, prefix "照片", no date and i = 4 give
                    // "照片-005"; Digits is clamped to 1..8, and a blank prefix becomes "文件".
                    int index = config.StartAt + i;
                    string numStr = index.ToString($"D{Math.Clamp(config.Digits, 1, 8)}");
                    string datePart = config.IncludeDate ? "-" + dateStr : "";
                    newNameOnly = $"{prefix}{datePart}-{numStr}";
                    break;

                case BatchRenameMode.PrefixSuffix:
                    string pre = config.PrefixText?.Trim() ?? "";
                    string suf = config.SuffixText?.Trim() ?? "";
                    // The date goes after the suffix, as in "pre" + name + "suf" + "-date".
                    string datePartForPS = config.IncludeDateInOriginal ? "-" + dateStr : "";
                    newNameOnly = $"{pre}{orgNameOnly}{suf}{datePartForPS}";
                    break;

                case BatchRenameMode.Replace:
                    if (string.IsNullOrEmpty(config.FindText))
                    {
                        newNameOnly = orgNameOnly;
                    }
                    else
                    {
                        // Every occurrence is replaced, matching case exactly.
                        newNameOnly = orgNameOnly.Replace(config.FindText, config.ReplaceText ?? "");
                    }
                    break;

                case BatchRenameMode.Regex:
                    if (string.IsNullOrEmpty(config.RegexPattern))
                    {
                        newNameOnly = orgNameOnly;
                    }
                    else
                    {
                        try
                        {
                            // An invalid pattern adds the item unchanged but flagged as a
                            // conflict, so ExecuteRename skips it; continue also bypasses the
                            // duplicate tracking below.
                            newNameOnly = Regex.Replace(orgNameOnly, config.RegexPattern, config.RegexReplacement ?? "");
                        }
                        catch (Exception ex)
                        {
                            newNameOnly = orgNameOnly;
                            items.Add(new RenamePreviewItem(fullPath, orgName, orgName, fullPath, true, $"正则表达式语法错误: {ex.Message}"));
                            continue;
                        }
                    }
                    break;

                case BatchRenameMode.Extension:
                    newNameOnly = orgNameOnly;
                    // For example, " .JPG " becomes ".JPG", and an empty value removes the
                    // extension entirely.
                    var ext = config.NewExtension?.Trim().TrimStart('.') ?? "";
                    newExt = string.IsNullOrEmpty(ext) ? "" : "." + ext;
                    break;

                default:
                    newNameOnly = orgNameOnly;
                    break;
            }

            string finalFileName = newNameOnly + newExt;
            string finalPath = Path.Combine(dir, finalFileName);

            // 冲突检查
            bool hasConflict = false;
            string reason = "";

            // The first item that claims a path keeps it, and later items get the duplicate flag.
            // Unchanged names are also recorded, so renaming another item to an unchanged file's
            // name counts as a duplicate.
            if (targetPathsSeen.Contains(finalPath))
            {
                hasConflict = true;
                reason = "新文件名与列表中其他项目重复";
            }
            else if (string.Equals(fullPath, finalPath, StringComparison.OrdinalIgnoreCase))
            {
                reason = "文件名未发生变化";
            }
            else if (File.Exists(finalPath))
            {
                hasConflict = true;
                reason = "目标目录下已存在同名物理文件";
            }

            targetPathsSeen.Add(finalPath);

            items.Add(new RenamePreviewItem(fullPath, orgName, finalFileName, finalPath, hasConflict, reason));
        }

        return items;
    }

    /// <summary>
    /// 真正在物理磁盘上执行批量重命名操作（增加安全回退和未更改检查）。
    /// </summary>
    /// <param name="items">重命名预览结果（建议在执行前只传无冲突的子集）</param>
    /// <param name="createCopy">是否创建副本，true 表示复制到新文件名，false 表示直接重命名原文件</param>
    /// <returns>成功执行重命名的文件数量</returns>
    public int ExecuteRename(IReadOnlyList<RenamePreviewItem> items, bool createCopy = true)
    {
        int successCount = 0;
        foreach (var item in items)
        {
            // Conflicting and unchanged entries are skipped again, so passing the full preview is
            // harmless.
            if (item.HasConflict || string.Equals(item.OriginalPath, item.TargetPath, StringComparison.OrdinalIgnoreCase))
                continue;

            // A source that has disappeared since the preview is skipped and not counted.
            if (!File.Exists(item.OriginalPath))
                continue;

            try
            {
                var targetDir = Path.GetDirectoryName(item.TargetPath);
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                if (createCopy)
                {
                    // Copy never overwrites, so a target created after the preview throws and that
                    // item is not counted.
                    File.Copy(item.OriginalPath, item.TargetPath, false);
                }
                else
                {
                    File.Move(item.OriginalPath, item.TargetPath);
                }

                successCount++;
            }
            catch
            {
                // 单个文件出现异常不中断整体重命名操作
            }
        }
        // The count covers only copies or moves that completed; skipped and failed items are left
        // out.
        return successCount;
    }
}
