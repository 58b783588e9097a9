/*
 * Tests the LAN helper, which lists local IPv4 addresses and builds a URL and QR image, and the
 * launcher that runs cloudflared found on PATH. The tunnel test changes the process-wide PATH,
 * first to a folder without cloudflared and then to the repository's stubs folder, and restores it
 * in finally.
 */
using System.Net;
using System.Net.Sockets;
using Calvonix.Desktop.Services;

namespace Calvonix.Tests;

public class NetworkServicesTests
{
    [Fact]
    public void LanInfo_ListsIpv4AddressesAndMakesUrlAndQrPng()
    {
        var lan = new LanInfoService();
        lan.Refresh();

        // Assert.All passes on an empty list, so a machine with no LAN address still passes. Each
        // listed address must be IPv4 and not loopback.
        Assert.All(lan.LanIps, ip =>
        {
            var addr = IPAddress.Parse(ip);
            Assert.Equal(AddressFamily.InterNetwork, addr.AddressFamily);
            Assert.False(IPAddress.IsLoopback(addr));
        });
        var url = lan.BuildUrl("192.168.1.20", 5050);
        Assert.Equal("http://192.168.1.20:5050/", url);
        var png = lan.GenerateQrPng(url, pixelsPerModule: 8);
        // The first four bytes are the PNG signature, and more pixels per module gives a larger
        // image.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.True(png.Length > lan.GenerateQrPng(url, pixelsPerModule: 2).Length);
    }

    /// <summary>Runs the launcher against stubs/cloudflared, found on PATH as the real client would be.</summary>
    [Fact]
    public void Tunnel_StartsCloudflaredFromPath_AndReportsItsAddress()
    {
        // Walks up from the build output until it finds the folder holding Calvonix.sln, which is
        // where the stubs folder is looked for.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Calvonix.sln"))) root = root.Parent!;
        var path = Environment.GetEnvironmentVariable("PATH");
        var tunnel = new TunnelLauncher();
        try
        {
            Environment.SetEnvironmentVariable("PATH", root.FullName);
            tunnel.Start();
            Assert.False(tunnel.IsCloudflaredInstalled);
            Assert.Equal(TunnelStatus.NotStarted, tunnel.Status);

            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + Path.PathSeparator + path);
            tunnel.Start();
            // Start returns before the address is known, so the status is polled every 50 ms for
            // up to 15 seconds.
            var deadline = DateTime.Now.AddSeconds(15);
            while (tunnel.Status != TunnelStatus.Ready && DateTime.Now < deadline) Thread.Sleep(50);

            Assert.Equal(TunnelStatus.Ready, tunnel.Status);
            Assert.Matches(@"^https://[a-z0-9]+\.trycloudflare\.com$", tunnel.PublicUrl);
            tunnel.Stop();
            Assert.Equal(TunnelStatus.NotStarted, tunnel.Status);
            Assert.Equal("", tunnel.PublicUrl);
        }
        finally
        {
            // Stop runs again here so the tunnel is stopped even when an assertion above fails.
            tunnel.Stop();
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
