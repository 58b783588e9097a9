/*
 * Code-behind for a WPF window that loads its XAML layout and closes itself from a click handler.
 */
using System.Windows;

namespace Calvonix.Desktop.Views;

public partial class SessionDetailDialog : Window
{
    public SessionDetailDialog()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
