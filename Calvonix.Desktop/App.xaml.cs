/*
 * Starts the desktop app by choosing the SQLite database file, registering services and view
 * models in a container exposed through the static Services property, and creating and seeding the
 * database. It then checks the licence and shuts down unless a valid one is pasted. Next it starts
 * the web host and tunnel launchers and shows the main window. OnExit stops both launchers.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Calvonix.Data;
using Calvonix.Desktop.Services;
using Calvonix.Desktop.ViewModels;

namespace Calvonix.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Null until OnStartup builds the provider, which is why OnExit reaches it through
        /// null-conditional access.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // DB 路径：
            //  - 装在 Program Files 时优先放到可写的 %ProgramData%\Calvonix\calvonix.db（非管理员有权限）。
            //  - 同盘/绿色版沿用 exe 目录下的 calvonix.db，方便把整夹拷走就带走数据。
            //  - 可用环境变量 CALVONIX_DB_PATH 强制覆盖。
            var dataDir = AppDomain.CurrentDomain.BaseDirectory;
            // The exe directory, which is also passed to WebHostLauncher.Start together with the
            // resolved database path.
            var dbPath = ResolveDbPath(dataDir);
            var connStr = $"Data Source={dbPath}";

            var services = new ServiceCollection();
            // A factory lets each singleton service open its own short-lived context instead of
            // all of them sharing one long-lived context.
            services.AddDbContextFactory<CalvonixDbContext>(opt => opt.UseSqlite(connStr));
            // Each singleton is one shared instance for the provider's lifetime.
            services.AddSingleton<NavigationService>();
            services.AddSingleton<RoomService>();
            services.AddSingleton<RateService>();
            services.AddSingleton<ProductService>();
            services.AddSingleton<InventoryService>();
            services.AddSingleton<SessionService>();
            services.AddSingleton<ReportService>();
            services.AddSingleton<ShopSettingsService>();
            services.AddSingleton<CustomerService>();
            services.AddSingleton<StaffService>();
            services.AddSingleton<PrintService>();
            services.AddSingleton<DialogService>();
            services.AddSingleton<WebHostLauncher>();
            services.AddSingleton<TunnelLauncher>();
            services.AddSingleton<LanInfoService>();
            services.AddSingleton<LicenseService>();
            services.AddSingleton<MainWindowViewModel>();
            // Each transient is a new instance on every resolve, so each page or dialog gets its
            // own view model.
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<RoomsManagementViewModel>();
            services.AddTransient<RatesManagementViewModel>();
            services.AddTransient<ProductsManagementViewModel>();
            services.AddTransient<ReportsViewModel>();
            services.AddTransient<ShopSettingsViewModel>();
            services.AddTransient<CustomersManagementViewModel>();
            services.AddTransient<StaffManagementViewModel>();
            services.AddTransient<InventoryManagementViewModel>();
            services.AddTransient<OpenSessionViewModel>();
            services.AddTransient<EditRateViewModel>();
            services.AddTransient<QuickSaleViewModel>();
            services.AddTransient<ActiveRoomViewModel>();
            services.AddTransient<CheckoutViewModel>();
            services.AddTransient<ManualEntryViewModel>();
            services.AddTransient<EditStartTimeViewModel>();

            // Assigned before any resolve below, because every later step pulls its services from
            // this provider.
            Services = services.BuildServiceProvider();

            // The context is disposed right after seeding, and this runs before the web host is
            // given the same database path.
            using (var db = Services.GetRequiredService<IDbContextFactory<CalvonixDbContext>>().CreateDbContext())
            {
                CalvonixDbInitializer.EnsureCreatedAndSeed(db);
            }

            // ---- 授权（到期需粘贴授权码）----
            var licenseSvc = Services.GetRequiredService<LicenseService>();
            var lic = licenseSvc.Refresh();
            if (!lic.IsValid)
            {
                MessageBox.Show(lic.Message + "\n\n请在下一步的对话框里粘贴授权码；没有请联系开发者。",
                    "胡乐 授权", MessageBoxButton.OK, MessageBoxImage.Warning);
                var dlg = new Views.LicensePasteDialog(licenseSvc);
                // The "is not { IsValid: true }" pattern also matches a null Result, so a
                // cancelled dialog, a closed dialog or an invalid code all lead to shutdown.
                if (dlg.ShowDialog() != true || dlg.Result is not { IsValid: true })
                {
                    // Returning here means the launchers never start and no main window is shown.
                    Shutdown();
                    return;
                }
                lic = dlg.Result;
            }
            else if (lic.DaysLeft is int daysLeft && daysLeft <= 7)
            {
                var label = lic.IsInTrial ? "试用" : "授权";
                MessageBox.Show($"{label}将在 {daysLeft} 天后到期（{(lic.IsInTrial ? lic.TrialEnds : lic.Expires):yyyy-MM-dd}），请及时续期。",
                    "胡乐 授权提醒", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // 自动启动同盘局域网服务 + 公网隧道（让手机扫码直接连到本机）
            Services.GetRequiredService<WebHostLauncher>().Start(dataDir, dbPath);
            // Both launchers start only after a valid licence is confirmed.
            Services.GetRequiredService<TunnelLauncher>().Start();

            var vm = Services.GetRequiredService<MainWindowViewModel>();
            var win = new MainWindow { DataContext = vm };
            // App.xaml starts with explicit shutdown so that closing the licence dialog does not end
            // the app; from here on it ends with the main window.
            MainWindow = win;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            win.Show();
        }

        /// <summary>
        /// Precedence: the environment variable, then a Program Files install under
        /// CommonApplicationData\Calvonix, then the exe folder.
        /// </summary>
        private static string ResolveDbPath(string exeDir)
        {
            // A non-blank variable wins, and its parent folder is created. A bare file name has an
            // empty directory, so nothing is created and the path stays relative.
            var env = Environment.GetEnvironmentVariable("CALVONIX_DB_PATH");
            if (!string.IsNullOrWhiteSpace(env))
            {
                var envDir = Path.GetDirectoryName(env);
                if (!string.IsNullOrEmpty(envDir))
                    Directory.CreateDirectory(envDir);
                return env;
            }

            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // This is a case-insensitive prefix match against both Program Files folders. Empty
            // folder paths are skipped because an empty prefix would match every exeDir. For
            // example, C:\Program Files\Calvonix\ matches C:\Program Files.
            var inProgramFiles = (!string.IsNullOrEmpty(pf) && exeDir.StartsWith(pf, StringComparison.OrdinalIgnoreCase))
                              || (!string.IsNullOrEmpty(pfx86) && exeDir.StartsWith(pfx86, StringComparison.OrdinalIgnoreCase));

            if (inProgramFiles)
            {
                var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var dataDir = Path.Combine(common, "Calvonix");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(dataDir);
                return Path.Combine(dataDir, "calvonix.db");
            }

            // Portable case: the database sits beside the exe.
            return Path.Combine(exeDir, "calvonix.db");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each Stop has its own try, so a failure stopping the tunnel still lets the web host
            // stop and base.OnExit run. The tunnel is stopped first, the reverse of start order.
            try { Services?.GetService<TunnelLauncher>()?.Stop(); } catch { }
            try { Services?.GetService<WebHostLauncher>()?.Stop(); } catch { }
            base.OnExit(e);
        }
    }
}
