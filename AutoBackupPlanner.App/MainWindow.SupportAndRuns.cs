/*
 * Backs the support, donation and backup-run pages of the main window. Support contacts and weekly
 * hours come from _plannerInfo. Support tickets are checked on the form, stored through
 * _supportTickets, then emailed through _supportEmail, and the stored list is reloaded newest
 * first. A rich text box serves as the report editor: its plain text is measured against a
 * 512-character limit, and its formatting is also saved as HTML on the ticket. Donations open an
 * https link or else copy the PIX key. Backup runs under _settings.DestinationPath are listed,
 * shown in detail, deleted locally and then on the FTP server, or cleaned by age through
 * _retention, with the run list reloaded after each change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;
using AutoBackupPlanner.Core.Services.Dashboard;
using Microsoft.Win32;

namespace AutoBackupPlanner.App;

public partial class MainWindow
{
    /// <summary>
    /// The limit is checked on the trimmed plain text from GetReportPlainText, so formatting never
    /// counts toward it. Above it the live counter turns to the error brush and SendSupport_Click
    /// refuses to send.
    /// </summary>
    private const int MaximumReportLength = 512;
    /// <summary>
    /// Bound list of stored tickets, rebuilt in full by RefreshSupportTicketsAsync in descending
    /// SubmittedAt order.
    /// </summary>
    private readonly ObservableCollection<TicketCard> _ticketCards = [];
    /// <summary>
    /// Most recent run, as used by the tray flyout; set only by ShowLastRun.
    /// </summary>
    private BackupRun? _lastRun;
    private PlannerInfo _plannerInfo = new();
    /// <summary>
    /// Run cards, cleared and refilled by RefreshRunsAsync; cleaning also clears it first so the
    /// page shows a loading text while folders are removed.
    /// </summary>
    private readonly ObservableCollection<RunCard> _runCards = [];
    private readonly RetentionService _retention;
    /// <summary>
    /// Full path of the file picked for the next ticket; null means no attachment. It is reset once
    /// the ticket has been stored, so the next ticket starts without one.
    /// </summary>
    private string? _selectedSupportAttachment;
    /// <summary>
    /// Blocks a second submission while one is still awaiting save or email; set and reset only in
    /// SendSupport_Click.
    /// </summary>
    private bool _supportSubmissionRunning;
    private BackupSettings _settings = new();

    /// <summary>
    /// Fills the contact card and seven rows of hours. Monday to Friday share the weekday start and
    /// end, while Saturday and Sunday each have their own. A closed day shows the closed text and
    /// its row's flag is true; for example, an open Saturday from 08:00 to 12:00 reads "08:00 às
    /// 12:00" with the flag false.
    /// </summary>
    private void UpdateSupportContactDisplay()
    {
        static string Hours(bool open, TimeOnly start, TimeOnly end) =>
            open ? $"{start:HH:mm} às {end:HH:mm}" : BackupSupportContact.Closed;

        var support = _plannerInfo.Support;
        SetContactText(SupportContactNameText, support.Name);
        SetContactText(SupportContactEmailText, support.Email);
        SetContactText(SupportContactPhoneText, Formatting.Phone(support.Celular));
        // The badge needs both the flag and a non-empty number, so a flag left on with no number
        // stays hidden.
        SupportWhatsAppBadge.Visibility = support.CelularHasWhatsApp && support.Celular.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        SupportHoursList.ItemsSource = new[]
        {
            new SupportHourRow("Segunda-feira", Hours(support.Monday, support.WeekdayStart, support.WeekdayEnd), !support.Monday),
            new SupportHourRow("Terça-feira", Hours(support.Tuesday, support.WeekdayStart, support.WeekdayEnd), !support.Tuesday),
            new SupportHourRow("Quarta-feira", Hours(support.Wednesday, support.WeekdayStart, support.WeekdayEnd), !support.Wednesday),
            new SupportHourRow("Quinta-feira", Hours(support.Thursday, support.WeekdayStart, support.WeekdayEnd), !support.Thursday),
            new SupportHourRow("Sexta-feira", Hours(support.Friday, support.WeekdayStart, support.WeekdayEnd), !support.Friday),
            new SupportHourRow("Sábado", Hours(support.Saturday, support.SaturdayStart, support.SaturdayEnd), !support.Saturday),
            new SupportHourRow("Domingo", Hours(support.Sunday, support.SundayStart, support.SundayEnd), !support.Sunday)
        };
    }

    /// <summary>
    /// Blank or whitespace values show a placeholder in the muted brush. SetResourceReference keeps
    /// the brush linked to the resource key rather than copying the current brush.
    /// </summary>
    private static void SetContactText(TextBlock target, string value)
    {
        var missing = string.IsNullOrWhiteSpace(value);
        target.Text = missing ? "Não informado" : value;
        target.SetResourceReference(TextBlock.ForegroundProperty, missing ? "MutedBrush" : "ForegroundBrush");
    }

    /// <summary>
    /// Reads every stored ticket each time instead of patching the list, so adds and deletes are
    /// always reflected. When the list is empty the count text is blanked and the empty-state text
    /// takes its place.
    /// </summary>
    private async Task RefreshSupportTicketsAsync()
    {
        var tickets = await _supportTickets.ReadAllAsync();
        _ticketCards.Clear();
        foreach (var ticket in tickets.OrderByDescending(static ticket => ticket.SubmittedAt))
            _ticketCards.Add(new TicketCard(ticket));

        SupportTicketsEmptyText.Visibility = _ticketCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SupportTicketsCountText.Text = _ticketCards.Count == 0 ? string.Empty : $"{_ticketCards.Count} ticket(s)";
    }

    /// <summary>
    /// The clicked button carries its TicketCard in Tag; any other sender is ignored. After
    /// confirmation only the local record and its attachment are removed, and the list is reloaded
    /// from the store rather than edited in place.
    /// </summary>
    private async void DeleteTicket_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TicketCard card }) return;
        if (!await ConfirmAsync("Excluir ticket", $"O {card.Title.ToLowerInvariant()} e o anexo serão excluídos deste computador. A mensagem já enviada ao suporte não é afetada.", "Excluir", true))
            return;
        try
        {
            await _supportTickets.DeleteAsync(card.Ticket.Id);
            await RefreshSupportTicketsAsync();
            ShowNotification("Ticket excluído", $"{card.Title} foi removido.", "success");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            ShowError("Não foi possível excluir o ticket.", exception);
        }
    }

    private void SupportPhoneTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        FormatPhoneInput(SupportPhoneTextBox);
    }

    /// <summary>
    /// Picks one file to attach and checks its size before any ticket exists. 10 MB is 10 × 1024 ×
    /// 1024 = 10,485,760 bytes: a file of exactly that size passes, one byte more is refused, and
    /// an empty file is also refused. A new pick replaces the earlier one.
    /// </summary>
    private void ChooseSupportAttachment_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Escolha um arquivo para anexar",
            Filter = "Todos os arquivos (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        var file = new FileInfo(dialog.FileName);
        if (file.Length > 10L * 1024 * 1024)
        {
            ShowNotification("Arquivo muito grande", "O limite para anexos é de 10 MB.", "warning");
            return;
        }
        if (file.Length == 0)
        {
            ShowNotification("Arquivo vazio", "Escolha um arquivo que contenha dados para anexar.", "warning");
            return;
        }
        _selectedSupportAttachment = file.FullName;
        SupportAttachmentText.Text = file.Name;
        ShowNotification("Arquivo anexado", "O arquivo será incluído no ticket de suporte.", "success");
    }

    /// <summary>
    /// Validates in a fixed order and stops at the first failure with a warning: required fields,
    /// consent box, phone length, email form, then report length. Only digits of the phone are
    /// kept, so "(11) 98765-4321" becomes "11987654321", which is 11 digits and passes, while 9 or
    /// 12 digits fail.
    /// </summary>
    private async void SendSupport_Click(object sender, RoutedEventArgs e)
    {
        if (_supportSubmissionRunning) return;

        var name = SupportNameTextBox.Text.Trim();
        var email = SupportEmailTextBox.Text.Trim();
        var phone = new string(SupportPhoneTextBox.Text.Where(char.IsDigit).ToArray());
        var report = GetReportPlainText();

        if (name.Length == 0 || email.Length == 0 || phone.Length == 0 || report.Length == 0)
        {
            ShowNotification("Dados obrigatórios", "Preencha nome, email, celular e relato.", "warning");
            return;
        }
        if (AcceptDataSubmissionCheckBox.IsChecked != true)
        {
            ShowNotification("Aceite necessário", "Marque o aceite para enviar os dados preenchidos.", "warning");
            return;
        }
        if (phone.Length is < 10 or > 11)
        {
            ShowNotification("Celular inválido", "Informe um celular com DDD e 10 ou 11 dígitos.", "warning");
            return;
        }
        try
        {
            var parsed = new System.Net.Mail.MailAddress(email);
            if (!string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Informe um único endereço de email válido.");
        }
        catch (FormatException exception)
        {
            ShowNotification("Email inválido", exception.Message, "warning");
            return;
        }
        // Uses the same plain-text measure as the live counter, so a report shown in the error
        // brush cannot be sent.
        if (report.Length > MaximumReportLength)
        {
            ShowNotification("Relato muito longo", $"O relato deve conter no máximo {MaximumReportLength} caracteres.", "warning");
            return;
        }

        // AcceptedDataSubmission is set to true because the checkbox was verified above. Both the
        // plain text and an HTML rendering of the editor content are stored on the ticket.
        var ticket = new SupportTicket
        {
            Name = name,
            Email = email,
            Celular = phone,
            AcceptedDataSubmission = true,
            PrefersWhatsApp = PreferWhatsAppCheckBox.IsChecked == true,
            TextoRelato = report,
            RelatoHtml = RichTextHtml.FromDocument(SupportReportEditor.Document)
        };

        // The flag and the disabled button cover the whole save-and-send. The finally block
        // restores both, even when an unhandled exception escapes.
        _supportSubmissionRunning = true;
        SendSupportButton.IsEnabled = false;
        try
        {
            await SaveAndSendSupportTicketAsync(ticket);
        }
        finally
        {
            _supportSubmissionRunning = false;
            SendSupportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs in two phases with separate failure handling. Storing must succeed first; if it fails,
    /// the form keeps its contents. After storing, the form is cleared before the email is tried,
    /// so an email failure leaves the ticket saved locally and reported as a warning.
    /// </summary>
    private async Task SaveAndSendSupportTicketAsync(SupportTicket ticket)
    {
        SupportTicket savedTicket;
        try
        {
            savedTicket = await _supportTickets.AddAsync(ticket, _selectedSupportAttachment);
            await RefreshSupportTicketsAsync();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            ShowError("Não foi possível registrar o contato de suporte.", exception);
            return;
        }

        // The saved ticket holds the attachment path as the store recorded it. That path is
        // resolved to a full path for the mail sender, or stays null when no file was attached.
        var attachmentFullPath = savedTicket.AttachmentPath is null
            ? null
            : _supportTickets.GetAttachmentFullPath(savedTicket.AttachmentPath);
        _selectedSupportAttachment = null;
        SupportNameTextBox.Clear();
        SupportEmailTextBox.Clear();
        SupportPhoneTextBox.Clear();
        SupportReportEditor.Document.Blocks.Clear();
        SupportAttachmentText.Text = "Nenhum arquivo selecionado";
        AcceptDataSubmissionCheckBox.IsChecked = false;
        PreferWhatsAppCheckBox.IsChecked = false;

        try
        {
            await _supportEmail.SendAsync(_settings, savedTicket, attachmentFullPath);
            // D5 pads the id to five digits, so id 42 shows as #00042.
            var successText = $"Sua mensagem para o suporte foi enviada, seu ticket é #{savedTicket.Id:D5}.";
            SupportFormStatusText.Text = successText;
            SupportFormStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            ShowNotification("Mensagem enviada", successText, "success");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or CryptographicException or FormatException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            await TryRecordSystemErrorAsync("support-email.error", "Falha ao enviar o email de suporte.", exception);
            var warningText = $"Ticket #{savedTicket.Id:D5} salvo localmente, mas não foi possível enviar o email: {exception.Message}";
            SupportFormStatusText.Text = warningText;
            SupportFormStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
            ShowNotification("Ticket registrado; email não enviado", warningText, "warning");
        }
    }

    /// <summary>
    /// A TextRange over the whole document returns its text with "\r\n" breaks. These are turned
    /// into "\n" before trimming, so each break counts as one character: "ab", a break, then "cd"
    /// measures 5, not 6.
    /// </summary>
    private string GetReportPlainText() => new TextRange(SupportReportEditor.Document.ContentStart, SupportReportEditor.Document.ContentEnd).Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Can fire while the window is still being built, before the counter TextBlock exists, hence
    /// the null check.
    /// </summary>
    private void SupportReportEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SupportReportCountText is null) return;
        var count = GetReportPlainText().Length;
        SupportReportCountText.Text = $"{count}/{MaximumReportLength}";
        SupportReportCountText.SetResourceReference(TextBlock.ForegroundProperty, count > MaximumReportLength ? "ErrorBrush" : "MutedBrush");
    }

    /// <summary>
    /// Toggles strike-through on the selection. If the selection's decorations include a
    /// strike-through, all decorations are cleared, which removes any underline as well; otherwise
    /// strike-through is set. On a mixed selection GetPropertyValue returns no collection, so
    /// current is null and strike-through is applied.
    /// </summary>
    private void EditorStrikethrough_Click(object sender, RoutedEventArgs e)
    {
        var selection = SupportReportEditor.Selection;
        var current = selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        var active = current is not null && current.Any(static decoration => decoration.Location == TextDecorationLocation.Strikethrough);
        selection.ApplyPropertyValue(Inline.TextDecorationsProperty, active ? null : TextDecorations.Strikethrough);
        SupportReportEditor.Focus();
    }

    private void EditorColor_Click(object sender, RoutedEventArgs e)
    {
        ApplyEditorColor(TextElement.ForegroundProperty);
    }

    private void EditorHighlight_Click(object sender, RoutedEventArgs e)
    {
        ApplyEditorColor(TextElement.BackgroundProperty);
    }

    /// <summary>
    /// Uses the Windows Forms color dialog and copies only R, G and B, so the resulting brush is
    /// always fully opaque. The brush is applied to the given property on the selection: foreground
    /// for text color, background for highlight.
    /// </summary>
    private void ApplyEditorColor(DependencyProperty property)
    {
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var color = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        SupportReportEditor.Selection.ApplyPropertyValue(property, new SolidColorBrush(color));
        SupportReportEditor.Focus();
    }

    /// <summary>
    /// ClearAllProperties removes every formatting property on the selection, colors and
    /// decorations included. Focus returns to the editor after each toolbar action so typing
    /// continues there.
    /// </summary>
    private void EditorClearFormatting_Click(object sender, RoutedEventArgs e)
    {
        SupportReportEditor.Selection.ClearAllProperties();
        SupportReportEditor.Focus();
    }

    private void Donation_Click(object sender, RoutedEventArgs e)
    {
        UpdateDonationDisplay();
        ShowPage("donation");
    }

    /// <summary>
    /// The PIX panel shows only for a non-blank key. The thank-you text appears when either a key
    /// or an https link is configured; otherwise the coming-soon notice is shown.
    /// </summary>
    private void UpdateDonationDisplay()
    {
        var donation = _plannerInfo.Donation;
        var hasPix = !string.IsNullOrWhiteSpace(donation.PixKey);
        DonationPixPanel.Visibility = hasPix ? Visibility.Visible : Visibility.Collapsed;
        DonationPixText.Text = donation.PixKey;
        DonationStatusText.Text = hasPix || IsSafeDonationUrl(donation.Url)
            ? "Obrigado pelo apoio! Qualquer valor faz diferença."
            : "Os meios de doação serão disponibilizados em breve.";
    }

    /// <summary>
    /// Preset buttons carry whole amounts in Tag, and ",00" is appended in Brazilian format, so a
    /// Tag of "50" gives "50,00".
    /// </summary>
    private void DonationPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string amount })
            DonationAmountTextBox.Text = amount + ",00";
    }

    /// <summary>
    /// The prefix "R$" is stripped in any letter case and the rest is parsed with the Brazilian
    /// culture. So "R$ 20,00" gives 20.00 and "1.250,50" gives 1250.50, while zero, negative or
    /// unparseable values stop here with a warning.
    /// </summary>
    private void Donate_Click(object sender, RoutedEventArgs e)
    {
        // The amount is optional: an empty field just opens the donation methods.
        var amountText = DonationAmountTextBox.Text.Trim().Replace("R$", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (amountText.Length > 0 && (!decimal.TryParse(amountText, System.Globalization.NumberStyles.Number, Formatting.PtBr, out var amount) || amount <= 0))
        {
            ShowNotification("Valor inválido", "Informe um valor maior que zero, por exemplo 20,00.", "warning");
            return;
        }
        var donation = _plannerInfo.Donation;
        // A configured https link takes priority over the PIX key and is opened through the shell.
        // A launch failure is reported, and the PIX key is not tried.
        if (IsSafeDonationUrl(donation.Url))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = donation.Url, UseShellExecute = true });
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                ShowError("Não foi possível abrir a página de doação.", exception);
            }
            return;
        }
        // No link configured: fall back to the PIX key, then to the placeholder notice.
        if (!string.IsNullOrWhiteSpace(donation.PixKey))
        {
            // Reuses the copy handler, so the key reaches the clipboard with the same
            // notification.
            CopyPix_Click(sender, e);
            return;
        }
        ShowNotification("Em breve", "Os meios de doação ainda não foram disponibilizados. Obrigado pelo interesse!", "info");
    }

    /// <summary>
    /// Does nothing when the key is blank. Clipboard.SetText can raise ExternalException when
    /// another process holds the clipboard; that is reported instead of thrown.
    /// </summary>
    private void CopyPix_Click(object sender, RoutedEventArgs e)
    {
        var pixKey = _plannerInfo.Donation.PixKey;
        if (string.IsNullOrWhiteSpace(pixKey)) return;
        try
        {
            Clipboard.SetText(pixKey);
            ShowNotification("Chave PIX copiada", "Cole a chave no aplicativo do seu banco e informe o valor que quiser.", "success");
        }
        catch (System.Runtime.InteropServices.ExternalException exception)
        {
            ShowError("Não foi possível copiar a chave PIX.", exception);
        }
    }

    /// <summary>
    /// True only for an absolute URI whose scheme is https. Null, relative text, http or any other
    /// scheme give false, which makes callers fall back to the PIX key.
    /// </summary>
    private static bool IsSafeDonationUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// A missing destination folder gives an empty list rather than an error. Runs are sorted by
    /// start time, newest first, and the first one updates the last-backup display; with no runs
    /// that display keeps its earlier values. The summary adds BytesCopied over all listed runs.
    /// </summary>
    private async Task RefreshRunsAsync()
    {
        _runCards.Clear();
        var runs = Directory.Exists(_settings.DestinationPath)
            ? (await _retention.GetRunsAsync(_settings.DestinationPath)).OrderByDescending(static run => run.StartedAtUtc).ToArray()
            : [];
        foreach (var run in runs)
            _runCards.Add(new RunCard(run));

        // Resets the loading text that a cleanup shows while it runs.
        RunsEmptyText.Text = "Nenhuma execução encontrada no destino.";
        RunsEmptyText.Visibility = runs.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RunsSummaryText.Text = runs.Length == 0
            ? "Cada card é uma execução de backup no destino configurado."
            : $"{runs.Length} execução(ões) · {Formatting.Bytes(runs.Sum(static run => run.BytesCopied))} no destino.";
        if (runs.Length > 0) ShowLastRun(runs[0]);
    }

    /// <summary>
    /// The start time is held in UTC and shown in local time as dd/MM/yyyy. _lastRun is set before
    /// UpdateTrayFlyout is called.
    /// </summary>
    private void ShowLastRun(BackupRun run)
    {
        LastBackupStatusText.Text = run.StatusLabel;
        LastBackupStatusText.SetResourceReference(TextBlock.ForegroundProperty, StatusBrushKey(run.Status));
        LastBackupTimeText.Text = run.StartedAtUtc.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm", Formatting.PtBr);
        _lastRun = run;
        UpdateTrayFlyout();
    }

    /// <summary>
    /// The FTP line has three states: uploaded, showing the remote path; failed, when FtpError is
    /// non-blank; or not sent. The tooltip shows the error when there is one, else the remote path.
    /// </summary>
    private void RunDetails_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: RunCard card }) return;
        var run = card.Run;
        RunDetailSubtitle.Text = run.FolderName;
        DetailStatusText.Text = run.StatusLabel;
        DetailStatusText.SetResourceReference(TextBlock.ForegroundProperty, StatusBrushKey(run.Status));
        DetailFilesText.Text = card.FilesText;
        DetailBytesText.Text = card.SizeText;
        DetailDurationText.Text = card.DurationText;
        DetailFtpText.Text = run.FtpUploadedAtUtc is not null ? "Enviado · " + run.FtpRemotePath
            : !string.IsNullOrWhiteSpace(run.FtpError) ? "Falhou" : "Não enviado";
        DetailFtpText.ToolTip = run.FtpError ?? run.FtpRemotePath;
        DetailSourcesList.ItemsSource = run.Sources;
        // ToList makes a new list, so the FTP error is appended without changing run.Errors; with
        // no errors a single placeholder row is shown instead.
        var errors = run.Errors.ToList();
        if (!string.IsNullOrWhiteSpace(run.FtpError)) errors.Add("FTP: " + run.FtpError);
        DetailErrorsList.ItemsSource = errors.Count > 0 ? errors : ["Nenhum erro registrado."];
        ShowPage("detail");
    }

    /// <summary>
    /// Deletes one run in two ordered steps inside the popup: the local folder first, then, when
    /// FTP is configured, the same folder name on the server. A local failure returns before the
    /// FTP step, so nothing remote is touched. An FTP failure sets failedOnFtp, reloads the lists
    /// and reports a partial removal.
    /// </summary>
    private async void DeleteRun_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: RunCard card }) return;
        var run = card.Run;
        var useFtp = _settings.Ftp.IsConfigured;

        var steps = new StackPanel();
        var localStep = new DeleteStep(steps, "Destino local", run.DestinationPath);
        // Shows the host and the normalized remote directory. ftpStep is null when FTP is not
        // configured, and the later null-forgiving use runs only when useFtp is true.
        var ftpStep = useFtp ? new DeleteStep(steps, "Servidor FTP", $"{_settings.Ftp.Host} · {FtpBackupService.NormalizeRemoteDirectory(_settings.Ftp.RemoteDirectory)}") : null;
        if (!useFtp)
            steps.Children.Add(new TextBlock { Text = "FTP não configurado: só a cópia local será excluída.", Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap }.WithStyle("Texto.Secundario"));

        var deleted = false;
        var failedOnFtp = false;

        await ShowPopupAsync("danger", "Excluir execução", $"A execução de {card.DateText} ({card.SizeText}) será excluída. Essa ação não pode ser desfeita.", steps,
            new PopupButton("cancel", "Cancelar", "SecondaryButton"),
            new PopupButton("ok", "Excluir", "ErrorButton", async () =>
            {
                // After a completed deletion or an FTP failure, a further press returns at once
                // without deleting again.
                if (deleted || failedOnFtp) return true;
                if (!localStep.Applied)
                {
                    localStep.Start();
                    try
                    {
                        await _retention.DeleteRunAsync(_settings.DestinationPath, run.Id);
                        localStep.Done();
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        localStep.Done("Erro: " + exception.Message);
                        ShowNotification("Execução mantida", "Não foi possível excluir a cópia local. Nada foi removido do FTP.", "warning");
                        return true;
                    }
                }
                if (useFtp)
                {
                    ftpStep!.Start();
                    try
                    {
                        await DeleteRunFromFtpAsync(run.FolderName);
                        ftpStep.Done();
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException or TimeoutException or NotSupportedException or InvalidOperationException)
                    {
                        ftpStep.Done("Erro: " + exception.Message);
                        failedOnFtp = true;
                        await RefreshRunsAsync();
                        await RefreshDashboardAsync();
                        // The count shown is the number of subfolders left in the local
                        // destination, or 0 when that folder no longer exists.
                        var remaining = Directory.Exists(_settings.DestinationPath) ? Directory.GetDirectories(_settings.DestinationPath).Length : 0;
                        ShowNotification("Exclusão parcial", $"A cópia local foi excluída, mas {remaining} execução(ões) permanecem no destino. Tente novamente para concluir no FTP.", "warning");
                        return true;
                    }
                }
                deleted = true;
                return true;
            }));
        // deleted stays false after a cancel or any failure, so this refresh runs only when every
        // step finished; the FTP failure path refreshes on its own.
        if (!deleted) return;
        await RefreshRunsAsync();
        await RefreshDashboardAsync();
    }

    private async void RefreshRuns_Click(object sender, RoutedEventArgs e)
    {
        await RefreshRunsAsync();
        ShowNotification("Execuções atualizadas", "A lista de execuções foi atualizada.", "success");
    }

    /// <summary>
    /// Offers two actions in one popup. Limpar cleans using the saved RetentionDays and ignores the
    /// text box. Salvar validates the box, saves the value to settings and then cleans with it.
    /// Both clear the run list to show a loading text, run CleanUpAsync with progress from a
    /// CleanDialog, reload the runs, log a history entry that joins any errors with "; ", and
    /// notify.
    /// </summary>
    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (!Directory.Exists(_settings.DestinationPath))
        {
            ShowError("O destino de backup não está acessível.", new DirectoryNotFoundException(_settings.DestinationPath));
            return;
        }

        // The invariant culture shows the number without group separators, and MaxLength 4 leaves
        // room for the upper limit of 3650.
        var daysBox = new TextBox { Text = _settings.RetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture), MaxLength = 4 };
        var content = new StackPanel();
        content.Children.Add(PopupField("Manter backups dos últimos (dias)", daysBox, $"Valor salvo atualmente: {_settings.RetentionDays} dia(s). Limpar usa o valor salvo; Salvar grava o novo valor e então limpa."));

        await ShowPopupAsync("warning", "Limpar backups antigos", "Remove as pastas de backup criadas pelo AutoBackup que sejam mais antigas que o prazo de retenção. Essa ação não pode ser desfeita.", content,
            new PopupButton("cancel", "Cancelar", "SecondaryButton"),
            new PopupButton("clean", "Limpar", "ErrorButton", async () =>
            {
                var dialog = new CleanDialog();
                _runCards.Clear();
                RunsEmptyText.Text = "Carregando backups do destino...";
                RunsEmptyText.Visibility = Visibility.Visible;
                var result = await _retention.CleanUpAsync(_settings.DestinationPath, _settings.RetentionDays, dialog.CreateProgress());
                await RefreshRunsAsync();
                LogSafely(new BackupHistoryEntry(DateTimeOffset.Now, true, $"Limpeza removeu {result.RemovedCount} backup(s) e liberou {Formatting.Bytes(result.RemovedBytes)}.", _settings.DestinationPath, string.Join("; ", result.Errors)));
                // Any entry in result.Errors switches the notice to a warning and counts the items
                // that were not deleted.
                if (result.Errors.Count > 0)
                    ShowNotification("Limpeza concluída com alertas", $"{result.RemovedCount} backup(s) antigo(s) removido(s); {result.Errors.Count} item(ns) estão em uso e não foram apagados.", "warning");
                else
                    ShowNotification("Limpeza concluída", $"{result.RemovedCount} backup(s) antigo(s) removido(s).", "success");
                return true;
            }),
            new PopupButton("save", "Salvar", "PrimaryButton", async () =>
            {
                // NumberStyles.None allows only digits, so "30" passes while "-5", "+7" or "1,000"
                // fail; the accepted range is 1 to 3650. Unlike every other path, this one returns
                // false after the warning.
                if (!int.TryParse(daysBox.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var days) || days is < 1 or > 3650)
                {
                    ShowNotification("Dia inválido", "Informe entre 1 e 3650 dias.", "warning");
                    return false;
                }

                // The new value is saved to settings before the cleanup, which then reads it from
                // _settings.
                _settings.RetentionDays = days;
                await SaveSettingsWithStateAsync();
                var dialog = new CleanDialog();
                _runCards.Clear();
                RunsEmptyText.Text = "Carregando backups do destino...";
                RunsEmptyText.Visibility = Visibility.Visible;
                var result = await _retention.CleanUpAsync(_settings.DestinationPath, _settings.RetentionDays, dialog.CreateProgress());
                await RefreshRunsAsync();
                LogSafely(new BackupHistoryEntry(DateTimeOffset.Now, true, $"Limpeza removeu {result.RemovedCount} backup(s) e liberou {Formatting.Bytes(result.RemovedBytes)}.", _settings.DestinationPath, string.Join("; ", result.Errors)));
                if (result.Errors.Count > 0)
                    ShowNotification("Limpeza concluída com alertas", $"{result.RemovedCount} backup(s) antigo(s) removido(s); {result.Errors.Count} item(ns) estão em uso e não foram apagados.", "warning");
                else
                    ShowNotification("Limpeza concluída", $"{result.RemovedCount} backup(s) antigo(s) removido(s).", "success");
                return true;
            }));
    }
}
