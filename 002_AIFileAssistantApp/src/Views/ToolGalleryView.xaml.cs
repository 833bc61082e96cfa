/*
 * Passes a click on a tool card to the main view model of the window that hosts this view, which
 * opens the clicked tool.
 */
using System.Windows;
using System.Windows.Controls;
using AIFileAssistant.App.ViewModels;
using AIFileAssistant.Core.Models;

namespace AIFileAssistant.App.Views;

public partial class ToolGalleryView : UserControl
{
    public ToolGalleryView()
    {
        InitializeComponent();
    }

    private void OnToolCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ToolDefinition tool })
        {
            // If the view has no window, or that window's DataContext isn't a MainViewModel, vm is
            // null and the click does nothing.
            var vm = Window.GetWindow(this)?.DataContext as MainViewModel;
            vm?.OpenToolCommand.Execute(tool);
        }
    }
}
