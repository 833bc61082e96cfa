/*
 * Tests the system-maintenance services: junk scanning and cleaning in the real temp folder, junk
 * category metadata, CPU usage arithmetic, process listing and termination, parsing of registry
 * query text, uninstaller helpers and leftover cleanup, startup item toggling and listing, and
 * generation of the Explorer context-menu registry file. Several tests touch the live machine,
 * spawning a process, writing under local application data and scanning temp, so they rely on the
 * host environment.
 */
using System.Diagnostics;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.Core.Tests;

public class SystemToolsTests
{
    [Fact]
    public async Task JunkCleaner_FindsOldTempFiles_AndCleansOnlySelectedItems()
    {
        // The scan covers the whole temp folder, so results are filtered to this test's folder;
        // the two files aged three hours are found while the freshly written one is not, which
        // shows that recent files are left out.
        using var dir = new TempDir(); // a folder under the temp folder
        var old = dir.File("old.tmp");
        var kept = dir.File("kept.tmp");
        File.WriteAllBytes(old, new byte[1234]);
        File.WriteAllBytes(kept, new byte[10]);
        File.SetLastWriteTime(old, DateTime.Now.AddHours(-3));
        File.SetLastWriteTime(kept, DateTime.Now.AddHours(-3));
        File.WriteAllText(dir.File("fresh.tmp"), "just written");
        var service = new JunkCleanerService();

        var summary = await service.ScanJunkAsync();
        var mine = summary.Items.Where(i => i.Path.StartsWith(dir.Path)).ToList();
        var oldItem = Assert.Single(mine, i => i.Path == old);
        // Deselecting the second item must make the cleaner skip it, so only 1234 bytes are
        // reported freed and only that file disappears.
        var keptItem = Assert.Single(mine, i => i.Path == kept) with { IsSelected = false };
        var freed = await service.CleanItemsAsync([oldItem, keptItem]);

        Assert.Equal(2, mine.Count);
        Assert.Equal((JunkCategoryType.TempFiles, JunkSafetyLevel.SafeToClean, 1234L), (oldItem.Category, oldItem.SafetyLevel, oldItem.SizeBytes));
        // The summary's total must equal its safe and review-needed parts added together.
        Assert.Equal(summary.SafeToCleanBytes + summary.ReviewNeededBytes, summary.TotalFreeableBytes);
        Assert.Equal(1234, freed);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void JunkCategories_TitleAndDefaultSafety()
    {
        Assert.Equal("系统与用户临时文件", JunkCategoryType.TempFiles.GetTitle());
        // An undefined category value falls back to the generic title rather than throwing.
        Assert.Equal("其他杂物", ((JunkCategoryType)99).GetTitle());
        Assert.Equal(JunkSafetyLevel.SafeToClean, JunkCategoryType.WindowsUpdate.GetDefaultSafetyLevel());
        Assert.Equal(JunkSafetyLevel.ReviewNeeded, JunkCategoryType.BrowserCache.GetDefaultSafetyLevel());
    }

    [Fact]
    public void SystemMetrics_CpuUsageFromTwoSamples()
    {
        // Field by field the deltas between the samples are 700, 600 and 400, and the expected
        // usage is 30.0; identical samples, with no elapsed time, must give 0.
        Assert.Equal(30.0, SystemMetrics.ComputeCpuUsage(new CpuTimeSample(100, 200, 300), new CpuTimeSample(800, 800, 700)));
        Assert.Equal(0, SystemMetrics.ComputeCpuUsage(new CpuTimeSample(5, 5, 5), new CpuTimeSample(5, 5, 5)));
    }

    [Fact]
    public void SystemMonitor_ListsProcessesBySize_AndTerminatesOne()
    {
        var service = new SystemMonitorService();
        // Starts a real sleep program that must exist on the PATH, so the test can terminate a
        // process it owns.
        using var sleeper = Process.Start("sleep", "30");

        var hardware = service.FetchHardwareInfo();
        // The count is large enough that the test process itself should be listed, and the list
        // must already be sorted by working set, largest first.
        var top = service.GetTopProcesses(100_000);
        var terminated = service.TerminateProcess(sleeper.Id);

        Assert.Equal(Environment.ProcessorCount, hardware.CoreCount);
        Assert.Contains(top, p => p.Id == Environment.ProcessId);
        Assert.Equal(top.OrderByDescending(p => p.WorkingSetBytes).Select(p => p.Id), top.Select(p => p.Id));
        Assert.True(terminated);
        Assert.True(sleeper.WaitForExit(5000));
        // An id that names no process yields false instead of an exception.
        Assert.False(service.TerminateProcess(int.MaxValue));
    }

    [Fact]
    public void RegistryQuery_ParsesKeysAndValueLines()
    {
        // Mimics reg query output: key lines followed by indented lines of name, type and data
        // separated by four spaces. Names may contain single spaces, data keeps inner quotes but
        // loses trailing spaces, a value with no data gets an empty string, and blank lines
        // separate keys.
        const string output = "\r\nHKEY_CURRENT_USER\\Software\\Classes\\*\\shell\\Foo\r\n" +
                              "    (默认)    REG_SZ    Foo 的显示名\r\n" +
                              "    Mui Verb    REG_EXPAND_SZ    %SystemRoot%\\foo.dll  \r\n" +
                              "    Empty    REG_SZ\r\n\r\n" +
                              "HKEY_CURRENT_USER\\Software\\Classes\\*\\shell\\Foo\\command\r\n" +
                              "    (默认)    REG_SZ    \"C:\\app.exe\" \"%1\"\r\n";

        var entries = WindowsRegistryQuery.ParseQueryOutput(output);

        Assert.Equal(new RegistryValueEntry[]
        {
            new(@"HKEY_CURRENT_USER\Software\Classes\*\shell\Foo", "(默认)", "REG_SZ", "Foo 的显示名"),
            new(@"HKEY_CURRENT_USER\Software\Classes\*\shell\Foo", "Mui Verb", "REG_EXPAND_SZ", @"%SystemRoot%\foo.dll"),
            new(@"HKEY_CURRENT_USER\Software\Classes\*\shell\Foo", "Empty", "REG_SZ", ""),
            new(@"HKEY_CURRENT_USER\Software\Classes\*\shell\Foo\command", "(默认)", "REG_SZ", "\"C:\\app.exe\" \"%1\""),
        }, entries);
        // Empty output gives no entries.
        Assert.Empty(WindowsRegistryQuery.ParseQueryOutput(""));
    }

    /// <summary>
    /// Only msiexec commands are rewritten: /I or /i, with or without a following space, becomes
    /// /X, and the rest of the command is kept; another program's /I stays untouched, and
    /// whitespace alone becomes an empty string.
    /// </summary>
    [Theory]
    [InlineData("MsiExec.exe /I{1234-ABCD}", "MsiExec.exe /X{1234-ABCD}")]
    [InlineData("msiexec /i {1234-ABCD} /qn", "msiexec /X {1234-ABCD} /qn")]
    [InlineData("\"C:\\Program Files\\App\\uninst.exe\" /I{x}", "\"C:\\Program Files\\App\\uninst.exe\" /I{x}")]
    [InlineData("  ", "")]
    public void Uninstaller_RewritesMsiInstallToUninstall(string command, string expected) =>
        Assert.Equal(expected, AppUninstallerService.BuildUninstallCommandLine(command));

    [Fact]
    public void Uninstaller_ParsesInstallDates()
    {
        // Dates are eight yyyyMMdd digits with surrounding spaces trimmed; a short string, an
        // invalid month or null all give null.
        Assert.Equal(new DateTime(2024, 3, 25), AppUninstallerService.ParseInstallDate(" 20240325 "));
        Assert.Null(AppUninstallerService.ParseInstallDate("2024"));
        Assert.Null(AppUninstallerService.ParseInstallDate("20241399"));
        Assert.Null(AppUninstallerService.ParseInstallDate(null));
    }

    [Fact]
    public async Task Uninstaller_FindsAndCleansLeftoverFolders()
    {
        // A unique folder name under local application data, matching the app's display name,
        // guarantees that the only residual found is this folder; its size, 321 bytes, comes from
        // a file nested one level down.
        var name = "AifaTestApp-" + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
        Directory.CreateDirectory(Path.Combine(folder, "logs"));
        File.WriteAllBytes(Path.Combine(folder, "logs", "app.log"), new byte[321]);
        var app = new InstalledAppItem("id", name, "1.0", "Me", "", "uninst.exe", 0, "", null);
        var service = new AppUninstallerService();

        var residuals = await service.ScanResidualsAsync(app);
        var freed = await service.CleanResidualsAsync(residuals);

        var residual = Assert.Single(residuals);
        Assert.Equal((folder, AppResidualType.AppDataLocal, 321L), (residual.Path, residual.Type, residual.EstimatedSizeBytes));
        Assert.Equal(321, freed);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task StartupItems_StartupFolderFileIsDisabledAndEnabledByRenaming()
    {
        using var dir = new TempDir();
        var link = dir.File("app.lnk");
        File.WriteAllText(link, "");
        var service = new StartupItemsService(dir.File("store.json"));
        var item = new StartupItem(link, "app", link, link, StartupItemType.UserStartupFolder, true, "");

        Assert.True(await service.ToggleStartupItemAsync(item, enable: false));
        Assert.True(File.Exists(link + ".disabled"));
        Assert.False(File.Exists(link));

        Assert.True(await service.ToggleStartupItemAsync(item with { TargetPath = link + ".disabled", IsEnabled = false }, enable: true));
        Assert.True(File.Exists(link));
        Assert.False(File.Exists(link + ".disabled"));
    }

    [Fact]
    public async Task StartupItems_ListsDisabledStoreEntriesFirst()
    {
        using var dir = new TempDir();
        // The store file holds a disabled registry entry, with Type 0 mapping to the current-user
        // Run key; it must be listed first, marked disabled, with an Id beginning "disabled|" and
        // the executable taken out of its quoted command.
        File.WriteAllText(dir.File("store.json"), """
            [{ "KeyPath": "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run",
               "Name": "Tray", "Command": "\"C:\\Tools\\tray.exe\" --min", "Type": 0 }]
            """);

        var items = await new StartupItemsService(dir.File("store.json")).GetStartupItemsAsync();

        var first = items[0];
        Assert.Equal(("Tray", false, @"C:\Tools\tray.exe", StartupItemType.RegistryCurrentUser),
            (first.Name, first.IsEnabled, first.TargetPath, first.Type));
        Assert.StartsWith("disabled|HKEY_CURRENT_USER", first.Id);
    }

    /// <summary>
    /// A quoted command yields the text inside the quotes; an unquoted one is cut after ".exe"; one
    /// without ".exe" is returned whole; a lone quote or empty input gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\App\\app.exe\" --min", @"C:\Program Files\App\app.exe")]
    [InlineData(@"C:\Tools\app.exe /background", @"C:\Tools\app.exe")]
    [InlineData(@"C:\Program Files\App\run me", @"C:\Program Files\App\run me")]
    [InlineData("\"", "")]
    [InlineData("", "")]
    public void StartupItems_ExtractExecutablePath(string command, string expected) =>
        Assert.Equal(expected, StartupItemsService.ExtractExecutablePath(command));

    [Fact]
    public void ExplorerMenu_RegEscapesThePathAndRegistersOpenFileAndDir()
    {
        // In the generated .reg text the path's backslashes are doubled and its quotes escaped, so
        // the raw single-backslash path must not appear; file and folder verbs pass %1, and one
        // folder verb passes %V.
        var reg = WindowsExplorerHelper.GenerateShellContextMenuReg(@"C:\Tools\AI Toolbox.exe");

        Assert.StartsWith("Windows Registry Editor Version 5.00", reg);
        Assert.Contains(@"@=""\""C:\\Tools\\AI Toolbox.exe\"" --open-file \""%1\""""", reg);
        Assert.Contains(@"@=""\""C:\\Tools\\AI Toolbox.exe\"" --open-dir \""%1\""""", reg);
        Assert.Contains(@"--open-dir \""%V\""", reg);
        Assert.DoesNotContain(@"C:\Tools\AI", reg);
    }
}
