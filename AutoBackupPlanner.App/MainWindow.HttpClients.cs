/*
 * Keeps the main window's shared HTTP clients, each with its own timeout, along with the update
 * and instructions addresses and the file patterns used to find saved configuration copies.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AutoBackupPlanner.Bundle;
using AutoBackupPlanner.Core;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using SystemColor = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Clipboard = System.Windows.Clipboard;

namespace AutoBackupPlanner.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// One static client is reused for every connectivity probe, and its 4-second timeout makes an
    /// unreachable network fail quickly.
    /// </summary>
    private static readonly HttpClient InternetCheckClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };
    private static readonly HttpClient UpdateCheckClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// HttpClient's Timeout covers a whole request, so this 15-minute limit bounds an entire
    /// download.
    /// </summary>
    private static readonly HttpClient UpdateDownloadClient = new()
    {
        Timeout = TimeSpan.FromMinutes(15)
    };
    private static readonly Uri LatestReleaseManifestUri = new("https://downloads.example/autobackup_planner/download/latest.json");
    private static readonly Uri DownloadInstructionsUri = new("https://downloads.example/autobackup_planner/#instalacao");
    /// <summary>
    /// Files matching either pattern count as saved configuration copies.
    /// </summary>
    private static readonly string[] ConfigurationRecoveryPatterns = ["AutoBackupPlanner-UpdateBackup-*.json", "AutoBackupWelroNix-UpdateBackup-*.json"];
    private sealed partial class DeleteStep
    {
        /// <summary>
        /// The step's icon and detail line, made by its constructor and updated by Start and Done.
        /// </summary>
        private readonly TextBlock _icon;
        private readonly TextBlock _detail;
    }
}
