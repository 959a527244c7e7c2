/*
 * A backup run through BackupEngine: numbered source folders, copies, manifest and log entries,
 * and the outcome when a source disappears during the run.
 */
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class BackupEngineTests
{
    [Fact]
    public async Task Run_copies_file_and_nested_folder_into_numbered_subfolders_with_manifest_and_logs()
    {
        using var temp = new TempDirectory();
        // WriteFile's return value is used directly as the file source's path.
        var report = temp.WriteFile("input/report.pdf", "12345");
        temp.WriteFile("input/Docs/a.txt", "abc");
        temp.WriteFile("input/Docs/sub/b.txt", "defg");
        // A folder with no files, to check that the run recreates it even though nothing is copied
        // into it.
        Directory.CreateDirectory(temp.Combine("input", "Docs", "empty"));
        var logs = new JsonLogStore(temp.Combine("logs"));
        // The file source comes first and the folder second, which gives the prefixes 01 and 02
        // checked below.
        var settings = Settings(temp, new BackupSource { Path = report, Kind = BackupSourceKind.File },
            new BackupSource { Path = temp.Combine("input", "Docs"), Kind = BackupSourceKind.Directory });

        var run = await new BackupEngine(logs).ExecuteAsync(settings);

        Assert.Equal(BackupExecutionStatus.Success, run.Status);
        // Three files: report.pdf (5 bytes), a.txt (3) and b.txt (4) make 12 bytes. The contents
        // are ASCII, so each character is one byte.
        Assert.Equal(3, run.FilesCopied);
        Assert.Equal(12, run.BytesCopied);
        var runDirectory = Path.Combine(settings.DestinationPath, run.FolderName);
        // A file source gets its own folder, named by position and by the file name without its
        // extension.
        Assert.Equal("12345", File.ReadAllText(Path.Combine(runDirectory, "01_report", "report.pdf")));
        Assert.Equal("abc", File.ReadAllText(Path.Combine(runDirectory, "02_Docs", "a.txt")));
        Assert.Equal("defg", File.ReadAllText(Path.Combine(runDirectory, "02_Docs", "sub", "b.txt")));
        Assert.True(Directory.Exists(Path.Combine(runDirectory, "02_Docs", "empty")));
        // The manifest in the run folder must agree with the returned run on id, status and file
        // count.
        var manifest = await BackupPathLayout.TryReadManifestAsync(runDirectory);
        Assert.Equal(run.Id, manifest!.RunId);
        Assert.Equal(BackupExecutionStatus.Success, manifest.Status);
        Assert.Equal(3, manifest.FilesCopied);
        var entries = await logs.ReadAllAsync();
        Assert.Contains(entries, entry => entry.Event == "backup.started" && entry.RunId == run.Id);
        // Exactly one success entry is expected, and it must repeat the run's totals of 3 files
        // and 12 bytes.
        var finished = Assert.Single(entries, entry => entry.Event == "backup.success");
        Assert.Equal((3, 12L), (finished.Files, finished.Bytes));
    }

    [Fact]
    public async Task A_source_that_vanishes_gives_incomplete_after_a_copy_and_failed_before_any()
    {
        using var temp = new TempDirectory();
        var first = temp.WriteFile("input/first.txt", "1");
        var second = temp.WriteFile("input/second.txt", "2");
        var logs = new JsonLogStore(temp.Combine("logs"));
        // Two file sources in fixed order, so deleting one or the other decides whether a copy
        // happens before the loss.
        var sources = new[] { first, second }.Select(path => new BackupSource { Path = path, Kind = BackupSourceKind.File }).ToArray();

        // The second source is deleted once the run starts. The first is copied, so the run is
        // Incomplete with one file.
        var incomplete = await new BackupEngine(logs).ExecuteAsync(Settings(temp, sources), new DeleteOnStart(second));
        // The second file is recreated so the next run's validation, which happens before
        // backup.started, passes.
        File.WriteAllText(second, "2");
        // The first source is deleted before any copy. The test expects zero files and one error
        // even though the second source exists, so the run stops at the missing source.
        var failed = await new BackupEngine(logs).ExecuteAsync(Settings(temp, sources), new DeleteOnStart(first));

        Assert.Equal((BackupExecutionStatus.Incomplete, 1), (incomplete.Status, incomplete.FilesCopied));
        Assert.Equal((BackupExecutionStatus.Failed, 0), (failed.Status, failed.FilesCopied));
        Assert.Contains("não foi encontrado", Assert.Single(failed.Errors));
        // A failed run still writes its manifest, with the Failed status.
        var manifest = await BackupPathLayout.TryReadManifestAsync(Path.Combine(failed.DestinationPath, failed.FolderName));
        Assert.Equal(BackupExecutionStatus.Failed, manifest!.Status);
        // Both runs share one log store. The incomplete run must have logged backup.incomplete at
        // Error level.
        Assert.Contains(await logs.ReadAllAsync(), entry => entry.Event == "backup.incomplete" && entry.Level == BackupLogLevel.Error);
    }

    /// <summary>
    /// Every call builds fresh settings pointing at the same backups folder, and all other values
    /// stay at BackupSettings defaults.
    /// </summary>
    private static BackupSettings Settings(TempDirectory temp, params BackupSource[] sources) =>
        new() { Sources = [.. sources], DestinationPath = temp.Combine("backups") };

    /// <summary>
    /// Deletes a source when the run reports that it started, after validation has passed.
    /// </summary>
    private sealed class DeleteOnStart(string path) : IProgress<BackupLogEntry>
    {
        public void Report(BackupLogEntry value)
        {
            // Every other event is ignored. File.Delete does not throw for a file that is already
            // gone.
            if (value.Event == "backup.started") File.Delete(path);
        }
    }
}
