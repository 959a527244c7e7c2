/*
 * Runs the main window's backup scheduling, tray icon and status display, all sharing one
 * BackupSettings instance in _settings. On load it reads settings and profile (falling back to a
 * configuration backup when the JSON is corrupt), upgrades stored credentials, fills the controls,
 * creates the tray icon and starts the timers. A 15-second scheduler tick compares the clock with
 * _nextExecution and starts RunBackupAsync. That method validates, copies, uploads, applies
 * retention and refreshes the runs, dashboard and logs views. The running flag, next execution and
 * last run feed both the window and the tray flyout through UpdateTrayFlyout.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AutoBackupPlanner.Core;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;
using WinForms = System.Windows.Forms;

namespace AutoBackupPlanner.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds a stacked form field: a label, then the given input, then an optional small hint. The
    /// label style and hint brush use SetResourceReference, so they follow resource changes such as
    /// theme switches. The 12-unit bottom margin spaces consecutive fields apart.
    /// </summary>
    internal static StackPanel PopupField(string label, UIElement input, string? hint = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var labelText = new TextBlock { Text = label };
        labelText.SetResourceReference(StyleProperty, "Texto.Rotulo");
        panel.Children.Add(labelText);
        panel.Children.Add(input);
        // With a null hint the panel holds only the label and the input.
        if (hint is not null)
        {
            var hintText = new TextBlock { Text = hint, Margin = new Thickness(0, 4, 0, 0), FontSize = 10 };
            hintText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            panel.Children.Add(hintText);
        }
        return panel;
    }

    /// <summary>
    /// Creates the tray icon only once, so repeated calls never add a second icon. The resource
    /// stream and the System.Drawing.Icon are kept in fields so that DisposeTray can release them
    /// together with the NotifyIcon.
    /// </summary>
    private void InitializeTray()
    {
        if (_trayIcon is not null) return;
        // A missing icon resource throws here, and Window_Loaded catches it and shows it as a
        // startup failure.
        var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo-planner.ico", UriKind.Absolute))
            ?? throw new FileNotFoundException("O ícone do AutoBackup não foi encontrado nos recursos do aplicativo.");
        _trayIconStream = resource.Stream;
        _trayIconImage = new System.Drawing.Icon(_trayIconStream);
        _trayIcon = new WinForms.NotifyIcon { Icon = _trayIconImage, Text = "AutoBackup Planner", Visible = true };
        // Both left and right clicks toggle the custom flyout; no WinForms context menu is used.
        _trayIcon.MouseClick += (_, args) =>
        {
            if (args.Button is WinForms.MouseButtons.Left or WinForms.MouseButtons.Right) ToggleTrayFlyout();
        };
        // A left double click closes the flyout and brings up the main window, so the flyout does
        // not stay open beside it.
        _trayIcon.MouseDoubleClick += (_, args) =>
        {
            if (args.Button != WinForms.MouseButtons.Left) return;
            _trayFlyout?.Hide();
            ShowWindow();
        };
    }

    /// <summary>
    /// Creates the flyout lazily and keeps it. Because of that, each handler below is subscribed
    /// exactly once, however often the tray is clicked.
    /// </summary>
    private TrayFlyoutWindow EnsureTrayFlyout()
    {
        if (_trayFlyout is not null) return _trayFlyout;
        _trayFlyout = new TrayFlyoutWindow();
        // Records when the flyout became hidden, for the 250 ms check in ToggleTrayFlyout.
        _trayFlyout.IsVisibleChanged += (_, _) =>
        {
            if (_trayFlyout?.IsVisible == false) _trayFlyoutHiddenAt = DateTime.UtcNow;
        };
        // A flyout closed with Alt+F4 cannot be shown again, so it is dropped and the next click
        // makes a new one.
        _trayFlyout.Closed += (_, _) => _trayFlyout = null;
        _trayFlyout.OpenRequested += (_, _) => ShowWindow();
        // The busy check and error reporting live inside RunBackupAsync, so this async handler
        // needs no try block.
        _trayFlyout.RunNowRequested += async (_, _) =>
        {
            ShowWindow();
            await RunBackupAsync();
        };
        // Opens the dashboard first so the result of the check is visible. When offline it only
        // warns and skips RefreshAvailableUpdateAsync. Startup calls the same method with false,
        // and this manual request passes true.
        _trayFlyout.UpdatesRequested += async (_, _) =>
        {
            ShowWindow();
            ShowPage("dashboard");
            if (!_internetConnected)
            {
                ShowNotification("Sem conexão", "Conecte-se à internet para verificar atualizações.", "warning");
                return;
            }
            await RefreshAvailableUpdateAsync(true);
        };
        // Reloads the controls from _settings before showing the page, so any edits left unsaved
        // earlier are replaced by the stored values.
        _trayFlyout.SettingsRequested += (_, _) =>
        {
            ShowWindow();
            LoadSettingsIntoControls();
            ShowPage("settings");
        };
        _trayFlyout.ExitRequested += async (_, _) => await ExitApplicationAsync(false);
        return _trayFlyout;
    }

    private void ToggleTrayFlyout()
    {
        var flyout = EnsureTrayFlyout();
        if (flyout.IsVisible)
        {
            flyout.Hide();
            return;
        }
        // A click that arrives within 250 ms of the flyout hiding is ignored, so it cannot reopen
        // the flyout at once. For example, hidden at t and clicked at t+100 ms stays closed;
        // clicked at t+300 ms it opens.
        if (DateTime.UtcNow - _trayFlyoutHiddenAt < TimeSpan.FromMilliseconds(250)) return;
        // Refreshes the content before showing, because the flyout keeps whatever status it was
        // last given.
        UpdateTrayFlyout();
        flyout.ShowNearTray();
    }

    /// <summary>
    /// Does nothing until the flyout exists, so SetBackupRunning and the schedule methods can call
    /// it during startup.
    /// </summary>
    private void UpdateTrayFlyout()
    {
        if (_trayFlyout is null) return;
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        // The same condition the scheduler tick and UpdateScheduleDisplay use: at least one source
        // and a non-blank destination.
        var scheduled = _settings.Sources.Count > 0 && !string.IsNullOrWhiteSpace(_settings.DestinationPath);
        // Version.Build is -1 when the assembly version has only two parts. Math.Max clamps it, so
        // a version of 1.2 shows as "1.2.0".
        var versionText = version is null ? "Versão indisponível" : $"Versão {version.Major}.{version.Minor}.{Math.Max(version.Build, 0)} · Licença FREE";
        var nextText = scheduled ? _nextExecution.ToString("dd/MM/yyyy HH:mm", Formatting.PtBr) : "Não agendado";
        var lastText = _lastRun is not null
            ? _lastRun.StatusLabel + " · " + _lastRun.StartedAtUtc.ToLocalTime().ToString("dd/MM HH:mm", Formatting.PtBr)
            : "Ainda não executado";
        _trayFlyout.Update(new TrayStatus(versionText, _backupRunning, _internetConnected, FtpStatusLabel, _settings.Ftp.IsActive, nextText, lastText));
    }

    /// <summary>
    /// Tears down in order: the flyout, then the NotifyIcon (hidden first so it leaves the tray
    /// area), then the Icon, then the stream it was read from. Every field is nulled so a second
    /// call finds nothing to release.
    /// </summary>
    private void DisposeTray()
    {
        _trayFlyout?.Close();
        _trayFlyout = null;
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        _trayIconImage?.Dispose();
        _trayIconImage = null;
        _trayIconStream?.Dispose();
        _trayIconStream = null;
    }

    internal bool DemoMode { get; init; }

    private readonly FtpBackupService _ftp = new();
    private readonly PlannerInfoStore _plannerInfoStore = new();
    private readonly ObservableCollection<LogCard> _logCards = [];
    private readonly ObservableCollection<ErrorCard> _errorCards = [];
    /// <summary>
    /// Allows only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _popupGate = new(1, 1);
    private readonly ObservableCollection<ToastItem> _toasts = [];
    /// <summary>
    /// MinValue means the first tray click is never caught by the 250 ms check.
    /// </summary>
    private DateTime _trayFlyoutHiddenAt = DateTime.MinValue;
    private readonly SettingsStore _settingsStore = new();
    private readonly JsonLogStore _logs = new();
    private readonly SystemErrorLogStore _systemErrorLogs = new();
    private readonly SupportTicketStore _supportTickets = new();
    private readonly SendGridSupportService _supportEmail = new();
    private readonly ProfileStore _profileStore = new();
    private readonly ConfigurationBackupService _configurationBackups = new();
    /// <summary>
    /// Because the scheduler only checks every 15 seconds, a backup can start up to about 15
    /// seconds after _nextExecution.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _schedulerTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Runs only while a backup is in progress; SetBackupRunning starts and stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _activityTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private readonly System.Windows.Threading.DispatcherTimer _internetTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Started in Window_Loaded only outside demo mode.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(12) };
    private UserProfile _profile = new();
    private ThemeColors _pendingColors = ThemeColors.DarkDefaults();
    private readonly ObservableCollection<ColorSwatch> _colorSwatches = [];
    /// <summary>
    /// Backup log entries, newest first, capped at 500 by the progress handler in RunBackupAsync.
    /// </summary>
    private readonly List<BackupLogEntry> _allLogEntries = [];
    private readonly List<SystemErrorRecord> _allSystemErrors = [];
    private int _logsPageNumber = 1;
    private int _logsPageSize = 10;
    public ObservableCollection<SourceDisplay> Sources { get; } = [];
    private Uri _updateInstructionsUri = DownloadInstructionsUri;

    /// <summary>
    /// Binds every list control to its collection and hooks the timer handlers, but starts no
    /// timer. Starting waits for Window_Loaded, after _settings has been loaded. The retention
    /// service and the backup engine write to the same JsonLogStore.
    /// </summary>
    public MainWindow(bool minimizeOnStart)
    {
        InitializeComponent();
        DataContext = this;
        _minimizeOnStart = minimizeOnStart;
        _retention = new RetentionService(_logs);
        _engine = new BackupEngine(_logs);
        RunsList.ItemsSource = _runCards;
        LogsList.ItemsSource = _logCards;
        SystemErrorsList.ItemsSource = _errorCards;
        SupportTicketsList.ItemsSource = _ticketCards;
        ColorSwatchesList.ItemsSource = _colorSwatches;
        ToastHost.ItemsSource = _toasts;
        _schedulerTimer.Tick += SchedulerTimer_Tick;
        _activityTimer.Tick += ActivityTimer_Tick;
        _internetTimer.Tick += InternetTimer_Tick;
        _updateTimer.Tick += UpdateTimer_Tick;
        // Deferred to SourceInitialized, which fires once the native window handle exists.
        SourceInitialized += (_, _) => ThemeService.UpdateTitleBar(this);
        LogsPathText.Text = BackupPathLayout.GetLogsDirectory();
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        VersionText.Text = version is null ? "Versão: indisponível" : $"Versão: {version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    /// <summary>
    /// The whole startup runs in one try block, so a failure in any step shows an error instead of
    /// escaping the async void handler. Configuration must load first because every later step
    /// reads _settings or _profile. The scheduler starts only after UpdateScheduleDisplay has
    /// computed _nextExecution.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadConfigurationWithRecoveryAsync();
            if (!DemoMode) await UpgradeLegacyCredentialsAsync();
            ThemeService.Apply(_settings.Theme, _settings.CurrentColors);
            await LoadPlannerInfoAsync();
            LoadSettingsIntoControls();
            LoadProfileIntoControls();
            InitializeTray();
            // Only turns autostart on; a false setting is not applied here.
            if (_settings.StartWithWindows && !DemoMode)
                WindowsStartupService.SetEnabled(true);
            UpdateScheduleDisplay();
            _schedulerTimer.Start();
            await RefreshRunsAsync();
            await RefreshDashboardAsync();
            await RefreshLogsAsync();
            await RefreshSupportTicketsAsync();
            _internetTimer.Start();
            await RefreshInternetStatusAsync();
            _loaded = true;
            if (!DemoMode)
            {
                _updateTimer.Start();
                // At startup the update check runs only when the internet check just reported a
                // connection.
                if (_internetConnected) await RefreshAvailableUpdateAsync(false);
            }
            // The window hides to the tray after loading. The flag is cleared so the hide applies
            // only once.
            if (_minimizeOnStart)
            {
                _minimizeOnStart = false;
                Hide();
            }
        }
        catch (Exception ex)
        {
            ShowError("Não foi possível iniciar o AutoBackup.", ex, "application.operation-error");
        }
    }

    /// <summary>
    /// Overwrites every settings control from _settings. _pendingColors is a clone, so colour edits
    /// preview through ApplyColors without changing the saved theme until they are stored.
    /// </summary>
    private void LoadSettingsIntoControls()
    {
        Sources.Clear();
        foreach (var source in _settings.Sources) Sources.Add(new SourceDisplay(source));
        SourcesEmptyText.Visibility = Sources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DestinationTextBox.Text = _settings.DestinationPath;
        // Invariant culture keeps the number and time text in a fixed format whatever the system
        // locale.
        IntervalHoursTextBox.Text = _settings.IntervalHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
        StartTimeTextBox.Text = _settings.StartTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        RetentionDaysTextBox.Text = _settings.RetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        StartWithWindowsCheckBox.IsChecked = _settings.StartWithWindows;
        SettingsMessageText.Text = string.Empty;
        _pendingColors = _settings.CurrentColors.Clone();
        ThemeService.Apply(_settings.Theme, _pendingColors);
        UpdateThemeControls();
        UpdateCredentialStatus();
        UpdateFtpDisplay();
        UpdateConfigurationBackupDisplay();
    }

    /// <summary>
    /// A non-null result from TryUpgradeLegacy replaces that credential. Settings are saved only
    /// when at least one of the three values changed. IO and access failures are recorded without
    /// stopping startup; any other exception reaches Window_Loaded.
    /// </summary>
    private async Task UpgradeLegacyCredentialsAsync()
    {
        var newKey = CredentialProtection.TryUpgradeLegacy(_settings.SendGridApiKeyProtected);
        var newSender = CredentialProtection.TryUpgradeLegacy(_settings.SendGridSenderProtected);
        var newFtpPassword = CredentialProtection.TryUpgradeLegacy(_settings.Ftp.PasswordProtected);
        if (newKey is null && newSender is null && newFtpPassword is null) return;
        if (newKey is not null) _settings.SendGridApiKeyProtected = newKey;
        if (newSender is not null) _settings.SendGridSenderProtected = newSender;
        if (newFtpPassword is not null) _settings.Ftp.PasswordProtected = newFtpPassword;
        try { await _settingsStore.SaveAsync(_settings); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await TryRecordSystemErrorAsync("credentials.upgrade-error", "Não foi possível regravar as credenciais no formato novo.", exception);
        }
    }

    /// <summary>
    /// Recovers only from JSON parse errors. It takes the newest file by last write time among
    /// those matching ConfigurationRecoveryPatterns in the data directory's "updates" folder. Both
    /// settings and profile are replaced and saved back, so the next start reads the files
    /// normally. With no candidate file the original exception is rethrown to Window_Loaded.
    /// </summary>
    private async Task LoadConfigurationWithRecoveryAsync()
    {
        try
        {
            _settings = await _settingsStore.LoadAsync();
            _profile = await _profileStore.LoadAsync();
        }
        catch (System.Text.Json.JsonException)
        {
            var backupDirectory = Path.Combine(BackupPathLayout.GetDataDirectory(), "updates");
            var backup = Directory.Exists(backupDirectory)
                ? ConfigurationRecoveryPatterns.SelectMany(pattern => Directory.EnumerateFiles(backupDirectory, pattern))
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
            if (backup is null) throw;
            var recovered = await _configurationBackups.ImportAsync(backup);
            _settings = recovered.Settings;
            _profile = recovered.Profile;
            await _settingsStore.SaveAsync(_settings);
            await _profileStore.SaveAsync(_profile);
            ShowNotification("Configurações restauradas", "Os dados de configuração foram recuperados do backup automático da atualização.", "success");
        }
    }

    /// <summary>
    /// Clears pending photo and logo picks, so images chosen but not saved are discarded.
    /// </summary>
    private void LoadProfileIntoControls()
    {
        _pendingProfilePhotoData = null;
        _pendingProfilePhotoMimeType = null;
        _pendingCompanyLogoData = null;
        _pendingCompanyLogoMimeType = null;
        ProfilePersonTypeComboBox.SelectedIndex = _profile.PersonType == ProfilePersonType.LegalEntity ? 1 : 0;
        ProfileSocialNameTextBox.Text = _profile.SocialName;
        ProfileFullNameTextBox.Text = _profile.FullName;
        ProfileLegalNameTextBox.Text = _profile.LegalName;
        ProfileTradeNameTextBox.Text = _profile.TradeName;
        ProfileWebsiteTextBox.Text = _profile.CompanyWebsite;
        ProfileEmailTextBox.Text = _profile.Email;
        ProfileMobileTextBox.Text = Formatting.Phone(_profile.Mobile);
        ProfileWhatsAppToggle.IsChecked = _profile.MobileHasWhatsApp;
        // Index 0 stands for no document type; each enum value is shifted up by one, so enum value
        // 0 selects index 1.
        ProfileDocumentTypeComboBox.SelectedIndex = _profile.DocumentType is null ? 0 : (int)_profile.DocumentType + 1;
        ProfileDocumentNumberTextBox.Text = _profile.DocumentNumber;
        ProfilePhotoPreview.Source = LoadProfileImage(_profile.ProfilePhotoData, _profile.ProfilePhotoMimeType);
        CompanyLogoPreview.Source = LoadProfileImage(_profile.CompanyLogoData, _profile.CompanyLogoMimeType);
        UpdateProfilePersonFields();
        UpdateDashboardProfileCard();
    }

    /// <summary>
    /// Shows the time in local time, or "nunca" when no configuration backup has been recorded.
    /// </summary>
    private void UpdateConfigurationBackupDisplay() => ConfigurationBackupDateText.Text = _settings.LastConfigurationBackupAtUtc is { } date ? $"Último backup das configurações: {date.ToLocalTime():dd/MM/yyyy 'às' HH:mm}" : "Último backup das configurações: nunca";

    /// <summary>
    /// Skips the tick while a backup runs, while a scheduled run is still pending, when nothing is
    /// configured, or before the due time. When due, _nextExecution is moved past now before the
    /// run starts, so missed slots lead to a single run. With 6-hour steps, a due time of 08:00
    /// seen at 20:05 advances through 14:00 and 20:00 to 02:00.
    /// </summary>
    private void SchedulerTimer_Tick(object? sender, EventArgs e)
    {
        if (_backupRunning || _schedulerChecking || _settings.Sources.Count == 0 || string.IsNullOrWhiteSpace(_settings.DestinationPath) || DateTime.Now < _nextExecution)
            return;
        _schedulerChecking = true;
        do _nextExecution = ScheduleCalculator.GetFollowingExecution(_nextExecution, _settings.IntervalHours);
        while (_nextExecution <= DateTime.Now);
        UpdateNextExecutionDisplay();
        // Fire and forget: _schedulerChecking keeps later ticks out until the run finishes.
        _ = RunScheduledBackupAsync();
    }

    private async Task RunScheduledBackupAsync()
    {
        // The finally block clears the flag even if RunBackupAsync throws, so scheduling cannot
        // stay blocked.
        try { await RunBackupAsync(); }
        finally { _schedulerChecking = false; }
    }

    /// <summary>
    /// Recomputes the next run from the current time. When the schedule is not configured it only
    /// shows placeholder text and leaves _nextExecution unchanged; the tick guard skips runs
    /// anyway.
    /// </summary>
    private void UpdateScheduleDisplay()
    {
        if (_settings.Sources.Count == 0 || string.IsNullOrWhiteSpace(_settings.DestinationPath))
        {
            NextBackupText.Text = "Configure o agendamento";
            ScheduleSummaryText.Text = "Adicione origens e escolha um destino.";
            UpdateTrayFlyout();
            return;
        }
        _nextExecution = ScheduleCalculator.GetNextExecution(DateTime.Now, _settings.IntervalHours, _settings.StartTime);
        UpdateNextExecutionDisplay();
    }

    private void UpdateNextExecutionDisplay()
    {
        NextBackupText.Text = _nextExecution.ToString("dd/MM/yyyy HH:mm", Formatting.PtBr);
        ScheduleSummaryText.Text = $"A cada {_settings.IntervalHours} hora(s), a partir de {_settings.StartTime:HH\\:mm}.";
        UpdateTrayFlyout();
    }

    private async Task RefreshDashboardAsync()
    {
        DashboardSourcesList.ItemsSource = Sources;
        BackupDestinationSummaryText.Text = string.IsNullOrWhiteSpace(_settings.DestinationPath) ? "Destino não configurado" : _settings.DestinationPath;
        // With a missing destination only the labels are reset; _lastRun and the flyout keep their
        // previous values.
        if (string.IsNullOrWhiteSpace(_settings.DestinationPath) || !Directory.Exists(_settings.DestinationPath))
        {
            BackupSizeText.Text = "Indisponível";
            BackupSizeText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            LastBackupStatusText.Text = "Ainda não executado";
            LastBackupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ForegroundBrush");
            LastBackupTimeText.Text = "—";
            return;
        }
        // The latest run is the one with the greatest StartedAtUtc among those the retention
        // service reads from the destination.
        var last = (await _retention.GetRunsAsync(_settings.DestinationPath)).MaxBy(run => run.StartedAtUtc);
        if (last is null)
        {
            LastBackupStatusText.Text = "Ainda não executado";
            LastBackupStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ForegroundBrush");
            LastBackupTimeText.Text = "—";
            _lastRun = null;
            UpdateTrayFlyout();
        }
        else ShowLastRun(last);
        try
        {
            var bytes = await _retention.GetManagedBackupSizeAsync(_settings.DestinationPath);
            BackupSizeText.Text = Formatting.Bytes(bytes);
            // Converts bytes to GiB for the colour bands: 10 or more is danger, above 5 is
            // warning, otherwise ok. For example, 8,053,063,680 bytes is 7.5 GiB and shows as a
            // warning.
            var gigabytes = bytes / 1024d / 1024d / 1024d;
            BackupSizeText.SetResourceReference(TextBlock.ForegroundProperty, gigabytes >= 10 ? "ProtectedSpaceDangerBrush" : gigabytes > 5 ? "ProtectedSpaceWarningBrush" : "ProtectedSpaceOkBrush");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackupSizeText.Text = "Indisponível";
            await TryRecordSystemErrorAsync("backup.size-error", "Não foi possível calcular o espaço protegido.", exception);
        }
    }

    /// <summary>
    /// Validation runs before the running flag is set, so invalid settings never switch the UI into
    /// the busy state. After the copy, the run is uploaded, retention is applied, and the views are
    /// refreshed before the toast. A retention failure is recorded but does not fail the run. A
    /// cancellation is written as an error log entry.
    /// </summary>
    private async Task RunBackupAsync()
    {
        if (_backupRunning)
        {
            ShowNotification("Backup em andamento", "Já existe um backup em execução.", "warning");
            return;
        }
        try { BackupSettingsValidator.Validate(_settings); }
        catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException or ArgumentException)
        {
            ShowError("Revise as configurações antes de executar o backup.", exception, "application.operation-error");
            return;
        }
        SetBackupRunning(true);
        try
        {
            // Progress<T> captures the UI synchronization context when it is created, so this
            // callback runs on the UI thread and may touch the list and the page. The logs page
            // re-renders only when it is visible and showing backup logs.
            var progress = new Progress<BackupLogEntry>(entry =>
            {
                _allLogEntries.Insert(0, entry);
                if (_allLogEntries.Count > 500) _allLogEntries.RemoveAt(_allLogEntries.Count - 1);
                if (LogsPage.Visibility == Visibility.Visible && !_showSystemErrors) ApplyLogsPage();
            });
            var run = await _engine.ExecuteAsync(_settings, progress);
            await UploadRunToFtpAsync(run);
            try { await _retention.CleanOlderThanAsync(_settings.DestinationPath, _settings.RetentionDays); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                await TryRecordSystemErrorAsync("retention.error", "Falha ao aplicar a retenção dos backups.", exception);
            }
            await RefreshRunsAsync();
            await RefreshDashboardAsync();
            await RefreshLogsAsync();
            ShowBackupToast(run);
        }
        catch (OperationCanceledException) { await LogErrorAsync("backup.cancelled", "A execução foi cancelada."); }
        catch (Exception exception)
        {
            ShowError("Não foi possível concluir o backup.", exception, "backup.execution-error");
        }
        finally { SetBackupRunning(false); }
    }

    /// <summary>
    /// Single switch for the busy state: run buttons, activity banner and its timer, status text
    /// and dot, and the tray flyout.
    /// </summary>
    private void SetBackupRunning(bool running)
    {
        _backupRunning = running;
        RunNowMenuButton.IsEnabled = !running;
        DashboardRunNowButton.IsEnabled = !running;
        BackupActivityBanner.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running) _activityTimer.Start();
        else _activityTimer.Stop();
        ServiceStatusText.Text = running ? "Backup em andamento" : "Proteção ativa";
        ServiceStatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, running ? "WarningBrush" : "SuccessBrush");
        DashboardInfoText.Text = running ? "Copiando arquivos sem compactação; os arquivos de origem permanecem inalterados." : "O agendamento permanece ativo enquanto o aplicativo estiver na bandeja do sistema.";
        UpdateTrayFlyout();
    }

    private void ShowBackupToast(BackupRun run)
    {
        var success = run.Status == BackupExecutionStatus.Success;
        var title = success ? "Backup realizado com sucesso" : "Backup " + run.StatusLabel.ToLowerInvariant();
        // On success the message gives the file count and byte total. Otherwise it joins the run's
        // errors, with a generic line when the list is empty.
        var message = success ? run.FilesCopied.ToString("N0", Formatting.PtBr) + " arquivo(s) · " + Formatting.Bytes(run.BytesCopied) : string.Join(Environment.NewLine, run.Errors.DefaultIfEmpty("Verifique os logs para obter detalhes."));
        // Runs that did not fully succeed bring the window forward so the problem is seen.
        if (!success) ShowWindow();
        // A partial success is shown as a warning and any other failure as an error.
        ShowNotification(title, message, success ? "success" : run.Status == BackupExecutionStatus.Incomplete ? "warning" : "error");
        // The balloon appears only for successes while the window is hidden; failures have already
        // shown the window.
        if (success && !IsVisible) _trayIcon?.ShowBalloonTip(4000, title, message, WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Writes an error-level entry to the shared log store, then reloads the logs view so the entry
    /// appears.
    /// </summary>
    private async Task LogErrorAsync(string eventName, string message)
    {
        await _logs.WriteAsync(new BackupLogEntry { Level = BackupLogLevel.Error, Event = eventName, Message = message });
        await RefreshLogsAsync();
    }
}
