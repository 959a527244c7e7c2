/*
 * The small view models that the main window's lists, popups, toasts and tray flyout bind to.
 * Each wraps a Core record or a few values and adds the display text that the templates show.
 */
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.App;

/// <summary>
/// A popup button: with no action it closes the popup with its id; with one, the popup closes when
/// the action returns true.
/// </summary>
internal sealed record PopupButton(string Id, string Label, string Style = "SecondaryButton", Func<Task<bool>>? Action = null);

/// <summary>
/// Kind is "success", "info", "warning" or "error". A class, so that removing one toast never
/// removes an equal one shown beside it.
/// </summary>
public sealed class ToastItem(string title, string message, string kind)
{
    public string Title { get; } = title;
    public string Message { get; } = message;
    public string Kind { get; } = kind;
}

public sealed record SupportHourRow(string Day, string Hours, bool Closed);

public sealed class TicketCard(SupportTicket ticket)
{
    public SupportTicket Ticket { get; } = ticket;
    public string Title => $"Ticket #{Ticket.Id:D5}";
    public string SubmittedText => Ticket.SubmittedAt.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm", Formatting.PtBr);
    public string AttachmentText => Ticket.AttachmentPath is null ? "Sem anexo" : "Com anexo";
}

public sealed class RunCard(BackupRun run)
{
    public BackupRun Run { get; } = run;
    public string DateText => Run.StartedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Formatting.PtBr);
    public string SizeText => Formatting.Bytes(Run.BytesCopied);
    public string FilesText => $"{Run.FilesCopied.ToString("N0", Formatting.PtBr)} arquivo(s)";

    /// <summary>
    /// A run without a finish time is still going, or stopped before recording it.
    /// </summary>
    public string DurationText => Run.FinishedAtUtc is { } finished
        ? (finished - Run.StartedAtUtc).ToString(@"hh\:mm\:ss", Formatting.PtBr)
        : "Em andamento";
}

public sealed class LogCard(BackupLogEntry entry)
{
    public BackupLogEntry Entry { get; } = entry;
}

public sealed class ErrorCard(SystemErrorRecord record)
{
    public static IReadOnlyList<string> Statuses { get; } =
        [SystemErrorLogStore.OpenStatus, SystemErrorLogStore.InProgressStatus, SystemErrorLogStore.FixedStatus];

    public SystemErrorRecord Record { get; } = record;
}

public sealed class SourceDisplay(BackupSource source)
{
    public BackupSource Source { get; } = source;
    public string KindText => Source.Kind == BackupSourceKind.Directory ? "Pasta" : "Arquivo";
}

/// <summary>
/// One of the five theme colours on the settings page; Apply writes an edited value back into the
/// pending palette.
/// </summary>
public sealed class ColorSwatch(string label, string color, Action<ThemeColors, string> apply)
{
    public string Label { get; } = label;
    public string Color { get; } = color;
    public Action<ThemeColors, string> Apply { get; } = apply;
}

public sealed record TrayStatus(string VersionText, bool BackupRunning, bool InternetConnected, string FtpText, bool FtpActive,
    string NextText, string LastText);
