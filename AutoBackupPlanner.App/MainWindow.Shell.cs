/*
 * The main window's shell: its state fields, page switching, showing the window from the tray,
 * error reporting, the popup buttons, the planner info, the history log, the activity banner, the
 * internet and update checks with the update install, the FTP upload after a backup and the FTP
 * delete of a run, and leaving the application. Closing the window only hides it to the tray.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AutoBackupPlanner.Bundle;
using AutoBackupPlanner.Core;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;
using AutoBackupPlanner.Core.Services.Dashboard;
using WinForms = System.Windows.Forms;

namespace AutoBackupPlanner.App;

public partial class MainWindow
{
    /// <summary>
    /// Set once Window_Loaded has filled the controls; selection and text events before that are
    /// ignored.
    /// </summary>
    private bool _loaded;
    private bool _minimizeOnStart;
    private readonly BackupEngine _engine;
    private bool _backupRunning;
    private bool _schedulerChecking;
    private DateTime _nextExecution;
    private bool _internetConnected;
    private WinForms.NotifyIcon? _trayIcon;
    private Stream? _trayIconStream;
    private System.Drawing.Icon? _trayIconImage;
    private TrayFlyoutWindow? _trayFlyout;
    private bool _showSystemErrors;
    private bool _updatingErrorCards;
    /// <summary>
    /// Set while SendErrorLogs_Click sends, so redrawing the logs page keeps its button disabled.
    /// </summary>
    private bool _sendingErrorLogs;
    private TaskCompletionSource<string?>? _popupResult;
    private bool _popupBusy;
    private byte[]? _pendingProfilePhotoData;
    private string? _pendingProfilePhotoMimeType;
    private byte[]? _pendingCompanyLogoData;
    private string? _pendingCompanyLogoMimeType;
    private bool _formattingDocument;
    private bool _formattingPhone;
    /// <summary>
    /// The newest release found by the update check, until it is installed.
    /// </summary>
    private ReleaseManifest? _availableUpdate;
    /// <summary>
    /// Set by ExitApplicationAsync, so that closing the window during shutdown is not turned into
    /// hiding it.
    /// </summary>
    private bool _exiting;

    /// <summary>
    /// Shows the page whose Tag is the key and hides the others.
    /// </summary>
    private void ShowPage(string key)
    {
        foreach (var page in PagesHost.Children.OfType<FrameworkElement>())
            page.Visibility = Equals(page.Tag, key) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string key }) ShowPage(key);
    }

    private async void RunNow_Click(object sender, RoutedEventArgs e) => await RunBackupAsync();

    private void ShowWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Records the failure among the system errors and shows it as an error notification.
    /// </summary>
    private void ShowError(string message, Exception ex, string eventName = "application.error")
    {
        _ = TryRecordSystemErrorAsync(eventName, message, ex);
        ShowNotification("Erro", $"{message} {ex.Message}", "error");
    }

    /// <summary>
    /// Without an action the popup closes with the button's id. With one, the buttons are off while
    /// it runs, the popup closes when it returns true, and an exception it throws is shown in the
    /// popup status.
    /// </summary>
    private async Task OnPopupButtonAsync(PopupButton definition)
    {
        if (_popupBusy || _popupResult is not { } result) return;
        if (definition.Action is null)
        {
            result.TrySetResult(definition.Id);
            return;
        }
        _popupBusy = true;
        SetPopupButtonsEnabled(false);
        SetPopupStatus(null);
        try
        {
            if (await definition.Action()) result.TrySetResult(definition.Id);
        }
        catch (Exception exception)
        {
            SetPopupStatus(exception.Message, "error");
        }
        finally
        {
            _popupBusy = false;
            SetPopupButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Never throws: a failure to record is dropped, because it happens while reporting another one.
    /// </summary>
    private async Task TryRecordSystemErrorAsync(string eventName, string message, Exception ex)
    {
        try
        {
            var record = new SystemErrorRecord { Event = eventName, Message = $"{message} {ex.GetType().Name}: {ex.Message}" };
            await _systemErrorLogs.WriteAsync(record);
            _allSystemErrors.Insert(0, record);
            if (_loaded) ApplyLogsPage();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reads support.json, then fills the support and donation pages. A damaged file leaves the
    /// defaults in place and is recorded.
    /// </summary>
    private async Task LoadPlannerInfoAsync()
    {
        try
        {
            _plannerInfo = await _plannerInfoStore.LoadAsync();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            await TryRecordSystemErrorAsync("planner-info.error", "Não foi possível ler os dados de suporte.", exception);
        }
        UpdateSupportContactDisplay();
        UpdateDonationDisplay();
    }

    /// <summary>
    /// Writes a history entry to the activity log as a Success, Warning (errors reported) or Error
    /// entry, then reloads the logs; a failure is recorded instead of thrown.
    /// </summary>
    private async void LogSafely(BackupHistoryEntry entry)
    {
        try
        {
            await _logs.WriteAsync(new BackupLogEntry
            {
                TimestampUtc = entry.Timestamp.UtcDateTime,
                Level = !entry.Success ? BackupLogLevel.Error : entry.Errors.Length > 0 ? BackupLogLevel.Warning : BackupLogLevel.Success,
                Event = "history",
                Message = entry.Errors.Length == 0 ? entry.Message : $"{entry.Message} Erros: {entry.Errors}",
                DestinationPath = entry.Destination
            });
            await RefreshLogsAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            await TryRecordSystemErrorAsync("history.error", "Não foi possível registrar o histórico.", exception);
        }
    }

    /// <summary>
    /// Slides the bar inside the activity banner from left to right while a backup runs.
    /// </summary>
    private void ActivityTimer_Tick(object? sender, EventArgs e)
    {
        if (BackupActivityBanner.Child is not FrameworkElement { RenderTransform: TranslateTransform slide } bar) return;
        slide.X = slide.X + 12 > BackupActivityBanner.ActualWidth ? -bar.ActualWidth : slide.X + 12;
    }

    private async void InternetTimer_Tick(object? sender, EventArgs e) => await RefreshInternetStatusAsync();

    /// <summary>
    /// Connected means a network is up and the downloads host answers at all.
    /// </summary>
    private async Task RefreshInternetStatusAsync()
    {
        var connected = false;
        if (NetworkInterface.GetIsNetworkAvailable())
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, new Uri(LatestReleaseManifestUri.GetLeftPart(UriPartial.Authority)));
                using var response = await InternetCheckClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                connected = true;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
            }
        }
        _internetConnected = connected;
        UpdateTrayFlyout();
    }

    private async void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        if (_internetConnected) await RefreshAvailableUpdateAsync(false);
    }

    /// <summary>
    /// Reads the release manifest; a newer version shows the dashboard notice. A manual check also
    /// reports when the program is up to date or the check failed.
    /// </summary>
    private async Task RefreshAvailableUpdateAsync(bool manual)
    {
        try
        {
            var manifest = await UpdateCheckClient.GetFromJsonAsync<ReleaseManifest>(LatestReleaseManifestUri, ReleaseManifest.JsonOptions)
                ?? throw new InvalidDataException("O manifesto da versão está vazio.");
            var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (!Version.TryParse(manifest.Version, out var latest) || latest <= current)
            {
                if (manual) ShowNotification("Você está atualizado", "Esta é a versão mais recente do AutoBackup Planner.");
                return;
            }
            if (Uri.TryCreate(manifest.InstructionsUrl, UriKind.Absolute, out var instructions)) _updateInstructionsUri = instructions;
            _availableUpdate = manifest;
            UpdateNoticeText.Text = $"A versão {manifest.Version} do AutoBackup Planner está disponível.";
            UpdateNotice.Visibility = Visibility.Visible;
            if (manual) ShowNotification("Atualização disponível", $"A versão {manifest.Version} pode ser instalada pelo painel.", "info");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or NotSupportedException)
        {
            if (manual) ShowError("Não foi possível verificar atualizações.", exception, "update.check-error");
        }
    }

    private void OpenUpdateInstructions_Click(object sender, RoutedEventArgs e) => OpenUpdateInstructions();

    private void OpenUpdateInstructions()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = _updateInstructionsUri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            ShowError("Não foi possível abrir as instruções de instalação.", exception);
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e) => await InstallUpdateAsync();

    /// <summary>
    /// Saves a configuration backup into the data folder's "updates" (where a start after a broken
    /// update recovers it from), downloads and extracts the bundle there, starts its setup program
    /// and exits. A failure is reported and the instructions are offered instead.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (_availableUpdate is not { } manifest) return;
        try
        {
            var updatesDirectory = Path.Combine(BackupPathLayout.GetDataDirectory(), "updates");
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            await _configurationBackups.ExportAsync(Path.Combine(updatesDirectory, $"AutoBackupPlanner-UpdateBackup-{stamp}.json"), _settings, _profile, DateTimeOffset.UtcNow);
            var bundlePath = Path.Combine(updatesDirectory, $"AutoBackupPlanner-{manifest.Version}.zip");
            await using (var download = await UpdateDownloadClient.GetStreamAsync(new Uri(manifest.BundleUrl, UriKind.Absolute)))
            await using (var file = File.Create(bundlePath))
                await download.CopyToAsync(file);
            var extractDirectory = Path.Combine(updatesDirectory, $"AutoBackupPlanner-{manifest.Version}");
            ZipFile.ExtractToDirectory(bundlePath, extractDirectory, overwriteFiles: true);
            Process.Start(new ProcessStartInfo { FileName = Path.Combine(extractDirectory, manifest.SetupProgram), WorkingDirectory = extractDirectory, UseShellExecute = true });
            await ExitApplicationAsync(true);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException
            or InvalidDataException or UriFormatException or Win32Exception or InvalidOperationException or JsonException)
        {
            ShowError("Não foi possível instalar a atualização.", exception, "update.install-error");
            if (await ShowPopupAsync("warning", "Atualização não instalada", "Instale a nova versão seguindo as instruções da página de download.", null,
                    new PopupButton("cancel", "Fechar"), new PopupButton("open", "Abrir instruções", "PrimaryButton")) == "open")
                OpenUpdateInstructions();
        }
    }

    /// <summary>
    /// With automatic upload active, sends the run folder to the FTP server and records the remote
    /// path, or the error, in the run's manifest; an upload failure never fails the backup.
    /// </summary>
    private async Task UploadRunToFtpAsync(BackupRun run)
    {
        if (!_settings.Ftp.IsActive || string.IsNullOrEmpty(run.FolderName)) return;
        var runDirectory = Path.Combine(_settings.DestinationPath, run.FolderName);
        try
        {
            var remotePath = await _ftp.UploadRunAsync(FtpConnection(_settings.Ftp, StoredFtpPassword()), runDirectory, run.FolderName);
            await BackupPathLayout.UpdateFtpStatusAsync(runDirectory, DateTime.UtcNow, remotePath, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await TryRecordSystemErrorAsync("ftp.upload-error", "Falha ao enviar a execução ao FTP.", exception);
            try { await BackupPathLayout.UpdateFtpStatusAsync(runDirectory, null, null, exception.Message); }
            catch (Exception manifestError) when (manifestError is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                await TryRecordSystemErrorAsync("ftp.status-error", "Não foi possível registrar a falha do FTP no manifesto.", manifestError);
            }
        }
    }

    private async Task DeleteRunFromFtpAsync(string folderName) =>
        await _ftp.DeleteRunAsync(FtpConnection(_settings.Ftp, StoredFtpPassword()), folderName);

    private static FtpConnectionInfo FtpConnection(FtpSettings ftp, string password) =>
        new(ftp.Host, ftp.Port, ftp.Username, password, ftp.RemoteDirectory, ftp.Encryption);

    private string StoredFtpPassword() =>
        string.IsNullOrWhiteSpace(_settings.Ftp.PasswordProtected) ? string.Empty : CredentialProtection.Unprotect(_settings.Ftp.PasswordProtected);

    /// <summary>
    /// Unless forced, asks first while a backup runs. Then stops the timers, removes the tray icon
    /// and shuts the application down.
    /// </summary>
    private async Task ExitApplicationAsync(bool force)
    {
        if (!force && _backupRunning &&
            !await ConfirmAsync("Sair durante o backup", "Um backup está em andamento e será interrompido. Deseja sair mesmo assim?", "Sair", true))
            return;
        _schedulerTimer.Stop();
        _activityTimer.Stop();
        _internetTimer.Stop();
        _updateTimer.Stop();
        _exiting = true;
        DisposeTray();
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// One step of the run deletion popup: an icon, a title and a detail line that Start and Done
    /// update. Applied is true once the step finished without an error.
    /// </summary>
    private sealed partial class DeleteStep
    {
        public DeleteStep(Panel panel, string title, string detail)
        {
            _icon = new TextBlock { Text = "\uE9AE", FontFamily = new FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(0, 2, 10, 0) };
            _icon.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            _detail = new TextBlock { Text = detail }.WithStyle("Texto.Secundario");
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            text.Children.Add(_detail);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(_icon);
            row.Children.Add(text);
            panel.Children.Add(row);
        }

        public bool Applied { get; private set; }

        public void Start()
        {
            _icon.Text = "\uE895";
            _icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        }

        public void Done(string? error = null)
        {
            Applied = error is null;
            _icon.Text = error is null ? "\uE73E" : "\uE711";
            _icon.SetResourceReference(TextBlock.ForegroundProperty, error is null ? "SuccessBrush" : "ErrorBrush");
            if (error is not null) _detail.Text = error;
        }
    }
}
