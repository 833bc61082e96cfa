/*
 * Holds the shell's navigation state: a current destination, an optional open tool that overrides
 * it, a search filter and a membership flag. Setters cascade. Changing the destination or the
 * search text rebuilds FilteredTools. Changing the destination or the active tool re-announces the
 * Is*Active flags and PageTitle. Commands accept either a typed value or a string, so bindings can
 * pass either. Dropped files are routed to one of three tools, and a status message reports what
 * was loaded.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using AIFileAssistant.Core.Models;
using AIFileAssistant.Core.Services;

namespace AIFileAssistant.App.ViewModels;

/// <summary>
/// The four Category values narrow FilteredTools to one ToolCategory; none of them has an Is*Active
/// flag, so all five flags are false on those pages.
/// </summary>
public enum NavigationDestination
{
    Dashboard,
    SystemMonitor,
    AllTools,
    CategoryDocuments,
    CategoryEnhancement,
    CategoryOrganization,
    CategoryConversion,
    Recent,
    Settings
}

public class MainViewModel : ViewModelBase
{
    private NavigationDestination _currentDestination = NavigationDestination.Dashboard;
    public NavigationDestination CurrentDestination
    {
        get => _currentDestination;
        set
        {
            if (SetProperty(ref _currentDestination, value))
            {
                OnPropertyChanged(nameof(IsDashboardActive));
                OnPropertyChanged(nameof(IsSystemMonitorActive));
                OnPropertyChanged(nameof(IsAllToolsActive));
                OnPropertyChanged(nameof(IsRecentActive));
                OnPropertyChanged(nameof(IsSettingsActive));
                OnPropertyChanged(nameof(PageTitle));
                // The list is refiltered because category destinations narrow it. While search
                // text is non-empty, though, the destination is ignored by FilterTools.
                FilterTools();
            }
        }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                FilterTools();
            }
        }
    }

    private ToolDefinition? _activeTool;
    public ToolDefinition? ActiveTool
    {
        get => _activeTool;
        set
        {
            // Each Is*Active flag depends on HasActiveTool, so opening or closing a tool re-raises
            // them; the tool list is not refiltered here.
            if (SetProperty(ref _activeTool, value))
            {
                OnPropertyChanged(nameof(HasActiveTool));
                OnPropertyChanged(nameof(PageTitle));
                OnPropertyChanged(nameof(IsDashboardActive));
                OnPropertyChanged(nameof(IsSystemMonitorActive));
                OnPropertyChanged(nameof(IsAllToolsActive));
                OnPropertyChanged(nameof(IsRecentActive));
                OnPropertyChanged(nameof(IsSettingsActive));
            }
        }
    }

    public bool HasActiveTool => _activeTool is not null;

    private bool _isVip;
    public bool IsVip
    {
        get => _isVip;
        set
        {
            if (SetProperty(ref _isVip, value))
            {
                // The shared membership service is updated only when the value actually changes.
                QuotaAndMembershipService.Instance.IsVip = value;
                OnPropertyChanged(nameof(VipBadgeText));
            }
        }
    }

    public string VipBadgeText => _isVip ? "PRO 会员" : "免费版";

    private string _statusMessage = "就绪";
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Each flag is false while a tool is open, and distinct destinations mean at most one is true
    /// at a time.
    /// </summary>
    public bool IsDashboardActive => CurrentDestination == NavigationDestination.Dashboard && !HasActiveTool;
    public bool IsSystemMonitorActive => CurrentDestination == NavigationDestination.SystemMonitor && !HasActiveTool;
    public bool IsAllToolsActive => CurrentDestination == NavigationDestination.AllTools && !HasActiveTool;
    public bool IsRecentActive => CurrentDestination == NavigationDestination.Recent && !HasActiveTool;
    public bool IsSettingsActive => CurrentDestination == NavigationDestination.Settings && !HasActiveTool;

    /// <summary>
    /// An open tool's title wins over the destination's. With no tool open, CategoryDocuments, for
    /// example, shows its category title, and an undefined enum value falls to the default.
    /// </summary>
    public string PageTitle => ActiveTool is not null
        ? ActiveTool.Title
        : CurrentDestination switch
        {
            NavigationDestination.Dashboard => "控制台概览",
            NavigationDestination.SystemMonitor => "Windows 系统全景监控",
            NavigationDestination.AllTools => "全部工具总览",
            NavigationDestination.CategoryDocuments => "文档处理",
            NavigationDestination.CategoryEnhancement => "图片与影音",
            NavigationDestination.CategoryOrganization => "存储与系统",
            NavigationDestination.CategoryConversion => "系统转换与实用",
            NavigationDestination.Recent => "最近处理记录",
            NavigationDestination.Settings => "设置与偏好",
            _ => "全能工具岛"
        };

    public ObservableCollection<ToolDefinition> FilteredTools { get; } = new();
    public ObservableCollection<ProcessedItemRecord> RecentItems { get; } = new();

    public ICommand NavigateCommand { get; }
    public ICommand OpenToolCommand { get; }
    public ICommand CloseActiveToolCommand { get; }
    public ICommand ToggleVipCommand { get; }

    public MainViewModel()
    {
        // ActiveTool is cleared first, so even re-selecting the current destination (which the
        // CurrentDestination setter ignores) still closes the tool. Enum.TryParse also accepts
        // numeric strings, so "2" selects AllTools. Unparsable strings and other types are
        // ignored.
        NavigateCommand = new RelayCommand(param =>
        {
            if (param is NavigationDestination dest)
            {
                ActiveTool = null;
                CurrentDestination = dest;
            }
            else if (param is string destStr && Enum.TryParse<NavigationDestination>(destStr, out var enumDest))
            {
                ActiveTool = null;
                CurrentDestination = enumDest;
            }
        });

        // CurrentDestination is left alone, so closing the tool returns to the page it was opened
        // from. An unknown id leaves the current tool open.
        OpenToolCommand = new RelayCommand(param =>
        {
            if (param is ToolDefinition tool)
            {
                ActiveTool = tool;
            }
            else if (param is string toolId)
            {
                var t = ToolDefinition.FindById(toolId);
                if (t is not null)
                {
                    ActiveTool = t;
                }
            }
        });

        CloseActiveToolCommand = new RelayCommand(() =>
        {
            ActiveTool = null;
        });

        ToggleVipCommand = new RelayCommand(() =>
        {
            // This goes through the IsVip setter, so the membership service and badge text stay in
            // step with the toggle.
            IsVip = !IsVip;
            StatusMessage = IsVip ? "已激活 PRO 高级会员特权" : "已切换为免费体验模式";
        });

        // The initial fill uses empty search text and Dashboard, which takes the default branch
        // and lists every tool.
        FilterTools();
    }

    /// <summary>
    /// The list is cleared and refilled in place, so the bound collection instance never changes;
    /// each Add raises its own collection-change notification.
    /// </summary>
    private void FilterTools()
    {
        FilteredTools.Clear();
        var allTools = ToolDefinition.AllTools;

        // Search takes priority over the destination. The keyword is trimmed and matched
        // case-insensitively against Title or Subtitle, so "  pdf " matches any tool mentioning
        // pdf in any category. Whitespace-only text counts as no search.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var keyword = _searchText.Trim();
            var matches = allTools.Where(t => 
                t.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase) || 
                t.Subtitle.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            
            foreach (var t in matches)
            {
                FilteredTools.Add(t);
            }
            return;
        }

        switch (CurrentDestination)
        {
            case NavigationDestination.CategoryDocuments:
                foreach (var t in allTools.Where(t => t.Category == ToolCategory.Documents)) FilteredTools.Add(t);
                break;
            case NavigationDestination.CategoryEnhancement:
                foreach (var t in allTools.Where(t => t.Category == ToolCategory.Enhancement)) FilteredTools.Add(t);
                break;
            case NavigationDestination.CategoryOrganization:
                foreach (var t in allTools.Where(t => t.Category == ToolCategory.Organization)) FilteredTools.Add(t);
                break;
            case NavigationDestination.CategoryConversion:
                foreach (var t in allTools.Where(t => t.Category == ToolCategory.Conversion)) FilteredTools.Add(t);
                break;
            // Dashboard, SystemMonitor, AllTools, Recent and Settings all show the full list.
            default:
                foreach (var t in allTools) FilteredTools.Add(t);
                break;
        }
    }

    /// <summary>
    /// Rules are checked in order: a single existing directory goes to large-file-discovery,
    /// all-image input goes to image-compress, and anything else goes to batch-rename. For example,
    /// a folder plus one jpg fails the first rule on count and the second because the folder has no
    /// image extension, so it lands in batch-rename. The status message is set even if the tool id
    /// does not resolve.
    /// </summary>
    public void HandleDroppedFiles(string[] files)
    {
        // Empty input changes neither the active tool nor the status message.
        if (files is null || files.Length == 0) return;

        // If single directory, load it into largest file scanner by default!
        if (files.Length == 1 && System.IO.Directory.Exists(files[0]))
        {
            OpenToolCommand.Execute("large-file-discovery");
            // Path.GetFileName yields the last segment, so a folder path ending in a separator
            // produces an empty name here.
            StatusMessage = $"已加载目录: {System.IO.Path.GetFileName(files[0])}";
            return;
        }

        // If all files are images, load into compressor
        if (files.All(f => IsImageFile(f)))
        {
            OpenToolCommand.Execute("image-compress");
            StatusMessage = $"已加载 {files.Length} 张图片";
            return;
        }

        // Default open batch renamer
        OpenToolCommand.Execute("batch-rename");
        StatusMessage = $"已导入 {files.Length} 个文件到批量重命名工作台";
    }

    private static bool IsImageFile(string path)
    {
        // Lowercasing lets ".JPG" match. A path without an extension matches none of the seven
        // listed extensions.
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".png" or ".bmp" or ".gif" or ".ico" or ".jpeg" or ".webp";
    }
}
