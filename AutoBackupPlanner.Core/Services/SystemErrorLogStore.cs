/*
 * Keeps diagnostic error records as one JSON array in system-errors.json, newest first. Each
 * public change reads the whole file, edits the list and writes it back through a temporary file
 * while holding a one-slot semaphore. Records are matched by their Guid Id, and status values are
 * limited to three constants. RemoveAsync and ClearAsync share RewriteAsync, which counts what was
 * dropped and deletes the file when nothing is left.
 */
using System.Text.Json;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>Registro local de diagnóstico do planejador.</summary>
public sealed class SystemErrorLogStore
{
    public const string OpenStatus = "Aberto";
    public const string InProgressStatus = "Em andamento";
    public const string FixedStatus = "Corrigido";
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so "aberto" is rejected.
    /// </summary>
    private static readonly HashSet<string> ValidStatuses = new()
    {
        OpenStatus,
        InProgressStatus,
        FixedStatus
    };

    private readonly string _logPath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SystemErrorLogStore(string? logsDirectory = null)
    {
        _logPath = Path.Combine(logsDirectory ?? BackupPathLayout.GetLogsDirectory(), "system-errors.json");
    }

    public async Task<IReadOnlyList<SystemErrorRecord>> ReadAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await ReadFileAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WriteAsync(SystemErrorRecord error, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(error);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await ReadFileAsync(cancellationToken);
            // A record whose Id is already present is not added, but the file is still rewritten
            // and re-sorted.
            if (entries.All(entry => entry.Id != error.Id))
            {
                entries.Add(error);
            }

            await WriteFileAsync(entries, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Importa entradas antigas, ignorando identificadores já registrados.</summary>
    public async Task ImportLegacyAsync(IReadOnlyCollection<SystemErrorRecord> errors, CancellationToken cancellationToken = default)
    {
        // An empty batch returns without waiting on the gate or touching the file.
        if (errors.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await ReadFileAsync(cancellationToken);
            var existingIds = entries.Select(entry => entry.Id).ToHashSet();
            // HashSet.Add returns false for an Id already seen, which drops both stored Ids and
            // repeats within the batch. If A is stored and the batch is [A, B, B], only the first
            // B is added.
            entries.AddRange(errors.Where(error => existingIds.Add(error.Id)));
            await WriteFileAsync(entries, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UpdateStatusAsync(Guid errorId, string status, CancellationToken cancellationToken = default)
    {
        // Checked before waiting on the gate. An unknown errorId throws InvalidOperationException
        // and writes nothing.
        if (!ValidStatuses.Contains(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Situação de erro inválida.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = await ReadFileAsync(cancellationToken);
            var target = entries.FirstOrDefault(entry => entry.Id == errorId)
                ?? throw new InvalidOperationException("O erro não foi encontrado no registro local.");
            target.Status = status;
            await WriteFileAsync(entries, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Exclui, seletivamente, apenas as ocorrências informadas.</summary>
    public async Task<int> RemoveAsync(IReadOnlyCollection<Guid> errorIds, CancellationToken cancellationToken = default)
    {
        if (errorIds.Count == 0)
        {
            return 0;
        }

        // Ids that are not in the file are ignored; the result counts only entries actually
        // removed.
        var ids = errorIds.ToHashSet();
        return await RewriteAsync(entries => entries.Where(entry => !ids.Contains(entry.Id)).ToList(), cancellationToken);
    }

    /// <summary>Limpa, opcionalmente preservando as ocorrências registradas nos últimos N dias.</summary>
    public async Task<int> ClearAsync(int? keepDays, CancellationToken cancellationToken = default)
    {
        // Null clears everything; 0, negative values and values over 3650 throw. With keepDays 7,
        // entries whose TimestampUtc is at or after now minus 7 days are kept.
        if (keepDays is < 1 or > 3650)
        {
            throw new ArgumentOutOfRangeException(nameof(keepDays), "Informe de 1 a 3650 dias.");
        }

        // The cutoff is taken before waiting on the gate.
        DateTime? cutoffUtc = keepDays is null ? null : DateTime.UtcNow.AddDays(-keepDays.Value);
        return await RewriteAsync(
            entries => cutoffUtc is null ? [] : entries.Where(entry => entry.TimestampUtc >= cutoffUtc.Value).ToList(),
            cancellationToken);
    }

    private async Task<int> RewriteAsync(Func<List<SystemErrorRecord>, List<SystemErrorRecord>> retain, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A missing log returns 0 without creating a file.
            if (!File.Exists(_logPath))
            {
                return 0;
            }

            var entries = await ReadFileAsync(cancellationToken);
            var retained = retain(entries);
            var removed = entries.Count - retained.Count;
            // When nothing is dropped, the file is left as it is.
            if (removed == 0)
            {
                return 0;
            }

            // An empty result deletes the file instead of writing "[]"; ReadFileAsync then reports
            // no entries.
            if (retained.Count == 0)
            {
                File.Delete(_logPath);
            }
            else
            {
                await WriteFileAsync(retained, cancellationToken);
            }

            return removed;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<SystemErrorRecord>> ReadFileAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as empty. Malformed or null JSON throws InvalidDataException, which
        // stops the caller before any write.
        if (!File.Exists(_logPath))
        {
            return [];
        }

        try
        {
            await using var stream = File.OpenRead(_logPath);
            return await JsonSerializer.DeserializeAsync<List<SystemErrorRecord>>(stream, BackupPathLayout.JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("O arquivo de erros contém JSON nulo: " + _logPath);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("O arquivo de erros está corrompido e não foi alterado: " + _logPath, exception);
        }
    }

    private async Task WriteFileAsync(List<SystemErrorRecord> entries, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath) ?? throw new InvalidOperationException("O caminho do log de erros é inválido."));
        var temporaryPath = $"{_logPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // Each write sorts a copy newest first; the caller's list keeps its order.
                await JsonSerializer.SerializeAsync(
                    stream,
                    entries.OrderByDescending(entry => entry.TimestampUtc).ToArray(),
                    BackupPathLayout.JsonOptions,
                    cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // Replaces the log in one step; the finally block deletes the temporary file only if a
            // step failed.
            File.Move(temporaryPath, _logPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

}
