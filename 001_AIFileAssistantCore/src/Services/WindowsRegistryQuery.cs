/*
 * Reads, writes and deletes registry values by running reg.exe and interpreting its output.
 * QueryAsync runs reg query /s and passes stdout to ParseQueryOutput, which pairs each value line
 * with the key line above it. SetStringValueAsync and DeleteValueAsync report success only through
 * the exit code. RunRegAsync is the single process launcher, and it decodes stdout with the
 * encoding chosen by ConsoleOutputEncoding.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 右键菜单注册表条目：KeyPath 是完整子键路径，ValueName 为值名。
/// </summary>
public record RegistryValueEntry(string KeyPath, string ValueName, string ValueType, string ValueData);

/// <summary>
/// 通过系统自带的 reg.exe 读写注册表，不引入任何第三方依赖。
/// </summary>
public static class WindowsRegistryQuery
{
    // reg query 的缩进输出里，值行总是「两格缩进 + 名字 + 至少两格分隔 + REG_ 类型 + ...」。
    // 名字自身允许含空格（例如动词名），用非贪婪匹配配合至少两格的分隔才不会误切。
    private static readonly Regex ValueLineRegex = new(
        """^\s{2,}(?<name>\S.*?)\s{2,}(?<type>REG_[A-Z_]+)(?:\s{2,}(?<data>.*))?$""",
        RegexOptions.Compiled);

    /// <summary>
    /// Registers the code-page provider once so that Encoding.GetEncoding can return OEM code pages
    /// that .NET does not include by default. If that fails, GetEncoding throws later and
    /// ConsoleOutputEncoding falls back to UTF-8.
    /// </summary>
    static WindowsRegistryQuery()
    {
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    /// <summary>
    /// Each public operation checks this first and returns an empty list or false off Windows.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// 解析 reg query /s 的输出。输出形如：
    /// <code>
    /// HKEY_CURRENT_USER\Software\Classes\*\shell\Foo
    ///     (默认)    REG_SZ    Foo 的显示名
    ///     MUIVerb    REG_SZ    Foo
    ///     Icon    REG_SZ    "C:\path.ico"
    /// </code>
    /// 它永远是「顶格的子键路径 + 带缩进的值行」交替出现，简单的正则就够用。
    /// 不能用简单的 <c>Split('\t')</c>：reg.exe 的值行用空格对齐而不是制表符。
    /// </summary>
    public static IReadOnlyList<RegistryValueEntry> ParseQueryOutput(string output)
    {
        var entries = new List<RegistryValueEntry>();
        if (string.IsNullOrWhiteSpace(output))
        {
            return entries;
        }

        // Value lines that appear before any key line are recorded with an empty key path.
        var currentKey = "";
        // CRLF is normalized before splitting, so no stray carriage return stays on a line.
        var lines = output.Replace("\r\n", "\n").Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            if (line.Length == 0)
            {
                continue;
            }

            var trimmed = line.TrimStart();
            // 首字符非空白且以 HKEY_ 开头的即是子键行。
            if (!char.IsWhiteSpace(line[0]) && trimmed.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
            {
                // The key line becomes the path for every value line that follows, until the next
                // key line.
                currentKey = trimmed;
                continue;
            }

            // For example, "    MUIVerb    REG_SZ    Foo" gives name MUIVerb, type REG_SZ and data
            // Foo. A line that ends right after the type has no data group and gets an empty
            // string. Lines that don't match are skipped.
            var match = ValueLineRegex.Match(line);
            if (!match.Success)
            {
                continue;
            }

            entries.Add(new RegistryValueEntry(
                currentKey,
                match.Groups["name"].Value.Trim(),
                match.Groups["type"].Value,
                match.Groups["data"].Success ? match.Groups["data"].Value.Trim() : ""));
        }

        return entries;
    }

    /// <summary>
    /// 递归查询一个子键树（等价于 reg query keyPath /s）。查询失败时返回空列表。
    /// </summary>
    public static async Task<IReadOnlyList<RegistryValueEntry>> QueryAsync(string keyPath, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return Array.Empty<RegistryValueEntry>();
        }

        var (exitCode, stdout) = await RunRegAsync(["query", keyPath, "/s"], cancellationToken);
        // Any non-zero exit, which includes a failed start or a cancellation, yields an empty
        // list.
        return exitCode != 0 ? Array.Empty<RegistryValueEntry>() : ParseQueryOutput(stdout);
    }

    /// <summary>delete 不带 /va，只删指定那一个值，绝不波及子键或默认值。</summary>
    public static async Task<bool> DeleteValueAsync(string keyPath, string valueName, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return false;
        }

        // /f skips reg.exe's confirmation prompt.
        var (exitCode, _) = await RunRegAsync(["delete", keyPath, "/v", valueName, "/f"], cancellationToken);
        return exitCode == 0;
    }

    /// <summary>写入 REG_SZ 值，子键不存在时 reg.exe 会自动连同上级一起创建。</summary>
    public static async Task<bool> SetStringValueAsync(string keyPath, string valueName, string data, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return false;
        }

        // /t fixes the type to REG_SZ, and /f overwrites an existing value without prompting.
        var (exitCode, _) = await RunRegAsync(["add", keyPath, "/v", valueName, "/t", "REG_SZ", "/d", data, "/f"], cancellationToken);
        return exitCode == 0;
    }

    private static async Task<(int ExitCode, string StdOut)> RunRegAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        try
        {
            // stdout is decoded with the OEM code page so that localized labels in reg.exe output
            // such as (默认) parse correctly.
            var startInfo = new ProcessStartInfo
            {
                FileName = "reg.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = ConsoleOutputEncoding(),
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return (-1, "");
            }

            // Only stdout is read. stderr is redirected but its text is unused, and callers rely
            // on the exit code.
            var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return (process.ExitCode, stdout);
        }
        catch
        {
            // Any exception, including cancellation during the read or the wait, becomes exit code
            // -1, so callers see an empty result or false instead of an exception.
            return (-1, "");
        }
    }

    /// <summary>
    /// reg.exe 的输出（含 (默认) 等中文字样）按当前区域的 OEM 代码页解码；
    /// 取不到有效代码页时退回 UTF-8。
    /// </summary>
    private static Encoding ConsoleOutputEncoding()
    {
        try
        {
            var oem = System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
            // A code page of 0 or below is treated as unavailable.
            return oem > 0 ? Encoding.GetEncoding(oem) : Encoding.UTF8;
        }
        catch
        {
            return Encoding.UTF8;
        }
    }
}
