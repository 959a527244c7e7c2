/*
 * Starts the tray application. "--minimized", which the start-with-Windows entry passes, starts
 * the window hidden in the tray; "--demo" keeps all data in a demo folder under the temp
 * directory, where the support.json beside the executable is copied when it is missing. Otherwise
 * a data folder left under the former company name is moved into place first. The application
 * ends only through an explicit shutdown, since closing the window hides it to the tray.
 */
using System.IO;
using System.Windows;
using AutoBackupPlanner.Core;

namespace AutoBackupPlanner.App;

public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var minimized = e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
        var demo = e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase);
        // The data folder must be settled before the window's stores resolve their paths.
        if (demo)
        {
            BackupPathLayout.DataDirectoryOverride = Path.Combine(Path.GetTempPath(), "AutoBackupPlanner-Demo");
            var supportPath = BackupPathLayout.GetPlannerInfoPath();
            var shippedSupport = Path.Combine(AppContext.BaseDirectory, "support.json");
            if (!File.Exists(supportPath) && File.Exists(shippedSupport))
            {
                Directory.CreateDirectory(BackupPathLayout.DataDirectoryOverride);
                File.Copy(shippedSupport, supportPath);
            }
        }
        else BackupPathLayout.MigrateLegacyDataDirectory();

        var window = new MainWindow(minimized) { DemoMode = demo };
        MainWindow = window;
        window.Show();
    }
}
