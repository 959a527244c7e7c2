/*
 * Handles the main window's settings, credential, profile and log-export actions, each reading
 * from and replacing the window's shared `_settings` and `_profile` state. Changes are built on a
 * clone or a new object and assigned back only after the matching store's save succeeds, so a
 * failed save leaves the shown state as it was. Profile images are held in pending fields from
 * selection until a successful profile save clears them, and the dashboard card reads pending data
 * before saved data. Document and phone inputs are reformatted as the user types, with flags that
 * stop the reformatting from re-entering itself. Log exports write either the run log or the
 * system error list, depending on which view is active.
 */
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using AutoBackupPlanner.Core;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace AutoBackupPlanner.App;

public partial class MainWindow : Window
{
    private void ResetColors_Click(object sender, RoutedEventArgs e)
    {
        // Defaults follow the saved theme in `_settings`, not any unsaved theme choice, and go
        // into `_pendingColors` only, so they are previewed but not persisted until settings are
        // saved.
        _pendingColors = _settings.Theme == AppTheme.Light
            ? ThemeColors.LightDefaults()
            : ThemeColors.DarkDefaults();
        ThemeService.Apply(_settings.Theme, _pendingColors);
        UpdateThemeControls();
        SetSettingsMessage("Cores padrão restauradas. Salve as configurações para mantê-las.", "MutedBrush");
    }

    private async void ExportConfigurationBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Backup das configurações do AutoBackup Planner",
            Filter = "Backup de configurações AutoBackup (*.json)|*.json",
            FileName = $"AutoBackupPlanner-Configuracoes-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            DefaultExt = ".json",
            AddExtension = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // One timestamp is used both inside the exported file and in the saved settings, so the
        // two always agree.
        var exportedAtUtc = DateTimeOffset.UtcNow;
        // The clone keeps `_settings` untouched if the export or the save throws; it is swapped in
        // only after both succeed.
        var settingsSnapshot = _settings.Clone();
        settingsSnapshot.LastConfigurationBackupAtUtc = exportedAtUtc;

        try
        {
            // Export runs before the save, so the backup time is recorded only once the file is
            // written; if the save then fails, the file exists but `_settings` keeps its previous
            // backup time.
            await _configurationBackups.ExportAsync(dialog.FileName, settingsSnapshot, _profile, exportedAtUtc);
            await _settingsStore.SaveAsync(settingsSnapshot);
            _settings = settingsSnapshot;
            UpdateConfigurationBackupDisplay();
            ShowNotification("Backup das configurações concluído", "O arquivo JSON contém as configurações, o perfil e as imagens selecionadas.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            ShowError("Não foi possível criar o backup das configurações.", ex);
        }
    }

    private async void UpdateEmailCredentials_Click(object sender, RoutedEventArgs e)
    {
        var apiKeyBox = new PasswordBox();
        var senderBox = new PasswordBox();
        var content = new StackPanel();
        // The hint appears only when a value is already stored, because an empty field then means
        // keep the current value.
        content.Children.Add(PopupField("Chave de API do SendGrid", apiKeyBox,
            string.IsNullOrWhiteSpace(_settings.SendGridApiKeyProtected) ? null : "Deixe vazio para manter a chave atual."));
        content.Children.Add(PopupField("Sender autorizado", senderBox,
            string.IsNullOrWhiteSpace(_settings.SendGridSenderProtected) ? null : "Deixe vazio para manter o sender atual."));

        await ShowPopupAsync("info", "Credenciais do SendGrid",
            "Os dados ficam protegidos pelo Windows para este usuário e nunca são exibidos em texto.",
            content,
            new[]
            {
                new PopupButton("cancel", "Cancelar", "SecondaryButton"),
                new PopupButton("save", "Salvar", "PrimaryButton", async () =>
                {
                    var apiKey = apiKeyBox.Password.Trim();
                    var senderEmail = senderBox.Password.Trim();
                    // A blank field is rejected only when nothing is stored yet; with a stored
                    // value, blank leaves it unchanged.
                    if (apiKey.Length == 0 && string.IsNullOrWhiteSpace(_settings.SendGridApiKeyProtected))
                    {
                        SetPopupStatus("Informe uma chave de API do SendGrid.", "warning");
                        return false;
                    }
                    if (senderEmail.Length == 0 && string.IsNullOrWhiteSpace(_settings.SendGridSenderProtected))
                    {
                        SetPopupStatus("Informe o endereço autorizado no SendGrid.", "warning");
                        return false;
                    }

                    try
                    {
                        // Changes go onto a clone, so `_settings` is replaced only after the store
                        // save succeeds.
                        var updated = _settings.Clone();
                        if (apiKey.Length > 0) updated.SendGridApiKeyProtected = CredentialProtection.Protect(apiKey);
                        // `MailAddress` throws `FormatException` for an invalid address, caught
                        // below; on success only its parsed `Address` part is protected and
                        // stored.
                        if (senderEmail.Length > 0) updated.SendGridSenderProtected = CredentialProtection.Protect(new MailAddress(senderEmail).Address);
                        await _settingsStore.SaveAsync(updated);
                        _settings = updated;
                        UpdateCredentialStatus();
                        ShowNotification("Credenciais salvas", "As credenciais foram protegidas e salvas."); return true;
                    }
                    catch (FormatException) { SetPopupStatus("Informe um endereço de email válido para o sender.", "warning"); return false; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
                    { SetPopupStatus("Não foi possível salvar as credenciais: " + ex.Message, "error"); return false; }
                })
            });
    }

    /// <summary>
    /// Reports only whether each protected value exists and shows a fixed mask, never the value
    /// itself.
    /// </summary>
    private void UpdateCredentialStatus()
    {
        var apiKeySaved = !string.IsNullOrWhiteSpace(_settings.SendGridApiKeyProtected);
        var senderSaved = !string.IsNullOrWhiteSpace(_settings.SendGridSenderProtected);
        SendGridApiKeyStatusText.Text = apiKeySaved ? "Configurada (••••••••)" : "Não configurada";
        SendGridSenderStatusText.Text = senderSaved ? "Configurado (••••••••)" : "Não configurado";
        SendGridApiKeyStatusText.SetResourceReference(TextBlock.ForegroundProperty, apiKeySaved ? "SuccessBrush" : "MutedBrush");
        SendGridSenderStatusText.SetResourceReference(TextBlock.ForegroundProperty, senderSaved ? "SuccessBrush" : "MutedBrush");
    }

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        // Built fresh from the form fields rather than by editing `_profile`, so a failed
        // validation or save leaves the saved profile unchanged.
        var profile = new UserProfile
        {
            PersonType = ProfilePersonTypeComboBox.SelectedIndex == 1
                ? ProfilePersonType.LegalEntity
                : ProfilePersonType.NaturalPerson,
            SocialName = ProfileSocialNameTextBox.Text.Trim(),
            FullName = ProfileFullNameTextBox.Text.Trim(),
            LegalName = ProfileLegalNameTextBox.Text.Trim(),
            TradeName = ProfileTradeNameTextBox.Text.Trim(),
            CompanyWebsite = ProfileWebsiteTextBox.Text.Trim(),
            Email = ProfileEmailTextBox.Text.Trim(),
            Mobile = new string(ProfileMobileTextBox.Text.Where(char.IsDigit).ToArray()),
            MobileHasWhatsApp = ProfileWhatsAppToggle.IsChecked == true,
            DocumentType = ProfileDocumentTypeComboBox.SelectedIndex is >= 1 and <= 6
                ? (ProfileDocumentType?)(ProfileDocumentTypeComboBox.SelectedIndex - 1)
                : null,
            DocumentNumber = ProfileDocumentNumberTextBox.Text.Trim(),
            ProfilePhotoMimeType = _pendingProfilePhotoMimeType ?? _profile.ProfilePhotoMimeType,
            ProfilePhotoData = _pendingProfilePhotoData ?? _profile.ProfilePhotoData,
            CompanyLogoMimeType = _pendingCompanyLogoMimeType ?? _profile.CompanyLogoMimeType,
            CompanyLogoData = _pendingCompanyLogoData ?? _profile.CompanyLogoData
        };

        try
        {
            // Validation runs before the save, so invalid data is never written; exceptions of the
            // filtered types end up in the profile message and an error dialog.
            UserProfileValidator.Validate(profile);
            await _profileStore.SaveAsync(profile);
            _profile = profile;
            // Pending images are cleared only after a successful save, so they survive a failed
            // attempt and can be saved again.
            _pendingProfilePhotoData = null;
            _pendingProfilePhotoMimeType = null;
            _pendingCompanyLogoData = null;
            _pendingCompanyLogoMimeType = null;
            UpdateDashboardProfileCard();
            ProfileMessageText.Text = "Perfil salvo.";
            ProfileMessageText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            ShowNotification("Perfil salvo", "Os dados do seu perfil foram salvos neste computador.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ProfileMessageText.Text = ex.Message;
            ProfileMessageText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            ShowError("Não foi possível salvar o perfil.", ex);
        }
    }

    private void ProfilePersonType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `_loaded` ignores selection events raised while the window is still initialising.
        if (_loaded) UpdateProfilePersonFields();
    }

    private void UpdateProfilePersonFields()
    {
        // Index 1 means legal entity; any other index shows the natural-person fields.
        var legalEntity = ProfilePersonTypeComboBox.SelectedIndex == 1;
        PhysicalPersonFields.Visibility = legalEntity ? Visibility.Collapsed : Visibility.Visible;
        LegalPersonFields.Visibility = legalEntity ? Visibility.Visible : Visibility.Collapsed;
        CompanyLogoCard.Visibility = legalEntity ? Visibility.Visible : Visibility.Collapsed;
        UpdateDashboardProfileCard();
    }

    private void ProfileDocumentType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `_formattingDocument` is set while this window writes the formatted text itself, so the
        // change it causes does not trigger another pass.
        if (_loaded && !_formattingDocument) FormatProfileDocumentInput();
    }

    private void ProfileDocumentNumber_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loaded && !_formattingDocument) FormatProfileDocumentInput();
    }

    private void FormatProfileDocumentInput()
    {
        var value = ProfileDocumentNumberTextBox.Text;
        // Each document type index picks a mask; for example type 2 turns "12345678901" into
        // "123.456.789-01", and type 5 turns twelve digits into groups of four separated by
        // spaces.
        var formatted = ProfileDocumentTypeComboBox.SelectedIndex switch
        {
            1 => FormatRg(value),
            2 => FormatDigits(value, 11, [3, 6, 9], ['.', '.', '-']),
            3 => FormatCnpj(value),
            4 => new string(value.Where(char.IsLetterOrDigit).Take(20).ToArray()).ToUpperInvariant(),
            5 => FormatDigits(value, 12, [4, 8], [' ', ' ']),
            6 => FormatDigits(value, 11, [], []),
            _ => string.Empty
        };

        // Stopping when nothing changed avoids resetting the caret on every keystroke.
        if (formatted == value) return;
        // Setting `Text` raises `TextChanged` again, and the flag makes that nested call return at
        // once.
        _formattingDocument = true;
        ProfileDocumentNumberTextBox.Text = formatted;
        // The caret moves to the end because the rewritten text can be longer or shorter than what
        // was typed.
        ProfileDocumentNumberTextBox.CaretIndex = formatted.Length;
        _formattingDocument = false;
    }

    /// <summary>
    /// Drops non-digits and keeps at most `maximumDigits`; a separator is inserted before the digit
    /// at each position in `separatorsAfter`, so partial input gets only the separators reached so
    /// far.
    /// </summary>
    private static string FormatDigits(string value, int maximumDigits, int[] separatorsAfter, char[] separators)
    {
        var digits = new string(value.Where(char.IsDigit).Take(maximumDigits).ToArray());
        var result = new System.Text.StringBuilder(digits.Length + separators.Length);
        for (var index = 0; index < digits.Length; index++)
        {
            // The two arrays are paired by position: `separatorsAfter[i]` says where
            // `separators[i]` goes.
            var separatorIndex = Array.IndexOf(separatorsAfter, index);
            if (separatorIndex >= 0) result.Append(separators[separatorIndex]);
            result.Append(digits[index]);
        }
        return result.ToString();
    }

    /// <summary>
    /// Keeps up to ten letters or digits in upper case and adds separators only at nine or more
    /// characters; for example "12345678x" becomes "12.345.678-X", and eight or fewer characters
    /// stay unformatted.
    /// </summary>
    private static string FormatRg(string value)
    {
        var characters = new string(value.Where(char.IsLetterOrDigit).Take(10).ToArray()).ToUpperInvariant();
        return characters.Length <= 8
            ? characters
            : $"{characters[..2]}.{characters.Substring(2, 3)}.{characters.Substring(5, 3)}-{characters[8..]}";
    }

    /// <summary>
    /// Accepts ASCII letters and digits as well as numbers, up to 14, with separators before
    /// indices 2, 5, 8 and 12, so "12345678901234" becomes "12.345.678/9012-34".
    /// </summary>
    private static string FormatCnpj(string value)
    {
        var characters = new string(value.Where(char.IsAsciiLetterOrDigit).Take(14).ToArray()).ToUpperInvariant();
        var separatorsAfter = new[] { 2, 5, 8, 12 };
        var separators = new[] { '.', '.', '/', '-' };
        var result = new System.Text.StringBuilder(characters.Length + separators.Length);
        for (var index = 0; index < characters.Length; index++)
        {
            var separatorIndex = Array.IndexOf(separatorsAfter, index);
            if (separatorIndex >= 0) result.Append(separators[separatorIndex]);
            result.Append(characters[index]);
        }
        return result.ToString();
    }


    private void ProfileMobile_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loaded) FormatPhoneInput(ProfileMobileTextBox);
    }

    private void FormatPhoneInput(TextBox textBox)
    {
        // Same re-entry guard as the document field, with its own flag because the phone box
        // raises its own `TextChanged`.
        if (_formattingPhone) return;
        var formatted = Formatting.Phone(textBox.Text);
        if (formatted == textBox.Text) return;
        _formattingPhone = true;
        textBox.Text = formatted;
        textBox.CaretIndex = formatted.Length;
        _formattingPhone = false;
    }

    private void ChooseProfilePhoto_Click(object sender, RoutedEventArgs e) => SelectProfileImage(false);

    private void ChooseCompanyLogo_Click(object sender, RoutedEventArgs e) => SelectProfileImage(true);

    /// <summary>
    /// Reads and validates the file, then keeps it only in the pending fields and the preview, so
    /// nothing reaches the profile store until the profile is saved.
    /// </summary>
    private void SelectProfileImage(bool isCompanyLogo)
    {
        var dialog = new OpenFileDialog
        {
            Title = isCompanyLogo ? "Escolha o logotipo da empresa" : "Escolha a foto do perfil",
            Filter = "Imagens PNG ou JPEG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var imageData = File.ReadAllBytes(dialog.FileName);
            // The extension is checked against the decoded format, so a file whose extension does
            // not match its content is rejected.
            var mimeType = ValidateProfileImage(imageData, Path.GetExtension(dialog.FileName));
            if (isCompanyLogo)
            {
                _pendingCompanyLogoData = imageData;
                _pendingCompanyLogoMimeType = mimeType;
                CompanyLogoPreview.Source = LoadProfileImage(imageData, mimeType);
            }
            else
            {
                _pendingProfilePhotoData = imageData;
                _pendingProfilePhotoMimeType = mimeType;
                ProfilePhotoPreview.Source = LoadProfileImage(imageData, mimeType);
            }
            UpdateDashboardProfileCard();
            ShowNotification("Imagem selecionada", "A imagem será salva quando você clicar em Salvar perfil.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or FormatException)
        {
            ShowError("Não foi possível carregar a imagem do perfil.", ex);
        }
    }

    /// <summary>
    /// Accepts either a file extension or a MIME type, so the same check serves new files and
    /// stored images. It rejects empty data, anything over 2 MB (2,097,152 bytes) and frames larger
    /// than 4096 pixels on either side, and returns the MIME type matching the real decoder.
    /// </summary>
    private static string ValidateProfileImage(byte[]? imageData, string mimeTypeOrExtension, bool allowEmpty = false)
    {
        // With `allowEmpty`, null data passes and null is returned.
        if (imageData is null && allowEmpty) return null!;
        if (imageData is null || imageData.Length == 0)
            throw new InvalidDataException("A imagem selecionada está vazia.");
        if (imageData.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("Cada imagem do perfil deve ter no máximo 2 MB.");

        using var stream = new MemoryStream(imageData, writable: false);
        // `BitmapCacheOption.None` is used for this check, so the code reads frame size and
        // decoder type here without loading a full bitmap for display.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0 || decoder.Frames[0].PixelWidth > 4096 || decoder.Frames[0].PixelHeight > 4096)
            throw new InvalidDataException("A imagem deve ter no máximo 4096 × 4096 pixels.");

        var isPngDecoder = decoder is PngBitmapDecoder;
        var isJpegDecoder = decoder is JpegBitmapDecoder;
        return mimeTypeOrExtension?.ToLowerInvariant() switch
        {
            ".png" or "image/png" when isPngDecoder => "image/png",
            ".jpg" or ".jpeg" or "image/jpeg" when isJpegDecoder => "image/jpeg",
            _ => throw new InvalidDataException("Selecione uma imagem PNG ou JPEG válida.")
        };
    }

    /// <summary>
    /// Returns null for null data so callers can use a fallback image; otherwise it validates again
    /// before decoding, so stored data passes the same limits as new files.
    /// </summary>
    private static BitmapImage? LoadProfileImage(byte[]? imageData, string mimeType)
    {
        if (imageData is null) return null;
        ValidateProfileImage(imageData, mimeType);
        using var stream = new MemoryStream(imageData, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // `OnLoad` reads the whole image during `EndInit`, which lets the `using` dispose the
        // stream straight after.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from other threads.
        image.Freeze();
        return image;
    }

    private void UpdateDashboardProfileCard()
    {
        // Reads `_profile`, the saved profile, so unsaved edits to name or person type do not show
        // here until saved.
        DashboardProfileNameText.Text = string.IsNullOrWhiteSpace(_profile.DisplayName)
            ? "Perfil não configurado"
            : _profile.DisplayName;
        var photoData = _pendingProfilePhotoData ?? _profile.ProfilePhotoData;
        // The MIME type comes from the same source as the data chosen above, so pending data is
        // never paired with a saved type.
        var photoMimeType = _pendingProfilePhotoData is null ? _profile.ProfilePhotoMimeType : _pendingProfilePhotoMimeType;
        var logoData = _pendingCompanyLogoData ?? _profile.CompanyLogoData;
        var logoMimeType = _pendingCompanyLogoData is null ? _profile.CompanyLogoMimeType : _pendingCompanyLogoMimeType;
        // Legal entities show the logo and fall back to the photo; natural persons show the photo
        // and fall back to the logo.
        var (imageData, mimeType) = _profile.PersonType == ProfilePersonType.LegalEntity
            ? (logoData is null ? (photoData, photoMimeType) : (logoData, logoMimeType))
            : (photoData is null ? (logoData, logoMimeType) : (photoData, photoMimeType));
        var fallback = new BitmapImage(new Uri("pack://application:,,,/Assets/logo-autoback.png", UriKind.Absolute));
        DashboardProfileImage.Source = LoadProfileImage(imageData, mimeType) ?? fallback;
        // The sidebar avatar always uses the photo, with the bundled image when there is none.
        SidebarAvatarImage.Source = LoadProfileImage(photoData, photoMimeType) ?? fallback;
    }

    private async void ExportJson_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar logs JSON",
            Filter = "Arquivo JSON (*.json)|*.json",
            FileName = $"autobackup-logs-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            AddExtension = true
        };

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // With the error view active, errors are written here directly, newest first, using
            // the shared `BackupPathLayout.JsonOptions`; otherwise the log service writes the run
            // log.
            if (_showSystemErrors)
            {
                // `FileMode.Create` overwrites a file the user chose to replace in the dialog.
                await using var stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
                await System.Text.Json.JsonSerializer.SerializeAsync(stream, _allSystemErrors.OrderByDescending(entry => entry.TimestampUtc).ToArray(), BackupPathLayout.JsonOptions);
            }
            else
            {
                await _logs.ExportJsonAsync(dialog.FileName);
            }
            ShowNotification("Exportação concluída", _showSystemErrors ? "Log de erros exportado em JSON." : "Log de execuções exportado em JSON.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            ShowError("Não foi possível exportar o arquivo JSON.", ex);
        }
    }

    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar logs PDF",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"autobackup-logs-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
            AddExtension = true
        };

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // System errors are mapped to `BackupLogEntry` with level `Error`, so one PDF exporter
            // handles both views; both lists are sorted newest first.
            var entries = _showSystemErrors
                ? _allSystemErrors.OrderByDescending(entry => entry.TimestampUtc).Select(entry => new BackupLogEntry { Id=entry.Id,TimestampUtc=entry.TimestampUtc,Level=BackupLogLevel.Error,Event=entry.Event,Message=entry.Message }).ToArray()
                : (await _logs.ReadAllAsync()).OrderByDescending(entry => entry.TimestampUtc).ToArray();
            // The company logo comes from the saved profile, not from a pending selection.
            LogPdfExporter.Export(dialog.FileName, entries, LoadPlannerLogo(), _plannerInfo.Support, _profile.CompanyLogoData);
            ShowNotification("Exportação concluída", "Logs exportados em PDF A4.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowError("Não foi possível exportar o arquivo PDF.", ex);
        }
    }

    /// <summary>
    /// Copies the bundled logo resource into a byte array for the PDF exporter on each call.
    /// </summary>
    private static byte[] LoadPlannerLogo()
    {
        // A missing resource raises `FileNotFoundException`, which derives from `IOException`, so
        // `ExportPdf_Click` reports it as an export error.
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo-planner.png", UriKind.Absolute))
            ?? throw new FileNotFoundException("O logotipo da Planner não foi encontrado nos recursos do aplicativo.");
        using var stream = resource.Stream;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
