/*
 * Runs cloudflared as a child process and watches its output for the public address, moving Status
 * from NotStarted to Starting and then to Ready or Failed. The running process is kept in
 * _process, and each handler checks that its own process is still the current one, so events from
 * a process that Stop or Restart replaced are ignored.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Calvonix.Desktop.Services;

/// <summary>
/// 公网隧道：运行 cloudflared 把本机 5050 端口（局域网服务）发布到 trycloudflare.com 临时地址。
/// </summary>
public partial class TunnelLauncher : ObservableObject
{
    private static readonly Regex UrlPattern = new(@"https://[a-z0-9-]+\.trycloudflare\.com", RegexOptions.IgnoreCase);
    private Process? _process;

    [ObservableProperty] private TunnelStatus status = TunnelStatus.NotStarted;
    [ObservableProperty] private string publicUrl = "";
    [ObservableProperty] private string lastError = "";

    public bool IsCloudflaredInstalled => FindCloudflared() != null;

    /// <summary>没有 cloudflared 时保持 NotStarted。</summary>
    public void Start()
    {
        var exe = FindCloudflared();
        // Does nothing when cloudflared is not on PATH or a tunnel process is already held.
        if (exe == null || _process != null) return;
        PublicUrl = "";
        LastError = "";
        Status = TunnelStatus.Starting;
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(exe, "tunnel --url http://localhost:5050")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        // cloudflared prints the address on stderr, among its log lines.
        DataReceivedEventHandler onLine = (_, e) =>
        {
            var m = UrlPattern.Match(e.Data ?? "");
            // Data is null when a stream closes; only the first matching line sets the address.
            if (!m.Success || p != _process || Status == TunnelStatus.Ready) return;
            PublicUrl = m.Value;
            Status = TunnelStatus.Ready;
        };
        p.OutputDataReceived += onLine;
        p.ErrorDataReceived += onLine;
        p.Exited += (_, _) =>
        {
            // Only an exit before the address appears is reported as a failure.
            if (p != _process || Status == TunnelStatus.Ready) return;
            LastError = $"cloudflared 已退出（代码 {p.ExitCode}），隧道未建立。";
            Status = TunnelStatus.Failed;
        };
        // Assigned before Start, so handlers that fire right away already see their process as
        // current.
        _process = p;
        try
        {
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            _process = null;
            p.Dispose();
            LastError = "无法启动 cloudflared：" + ex.Message;
            Status = TunnelStatus.Failed;
        }
    }

    public void Stop()
    {
        var p = _process;
        // Cleared before the kill, so the resulting Exited event does not mark the tunnel failed.
        _process = null;
        if (p != null)
        {
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        PublicUrl = "";
        Status = TunnelStatus.NotStarted;
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    /// <summary>
    /// Searches PATH directories in order and tries cloudflared.exe before cloudflared in each; an
    /// empty PATH gives null.
    /// </summary>
    private static string? FindCloudflared() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(dir => new[] { Path.Combine(dir, "cloudflared.exe"), Path.Combine(dir, "cloudflared") })
            .FirstOrDefault(File.Exists);
}
