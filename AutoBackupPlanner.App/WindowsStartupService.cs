/*
 * Turns starting with Windows on or off through the current user's Run key. The entry starts this
 * executable with "--minimized", so it opens straight into the tray.
 */
using Microsoft.Win32;

namespace AutoBackupPlanner.App;

internal static class WindowsStartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "AutoBackupPlanner";

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled) key.SetValue(EntryName, $"\"{Environment.ProcessPath}\" --minimized");
        else key.DeleteValue(EntryName, throwOnMissingValue: false);
    }
}
