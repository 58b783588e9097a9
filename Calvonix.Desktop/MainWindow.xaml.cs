/*
 * Main window code-behind; it only loads the XAML layout.
 */
using System.Windows;

namespace Calvonix.Desktop
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
