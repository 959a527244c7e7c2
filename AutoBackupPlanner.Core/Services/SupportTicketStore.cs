/*
 * Stores support tickets as one JSON array in a support directory, next to a sequence file that
 * holds the last issued number and an attachments folder. Every public operation except
 * GetAttachmentFullPath holds a one-slot semaphore for its whole read-modify-write, so calls on
 * one instance run one at a time. AddAsync numbers the ticket, checks and copies any attachment,
 * saves the list through a temporary file and only then records the new number. DeleteAsync saves
 * the shortened list before it removes the attachment file.
 */
using System.Globalization;
using System.Text.Json;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

public sealed class SupportTicketStore
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; a file of exactly this size is accepted, and one byte
    /// more is rejected.
    /// </summary>
    private const long MaximumAttachmentBytes = 10L * 1024L * 1024L;
    private readonly string _supportDirectory;
    private readonly string _ticketsPath;
    private readonly string _sequencePath;
    /// <summary>
    /// Held across read, change and write, so two AddAsync calls on this instance cannot read the
    /// same maximum and issue the same Id.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SupportTicketStore(string? supportDirectory = null)
    {
        _supportDirectory = supportDirectory ?? Path.Combine(BackupPathLayout.GetDataDirectory(), "support");
        _ticketsPath = Path.Combine(_supportDirectory, "tickets.json");
        _sequencePath = Path.Combine(_supportDirectory, "ticket-sequence.txt");
    }

    public async Task<IReadOnlyList<SupportTicket>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await ReadTicketsAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SupportTicket> AddAsync(SupportTicket ticket, string? attachmentPath, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_supportDirectory);
            var tickets = await ReadTicketsAsync(cancellationToken);
            var existingMaximum = tickets.Count == 0 ? 0 : tickets.Max(existing => existing.Id);
            // The next Id is one past the larger of the highest stored Id and the last issued
            // number, so deleting the newest ticket does not free its number. With tickets 1–3
            // stored and the sequence file at 5, the result is 6. checked raises OverflowException
            // at int.MaxValue.
            ticket.Id = checked(Math.Max(existingMaximum, ReadLastIssuedId()) + 1);
            // Any Id, Identifier or SubmittedAt from the caller is replaced; the new GUID also
            // names the stored attachment.
            ticket.Identifier = Guid.NewGuid().ToString();
            ticket.SubmittedAt = DateTimeOffset.Now;

            // Checks run in order (exists, too large, empty) and throw before anything is copied
            // or saved, so the list and sequence stay unchanged.
            if (!string.IsNullOrWhiteSpace(attachmentPath))
            {
                var source = new FileInfo(attachmentPath);
                if (!source.Exists)
                {
                    throw new FileNotFoundException("O arquivo anexado não foi encontrado.", attachmentPath);
                }

                if (source.Length > MaximumAttachmentBytes)
                {
                    throw new InvalidDataException("O arquivo anexado excede o limite de 10 MB.");
                }

                if (source.Length == 0)
                {
                    throw new InvalidDataException("O arquivo anexado está vazio.");
                }

                // The extension keeps its case: "shot.JPG" is stored as "<guid>.JPG", and a name
                // without an extension is stored as the bare GUID.
                var extension = Path.GetExtension(attachmentPath);
                var storedName = ticket.Identifier + extension;
                var attachmentDirectory = Path.Combine(_supportDirectory, "attachments");
                Directory.CreateDirectory(attachmentDirectory);
                var destination = Path.Combine(attachmentDirectory, storedName);
                // Copy without overwrite throws if the destination already exists.
                File.Copy(attachmentPath, destination);
                // A relative path is stored, so GetAttachmentFullPath resolves it against the
                // support directory.
                var relativePath = Path.Combine("attachments", storedName);
                ticket.AttachmentPath = relativePath;
                if (IsImageExtension(extension))
                {
                    ticket.Foto = relativePath;
                }
            }

            tickets.Add(ticket);
            await WriteTicketsAsync(tickets, cancellationToken);
            // Written in invariant culture after the list is saved; ReadLastIssuedId parses it
            // back.
            await File.WriteAllTextAsync(_sequencePath, ticket.Id.ToString(CultureInfo.InvariantCulture), cancellationToken);
            return ticket;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> DeleteAsync(int ticketId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var tickets = await ReadTicketsAsync(cancellationToken);
            var ticket = tickets.FirstOrDefault(existing => existing.Id == ticketId);
            if (ticket is null)
            {
                return false;
            }

            tickets.Remove(ticket);
            // The list is saved first, so a failure while deleting the file leaves the ticket
            // removed.
            await WriteTicketsAsync(tickets, cancellationToken);
            if (!string.IsNullOrWhiteSpace(ticket.AttachmentPath))
            {
                var attachment = GetAttachmentFullPath(ticket.AttachmentPath);
                // The trailing separator keeps a sibling such as "attachments2" from matching. A
                // stored path that resolves outside the folder, for example "..\tickets.json", is
                // never deleted. The comparison ignores case.
                var attachmentDirectory = Path.GetFullPath(Path.Combine(_supportDirectory, "attachments")) + Path.DirectorySeparatorChar;
                if (attachment.StartsWith(attachmentDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(attachment))
                {
                    File.Delete(attachment);
                }
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public string GetAttachmentFullPath(string relativePath)
    {
        // If relativePath is rooted, Path.Combine returns it unchanged instead of joining it to
        // the support directory.
        return Path.GetFullPath(Path.Combine(_supportDirectory, relativePath));
    }

    private int ReadLastIssuedId()
    {
        // A missing or unparseable file counts as 0, so numbering falls back to the highest stored
        // Id.
        return File.Exists(_sequencePath) && int.TryParse(File.ReadAllText(_sequencePath).Trim(), out var value)
            ? value
            : 0;
    }

    private async Task WriteTicketsAsync(List<SupportTicket> tickets, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_supportDirectory);
        // A unique name beside the target; CreateNew fails instead of reusing an existing file.
        var temporaryPath = $"{_ticketsPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, tickets, BackupPathLayout.JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // Replaces tickets.json in one step. The finally block removes the temporary file only
            // when serialization or the move failed.
            File.Move(temporaryPath, _ticketsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private async Task<List<SupportTicket>> ReadTicketsAsync(CancellationToken cancellationToken)
    {
        // A missing file means no tickets. Malformed or null JSON throws InvalidDataException,
        // which stops callers before they write over the file.
        if (!File.Exists(_ticketsPath))
        {
            return [];
        }

        try
        {
            await using var stream = File.OpenRead(_ticketsPath);
            return await JsonSerializer.DeserializeAsync<List<SupportTicket>>(stream, BackupPathLayout.JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("A base local de tickets contém JSON nulo.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("A base local de tickets está corrompida e não foi alterada: " + _ticketsPath, exception);
        }
    }

    /// <summary>
    /// Matches ignore case, so ".PNG" counts as an image.
    /// </summary>
    private static bool IsImageExtension(string extension)
    {
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
    }
}
