/*
 * Runs a two-phase junk scan-then-clean cycle through a five-state machine and shows live system
 * resource figures. One command drives both phases and picks its branch from ScanState. Idle or
 * Cleaned starts a scan through JunkCleanerService. Scanned cleans the items that scan found. The
 * scan summary is kept between the two presses. SystemMonitorService supplies hardware info once
 * and a resource snapshot at construction and after each successful clean. The Snapshot setter
 * re-raises the derived display strings.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.ViewModels;

/// <summary>
/// States follow one cycle: Idle, Scanning, Scanned, Cleaning, Cleaned, and back to Scanning on the
/// next press; either failure returns the machine to Idle.
/// </summary>
public enum HealthScanState
{
    Idle,
    Scanning,
    Scanned,
    Cleaning,
    Cleaned
}

public class DashboardViewModel : ViewModelBase
{
    private readonly SystemMonitorService _monitorService = new();
    private readonly JunkCleanerService _junkService = new();

    private HealthScanState _scanState = HealthScanState.Idle;
    public HealthScanState ScanState
    {
        get => _scanState;
        set
        {
            // SetProperty returns true only when the value differs, so the flags and button text
            // are re-announced only on a real transition.
            if (SetProperty(ref _scanState, value))
            {
                OnPropertyChanged(nameof(IsIdle));
                OnPropertyChanged(nameof(IsScanning));
                OnPropertyChanged(nameof(IsScanned));
                OnPropertyChanged(nameof(IsCleaning));
                OnPropertyChanged(nameof(IsCleaned));
                OnPropertyChanged(nameof(ScanButtonText));
            }
        }
    }

    public bool IsIdle => ScanState == HealthScanState.Idle;
    public bool IsScanning => ScanState == HealthScanState.Scanning;
    public bool IsScanned => ScanState == HealthScanState.Scanned;
    public bool IsCleaning => ScanState == HealthScanState.Cleaning;
    public bool IsCleaned => ScanState == HealthScanState.Cleaned;

    private double _scanProgress;
    public double ScanProgress
    {
        get => _scanProgress;
        set => SetProperty(ref _scanProgress, value);
    }

    private string _scanStepText = "点击立即扫描，全面优化系统空间";
    public string ScanStepText
    {
        get => _scanStepText;
        set => SetProperty(ref _scanStepText, value);
    }

    /// <summary>
    /// These byte fields have no notifying setter, so whoever changes one must raise the matching
    /// Formatted property itself, as the scan and clean branches do.
    /// </summary>
    private long _totalFreeableBytes;
    public string FormattedFreeableSize => FormatBytes(_totalFreeableBytes);

    private long _cleanedBytes;
    public string FormattedCleanedSize => FormatBytes(_cleanedBytes);

    /// <summary>
    /// The Scanned label embeds the freeable size, so it is correct only if the bytes are updated
    /// before ScanState changes; the scan branch keeps that order.
    /// </summary>
    public string ScanButtonText => ScanState switch
    {
        HealthScanState.Idle => "开始全面体检",
        HealthScanState.Scanning => "正在扫描中...",
        HealthScanState.Scanned => $"立即清理 ({FormattedFreeableSize})",
        HealthScanState.Cleaning => "正在深度释放...",
        HealthScanState.Cleaned => "重新体检",
        _ => "开始扫描"
    };

    private SystemResourceSnapshot? _snapshot;
    public SystemResourceSnapshot? Snapshot
    {
        get => _snapshot;
        set
        {
            // The four text properties below read Snapshot, so each is re-raised whenever the
            // snapshot object is replaced.
            if (SetProperty(ref _snapshot, value))
            {
                OnPropertyChanged(nameof(CpuPercentText));
                OnPropertyChanged(nameof(MemoryUsageText));
                OnPropertyChanged(nameof(DiskUsageText));
                OnPropertyChanged(nameof(NetworkSpeedText));
            }
        }
    }

    private SystemHardwareInfo? _hardwareInfo;
    public SystemHardwareInfo? HardwareInfo
    {
        get => _hardwareInfo;
        set => SetProperty(ref _hardwareInfo, value);
    }

    /// <summary>
    /// A null snapshot renders as zeros, for example "0%" and "0 B / 0 B (0%)".
    /// </summary>
    public string CpuPercentText => $"{Snapshot?.CpuUsagePercent ?? 0:F0}%";
    public string MemoryUsageText => $"{FormatBytes(Snapshot?.MemoryUsedBytes ?? 0)} / {FormatBytes(Snapshot?.MemoryTotalBytes ?? 0)} ({Snapshot?.MemoryUsagePercent ?? 0:F0}%)";
    public string DiskUsageText => $"{FormatBytes(Snapshot?.DiskUsedBytes ?? 0)} / {FormatBytes(Snapshot?.DiskTotalBytes ?? 0)} ({Snapshot?.DiskUsagePercent ?? 0:F0}%)";
    public string NetworkSpeedText => $"↑ {FormatBytes(Snapshot?.NetworkUploadSpeedBps ?? 0)}/s  ↓ {FormatBytes(Snapshot?.NetworkDownloadSpeedBps ?? 0)}/s";

    public ObservableCollection<ToolDefinition> StarredTools { get; } = new();

    public ICommand StartScanOrCleanCommand { get; }

    private JunkScanSummary? _lastScanSummary;

    public DashboardViewModel()
    {
        // The async lambda converts to a plain Action, so Execute starts the handler and returns
        // at its first await.
        StartScanOrCleanCommand = new RelayCommand(async () => await HandleScanOrCleanActionAsync());

        // Ids that FindById does not resolve are skipped, so StarredTools holds only the resolved
        // tools, in this order.
        var starredIds = new[] { "scan-ocr", "pdf-merge-split", "image-compress", "win-junk-cleaner", "win-system-monitor", "batch-rename" };
        foreach (var id in starredIds)
        {
            var tool = ToolDefinition.FindById(id);
            if (tool is not null)
            {
                StarredTools.Add(tool);
            }
        }

        // The field is written directly, so no change notification fires. The snapshot fetch is
        // not awaited, and its result arrives later through the Snapshot setter.
        _hardwareInfo = _monitorService.FetchHardwareInfo();
        _ = RefreshPulseAsync();
    }

    /// <summary>
    /// Any exception is swallowed, and Snapshot keeps its previous value.
    /// </summary>
    public async Task RefreshPulseAsync()
    {
        try
        {
            Snapshot = await _monitorService.FetchSnapshotAsync();
        }
        catch
        {
        }
    }

    private async Task HandleScanOrCleanActionAsync()
    {
        // Scanning and Cleaning match neither branch, so pressing the button while work is running
        // does nothing.
        if (ScanState == HealthScanState.Idle || ScanState == HealthScanState.Cleaned)
        {
            // Start optimized full-scan
            ScanState = HealthScanState.Scanning;
            ScanProgress = 0.1;
            ScanStepText = "正在初始化扫描引擎...";

            // Each reported step adds 0.15, capped at 0.9, so the bar reaches 1.0 only on
            // completion. Starting from 0.1, the reports give 0.25, 0.4, 0.55, 0.7, 0.85, and then
            // stay at 0.9.
            var progress = new Progress<string>(step =>
            {
                ScanStepText = step;
                ScanProgress = Math.Min(0.9, ScanProgress + 0.15);
            });

            try
            {
                var summary = await _junkService.ScanJunkAsync(progress);
                // The clean branch reads this summary's Items on the next press.
                _lastScanSummary = summary;
                _totalFreeableBytes = summary.TotalFreeableBytes;
                OnPropertyChanged(nameof(FormattedFreeableSize));

                ScanProgress = 1.0;
                ScanStepText = $"扫描完成，共发现 {FormatBytes(_totalFreeableBytes)} 空间可释放";
                ScanState = HealthScanState.Scanned;
            }
            catch (Exception ex)
            {
                ScanStepText = $"扫描遇到错误: {ex.Message}";
                // ScanProgress is not reset here, and the next press starts a fresh scan from
                // Idle.
                ScanState = HealthScanState.Idle;
            }
        }
        else if (ScanState == HealthScanState.Scanned)
        {
            // Start one-touch optimized cleaning
            if (_lastScanSummary is null || _lastScanSummary.Items.Count == 0)
            {
                // With no summary or no items, the state jumps straight to Cleaned. _cleanedBytes
                // is left untouched, so FormattedCleanedSize still shows the previous clean's
                // figure.
                ScanState = HealthScanState.Cleaned;
                return;
            }

            ScanState = HealthScanState.Cleaning;
            ScanProgress = 0.1;
            ScanStepText = "正在安全清理选中的缓存与垃圾项...";

            var progress = new Progress<double>(p =>
            {
                // The service's reported value replaces ScanProgress as is, rather than being
                // added to it.
                ScanProgress = p;
            });

            try
            {
                var freedBytes = await _junkService.CleanItemsAsync(_lastScanSummary.Items, progress);
                // The freed count comes from the service's return value and can differ from the
                // scan's estimate.
                _cleanedBytes = freedBytes;
                OnPropertyChanged(nameof(FormattedCleanedSize));

                ScanProgress = 1.0;
                ScanStepText = $"深度优化完毕，已为您释放 {FormattedCleanedSize} 存储空间！";
                // RefreshPulseAsync catches its own exceptions, so the refresh below cannot send
                // control into this catch.
                ScanState = HealthScanState.Cleaned;

                // Refresh pulse after cleanup
                await RefreshPulseAsync();
            }
            catch (Exception ex)
            {
                ScanStepText = $"清理异常: {ex.Message}";
                ScanState = HealthScanState.Idle;
            }
        }
    }

    /// <summary>
    /// Each step divides by 1024. For example, 1536 gives "1.5 KB", and 5368709120 gives "5.00 GB".
    /// Anything larger stays in GB, so 2 TiB shows as "2048.00 GB", and negative values fall into
    /// the first branch.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:F1} MB";
        var gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }
}
