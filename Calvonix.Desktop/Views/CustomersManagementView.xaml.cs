/*
 * Code-behind that only loads this user control's XAML-defined layout via InitializeComponent.
 */
using System.Windows.Controls;

namespace Calvonix.Desktop.Views
{
    public partial class CustomersManagementView : UserControl
    {
        public CustomersManagementView()
        {
            InitializeComponent();
        }
    }
}
