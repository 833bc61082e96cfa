using System.Windows;
using System.Windows.Threading;
using AIFileAssistant.App.ViewModels;

namespace AIFileAssistant.App;

/// <summary>
/// 主窗口：导航、搜索、工具卡片与仪表盘；拖入的文件交给 <see cref="MainViewModel.HandleDroppedFiles"/>。
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _pulseTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public MainWindow()
    {
        InitializeComponent();
        // The dashboard's resource texts need repeated samples: CPU usage and network speed are
        // deltas between two snapshots.
        var dashboard = (DashboardViewModel)Resources["Dashboard"];
        _pulseTimer.Tick += async (_, _) => await dashboard.RefreshPulseAsync();
        _pulseTimer.Start();
    }

    public MainViewModel ViewModel => (MainViewModel)DataContext;

    private void OnFilesDropped(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            ViewModel.HandleDroppedFiles(files);
        }
    }
}
