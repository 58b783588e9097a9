/*
 * Starts the web server executable from the app folder as a child process and kills its whole
 * process tree on Stop; a second Start while a process is held does nothing.
 */
using System.Diagnostics;
using System.IO;

namespace Calvonix.Desktop.Services;

/// <summary>
/// 启动同目录下的局域网服务 Calvonix.Web.exe（手机点单页，另一个程序，不在本源码中），
/// 端口 5050，与收银台共用同一个数据库文件。文件不存在时什么也不做。
/// </summary>
public class WebHostLauncher
{
    private Process? _process;

    public void Start(string appDir, string dbPath)
    {
        var exe = Path.Combine(appDir, "Calvonix.Web.exe");
        if (!File.Exists(exe) || _process != null) return;
        // The * host binds every network interface, and the database path is passed in the
        // CALVONIX_DB_PATH environment variable.
        var psi = new ProcessStartInfo(exe, "--urls http://*:5050")
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = appDir,
        };
        psi.Environment["CALVONIX_DB_PATH"] = dbPath;
        _process = Process.Start(psi);
    }

    public void Stop()
    {
        var p = _process;
        _process = null;
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        p.Dispose();
    }
}
