/*
 * The settings page of the main window: adding and removing sources, choosing the destination and
 * the theme, editing the theme colours, saving the page, and the FTP server popup. Saving builds
 * on a clone of the settings, validates and stores it, and only then replaces the window's
 * settings and applies the theme, start with Windows and the schedule. The FTP popup stores a
 * server only after a connection test passes.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AutoBackupPlanner.Core;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace AutoBackupPlanner.App;

public partial class MainWindow
{
    /// <summary>
    /// Set while UpdateThemeControls selects the theme itself, so that selection is not taken as
    /// the user's choice.
    /// </summary>
    private bool _updatingThemeControls;

    /// <summary>
    /// Upload active, FTP available but upload switched off, or disabled.
    /// </summary>
    private string FtpStatusLabel => _settings.Ftp.IsActive ? "Ativado" : _settings.Ftp.IsAvailable ? "Disponível (envio desligado)" : "Desativado";

    private void AddSourceFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Escolha as pastas de origem", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var folder in dialog.FolderNames) AddSource(folder, BackupSourceKind.Directory);
    }

    private void AddSourceFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Escolha os arquivos de origem", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames) AddSource(file, BackupSourceKind.File);
    }

    /// <summary>
    /// Only the displayed Sources list changes here; _settings is untouched until
    /// SaveSettings_Click copies Sources into a clone of the settings and stores it.
    /// </summary>
    private void AddSource(string path, BackupSourceKind kind)
    {
        Sources.Add(new SourceDisplay(new BackupSource { Path = path, Kind = kind }));
        SourcesEmptyText.Visibility = Visibility.Collapsed;
        SetSettingsMessage("Origem adicionada. Salve as configurações para aplicá-la.", "MutedBrush");
    }

    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button carries its row's SourceDisplay in Tag, so a click from any other
        // sender is ignored.
        if (sender is not Button { Tag: SourceDisplay source }) return;
        Sources.Remove(source);
        // The empty-list text comes back only when the last source has been removed.
        SourcesEmptyText.Visibility = Sources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SetSettingsMessage("Origem removida. Salve as configurações para aplicar.", "MutedBrush");
    }

    private void ChooseDestination_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Escolha a pasta de destino dos backups" };
        // Only the text box is filled; the path is trimmed and checked by the validator when the
        // page is saved.
        if (dialog.ShowDialog(this) == true) DestinationTextBox.Text = dialog.FolderName;
    }

    /// <summary>
    /// Previews the chosen theme with its saved colours; nothing is stored until the page is saved.
    /// </summary>
    private void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // UpdateThemeControls sets SelectedIndex itself, which raises this event again; without
        // the flag that selection would reload the saved colours and throw away unsaved swatch
        // edits. An index of -1 means nothing is selected.
        if (_updatingThemeControls || ThemeComboBox.SelectedIndex < 0) return;
        // The combo box index is cast directly to AppTheme, so the order of its items must match
        // the enum values.
        var theme = (AppTheme)ThemeComboBox.SelectedIndex;
        // A clone is previewed so that swatch edits never touch the saved colours; switching theme
        // drops any unsaved colour edits made under the other theme.
        _pendingColors = (theme == AppTheme.Light ? _settings.LightColors : _settings.DarkColors).Clone();
        ThemeService.Apply(theme, _pendingColors);
        UpdateThemeControls(theme);
    }

    /// <summary>
    /// Selects the theme (the saved one unless given) and rebuilds the swatches from
    /// _pendingColors.
    /// </summary>
    private void UpdateThemeControls(AppTheme? theme = null)
    {
        // The flag makes Theme_SelectionChanged return early for this selection, which is not the
        // user's choice.
        _updatingThemeControls = true;
        ThemeComboBox.SelectedIndex = (int)(theme ?? _settings.Theme);
        _updatingThemeControls = false;
        // The swatches are rebuilt from _pendingColors every time. Each one holds a setter that
        // writes its value into whatever colours object its Apply is given.
        _colorSwatches.Clear();
        _colorSwatches.Add(new ColorSwatch("Fundo do botão em foco", _pendingColors.HoverButtonBackgroundColor, (colors, value) => colors.HoverButtonBackgroundColor = value));
        _colorSwatches.Add(new ColorSwatch("Texto do botão em foco", _pendingColors.HoverButtonForegroundColor, (colors, value) => colors.HoverButtonForegroundColor = value));
        _colorSwatches.Add(new ColorSwatch("Espaço protegido: normal", _pendingColors.ProtectedSpaceOkColor, (colors, value) => colors.ProtectedSpaceOkColor = value));
        _colorSwatches.Add(new ColorSwatch("Espaço protegido: atenção", _pendingColors.ProtectedSpaceWarningColor, (colors, value) => colors.ProtectedSpaceWarningColor = value));
        _colorSwatches.Add(new ColorSwatch("Espaço protegido: crítico", _pendingColors.ProtectedSpaceDangerColor, (colors, value) => colors.ProtectedSpaceDangerColor = value));
    }

    /// <summary>
    /// Edits one colour with the colour dialog and previews it; the theme selection is kept.
    /// </summary>
    private void ColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ColorSwatch swatch }) return;
        // The swatch stores its colour as a string parsed by the WPF ColorConverter; only R, G and
        // B are passed to the Forms dialog.
        var current = (Color)ColorConverter.ConvertFromString(swatch.Color);
        using var dialog = new Forms.ColorDialog { FullOpen = true, AnyColor = true, Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B) };
        if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
        // The chosen colour is written back as "#RRGGBB", so R=255, G=128, B=0 gives "#FF8000"; no
        // alpha is kept.
        swatch.Apply(_pendingColors, $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
        ThemeService.ApplyColors(_pendingColors);
        // The current selection is passed in, so the rebuilt swatches show the new colour while an
        // unsaved theme choice stays selected instead of falling back to the saved theme.
        UpdateThemeControls((AppTheme)ThemeComboBox.SelectedIndex);
        SetSettingsMessage("Cor alterada. Salve as configurações para mantê-la.", "MutedBrush");
    }

    private void SetSettingsMessage(string text, string brushKey)
    {
        SettingsMessageText.Text = text;
        // A resource reference, rather than a fixed brush, keeps the message colour in step when
        // the theme is later changed.
        SettingsMessageText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // NumberStyles.None accepts plain digits only, with no sign or separators, so "+5" and
        // "-1" fail, and "25" fails the 1 to 24 range.
        if (!int.TryParse(IntervalHoursTextBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var interval) || interval is < 1 or > 24)
        {
            SetSettingsMessage("Informe uma frequência entre 1 e 24 horas.", "ErrorBrush");
            return;
        }
        // The exact 24-hour pattern needs two-digit hours: "09:00" parses, but "9:00" is rejected.
        if (!TimeOnly.TryParseExact(StartTimeTextBox.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startTime))
        {
            SetSettingsMessage("Informe o horário inicial no formato HH:mm, por exemplo 09:00.", "ErrorBrush");
            return;
        }
        if (!int.TryParse(RetentionDaysTextBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var retention) || retention is < 1 or > 3650)
        {
            SetSettingsMessage("Informe uma retenção entre 1 e 3650 dias.", "ErrorBrush");
            return;
        }

        // Working on a clone means that a failed validation or write leaves _settings, the theme
        // and the schedule as they were.
        var updated = _settings.Clone();
        updated.Sources = Sources.Select(source => source.Source).ToList();
        updated.DestinationPath = DestinationTextBox.Text.Trim();
        updated.IntervalHours = interval;
        updated.StartTime = startTime;
        updated.RetentionDays = retention;
        updated.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
        updated.Theme = (AppTheme)ThemeComboBox.SelectedIndex;
        // Only the selected theme's colours are replaced by the pending ones; the other theme
        // keeps its stored colours.
        if (updated.Theme == AppTheme.Light) updated.LightColors = _pendingColors.Clone();
        else updated.DarkColors = _pendingColors.Clone();
        try
        {
            // Only the listed exception types become a page message; any other exception escapes
            // this async void handler.
            BackupSettingsValidator.Validate(updated);
            await _settingsStore.SaveAsync(updated);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            SetSettingsMessage(exception.Message, "ErrorBrush");
            return;
        }

        // _settings is replaced only after the store write has succeeded.
        _settings = updated;
        ThemeService.Apply(_settings.Theme, _settings.CurrentColors);
        // In demo mode the startup entry is left alone. A startup failure is recorded but does not
        // undo the save, and the success message is still shown.
        if (!DemoMode)
        {
            try { WindowsStartupService.SetEnabled(_settings.StartWithWindows); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                await TryRecordSystemErrorAsync("startup.error", "Não foi possível alterar o início com o Windows.", exception);
            }
        }
        await RefreshSettingsStateAsync();
        SetSettingsMessage("Configurações salvas.", "SuccessBrush");
        ShowNotification("Configurações salvas", "O agendamento foi atualizado.");
    }

    /// <summary>
    /// Saves _settings as they are and refreshes what depends on them.
    /// </summary>
    private async Task SaveSettingsWithStateAsync()
    {
        // _settings is written as it stands, without running the validator. The retention box is
        // then refilled so that it shows the stored value.
        await _settingsStore.SaveAsync(_settings);
        RetentionDaysTextBox.Text = _settings.RetentionDays.ToString(CultureInfo.InvariantCulture);
        await RefreshSettingsStateAsync();
    }

    private async Task RefreshSettingsStateAsync()
    {
        // The schedule and FTP labels are updated first; the run list and then the dashboard are
        // awaited after them.
        UpdateScheduleDisplay();
        UpdateFtpDisplay();
        await RefreshRunsAsync();
        await RefreshDashboardAsync();
    }

    private void UpdateFtpDisplay()
    {
        var ftp = _settings.Ftp;
        // A configured server shows the status label, then user@host:port with the remote
        // directory appended directly after the port.
        FtpStatusText.Text = ftp.IsConfigured ? $"{FtpStatusLabel} · {ftp.Username}@{ftp.Host}:{ftp.Port}{ftp.RemoteDirectory}" : FtpStatusLabel;
        // The success brush is used only while automatic upload is active.
        FtpStatusText.SetResourceReference(TextBlock.ForegroundProperty, ftp.IsActive ? "SuccessBrush" : "MutedBrush");
        UpdateTrayFlyout();
    }

    /// <summary>
    /// A blank password keeps the stored one. The server is saved only after the connection test
    /// passes, which marks it validated.
    /// </summary>
    private async void ConfigureFtp_Click(object sender, RoutedEventArgs e)
    {
        // The popup fields are prefilled from the saved server, but the password box starts empty
        // because only a protected form of the password is stored.
        var ftp = _settings.Ftp;
        var hostBox = new TextBox { Text = ftp.Host };
        var portBox = new TextBox { Text = ftp.Port.ToString(CultureInfo.InvariantCulture), MaxLength = 5 };
        var userBox = new TextBox { Text = ftp.Username };
        var passwordBox = new PasswordBox();
        var folderBox = new TextBox { Text = ftp.RemoteDirectory };
        // The selected index is cast back to FtpEncryption on save, so the item order must match
        // the enum.
        var encryptionBox = new ComboBox { ItemsSource = new[] { "Nenhuma", "TLS explícito", "TLS implícito" }, SelectedIndex = (int)ftp.Encryption };
        var autoUploadBox = new CheckBox { Content = "Enviar cada execução ao FTP automaticamente", IsChecked = ftp.AutoUpload };
        var content = new StackPanel();
        content.Children.Add(PopupField("Servidor", hostBox));
        content.Children.Add(PopupField("Porta", portBox));
        content.Children.Add(PopupField("Usuário", userBox));
        // The hint about keeping the current password appears only when a password is already
        // stored.
        content.Children.Add(PopupField("Senha", passwordBox, string.IsNullOrWhiteSpace(ftp.PasswordProtected) ? null : "Deixe vazio para manter a senha atual."));
        content.Children.Add(PopupField("Pasta remota", folderBox));
        content.Children.Add(PopupField("Criptografia", encryptionBox));
        content.Children.Add(autoUploadBox);

        await ShowPopupAsync("info", "Servidor FTP", "A conexão é testada antes de salvar. A senha fica protegida pelo Windows para este usuário.", content,
            new PopupButton("cancel", "Cancelar"),
            new PopupButton("save", "Testar e salvar", "PrimaryButton", async () =>
            {
                if (!int.TryParse(portBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
                {
                    SetPopupStatus("Informe uma porta entre 1 e 65535.", "warning");
                    return false;
                }
                // When the box is blank, the stored password is unprotected for the test, and the
                // clone keeps its existing PasswordProtected value.
                var password = passwordBox.Password.Length > 0 ? passwordBox.Password : StoredFtpPassword();
                var updated = _settings.Clone();
                updated.Ftp.Host = hostBox.Text.Trim();
                updated.Ftp.Port = port;
                updated.Ftp.Username = userBox.Text.Trim();
                updated.Ftp.RemoteDirectory = FtpBackupService.NormalizeRemoteDirectory(folderBox.Text);
                updated.Ftp.Encryption = (FtpEncryption)encryptionBox.SelectedIndex;
                updated.Ftp.AutoUpload = autoUploadBox.IsChecked == true;
                // The password is protected again only when a new one was typed.
                if (passwordBox.Password.Length > 0) updated.Ftp.PasswordProtected = CredentialProtection.Protect(password);
                try
                {
                    // Any failure other than cancellation keeps the popup open with the message,
                    // because returning false tells OnPopupButtonAsync not to close it. A
                    // cancellation is shown in the popup status by that method.
                    await _ftp.TestAsync(FtpConnection(updated.Ftp, password));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    SetPopupStatus("O teste de conexão falhou: " + exception.Message, "error");
                    return false;
                }
                updated.Ftp.Validated = true;
                updated.Ftp.ValidatedAtUtc = DateTimeOffset.UtcNow;
                // A failure while writing is shown in the popup status by OnPopupButtonAsync.
                // _settings stays unchanged in that case because it is assigned only afterwards.
                await _settingsStore.SaveAsync(updated);
                _settings = updated;
                UpdateFtpDisplay();
                ShowNotification("FTP configurado", "A conexão foi testada e o servidor foi salvo.");
                // Returning true closes the popup with the "save" id.
                return true;
            }));
    }
}
