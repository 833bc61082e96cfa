/*
 * Lists Windows startup entries from the user and common startup folders, the Run and RunOnce
 * registry keys, and the registry values this class has disabled, then turns single entries on or
 * off. A folder entry is disabled by renaming its file with a .disabled suffix. A registry entry
 * is disabled by deleting its value and recording the key, name and command in a JSON store; it is
 * enabled again by writing that value back. Ids built in GetStartupItemsAsync are parsed again
 * when an entry is toggled: "keyPath|name" for live values, "disabled|keyPath|name" for recorded
 * ones, and the full file path for folder entries. Registry reads and writes go through
 * WindowsRegistryQuery.
 */
using AIFileAssistant.Core.Models;
using Microsoft.Win32;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// 枚举开机自启动项：<c>HKCU/HKLM\Software\Microsoft\Windows\CurrentVersion\Run(Once)</c>
/// 注册表数值 + 启动文件夹（<c>Startup</c> / <c>CommonStartup</c>）中的文件。
/// "禁用"操作的语义：注册表项 →
///   删掉原 Run 值，把键路径、名称和命令记录到本地 JSON 文件（startup-disabled.json）。
///   启动文件夹项 → 在文件名后追加 .disabled（恢复时去掉）。
/// "启用"操作：按记录写回 Run 值 / 去掉文件后缀。
/// 失败时返回 false。
/// </summary>
public class StartupItemsService
{
    private const string DisabledSuffix = ".disabled";

    /// <summary>
    /// Location of the JSON store of disabled registry values; when no path is given it defaults to
    /// AllInOneToolbox\startup-disabled.json under LocalApplicationData.
    /// </summary>
    private readonly string _disabledStorePath;

    public StartupItemsService(string? disabledStorePath = null)
    {
        _disabledStorePath = disabledStorePath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllInOneToolbox", "startup-disabled.json");
    }

    /// <summary>
    /// Each tuple gives the key to query, the type given to its values and the label stored in
    /// Publisher; both HKLM Run paths map to RegistryLocalMachine.
    /// </summary>
    private static readonly (string BaseKeyPath, StartupItemType ItemType, string GroupLabel)[] RunKeys =
    [
        ("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", StartupItemType.RegistryCurrentUser, "当前用户 Run 项"),
        ("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", StartupItemType.RegistryCurrentUser, "当前用户 RunOnce 项"),
        ("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", StartupItemType.RegistryLocalMachine, "全局 Run 项"),
        ("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", StartupItemType.RegistryLocalMachine, "全局 RunOnce 项"),
        ("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", StartupItemType.RegistryLocalMachine, "全局 Run 项 (32 位)"),
    ];

    /// <summary>
    /// Disabled entries sort first (key 0) and enabled ones after (key 1), each group by name in
    /// the current culture; for example a disabled "Zoom" comes before an enabled "Alpha".
    /// </summary>
    public async Task<IReadOnlyList<StartupItem>> GetStartupItemsAsync()
    {
        List<StartupItem> result = [];

        AddStartupFolderItems(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            StartupItemType.UserStartupFolder, "用户启动目录捷径", result);
        AddStartupFolderItems(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            StartupItemType.CommonStartupFolder, "全局启动目录捷径", result);

        foreach ((string keyPath, StartupItemType itemType, string label) in RunKeys)
        {
            IReadOnlyList<RegistryValueEntry> values = await WindowsRegistryQuery.QueryAsync(keyPath);
            // Values with an empty or whitespace name, such as a key's default value, are not
            // listed.
            foreach (RegistryValueEntry value in values.Where(e => !string.IsNullOrWhiteSpace(e.ValueName)))
            {
                // The "keyPath|name" Id is split again by SplitRegistryId at the first '|'; the
                // key paths in RunKeys contain no '|', so a name containing '|' stays whole.
                result.Add(new StartupItem(
                    Id: $"{keyPath}|{value.ValueName}",
                    Name: value.ValueName,
                    Command: value.ValueData,
                    TargetPath: ExtractExecutablePath(value.ValueData),
                    Type: itemType,
                    IsEnabled: true,
                    Publisher: label));
            }
        }

        // 本工具记录的已禁用注册表项
        foreach (DisabledEntry entry in LoadDisabled() ?? [])
        {
            // If the store cannot be read, LoadDisabled returns null and no recorded entries are
            // listed. The "disabled|" prefix makes SplitRegistryId reject these Ids, because the
            // part before the first '|' does not start with HKEY_.
            result.Add(new StartupItem(
                Id: $"disabled|{entry.KeyPath}|{entry.Name}",
                Name: entry.Name,
                Command: entry.Command,
                TargetPath: ExtractExecutablePath(entry.Command),
                Type: entry.Type,
                IsEnabled: false,
                Publisher: "已被本工具禁用（可恢复）"));
        }

        return result.OrderBy(i => i.IsEnabled ? 1 : 0).ThenBy(i => i.Name, StringComparer.CurrentCulture).ToList();
    }

    public async Task<bool> ToggleStartupItemAsync(StartupItem item, bool enable)
    {
        // Items of any other type are not changed and return false.
        if (item.Type is StartupItemType.UserStartupFolder or StartupItemType.CommonStartupFolder)
        {
            return ToggleStartupFolderItem(item, enable);
        }

        if (item.Type is StartupItemType.RegistryCurrentUser or StartupItemType.RegistryLocalMachine)
        {
            return await ToggleRegistryItemAsync(item, enable);
        }

        return false;
    }

    private static bool ToggleStartupFolderItem(StartupItem item, bool enable)
    {
        // 用文件系统 Move 给文件名追加或去掉 .disabled 后缀。
        try
        {
            // An item already in the requested state returns true without touching the file; for
            // example, enabling "App.lnk" does nothing.
            if (enable && item.TargetPath.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "App.lnk.disabled" is moved back to "App.lnk"; if that name already
                // exists, File.Move throws and the catch returns false.
                string enabledPath = item.TargetPath[..^DisabledSuffix.Length];
                File.Move(item.TargetPath, enabledPath);
                return true;
            }

            if (!enable && !item.TargetPath.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(item.TargetPath, item.TargetPath + DisabledSuffix);
                return true;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> ToggleRegistryItemAsync(StartupItem item, bool enable)
    {
        // An unreadable store is not rewritten, so its records are never lost.
        var disabled = LoadDisabled();
        if (disabled is null)
        {
            return false;
        }

        if (!enable)
        {
            (string keyPath, string name) = SplitRegistryId(item);
            // Only Ids in the live "HKEY_...|name" form can be disabled; an empty part stops the
            // operation before the registry is touched.
            if (string.IsNullOrEmpty(keyPath) || string.IsNullOrEmpty(name))
            {
                return false;
            }

            // The registry value is deleted before the record is saved; if saving then fails, the
            // value is written back and the disable reports failure.
            bool removed = await WindowsRegistryQuery.DeleteValueAsync(keyPath, name);
            if (!removed)
            {
                return false;
            }

            // Any older record for the same key and name is dropped first, so the store holds at
            // most one record per pair.
            disabled.RemoveAll(d => d.KeyPath == keyPath && d.Name == name);
            disabled.Add(new DisabledEntry(keyPath, name, item.Command, item.Type));
            if (!SaveDisabled(disabled))
            {
                await WindowsRegistryQuery.SetStringValueAsync(keyPath, name, item.Command);
                return false;
            }
            return true;
        }

        // The exact "disabled|" Id is tried first. Otherwise the first record with the same name
        // under a key ending in \Run is used; RunOnce records are not matched by this fallback.
        DisabledEntry? entry = disabled.FirstOrDefault(d => $"disabled|{d.KeyPath}|{d.Name}" == item.Id)
            ?? disabled.FirstOrDefault(d => d.Name == item.Name && d.KeyPath.EndsWith(@"\Run", StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return false;
        }

        bool written = await WindowsRegistryQuery.SetStringValueAsync(entry.KeyPath, entry.Name, entry.Command);
        if (!written)
        {
            return false;
        }

        // The record is removed only after the value has been written back. If the save fails, the
        // record stays and is listed as disabled on the next scan.
        disabled.Remove(entry);
        SaveDisabled(disabled);
        return true;
    }

    private static (string KeyPath, string Name) SplitRegistryId(StartupItem item)
    {
        int separatorIndex = item.Id.IndexOf('|');
        // A missing '|' (-1) or a leading '|' (0) returns an empty pair, which the caller treats
        // as failure.
        if (separatorIndex <= 0)
        {
            return ("", "");
        }

        string keyPath = item.Id[..separatorIndex];
        string name = item.Id[(separatorIndex + 1)..];
        // For example, "disabled|HKEY_...|App" has the prefix "disabled" and yields ("", "").
        return keyPath.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) ? (keyPath, name) : ("", "");
    }

    // 命令行里抠出最前面的可执行路径（去掉双引号、参数）。
    public static string ExtractExecutablePath(string commandLine)
    {
        // A null command is treated as empty and yields "".
        string trimmed = (commandLine ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }

        if (trimmed[0] == '"')
        {
            int closingQuote = trimmed.IndexOf('"', 1);
            // For "\"C:\\A b\\x.exe\" /min" the result is C:\A b\x.exe. For "\"\"" the closing
            // quote sits at index 1, so the quotes are trimmed and "" is returned. An unclosed
            // quote has its quote characters stripped from the whole line.
            return closingQuote > 1 ? trimmed[1..closingQuote] : trimmed.Trim('"');
        }

        int spaceIndex = trimmed.IndexOf(' ');
        string firstToken = spaceIndex > 0 ? trimmed[..spaceIndex] : trimmed;
        // An unquoted first token is kept only if it ends in .exe. Otherwise the whole line is
        // returned; for example, "C:\Program Files\x.exe -a" splits to "C:\Program", which is not
        // an .exe.
        return firstToken.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? firstToken : trimmed;
    }

    private static void AddStartupFolderItems(
        string folder,
        StartupItemType type,
        string publisher,
        List<StartupItem> items)
    {
        // A missing or unresolved folder adds nothing.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }

        try
        {
            foreach (string filePath in Directory.EnumerateFiles(folder))
            {
                bool isDisabled = filePath.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                // Id, Command and TargetPath keep the real path including any suffix so the rename
                // can find the file, while Name drops both suffix and extension:
                // "App.lnk.disabled" becomes "App".
                string pathWithoutDisabled = isDisabled ? filePath[..^DisabledSuffix.Length] : filePath;
                string name = Path.GetFileNameWithoutExtension(pathWithoutDisabled);
                items.Add(new StartupItem(
                    Id: filePath,
                    Name: name,
                    Command: filePath,
                    TargetPath: filePath,
                    Type: type,
                    IsEnabled: !isDisabled,
                    Publisher: publisher));
            }
        }
        catch
        {
            // 权限/IO 异常跳过该目录
        }
    }

    /// <summary>
    /// Returns an empty list when the store file does not exist, and null on any read or parse
    /// error.
    /// </summary>
    private List<DisabledEntry>? LoadDisabled()
    {
        try
        {
            if (!File.Exists(_disabledStorePath))
            {
                return [];
            }

            string json = File.ReadAllText(_disabledStorePath);
            // A literal "null" file yields an empty list; unreadable or malformed files return
            // null, so those records are not listed and not overwritten.
            return System.Text.Json.JsonSerializer.Deserialize<List<DisabledEntry>>(json) ?? [];
        }
        catch
        {
            return null;
        }
    }

    private bool SaveDisabled(List<DisabledEntry> entries)
    {
        try
        {
            string? folder = Path.GetDirectoryName(_disabledStorePath);
            if (!string.IsNullOrEmpty(folder))
            {
                // Creates the AllInOneToolbox folder on the first save.
                Directory.CreateDirectory(folder);
            }

            string json = System.Text.Json.JsonSerializer.Serialize(entries, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_disabledStorePath, json);
            return true;
        }
        catch
        {
            // 写入失败时返回 false
            return false;
        }
    }

    /// <summary>
    /// Serialized with its property names as JSON keys; Type keeps the registry scope shown when
    /// the entry is listed as disabled.
    /// </summary>
    private sealed record DisabledEntry(string KeyPath, string Name, string Command, StartupItemType Type);
}
