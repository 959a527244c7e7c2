/*
 * Keeps the activity log as one JSON array file per UTC day, named backup-log-yyyy-MM-dd.json.
 * WriteAsync appends an entry by reading that day's whole file, adding the entry and replacing the
 * file through a temporary copy. RemoveAsync and ClearAsync filter every daily file, then either
 * rewrite it the same way or delete it when nothing is left. ReadAllAsync and ExportJsonAsync
 * merge all daily files into one list, newest first. Every read goes through ReadFileAsync, so a
 * damaged file stops the operation before anything is rewritten.
 */
using System.Text.Json;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>Um arquivo de log para cada dia, com escrita atômica.</summary>
public sealed class JsonLogStore
{
    private readonly string _logsDirectory;
    /// <summary>
    /// Lets only one writer in at a time within this instance, so two appends to the same day
    /// cannot both read the old file and lose an entry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonLogStore(string? logsDirectory = null)
    {
        // Without an argument, the folder comes from BackupPathLayout; it is created only when the
        // first entry is written.
        _logsDirectory = logsDirectory ?? BackupPathLayout.GetLogsDirectory();
    }

    public async Task WriteAsync(BackupLogEntry entry, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_logsDirectory);
            // The file is chosen by the entry's UTC date, so an entry made late in the local
            // evening can land in another calendar day's file, depending on the offset.
            var logPath = GetDailyLogPath(entry.TimestampUtc);
            var entries = await ReadFileAsync(logPath, cancellationToken);
            entries.Add(entry);
            await WriteFileAsync(logPath, entries, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<BackupLogEntry>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_logsDirectory)) return Array.Empty<BackupLogEntry>();
        var entries = new List<BackupLogEntry>();
        foreach (var path in Directory.EnumerateFiles(_logsDirectory, "backup-log-*.json")
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            entries.AddRange(await ReadFileAsync(path, cancellationToken));
        // Files are read in name order, then all entries are sorted by timestamp descending, so
        // the result is newest first across days.
        return entries.OrderByDescending(entry => entry.TimestampUtc).ToArray();
    }

    /// <summary>Remove somente os itens marcados e regrava cada arquivo de forma atômica; nunca aceita caminhos vindos do usuário.</summary>
    public async Task RemoveAsync(IReadOnlyCollection<Guid> entryIds, CancellationToken cancellationToken = default)
    {
        // An empty id list or a missing folder returns without taking the lock or touching any
        // file.
        if (entryIds.Count == 0 || !Directory.Exists(_logsDirectory)) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var ids = entryIds.ToHashSet();
            foreach (var path in Directory.EnumerateFiles(_logsDirectory, "backup-log-*.json"))
            {
                var entries = await ReadFileAsync(path, cancellationToken);
                var retained = entries.Where(entry => !ids.Contains(entry.Id)).ToList();
                // Files that hold none of the ids are not rewritten; a file whose entries are all
                // removed is deleted instead of being kept as an empty array.
                if (retained.Count == entries.Count) continue;
                if (retained.Count == 0)
                {
                    File.Delete(path);
                    continue;
                }
                await WriteFileAsync(path, retained, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Mantém nos arquivos apenas os registros mais recentes; <c>null</c> remove todos os registros.</summary>
    public async Task<int> ClearAsync(int? keepDays, CancellationToken cancellationToken = default)
    {
        // A null keepDays passes this check, because the pattern never matches null, and it
        // removes everything. For example, keepDays 30 keeps entries stamped at or after now minus
        // 30 days.
        if (keepDays is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(keepDays), "Informe de 1 a 3650 dias.");
        if (!Directory.Exists(_logsDirectory)) return 0;
        DateTime? cutoffUtc = keepDays is null ? null : DateTime.UtcNow.AddDays(-keepDays.Value);
        var removed = 0;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // ToArray snapshots the file names, because files may be deleted inside the loop.
            foreach (var path in Directory.EnumerateFiles(_logsDirectory, "backup-log-*.json").ToArray())
            {
                var entries = await ReadFileAsync(path, cancellationToken);
                var retained = cutoffUtc is null ? [] : entries.Where(entry => entry.TimestampUtc >= cutoffUtc).ToList();
                if (retained.Count == entries.Count) continue;

                // For example, a file of 5 entries with 2 kept adds 3 to the count.
                removed += entries.Count - retained.Count;
                if (retained.Count == 0)
                {
                    File.Delete(path);
                    continue;
                }
                await WriteFileAsync(path, retained, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }

        return removed;
    }

    public async Task ExportJsonAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        var entries = await ReadAllAsync(cancellationToken);
        // FileMode.Create writes straight to the destination and truncates any file already there.
        await using var stream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write,
            FileShare.None, 4096, FileOptions.Asynchronous);
        await JsonSerializer.SerializeAsync(stream, entries, BackupPathLayout.JsonOptions, cancellationToken);
    }

    private string GetDailyLogPath(DateTime timestampUtc) =>
        Path.Combine(_logsDirectory, $"backup-log-{timestampUtc:yyyy-MM-dd}.json");

    private static async Task WriteFileAsync(string path, List<BackupLogEntry> entries,
        CancellationToken cancellationToken)
    {
        // The random suffix keeps each temporary name unique, and CreateNew fails rather than
        // reuse an existing file. The flush followed by Move with overwrite replaces the log in
        // one step.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, entries, BackupPathLayout.JsonOptions,
                    cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // Deletes the temporary copy when serialization or Move throws; after a successful
            // Move that file no longer exists.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static async Task<List<BackupLogEntry>> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file reads as an empty list. JSON null or malformed content becomes
        // InvalidDataException, and the file is left as it was.
        if (!File.Exists(path)) return [];
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<List<BackupLogEntry>>(stream, BackupPathLayout.JsonOptions,
                       cancellationToken)
                   ?? throw new InvalidDataException($"O arquivo de log contém JSON nulo: {path}");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"O arquivo de log está corrompido e não foi alterado: {path}", exception);
        }
    }
}
