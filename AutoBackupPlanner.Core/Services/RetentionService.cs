/*
 * Treats as backup runs the direct subfolders of a destination that hold a manifest with this
 * app's id, and builds a BackupRun from each manifest. The size total and both deletion paths
 * start from that list and skip reparse points. Before a recursive delete, the code checks again
 * that the folder is a direct child of the normalized destination. Each deletion is then recorded
 * through the shared JsonLogStore. CleanUpAsync, used from the Runs page, removes the same runs as
 * CleanOlderThanAsync but collects the folders it cannot delete and reports its progress.
 */
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>
/// What CleanUpAsync removed: the number of run folders, their size and one message per folder
/// that could not be deleted.
/// </summary>
public sealed record RetentionCleanupResult(int RemovedCount, long RemovedBytes, IReadOnlyList<string> Errors);

/// <summary>
/// Processed runs out of Total; CurrentFolder is null on the last report, when the cleanup ends.
/// </summary>
public sealed record RetentionCleanupProgress(int Processed, int Total, string? CurrentFolder);

/// <summary>Limpa por idade apenas pastas com manifesto do aplicativo no caminho do usuário.</summary>
public sealed class RetentionService
{
    private readonly JsonLogStore _logs;

    public RetentionService(JsonLogStore logs)
    {
        _logs = logs;
    }

    public async Task<IReadOnlyList<BackupRun>> GetRunsAsync(string destinationPath,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(destinationPath)) return Array.Empty<BackupRun>();
        var runs = new List<BackupRun>();
        foreach (var directory in Directory.EnumerateDirectories(destinationPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Junctions and symbolic links are skipped, so a link inside the destination never
            // brings an outside folder in as a run.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
            var manifest = await BackupPathLayout.TryReadManifestAsync(directory, cancellationToken);
            // Folders with no readable manifest or with another application id are ignored, which
            // keeps unrelated folders out of the size total and out of cleanup.
            if (manifest is null || !BackupPathLayout.IsApplicationId(manifest.ApplicationId)) continue;
            runs.Add(ToRun(directory, manifest));
        }
        return runs.OrderByDescending(run => run.StartedAtUtc).ToArray();
    }

    public async Task<long> GetManagedBackupSizeAsync(string destinationPath,
        CancellationToken cancellationToken = default)
    {
        var runs = await GetRunsAsync(destinationPath, cancellationToken);
        long total = 0;
        foreach (var run in runs)
        {
            // Failed and cancelled runs are left out of the total, even though GetRunsAsync still
            // lists their folders as runs.
            if (run.Status is BackupExecutionStatus.Failed or BackupExecutionStatus.Cancelled) continue;
            total = checked(total + GetDirectorySize(run.DestinationPath, cancellationToken));
        }
        return total;
    }

    private static long GetDirectorySize(string runDirectory, CancellationToken cancellationToken)
    {
        long total = 0;
        // Walks the tree with an explicit stack instead of recursion, pushing only subfolders
        // that are not reparse points.
        var stack = new Stack<string>();
        stack.Push(runDirectory);
        while (stack.TryPop(out var directory))
        {
            foreach (var child in Directory.EnumerateDirectories(directory))
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                    stack.Push(child);
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                // The checked addition throws OverflowException if the total exceeds a long,
                // instead of wrapping to a negative value.
                total = checked(total + new FileInfo(file).Length);
            }
        }
        return total;
    }

    /// <summary>Remove somente filhos diretos cujo manifesto confirma o Guid da execução.</summary>
    public async Task<IReadOnlyList<string>> CleanOlderThanAsync(string destinationPath, int retentionDays,
        CancellationToken cancellationToken = default)
    {
        var (destinationRoot, runs) = await GetExpiredRunsAsync(destinationPath, retentionDays, cancellationToken);
        var removed = new List<string>();
        foreach (var run in runs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await IsConfirmedRunAsync(destinationRoot, run, cancellationToken)) continue;

            Directory.Delete(run.DestinationPath, true);
            removed.Add(run.DestinationPath);
            await LogRetentionDeletedAsync(run, retentionDays, cancellationToken);
        }

        return removed;
    }

    /// <summary>
    /// Cleans like CleanOlderThanAsync, but a folder that cannot be deleted (in use) goes into
    /// Errors and the others go on. Reports once per folder, then once with no folder at the end.
    /// </summary>
    public async Task<RetentionCleanupResult> CleanUpAsync(string destinationPath, int retentionDays,
        IProgress<RetentionCleanupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var (destinationRoot, runs) = await GetExpiredRunsAsync(destinationPath, retentionDays, cancellationToken);
        var removedCount = 0;
        long removedBytes = 0;
        var errors = new List<string>();
        for (var index = 0; index < runs.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var run = runs[index];
            progress?.Report(new RetentionCleanupProgress(index, runs.Count, run.FolderName));
            if (!await IsConfirmedRunAsync(destinationRoot, run, cancellationToken)) continue;

            var bytes = GetDirectorySize(run.DestinationPath, cancellationToken);
            try
            {
                Directory.Delete(run.DestinationPath, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                errors.Add($"{run.FolderName}: {exception.Message}");
                continue;
            }
            removedCount++;
            removedBytes += bytes;
            await LogRetentionDeletedAsync(run, retentionDays, cancellationToken);
        }

        progress?.Report(new RetentionCleanupProgress(runs.Count, runs.Count, null));
        return new RetentionCleanupResult(removedCount, removedBytes, errors);
    }

    private async Task<(string DestinationRoot, IReadOnlyList<BackupRun> Runs)> GetExpiredRunsAsync(string destinationPath,
        int retentionDays, CancellationToken cancellationToken)
    {
        if (retentionDays is < 1 or > 3650)
            throw new ArgumentOutOfRangeException(nameof(retentionDays), "A retenção deve estar entre 1 e 3650 dias.");
        if (!Directory.Exists(destinationPath))
            throw new DirectoryNotFoundException($"O destino não está acessível: {destinationPath}");

        // Turning the path into a full path without a trailing separator gives the exact form that
        // EnsureManagedDirectChild compares parents against.
        var destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath));
        var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);

        // Only runs that have a finish time, are not marked Running and started before the cutoff
        // qualify. For example, with 30 days at noon today, runs started before noon 30 days ago
        // are selected.
        var runs = (await GetRunsAsync(destinationRoot, cancellationToken)).Where(run =>
            run.FinishedAtUtc is not null && run.Status != BackupExecutionStatus.Running && run.StartedAtUtc < cutoffUtc);
        return (destinationRoot, runs.ToArray());
    }

    private static async Task<bool> IsConfirmedRunAsync(string destinationRoot, BackupRun run, CancellationToken cancellationToken)
    {
        EnsureManagedDirectChild(destinationRoot, run.DestinationPath);

        // The manifest is read again just before deleting, and the folder is skipped unless it
        // still names this run's id.
        var manifest = await BackupPathLayout.TryReadManifestAsync(run.DestinationPath, cancellationToken);
        return manifest is not null && BackupPathLayout.IsApplicationId(manifest.ApplicationId) &&
               manifest.RunId == run.Id;
    }

    private Task LogRetentionDeletedAsync(BackupRun run, int retentionDays, CancellationToken cancellationToken) =>
        _logs.WriteAsync(new BackupLogEntry
        {
            Level = BackupLogLevel.Success,
            Event = "retention.deleted",
            Message = $"Backup antigo removido pela retenção de {retentionDays} dias.",
            DestinationPath = run.DestinationPath
        }, cancellationToken);

    /// <summary>Exclui uma execução finalizada do destino local, sempre como filha direta do destino.</summary>
    public async Task<BackupRun> DeleteRunAsync(string destinationPath, Guid runId,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(destinationPath))
            throw new DirectoryNotFoundException($"O destino não está acessível: {destinationPath}");

        var destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath));
        // The run must be found by its manifest id among the current runs; if two folders carry
        // the same id, the newest one is taken.
        var run = (await GetRunsAsync(destinationRoot, cancellationToken)).FirstOrDefault(item => item.Id == runId)
                  ?? throw new InvalidOperationException("A execução não foi encontrada no destino do backup.");
        // Only a run that is Running with no finish time is refused; a Running run that has a
        // finish time can still be deleted.
        if (run.Status == BackupExecutionStatus.Running && run.FinishedAtUtc is null)
            throw new InvalidOperationException("A execução ainda está em andamento e não pode ser excluída.");

        EnsureManagedDirectChild(destinationRoot, run.DestinationPath);
        Directory.Delete(run.DestinationPath, true);
        await _logs.WriteAsync(new BackupLogEntry
        {
            RunId = run.Id,
            Level = BackupLogLevel.Success,
            Event = "run.deleted",
            Message = $"Execução excluída pelo usuário: {run.FolderName}.",
            DestinationPath = run.DestinationPath
        }, cancellationToken);
        return run;
    }

    private static void EnsureManagedDirectChild(string destinationRoot, string runDirectory)
    {
        // For example, with root D:\Backups, the folder D:\Backups\run-a passes, while
        // D:\Backups\x\run-a or a folder elsewhere throws. The parent comparison ignores case.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runDirectory));
        var parent = Path.GetDirectoryName(full);
        if (!string.Equals(parent is null ? null : Path.TrimEndingDirectorySeparator(parent),
                destinationRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A limpeza foi bloqueada: a pasta não é filha direta do destino.");
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("A limpeza foi bloqueada em uma pasta de junção/simbolicamente vinculada.");
    }

    /// <summary>
    /// The run's start time is the manifest's CreatedAtUtc, which both the newest-first sort and
    /// the retention cutoff use.
    /// </summary>
    private static BackupRun ToRun(string directory, BackupManifest manifest) =>
        new()
        {
            Id = manifest.RunId,
            FolderName = Path.GetFileName(directory),
            DestinationPath = directory,
            StartedAtUtc = manifest.CreatedAtUtc,
            FinishedAtUtc = manifest.FinishedAtUtc,
            Status = manifest.Status,
            FilesCopied = manifest.FilesCopied,
            BytesCopied = manifest.BytesCopied,
            Sources = manifest.Sources,
            Errors = manifest.Errors,
            FtpUploadedAtUtc = manifest.FtpUploadedAtUtc,
            FtpRemotePath = manifest.FtpRemotePath,
            FtpError = manifest.FtpError
        };
}
