/*
 * Imports a license through the shared LicenseService, either from pasted text or from a file the
 * user picks. The dialog closes with a true dialog result, and records the status, only when the
 * returned status is valid. An invalid status or a thrown exception keeps the window open and
 * shows the message in the error label, so the user can retry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calvonix.Core.Licensing;
using Calvonix.Desktop.Services;

namespace Calvonix.Desktop.Views;

public partial class LicensePasteDialog : Window
{
    private readonly LicenseService _license;

    /// <summary>导入成功后写入的最新状态（仅在 DialogResult == true 时有效）。</summary>
    public LicenseStatus? Result { get; private set; }

    public LicensePasteDialog(LicenseService license)
    {
        InitializeComponent();
        _license = license;
        // Focus is deferred to Loaded, after the window's controls are shown, so the user can
        // paste immediately.
        Loaded += (_, _) => LicenseBox.Focus();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var text = LicenseBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(text)) { ShowError("请先粘贴授权文本。"); return; }

        try
        {
            var st = _license.ImportFromText(text);
            // An invalid status is not an exception: its own message is shown and nothing is
            // recorded.
            if (!st.IsValid)
            {
                ShowError(st.Message);
                return;
            }
            // Result is set before DialogResult closes the dialog, so a caller seeing true can
            // read it.
            Result = st;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError("导入失败：" + ex.Message);
        }
    }

    private void OnPickFile(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "授权文件 (*.calvonix)|*.calvonix|所有文件|*.*",
            Title = "选择授权文件"
        };
        // Cancelling the picker returns silently, leaving any earlier error text unchanged.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            var st = _license.ImportFromFile(dlg.FileName);
            if (!st.IsValid) { ShowError(st.Message); return; }
            Result = st;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError("导入失败：" + ex.Message);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string msg)
    {
        ErrorLabel.Text = msg;
        // Once shown, the label stays visible; later errors only replace its text.
        ErrorLabel.Visibility = Visibility.Visible;
    }
}
