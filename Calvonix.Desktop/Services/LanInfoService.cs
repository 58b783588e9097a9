/*
 * Lists this machine's usable IPv4 addresses and turns a connection URL into a PNG QR code for
 * phones to scan.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using QRCoder;

namespace Calvonix.Desktop.Services;

/// <summary>本机局域网地址与二维码，让手机扫码连到收银台。</summary>
public class LanInfoService
{
    /// <summary>本机 IPv4 地址（已启用、非回环的网卡）；Refresh 后更新。</summary>
    public List<string> LanIps { get; } = new();

    public void Refresh()
    {
        // The list is rebuilt from scratch, so addresses of adapters that went down disappear, and
        // an interface with several IPv4 addresses adds each one.
        LanIps.Clear();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ua.Address))
                    LanIps.Add(ua.Address.ToString());
            }
        }
    }

    public string BuildUrl(string ip, int port) => $"http://{ip}:{port}/";

    /// <summary>
    /// Error correction level M; pixelsPerModule sets the pixel size of each QR square.
    /// </summary>
    public byte[] GenerateQrPng(string content, int pixelsPerModule)
        => PngByteQRCodeHelper.GetQRCode(content, QRCodeGenerator.ECCLevel.M, pixelsPerModule);
}
