/*
 * Handles the log page of the main window: it loads run history and system errors from two stores,
 * moves old-style error entries from the run log into the error store, and shows either list one
 * page at a time. Every list change goes through ApplyLogsPage, which rebuilds the visible cards
 * from the cached lists, the page number, the page size and the active tab. Clearing, status
 * changes and sending errors write to the stores first and then reload or rebuild the page. All
 * dialogs go through ShowPopupAsync, which a gate holds to one popup at a time; short
 * notifications go through ShowNotification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.App;
public partial class MainWindow
{
    /// <summary>
    /// Reloads both stores, resets to page 1 and redraws. Run-log entries at Error level that have
    /// no RunId, except cancellations and execution errors, are copied into the error store and
    /// then deleted from the run log. The run log is then read again, so those entries are never
    /// shown twice.
    /// </summary>
    private async Task RefreshLogsAsync()
    {
        var entries = await _logs.ReadAllAsync();
        var legacyErrors = entries.Where(entry => entry.Level == BackupLogLevel.Error && !entry.RunId.HasValue
            && entry.Event is not ("backup.cancelled" or "backup.execution-error")).ToArray();
        if (legacyErrors.Length > 0)
        {
            await _systemErrorLogs.ImportLegacyAsync(legacyErrors.Select(entry => new SystemErrorRecord
            {
                Id = entry.Id,
                TimestampUtc = entry.TimestampUtc,
                Event = entry.Event,
                Message = entry.Message
            }).ToArray());
            // Removal comes after the import succeeds, so a failed import leaves the entries in
            // the run log rather than losing them.
            await _logs.RemoveAsync(legacyErrors.Select(entry => entry.Id).ToArray());
            entries = await _logs.ReadAllAsync();
        }
        _allLogEntries.Clear();
        // Both caches are kept newest first, so page 1 always starts with the most recent entry.
        _allLogEntries.AddRange(entries.OrderByDescending(entry => entry.TimestampUtc));
        _allSystemErrors.Clear();
        _allSystemErrors.AddRange((await _systemErrorLogs.ReadAllAsync()).OrderByDescending(entry => entry.TimestampUtc));
        _logsPageNumber = 1;
        ApplyLogsPage();
    }
    private int GetLogsPageCount() => GetLogsPageCount(_showSystemErrors ? _allSystemErrors.Count : _allLogEntries.Count);
    private int GetLogsPageCount(int entryCount) => _logsPageSize == 0 ? 1 : Math.Max(1, (int)Math.Ceiling(entryCount / (double)_logsPageSize));

    /// <summary>
    /// Draws the active tab from the cached lists; it does no I/O.
    /// </summary>
    private void ApplyLogsPage()
    {
        var entryCount = _showSystemErrors ? _allSystemErrors.Count : _allLogEntries.Count;
        var totalPages = GetLogsPageCount();
        // Clamping keeps the page valid after the list shrinks. For example, deleting entries
        // while on page 3 of 3 can leave only 2 pages, and the clamp moves to page 2.
        _logsPageNumber = Math.Clamp(_logsPageNumber, 1, totalPages);
        var skip = _logsPageSize == 0 ? 0 : (_logsPageNumber - 1) * _logsPageSize;
        var take = _logsPageSize == 0 ? entryCount : _logsPageSize;
        ExecutionLogsButton.Tag = _showSystemErrors ? null : "Ativo";
        SystemErrorLogsButton.Tag = _showSystemErrors ? "Ativo" : null;
        LogsList.Visibility = _showSystemErrors ? Visibility.Collapsed : Visibility.Visible;
        SystemErrorsList.Visibility = _showSystemErrors ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilding the error cards sets the initial selection of their status combo boxes. This
        // flag makes ErrorStatus_SelectionChanged ignore those events, so they are not saved as
        // user changes.
        _updatingErrorCards = true;
        _logCards.Clear();
        _errorCards.Clear();
        if (_showSystemErrors)
        {
            foreach (var error in _allSystemErrors.OrderByDescending(entry => entry.TimestampUtc).Skip(skip).Take(take)) _errorCards.Add(new ErrorCard(error));
        }
        else
        {
            foreach (var entry in _allLogEntries.OrderByDescending(entry => entry.TimestampUtc).Skip(skip).Take(take)) _logCards.Add(new LogCard(entry));
        }
        _updatingErrorCards = false;
        LogsEmptyText.Text = _showSystemErrors ? "Nenhum erro registrado." : "Nenhum registro de execução.";
        // The empty text depends on the total count of the active list, not on the current page.
        LogsEmptyText.Visibility = entryCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        LogsPaginationText.Text = $"Página {_logsPageNumber} de {totalPages}";
        PreviousLogsPageButton.IsEnabled = _logsPageNumber > 1;
        NextLogsPageButton.IsEnabled = _logsPageNumber < totalPages;
        ClearLogsButton.IsEnabled = entryCount > 0;
        // The send button is enabled by the error count on either tab, unless a send is under way,
        // but is visible only on the error tab.
        SendErrorLogsButton.IsEnabled = _allSystemErrors.Count > 0 && !_sendingErrorLogs;
        SendErrorLogsButton.Visibility = _showSystemErrors ? Visibility.Visible : Visibility.Collapsed;
        LogsScroll.ScrollToTop();
    }
    private void ExecutionLogs_Click(object sender, RoutedEventArgs e)
    {
        _showSystemErrors = false;
        _logsPageNumber = 1;
        ApplyLogsPage();
    }
    private void SystemErrorLogs_Click(object sender, RoutedEventArgs e)
    {
        _showSystemErrors = true;
        _logsPageNumber = 1;
        ApplyLogsPage();
    }
    private void LogsPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while the window is still initialising, before the lists and
        // controls are ready, so they are ignored until _loaded is set.
        if (!_loaded) return;
        var value = (LogsPageSizeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
        _logsPageSize = value == "Todos" ? 0 : int.TryParse(value, out var size) ? size : 10;
        _logsPageNumber = 1;
        ApplyLogsPage();
    }
    private void PreviousLogsPage_Click(object sender, RoutedEventArgs e)
    {
        if (_logsPageNumber <= 1) return;
        _logsPageNumber--;
        ApplyLogsPage();
    }
    private void NextLogsPage_Click(object sender, RoutedEventArgs e)
    {
        // The page count is computed again here because the active list's size may have changed
        // since the buttons were last enabled.
        if (_logsPageNumber >= GetLogsPageCount()) return;
        _logsPageNumber++;
        ApplyLogsPage();
    }
    private async void RefreshLogs_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLogsAsync();
        ShowNotification("Logs atualizados", "A lista de logs foi atualizada.", "success");
    }

    /// <summary>
    /// Saves a status chosen by the user. It returns early while cards are being rebuilt, when the
    /// combo box is not tied to a card, or when the value has not changed. An empty RemovedItems
    /// means this is the first selection, set by binding rather than by the user.
    /// </summary>
    private async void ErrorStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingErrorCards || sender is not ComboBox comboBox || comboBox.Tag is not ErrorCard card
            || comboBox.SelectedItem is not string status || status == card.Record.Status || e.RemovedItems.Count == 0) return;
        try
        {
            // The store is written before the in-memory record. If the write throws, the card
            // keeps its old status and the error is shown.
            await _systemErrorLogs.UpdateStatusAsync(card.Record.Id, status);
            card.Record.Status = status;
            ApplyLogsPage();
            ShowNotification("Situação atualizada", $"O erro foi marcado como {status}.", "success");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException or JsonException)
        {
            ShowError("Não foi possível atualizar a situação do erro.", exception, "application.operation-error");
        }
    }
    /// <summary>
    /// Builds the choices inside the dialog: remove everything, or keep only the last N days,
    /// defaulting to 30 and at most 4 digits. The action applies only to the list whose tab is
    /// active.
    /// </summary>
    private async void ClearLogs_Click(object sender, RoutedEventArgs e)
    {
        var listName = _showSystemErrors ? "Log de Erros" : "Log de Execuções";
        var clearAll = new RadioButton { Content = "Remover tudo", GroupName = "limpar-logs", Margin = new Thickness(0, 0, 0, 10) };
        var keepDays = new RadioButton { Content = "Manter os últimos", GroupName = "limpar-logs", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        var daysBox = new TextBox { Text = "30", Width = 70, MaxLength = 4, Margin = new Thickness(10, 0, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center };
        // Typing in the days box switches the radio choice to "keep", so the number entered is not
        // silently ignored.
        daysBox.GotFocus += delegate { keepDays.IsChecked = true; };
        var choices = new StackPanel();
        choices.Children.Add(clearAll);
        var periodRow = new StackPanel { Orientation = Orientation.Horizontal };
        periodRow.Children.Add(keepDays);
        periodRow.Children.Add(daysBox);
        periodRow.Children.Add(new TextBlock { Text = "dias", VerticalAlignment = VerticalAlignment.Center });
        choices.Children.Add(periodRow);
        await ShowPopupAsync("warning", "Limpar " + listName,
            "Escolha quais registros serão removidos deste computador. Essa ação não pode ser desfeita.", choices,
            new PopupButton("cancel", "Cancelar"),
            new PopupButton("run", "Executar", "ErrorButton", async () =>
            {
                if (clearAll.IsChecked != true)
                {
                    // Text that is not a number, or is zero or negative, shows a message in the
                    // popup and returns false. Nothing is deleted in that case.
                    if (!int.TryParse(daysBox.Text.Trim(), out var days) || days <= 0)
                    {
                        SetPopupStatus("Informe uma quantidade de dias maior que zero.", "error");
                        return false;
                    }
                    if (_showSystemErrors) await _systemErrorLogs.ClearAsync(days);
                    else await _logs.ClearAsync(days);
                    await RefreshLogsAsync();
                    ShowNotification("Logs limpos", $"Os registros dos últimos {days} dias foram mantidos.", "success");
                    return true;
                }
                if (_showSystemErrors) await _systemErrorLogs.ClearAsync(null);
                else await _logs.ClearAsync(null);
                await RefreshLogsAsync();
                ShowNotification("Logs limpos", _showSystemErrors ? "Os registros de erro foram removidos." : "Os registros da execução foram removidos.", "success");
                return true;
            }));
    }

    /// <summary>
    /// Sends every cached system error to the developer, then deletes from the store exactly the
    /// records that were sent.
    /// </summary>
    private async void SendErrorLogs_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is taken before the confirmation. Only these IDs are deleted later, even if
        // the cache is reloaded while the dialog is open.
        var errors = _allSystemErrors.OrderByDescending(entry => entry.TimestampUtc).ToArray();
        if (errors.Length == 0)
        {
            ShowNotification("Nenhum erro", "Não há erros registrados para enviar.", "warning");
            return;
        }
        if (!await ConfirmAsync("Enviar logs de erro",
            $"Serão enviados {errors.Length} registro(s) de erro, incluindo detalhes técnicos, ao desenvolvedor em {SendGridSupportService.SupportAddress}. "
            + "Depois do envio, esses registros serão excluídos deste computador. Deseja continuar?", "Enviar"))
        {
            return;
        }
        // The button is disabled during the send so a second click cannot send the same records
        // twice; the flag keeps ApplyLogsPage from enabling it again meanwhile.
        _sendingErrorLogs = true;
        SendErrorLogsButton.IsEnabled = false;
        try
        {
            var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "indisponível";
            await _supportEmail.SendErrorLogsAsync(_settings, errors, appVersion);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or System.Security.Cryptography.CryptographicException
            or FormatException or IOException or UnauthorizedAccessException or OperationCanceledException or JsonException)
        {
            // If the send fails, nothing is deleted and the button state is restored. The early
            // return skips the deletion step.
            ShowError("Não foi possível enviar os logs ao desenvolvedor.", exception, "application.operation-error");
            _sendingErrorLogs = false;
            SendErrorLogsButton.IsEnabled = _allSystemErrors.Count > 0;
            return;
        }
        try
        {
            await _systemErrorLogs.RemoveAsync(errors.Select(error => error.Id).ToArray());
            await RefreshLogsAsync();
            ShowNotification("Logs enviados", $"{errors.Length} registro(s) de erro foram enviados ao desenvolvedor e removidos deste computador.", "success");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // At this point the records were already sent, so a failed deletion is shown only as a
            // warning, not as an error.
            ShowNotification("Logs enviados; limpeza local falhou", "Os registros foram enviados, mas não puderam ser removidos: " + exception.Message, "warning");
        }
        finally
        {
            _sendingErrorLogs = false;
            SendErrorLogsButton.IsEnabled = _allSystemErrors.Count > 0;
        }
    }

    /// <summary>
    /// Maps a run status to a brush resource key. Queued and partially completed runs share the
    /// warning brush, and any other status uses the plain foreground brush.
    /// </summary>
    private static string StatusBrushKey(BackupExecutionStatus status) => status switch
    {
        BackupExecutionStatus.Success => "SuccessBrush",
        BackupExecutionStatus.Queued or BackupExecutionStatus.Incomplete => "WarningBrush",
        BackupExecutionStatus.Failed or BackupExecutionStatus.Cancelled => "ErrorBrush",
        _ => "ForegroundBrush"
    };

    /// <summary>
    /// Shows the in-window dialog and returns the ID of the button that closed it, or null when it
    /// was cancelled. The semaphore makes a second caller wait until the current popup has closed.
    /// Each popup gets a new TaskCompletionSource, which a button handler or CancelPopup completes.
    /// </summary>
    internal async Task<string?> ShowPopupAsync(string tone, string title, string message, UIElement? body, params PopupButton[] buttons)
    {
        await _popupGate.WaitAsync();
        try
        {
            if (!IsVisible) ShowWindow();
            _popupResult = new TaskCompletionSource<string?>();
            SetPopupHeader(tone, title, message);
            PopupBody.Content = body;
            PopupBody.Visibility = body is null ? Visibility.Collapsed : Visibility.Visible;
            PopupCard.Width = body is null ? 480 : 540;
            SetPopupStatus(null);
            ReplacePopupButtons(buttons);
            // Picks the last button with a primary or error style as the default. This depends on
            // ReplacePopupButtons adding exactly one Button per definition, in the same order, so
            // the child index matches the array index.
            var defaultButton = PopupButtons.Children.OfType<Button>().LastOrDefault(button => buttons[PopupButtons.Children.IndexOf(button)].Style is "PrimaryButton" or "ErrorButton");
            PopupLayer.Visibility = Visibility.Visible;
            // Focus is deferred to Input priority so the new body has been laid out and its visual
            // tree exists before FindFirstInput searches it. An input inside the body takes focus
            // before the default button does.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (body is FrameworkElement element && FindFirstInput(element) is { } input) input.Focus();
                else defaultButton?.Focus();
            }));
            return await _popupResult.Task;
        }
        finally
        {
            // The cleanup always runs, even if the awaited result throws, so the overlay is
            // hidden, the busy flag is reset and the gate is released for the next popup.
            PopupLayer.Visibility = Visibility.Collapsed;
            PopupBody.Content = null;
            PopupButtons.Children.Clear();
            _popupResult = null;
            _popupBusy = false;
            _popupGate.Release();
        }
    }

    /// <summary>
    /// Returns true only when the confirm button is chosen. Cancel, Escape or a click on the
    /// overlay give null, which counts as false.
    /// </summary>
    internal async Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool danger = false)
        => await ShowPopupAsync(danger ? "danger" : "info", title, message, null, new PopupButton("cancel", "Cancelar"),
            new PopupButton("ok", confirmLabel, danger ? "ErrorButton" : "PrimaryButton")) == "ok";

    internal void SetPopupStatus(string? message, string tone = "info")
    {
        PopupStatus.Text = message ?? string.Empty;
        // A null or blank message hides the status line. An unknown tone uses the muted brush.
        PopupStatus.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        // A resource reference is used instead of a fixed brush, so the colour follows any later
        // change to that resource.
        PopupStatus.SetResourceReference(TextBlock.ForegroundProperty, tone switch
        {
            "success" => "SuccessBrush",
            "warning" => "WarningBrush",
            "error" => "ErrorBrush",
            _ => "MutedBrush"
        });
    }

    internal void SetPopupHeader(string tone, string title, string message)
    {
        PopupTitle.Text = title;
        PopupMessage.Text = message;
        PopupMessage.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        // "danger" and "error" share the same icon and brush. Any other tone uses the accent
        // brush.
        var (icon, brush) = tone switch
        {
            "danger" or "error" => ("\uE7BA", "ErrorBrush"),
            "warning" => ("\uE7BA", "WarningBrush"),
            "success" => ("\uE73E", "SuccessBrush"),
            _ => ("\uE946", "AccentBrush")
        };
        PopupIcon.Text = icon;
        PopupIcon.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    internal void ReplacePopupButtons(params PopupButton[] buttons)
    {
        PopupButtons.Children.Clear();
        for (var index = 0; index < buttons.Length; index++)
        {
            var definition = buttons[index];
            // Only the first button has no left margin, so buttons are spaced 8 apart. The style
            // is looked up by the resource key given in the definition.
            var button = new Button { Content = definition.Label, Margin = new Thickness(index == 0 ? 0 : 8, 0, 0, 0),
                MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.SetResourceReference(StyleProperty, definition.Style);
            // Each handler captures the definition from its own loop step, so every button reports
            // its own choice.
            button.Click += async (_, _) => await OnPopupButtonAsync(definition);
            PopupButtons.Children.Add(button);
        }
    }

    private void SetPopupButtonsEnabled(bool enabled)
    {
        foreach (var button in PopupButtons.Children.OfType<Button>()) button.IsEnabled = enabled;
        // The body is disabled along with the buttons, so its inputs cannot change while an action
        // runs.
        PopupBody.IsEnabled = enabled;
    }
    /// <summary>
    /// Cancelling is ignored while the popup is busy. TrySetResult makes a repeated cancel after
    /// the result is set do nothing.
    /// </summary>
    private void CancelPopup() { if (!_popupBusy) _popupResult?.TrySetResult(null); }

    private void PopupOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CancelPopup();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (PopupLayer.Visibility != Visibility.Visible) return;
        // Escape is marked handled so it closes only the popup and does not reach other controls.
        if (e.Key == Key.Escape) { CancelPopup(); e.Handled = true; }
    }

    /// <summary>
    /// Searches depth first for the first enabled TextBox or PasswordBox. It walks the visual tree
    /// first, then the logical tree, which also covers children that are not yet part of the visual
    /// tree. Anything that is neither a Visual nor a Visual3D returns null without being searched.
    /// </summary>
    private static Control? FindFirstInput(DependencyObject root)
    {
        if (root is TextBox or PasswordBox && root is Control { IsEnabled: true } directInput) return directInput;
        if (root is not (Visual or System.Windows.Media.Media3D.Visual3D)) return null;
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            if (FindFirstInput(VisualTreeHelper.GetChild(root, index)) is { } child) return child;
        }
        if (root is FrameworkElement element) foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
        {
            if (FindFirstInput(child) is { } logicalChild) return logicalChild;
        }
        return null;
    }

    private void ShowNotification(string title, string message, string kind = "success", int seconds = 0)
    {
        // At most four notifications are shown. The oldest ones are dropped first to make room for
        // the new one.
        var toast = new ToastItem(title, message, kind);
        while (_toasts.Count >= 4) _toasts.RemoveAt(0);
        _toasts.Add(toast);
        // Success and info notifications close themselves after 3 seconds. Warnings and errors
        // stay until the user closes them.
        if (kind is "success" or "info")
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The timer is stopped on its first tick, so each notification is removed only once.
            timer.Tick += (_, _) => { timer.Stop(); _toasts.Remove(toast); };
            timer.Start();
        }
    }

    private void CloseToast_Click(object sender, RoutedEventArgs e)
    {
        // The close button's Tag holds the notification it belongs to.
        if (sender is Button { Tag: ToastItem toast }) _toasts.Remove(toast);
    }
}
