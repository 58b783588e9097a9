/*
 * Backs the shop settings page. It loads and saves the shop's name, phone and address, and shows a
 * LAN address with a QR code. It mirrors the tunnel's status and public URL with a second QR code,
 * and shows license state with imports from a file or pasted text. OnAppear re-reads all four
 * areas each time the page is shown. Between appearances, the tunnel subscription made in the
 * constructor keeps the public section current. Both import paths end in HandleImportResult, which
 * refreshes the license display before reporting the outcome.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calvonix.Desktop.Services;
using System.Windows.Media;

namespace Calvonix.Desktop.ViewModels;

public partial class ShopSettingsViewModel : ObservableObject, IRefreshable
{
    private readonly ShopSettingsService _settings;
    private readonly LanInfoService       _lan;
    private readonly TunnelLauncher        _tunnel;
    private readonly LicenseService       _license;
    private readonly DialogService        _dlg;

    [ObservableProperty] private string name = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string address = "";

    [ObservableProperty] private string lanUrl = "";
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage?    lanQr;
    [ObservableProperty] private bool hasLan;

    [ObservableProperty] private string publicUrl = "";
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage?    publicQr;
    [ObservableProperty] private bool hasPublic;
    [ObservableProperty] private string publicStatus = "等待启动隧道…";

    // ─── 授权 ───
    [ObservableProperty] private string licenseStatusText = "";
    [ObservableProperty] private string licenseCustomer   = "";
    [ObservableProperty] private string licenseExpires    = "";
    [ObservableProperty] private string licenseText       = "";
    [ObservableProperty] private Brush  licenseStatusBrush = Brushes.Gray;

    public ShopSettingsViewModel(
        ShopSettingsService settings,
        LanInfoService lan,
        TunnelLauncher tunnel,
        LicenseService license,
        DialogService dlg)
    {
        _settings = settings;
        _lan      = lan;
        _tunnel   = tunnel;
        _license  = license;
        _dlg      = dlg;
        // Any property change on the tunnel re-runs SyncTunnel, so the public URL section follows
        // the tunnel without waiting for OnAppear.
        _tunnel.PropertyChanged += OnTunnelChanged;
    }

    public void OnAppear()
    {
        Load();
        RefreshLan();
        SyncTunnel();
        RefreshLicense();
    }

    private void RefreshLicense()
    {
        var s = _license.Refresh();
        LicenseCustomer = string.IsNullOrEmpty(s.Customer) ? "（未授权）" : s.Customer!;
        // During a trial this shows the trial end date. Otherwise it shows the expiry date, or
        // "never expires" when Expires is null.
        LicenseExpires  = s.IsInTrial
            ? $"试用到 {s.TrialEnds:yyyy-MM-dd}"
            : (s.Expires?.ToString("yyyy-MM-dd") ?? "永不过期");

        // A valid non-trial license is green. A trial is yellow with the days left, where a null
        // DaysLeft shows 0. Everything else is red.
        if (s.IsValid && !s.IsInTrial)
        {
            LicenseStatusText  = "已授权 ✓";
            LicenseStatusBrush = MakeBrush(0x2E, 0x7D, 0x32); // 绿
        }
        else if (s.IsInTrial)
        {
            LicenseStatusText  = $"试用中（剩 {s.DaysLeft.GetValueOrDefault()} 天）";
            LicenseStatusBrush = MakeBrush(0xF9, 0xA8, 0x25); // 黄
        }
        else
        {
            LicenseStatusText  = "未授权 / 已过期";
            LicenseStatusBrush = MakeBrush(0xC6, 0x28, 0x28); // 红
        }
    }

    private static Brush MakeBrush(byte r, byte g, byte b)
    {
        var br = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so WPF can share it across threads without change
        // tracking.
        br.Freeze();
        return br;
    }

    [RelayCommand]
    private void ImportLicense()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "本软件授权文件 (*.calvonix)|*.calvonix|所有文件|*.*",
            Title  = "选择授权文件",
        };
        // A cancelled or closed dialog returns here and leaves the current license untouched.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var s = _license.ImportFromFile(dlg.FileName);
            HandleImportResult(s);
        }
        catch (System.Exception ex)
        {
            _dlg.Warn($"导入失败：{ex.Message}", "警告");
        }
    }

    [RelayCommand]
    private void PasteLicense()
    {
        if (string.IsNullOrWhiteSpace(LicenseText))
        {
            _dlg.Warn("请先把授权码粘贴到文本框。", "警告");
            return;
        }
        try
        {
            var s = _license.ImportFromText(LicenseText);
            HandleImportResult(s);
            // The pasted text is cleared only for a valid or expired result. Any other outcome
            // keeps it in the box so it can be corrected.
            if (s.IsValid || s.IsExpired) LicenseText = "";
        }
        catch (System.Exception ex)
        {
            _dlg.Warn($"导入失败：{ex.Message}", "警告");
        }
    }

    private void HandleImportResult(Calvonix.Core.Licensing.LicenseStatus s)
    {
        // Refreshing first matters because the success message below reads LicenseExpires, which
        // must already hold the new license's text.
        RefreshLicense();
        if (s.IsValid)
            _dlg.Info($"导入成功：{s.Customer}（{LicenseExpires}）", "提示");
        else if (s.IsExpired)
            _dlg.Info($"已保存，但授权已过期：{s.Customer}（{s.Expires:yyyy-MM-dd}），请联系开发者续期。", "提示");
        else
            _dlg.Warn(s.Message, "警告");
    }

    private void Load()
    {
        var s = _settings.Get();
        Name    = s.Name ?? "";
        Phone   = s.Phone ?? "";
        Address = s.Address ?? "";
    }

    private void RefreshLan()
    {
        _lan.Refresh();
        if (_lan.LanIps.Count > 0)
        {
            // Only the first detected address is used, always with port 5050.
            LanUrl = _lan.BuildUrl(_lan.LanIps[0], 5050);
            LanQr  = MakeQr(LanUrl);
            HasLan = true;
        }
        else
        {
            LanUrl = "（未检测到局域网，请检查 WiFi/网线）";
            LanQr  = null;
            HasLan = false;
        }
    }

    private void OnTunnelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => SyncTunnel();

    private void SyncTunnel()
    {
        switch (_tunnel.Status)
        {
            // Ready with an empty PublicUrl does not match this case and falls through to the
            // default branch, which reports not started.
            case TunnelStatus.Ready when !string.IsNullOrEmpty(_tunnel.PublicUrl):
                PublicUrl    = _tunnel.PublicUrl;
                PublicQr     = MakeQr(PublicUrl);
                HasPublic    = true;
                PublicStatus = "已就绪 ✓  (重启收银台 URL 会变化)";
                break;
            case TunnelStatus.Starting:
                PublicUrl    = "";   PublicQr    = null; HasPublic = false;
                PublicStatus = "正在建立隧道…  (通常 5~15 秒)";
                break;
            case TunnelStatus.Failed:
                PublicUrl    = "";   PublicQr    = null; HasPublic = false;
                PublicStatus = string.IsNullOrEmpty(_tunnel.LastError)
                    ? "隧道失败，点重启再试。"
                    : _tunnel.LastError;
                break;
            default:
                PublicUrl    = "";   PublicQr    = null; HasPublic = false;
                PublicStatus = _tunnel.IsCloudflaredInstalled
                    ? "未启动，点启动按钮。"
                    : "未检测到 cloudflared，请先安装：winget install --id Cloudflare.cloudflared";
                break;
        }
    }

    private System.Windows.Media.Imaging.BitmapImage? MakeQr(string content)
    {
        // Empty content, or content starting with "(", yields no image instead of a QR code.
        if (string.IsNullOrEmpty(content) || content.StartsWith("(")) return null;
        var png = _lan.GenerateQrPng(content, pixelsPerModule: 8);
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole PNG stream during EndInit, so the bitmap no longer depends on the
        // stream. Freezing then lets bindings share it.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = new System.IO.MemoryStream(png);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    [RelayCommand]
    private void RefreshLanNetwork() => RefreshLan();

    [RelayCommand]
    private void RestartTunnel() => _tunnel.Restart();

    [RelayCommand]
    private void Save()
    {
        // Only Name is trimmed. Phone and Address are saved exactly as typed.
        _settings.Save(new()
        {
            Name    = Name?.Trim() ?? "",
            Phone   = Phone,
            Address = Address,
        });
        _dlg.Info("已保存。", "提示");
    }
}
