/*
 * Produces a line-by-line diff of two texts. Both inputs are split into lines and a table of
 * longest-common-subsequence lengths is filled. The table is then walked backward from the end to
 * emit Unchanged, Added and Removed entries, which are reversed into document order. Time and
 * memory grow with the product of the two line counts.
 */
using System;
using System.Collections.Generic;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 文本差异对比服务（基于经典的 LCS 最长公共子序列算法）
/// </summary>
public class TextDiffService
{
    /// <summary>
    /// 比较两段文本并返回结构化的行级差异
    /// </summary>
    public IReadOnlyList<TextDiffLine> ComputeDiff(string originalText, string modifiedText)
    {
        var oldLines = SplitLines(originalText);
        var newLines = SplitLines(modifiedText);

        int m = oldLines.Length;
        int n = newLines.Length;

        // 1. 计算最长公共子序列长度表
        var dp = new int[m + 1, n + 1];
        // dp[i, j] holds the LCS length of the first i old lines and the first j new lines; row 0
        // and column 0 stay 0 for the empty prefix.
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < n; j++)
            {
                if (oldLines[i] == newLines[j])
                {
                    dp[i + 1, j + 1] = dp[i, j] + 1;
                }
                else
                {
                    dp[i + 1, j + 1] = Math.Max(dp[i + 1, j], dp[i, j + 1]);
                }
            }
        }

        // 2. 回溯构建差异列表
        var result = new List<TextDiffLine>();
        int x = m;
        int y = n;

        // Each iteration moves x, y or both toward 0, so the walk takes at most m + n steps, and
        // the stored line numbers are 1-based. On a tie, the added line is emitted first while
        // walking backward, so after the reverse a replaced block lists its removals before its
        // additions. Example: old a,b and new a,c give Unchanged a, Removed b, Added c.
        while (x > 0 || y > 0)
        {
            if (x > 0 && y > 0 && oldLines[x - 1] == newLines[y - 1])
            {
                // 行相同
                result.Add(new TextDiffLine(x, y, DiffType.Unchanged, oldLines[x - 1], newLines[y - 1]));
                x--;
                y--;
            }
            else if (y > 0 && (x == 0 || dp[x, y - 1] >= dp[x - 1, y]))
            {
                // 新增行
                result.Add(new TextDiffLine(null, y, DiffType.Added, "", newLines[y - 1]));
                y--;
            }
            else if (x > 0 && (y == 0 || dp[x, y - 1] < dp[x - 1, y]))
            {
                // 删除行
                result.Add(new TextDiffLine(x, null, DiffType.Removed, oldLines[x - 1], ""));
                x--;
            }
        }

        result.Reverse(); // 倒序复原
        return result;
    }

    /// <summary>
    /// 统一换行符并分割为行
    /// </summary>
    private static string[] SplitLines(string text)
    {
        // CRLF and lone CR become LF before splitting, so texts that differ only in line endings
        // compare equal. A trailing newline yields a final empty line.
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
    }
}
