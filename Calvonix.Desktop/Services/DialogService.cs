/*
 * Thin wrappers over MessageBox that parent each box to the application's main window; Warn and
 * Info offer only OK, while Confirm returns true only when the user picks Yes.
 */
using System.Windows;

namespace Calvonix.Desktop.Services;

/// <summary>以主窗口为所有者的消息框。</summary>
public class DialogService
{
    public void Warn(string message, string title = "警告")
        => MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void Info(string message, string title = "提示")
        => MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public bool Confirm(string message, string title = "确认")
        => MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
           == MessageBoxResult.Yes;
}
