/*
 * Code-behind that only loads this dialog window's XAML layout via InitializeComponent.
 */
using System.Windows;

namespace Calvonix.Desktop.Views
{
    public partial class EditStartTimeDialog : Window
    {
        public EditStartTimeDialog() { InitializeComponent(); }
    }
}
