/*
 * Runs one backup pass. It validates the settings, creates a timestamped run folder under the
 * destination, copies each source into its own numbered subfolder, and records the outcome in a
 * manifest and a JSON log. ExecuteAsync owns the BackupRun counters, and the copy helpers add to
 * them as each file lands. LogAsync captures those counters in every log entry and forwards the
 * entry to the optional progress sink. Each file is copied to a .partial file, checked for a
 * change in size or write time, and then moved into place. Locked or changing files are retried
 * every five minutes until a 24-hour deadline per file.
 */
using System.IO;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>
/// Executa cópias aditivas e atualiza o manifesto e os logs da execução.
/// </summary>
public sealed class BackupEngine
{
    private readonly JsonLogStore logs;
    public static readonly TimeSpan LockedFileRetryInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The limit is measured from each file's first attempt, so a run with several locked files can
    /// wait up to a day for each of them.
    /// </summary>
    public static readonly TimeSpan LockedFileRetryLimit = TimeSpan.FromHours(24);

    public BackupEngine(JsonLogStore logs)
    {
        this.logs = logs;
    }

    /// <summary>
    /// Ordinary failures are recorded on the returned BackupRun; only cancellation is rethrown.
    /// Validation runs before any folder is created.
    /// </summary>
    public async Task<BackupRun> ExecuteAsync(BackupSettings settings, IProgress<BackupLogEntry>? progress = null, CancellationToken cancellationToken = default)
    {
        ValidateSettings(settings);
        var run = new BackupRun
        {
            DestinationPath = settings.DestinationPath,
            StartedAtUtc = DateTime.UtcNow,
            Sources = settings.Sources.Select(source => source.Path).ToList()
        };
        var manifest = new BackupManifest
        {
            RunId = run.Id,
            CreatedAtUtc = run.StartedAtUtc,
            Status = BackupExecutionStatus.Running,
            Sources = run.Sources
        };
        // The folder name uses local time, while the run and manifest timestamps use UTC.
        var folderName = BackupPathLayout.CreateRunFolderName(DateTime.Now, run.Id);
        run.FolderName = folderName;
        var runDirectory = Path.Combine(settings.DestinationPath, folderName);

        try
        {
            Directory.CreateDirectory(settings.DestinationPath);
            Directory.CreateDirectory(runDirectory);
            // The manifest is written with Running status before copying starts, so a process that
            // dies before the finally block leaves the folder marked Running.
            await BackupPathLayout.WriteManifestAsync(runDirectory, manifest, cancellationToken);
            await LogAsync(run, BackupLogLevel.Information, "backup.started", "A execução do backup foi iniciada.", null, runDirectory, progress, cancellationToken);
            // Sources are copied in settings order, and the loop index becomes the subfolder's
            // number prefix.
            for (var index = 0; index < settings.Sources.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = settings.Sources[index];
                var itemDirectory = Path.Combine(
                    runDirectory,
                    BackupPathLayout.GetSourceFolderName(index, source));
                Directory.CreateDirectory(itemDirectory);
                if (source.Kind == BackupSourceKind.File)
                {
                    var destination = Path.Combine(itemDirectory, Path.GetFileName(source.Path));
                    var bytes = await CopyWithRetryAsync(source.Path, destination, run, progress, cancellationToken);
                    run.FilesCopied++;
                    run.BytesCopied += bytes;
                }
                else
                {
                    await CopyDirectoryAsync(source.Path, itemDirectory, run, progress, cancellationToken);
                }
            }
            run.Status = BackupExecutionStatus.Success;
        }
        catch (OperationCanceledException)
        {
            // Status is set before rethrowing so that the finally block below records Cancelled.
            run.Status = BackupExecutionStatus.Cancelled;
            run.Errors.Add("A execução foi cancelada.");
            throw;
        }
        catch (Exception ex)
        {
            // Any other error stops the remaining sources. The run is Incomplete if at least one
            // file was copied and Failed otherwise, and it is returned rather than thrown.
            run.Status = run.FilesCopied > 0 ? BackupExecutionStatus.Incomplete : BackupExecutionStatus.Failed;
            run.Errors.Add(ex.Message);
        }
        finally
        {
            // Runs for success, failure and cancellation alike, copying the run's final totals and
            // errors into the manifest.
            run.FinishedAtUtc = DateTime.UtcNow;
            manifest.FinishedAtUtc = run.FinishedAtUtc;
            manifest.Status = run.Status;
            manifest.FilesCopied = run.FilesCopied;
            manifest.BytesCopied = run.BytesCopied;
            manifest.Errors = run.Errors;
            if (Directory.Exists(runDirectory))
            {
                try
                {
                    // CancellationToken.None lets a cancelled run still record its final state.
                    await BackupPathLayout.WriteManifestAsync(runDirectory, manifest, CancellationToken.None);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    run.Errors.Add("Não foi possível atualizar o manifesto: " + ex.Message);
                    // If the final manifest cannot be written, even a successful run becomes
                    // Incomplete, while the file on disk keeps its earlier content. A failed or
                    // cancelled run keeps its status.
                    if (run.Status == BackupExecutionStatus.Success) run.Status = BackupExecutionStatus.Incomplete;
                }
            }

            // Success logs as Information, Cancelled as Warning, and Failed or Incomplete as
            // Error. The event name becomes, for example, "backup.incomplete".
            var level = run.Status == BackupExecutionStatus.Success ? BackupLogLevel.Information : run.Status == BackupExecutionStatus.Cancelled ? BackupLogLevel.Warning : BackupLogLevel.Error;
            await LogAsync(run, level, "backup." + run.Status.ToString().ToLowerInvariant(), GetCompletionMessage(run), null, runDirectory, progress, CancellationToken.None);
        }
        return run;
    }
    public static void ValidateSettings(BackupSettings settings) => BackupSettingsValidator.Validate(settings);
    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion. Each subdirectory is created in
    /// the destination before its contents, so empty folders are reproduced too.
    /// </summary>
    private async Task CopyDirectoryAsync(string sourceDirectory, string destinationDirectory, BackupRun run, IProgress<BackupLogEntry>? progress, CancellationToken cancellationToken)
    {
        var pendingDirectories = new Stack<string>();
        pendingDirectories.Push(sourceDirectory);
        while (pendingDirectories.TryPop(out var currentDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var directory in Directory.EnumerateDirectories(currentDirectory))
            {
                // Reparse points such as symbolic links and junctions are skipped entirely, so
                // linked trees are neither copied nor followed into loops.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                Directory.CreateDirectory(Path.Combine(destinationDirectory, Path.GetRelativePath(sourceDirectory, directory)));
                pendingDirectories.Push(directory);
            }
            foreach (var sourceFile in Directory.EnumerateFiles(currentDirectory))
            {
                if ((File.GetAttributes(sourceFile) & FileAttributes.ReparsePoint) != 0) continue;
                // With source "D:\Docs" and file "D:\Docs\a\b.txt", the relative path "a\b.txt"
                // lands at itemDirectory\a\b.txt.
                var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
                var destinationFile = Path.Combine(destinationDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
                var bytes = await CopyWithRetryAsync(sourceFile, destinationFile, run, progress, cancellationToken);
                run.FilesCopied++; run.BytesCopied += bytes;
            }
        }
    }

    private async Task<long> CopyWithRetryAsync(
        string sourcePath,
        string destinationPath,
        BackupRun run,
        IProgress<BackupLogEntry>? progress,
        CancellationToken cancellationToken)
    {
        // The deadline is fixed once per file, before the first attempt.
        var retryDeadline = DateTime.UtcNow + LockedFileRetryLimit;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh temporary name on each attempt keeps CreateNew from colliding with leftovers
            // from an earlier attempt.
            var temporaryPath = $"{destinationPath}.{Guid.NewGuid():N}.partial";
            try
            {
                // Size and write time are captured before opening, so the check after the copy can
                // detect writes that happened during it.
                var sourceBefore = new FileInfo(sourcePath);
                sourceBefore.Refresh();
                if (!sourceBefore.Exists) throw new FileNotFoundException("O arquivo de origem não foi encontrado.", sourcePath);

                // Sharing read, write and delete lets the copy open files that other programs hold
                // open for writing; the check after the copy covers the changes this allows.
                await using (var input = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                await using (var output = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    await input.CopyToAsync(output, cancellationToken);
                    await output.FlushAsync(cancellationToken);
                }

                var sourceAfter = new FileInfo(sourcePath);
                sourceAfter.Refresh();
                // A vanished, resized or rewritten source raises SourceChangedException, which the
                // retry filter below treats like a lock.
                if (!sourceAfter.Exists ||
                    sourceAfter.Length != sourceBefore.Length ||
                    sourceAfter.LastWriteTimeUtc != sourceBefore.LastWriteTimeUtc)
                {
                    throw new SourceChangedException(sourcePath);
                }

                File.Move(temporaryPath, destinationPath, overwrite: true);
                // The copy takes the source's write time, and the returned length is from the
                // post-copy snapshot, which equals what was copied because it matched the earlier
                // one.
                File.SetLastWriteTimeUtc(destinationPath, sourceAfter.LastWriteTimeUtc);
                return sourceAfter.Length;
            }
            catch (IOException exception) when (IsSharingViolation(exception) || exception is SourceChangedException)
            {
                TryDelete(temporaryPath);
                // The deadline is checked only after a failed attempt. An attempt that fails once
                // 24 hours have passed raises this IOException, which ExecuteAsync records as
                // Incomplete or Failed.
                if (DateTime.UtcNow >= retryDeadline)
                {
                    throw new IOException("O arquivo permaneceu em uso ou alterado por mais de 24 horas: " + sourcePath, exception);
                }
                // Não entra na contagem de sucesso enquanto aguarda; os contadores
                // poderão refletir uma segunda tentativa bem-sucedida depois.
                await LogAsync(
                    run,
                    BackupLogLevel.Warning,
                    "file.retry",
                    "Arquivo em uso/alteração; nova tentativa em 5 minutos: " + sourcePath,
                    sourcePath,
                    destinationPath,
                    progress,
                    cancellationToken);
                // The delay honours cancellation, so cancelling during the wait raises
                // OperationCanceledException.
                await Task.Delay(LockedFileRetryInterval, cancellationToken);
            }
            catch
            {
                // Removes the partial file before rethrowing any other error.
                TryDelete(temporaryPath);
                throw;
            }
        }
    }

    private static bool IsSharingViolation(IOException exception)
    {
        const int sharingViolation = 32;
        const int lockViolation = 33;
        // For I/O errors the low 16 bits of HResult carry the Win32 error code, and the constants
        // compared here are 32 and 33.
        var error = exception.HResult & 0xFFFF;
        return error is sharingViolation or lockViolation;
    }

    /// <summary>
    /// Each entry carries the run's running file and byte totals at that moment. The entry is
    /// written to the store before it is reported, so a failed write means progress never sees it.
    /// </summary>
    private async Task LogAsync(BackupRun run, BackupLogLevel level, string eventName, string message, string? sourcePath, string? destinationPath, IProgress<BackupLogEntry>? progress, CancellationToken cancellationToken)
    {
        var entry = new BackupLogEntry
        {
            RunId = run.Id,
            Level = level,
            Event = eventName,
            Message = message,
            SourcePath = sourcePath,
            DestinationPath = destinationPath,
            Bytes = run.BytesCopied,
            Files = run.FilesCopied
        };
        await logs.WriteAsync(entry, cancellationToken);
        progress?.Report(entry);
    }
    private static string GetCompletionMessage(BackupRun run)
    {
        // Prints, for example, "Backup Incomplete: 3 arquivo(s), 1,024 bytes. " followed by the
        // errors joined by " | ". N0 follows the current culture, so the thousands separator
        // varies.
        return "Backup " + run.Status + ": " + run.FilesCopied + " arquivo(s), "
            + run.BytesCopied.ToString("N0") + " bytes. "
            + (run.Errors.Count == 0 ? string.Empty : string.Join(" | ", run.Errors));
    }

    /// <summary>
    /// A best-effort delete that swallows I/O and access errors, so cleanup never hides the
    /// exception that caused it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deriving from IOException lets the retry filter catch a changed source together with lock
    /// errors.
    /// </summary>
    private sealed class SourceChangedException : IOException
    {
        public SourceChangedException(string path) : base("O arquivo mudou durante a cópia: " + path) { }
    }
}
