/*
 * Adds only focus behaviour, run on Loaded once the amount box exists.
 */
using System.Windows;

namespace Calvonix.Desktop.Views;

/// <summary>
/// 手动收款对话框。打开时聚焦金额输入框并全选预填内容。
/// </summary>
public partial class ManualEntryDialog : Window
{
    public ManualEntryDialog()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            PriceTb.Focus();
            // Selecting the prefilled text lets typing overwrite it directly.
            PriceTb.SelectAll();
        };
    }
}
