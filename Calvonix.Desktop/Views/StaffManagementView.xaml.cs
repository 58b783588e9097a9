/*
 * Code-behind for a WPF user control whose constructor only builds the layout declared in its
 * XAML.
 */
using Calvonix.Core.Services;
using Calvonix.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvonix.Desktop.Views
{
    public partial class StaffManagementView : UserControl
    {
        public StaffManagementView()
        {
            InitializeComponent();
        }


    }
}
