/*
 * Code-behind for a WPF user control whose constructor only loads the XAML-defined layout and adds
 * no logic.
 */
using Calvonix.Core.Services;
using Calvonix.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvonix.Desktop.Views
{
    public partial class RoomsManagementView : UserControl
    {
        public RoomsManagementView()
        {
            InitializeComponent();
        }



    }
}
