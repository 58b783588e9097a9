/*
 * Code-behind for a WPF user control that only builds the layout declared in its XAML.
 */
using Calvonix.Core.Services;
using Calvonix.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Calvonix.Desktop.Views
{
    /// <summary>
    /// ShopSettingsView.xaml 的交互逻辑
    /// </summary>
    public partial class ShopSettingsView : UserControl
    {
        public ShopSettingsView()
        {
            // This must run before any element named in the XAML is used, because it is the call
            // that creates those elements.
            InitializeComponent();
        }
    }
}
