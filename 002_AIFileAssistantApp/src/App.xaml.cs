using System.Windows;

namespace AIFileAssistant.App;

/// <summary>
/// 程序入口：打开主窗口；资源管理器右键菜单传入的 --open-file / --open-dir 路径交给主窗口处理。
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        // The flag and its path arrive as two arguments, as registered by GenerateShellContextMenuReg.
        int flag = Array.FindIndex(e.Args, a => a is "--open-file" or "--open-dir");
        if (flag >= 0 && flag + 1 < e.Args.Length)
        {
            window.ViewModel.HandleDroppedFiles([e.Args[flag + 1]]);
        }
        window.Show();
    }
}
