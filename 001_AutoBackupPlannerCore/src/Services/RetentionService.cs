/*
 * Treats as backup runs the direct subfolders of a destination that hold a manifest with this
 * app's id, and builds a BackupRun from each manifest. The size total and both deletion paths
 * start from that list and skip reparse points. Before a recursive delete, the code checks again
 * that the folder is a direct child of the normalized destination. Each deletion is then recorded
 * through the shared JsonLogStore.
 */
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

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
            // Walks the tree with an explicit stack instead of recursion, pushing only subfolders
            // that are not reparse points.
            var stack = new Stack<string>();
            stack.Push(run.DestinationPath);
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
        }
        return total;
    }

    /// <summary>Remove somente filhos diretos cujo manifesto confirma o Guid da execução.</summary>
    public async Task<IReadOnlyList<string>> CleanOlderThanAsync(string destinationPath, int retentionDays,
        CancellationToken cancellationToken = default)
    {
        if (retentionDays is < 1 or > 3650)
            throw new ArgumentOutOfRangeException(nameof(retentionDays), "A retenção deve estar entre 1 e 3650 dias.");
        if (!Directory.Exists(destinationPath))
            throw new DirectoryNotFoundException($"O destino não está acessível: {destinationPath}");

        // Turning the path into a full path without a trailing separator gives the exact form that
        // EnsureManagedDirectChild compares parents against.
        var destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath));
        var cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
        var removed = new List<string>();

        // Only runs that have a finish time, are not marked Running and started before the cutoff
        // qualify. For example, with 30 days at noon today, runs started before noon 30 days ago
        // are selected.
        foreach (var run in (await GetRunsAsync(destinationRoot, cancellationToken)).Where(run =>
                     run.FinishedAtUtc is not null && run.Status != BackupExecutionStatus.Running && run.StartedAtUtc < cutoffUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureManagedDirectChild(destinationRoot, run.DestinationPath);

            // The manifest is read again just before deleting, and the folder is skipped unless it
            // still names this run's id.
            var manifest = await BackupPathLayout.TryReadManifestAsync(run.DestinationPath, cancellationToken);
            if (manifest is null || !BackupPathLayout.IsApplicationId(manifest.ApplicationId) ||
                manifest.RunId != run.Id)
                continue;

            Directory.Delete(run.DestinationPath, true);
            removed.Add(run.DestinationPath);
            await _logs.WriteAsync(new BackupLogEntry
            {
                Level = BackupLogLevel.Success,
                Event = "retention.deleted",
                Message = $"Backup antigo removido pela retenção de {retentionDays} dias.",
                DestinationPath = run.DestinationPath
            }, cancellationToken);
        }

        return removed;
    }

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
