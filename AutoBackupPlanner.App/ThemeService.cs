/*
 * Applies the chosen theme by replacing the application's brush resources, which every element
 * reads as dynamic resources: the base brushes of the dark or light palette, then the five colours
 * the user can edit. It also asks Windows for a dark or light title bar to match.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.App;

internal static class ThemeService
{
    private const int DwmUseImmersiveDarkMode = 20;
    private static AppTheme _theme;

    public static void Apply(AppTheme theme, ThemeColors colors)
    {
        _theme = theme;
        var dark = theme == AppTheme.Dark;
        SetBrush("BackgroundBrush", dark ? "#1E1E1E" : "#F3F3F3");
        SetBrush("SurfaceBrush", dark ? "#252526" : "#FFFFFF");
        SetBrush("BorderBrush", dark ? "#3C3C3C" : "#D6D6D6");
        SetBrush("ForegroundBrush", dark ? "#F3F3F3" : "#1B1B1B");
        SetBrush("MutedBrush", dark ? "#A0A0A0" : "#5F5F5F");
        SetBrush("AccentBrush", dark ? "#3794FF" : "#0067C0");
        SetBrush("SuccessBrush", dark ? "#4EC9B0" : "#0F7B6C");
        SetBrush("WarningBrush", dark ? "#CCA700" : "#9D5D00");
        SetBrush("ErrorBrush", dark ? "#F48771" : "#C42B1C");
        ApplyColors(colors);
        foreach (Window window in Application.Current.Windows) UpdateTitleBar(window);
    }

    public static void ApplyColors(ThemeColors colors)
    {
        SetBrush("HoverButtonBackgroundBrush", colors.HoverButtonBackgroundColor);
        SetBrush("HoverButtonForegroundBrush", colors.HoverButtonForegroundColor);
        SetBrush("ProtectedSpaceOkBrush", colors.ProtectedSpaceOkColor);
        SetBrush("ProtectedSpaceWarningBrush", colors.ProtectedSpaceWarningColor);
        SetBrush("ProtectedSpaceDangerBrush", colors.ProtectedSpaceDangerColor);
    }

    public static void UpdateTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var dark = _theme == AppTheme.Dark ? 1 : 0;
        _ = DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    private static void SetBrush(string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
