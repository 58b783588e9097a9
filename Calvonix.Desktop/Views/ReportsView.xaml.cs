/*
 * Code-behind for a WPF user control that adds no behaviour beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Calvonix.Core.Services;
using Calvonix.Desktop.ViewModels;
using Calvonix.Desktop.Views;

namespace Calvonix.Desktop.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
