/*
 * Runs in a destination through RetentionService: which folders count as runs, their size, and
 * removing them by age (after a backup and from the Runs page) or one by one.
 */
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class RetentionServiceTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly JsonLogStore _logs;
    private readonly RetentionService _retention;

    public RetentionServiceTests()
    {
        _logs = new JsonLogStore(_temp.Combine("logs"));
        _retention = new RetentionService(_logs);
        Directory.CreateDirectory(Destination);
    }

    private string Destination => _temp.Combine("backups");

    [Fact]
    public async Task Runs_are_folders_with_this_apps_manifest_newest_first_and_size_leaves_out_failed_and_cancelled()
    {
        var older = await MakeRunAsync("older", 3, BackupExecutionStatus.Success, bytes: 10);
        var newer = await MakeRunAsync("newer", 1, BackupExecutionStatus.Incomplete, bytes: 5);
        await MakeRunAsync("failed", 2, BackupExecutionStatus.Failed, bytes: 100);
        await MakeRunAsync("cancelled", 2, BackupExecutionStatus.Cancelled, bytes: 100);
        await MakeRunAsync("foreign", 1, BackupExecutionStatus.Success, applicationId: "Another.App");
        _temp.WriteFile("backups/plain/file.txt", "not a run");

        var runs = await _retention.GetRunsAsync(Destination);
        var size = await _retention.GetManagedBackupSizeAsync(Destination);

        Assert.Equal(["cancelled", "failed", "newer", "older"], runs.Select(run => run.FolderName).Order().ToArray());
        Assert.Equal(newer, runs[0].Id);
        Assert.Equal(older, runs[^1].Id);
        Assert.Equal(15 + ManifestBytes("older") + ManifestBytes("newer"), size);
    }

    [Fact]
    public async Task Clean_older_than_removes_only_old_finished_runs_and_logs_each()
    {
        await MakeRunAsync("old", 40, BackupExecutionStatus.Success);
        await MakeRunAsync("old-running", 40, BackupExecutionStatus.Running, finished: false);
        await MakeRunAsync("recent", 5, BackupExecutionStatus.Success);

        var removed = await _retention.CleanOlderThanAsync(Destination, 30);

        Assert.Equal([Path.Combine(Destination, "old")], removed);
        Assert.Equal(["old-running", "recent"], RemainingFolders());
        Assert.Contains(await _logs.ReadAllAsync(), entry => entry.Event == "retention.deleted" && entry.DestinationPath == removed[0]);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _retention.CleanOlderThanAsync(Destination, 0));
    }

    [Fact]
    public async Task Clean_up_counts_removed_bytes_reports_each_folder_and_ends_with_a_last_report()
    {
        await MakeRunAsync("old-a", 40, BackupExecutionStatus.Success, bytes: 7);
        await MakeRunAsync("old-b", 50, BackupExecutionStatus.Failed, bytes: 3);
        await MakeRunAsync("old-running", 40, BackupExecutionStatus.Running, finished: false);
        await MakeRunAsync("recent", 5, BackupExecutionStatus.Success);
        var reports = new List<RetentionCleanupProgress>();
        var expectedBytes = 10 + ManifestBytes("old-a") + ManifestBytes("old-b");

        var result = await _retention.CleanUpAsync(Destination, 30, new SynchronousProgress(reports.Add));

        Assert.Equal(2, result.RemovedCount);
        Assert.Equal(expectedBytes, result.RemovedBytes);
        Assert.Empty(result.Errors);
        Assert.Equal(["old-running", "recent"], RemainingFolders());
        Assert.Equal([("old-a", 0), ("old-b", 1)], reports.SkipLast(1).Select(report => (report.CurrentFolder!, report.Processed)).ToArray());
        Assert.Equal(new RetentionCleanupProgress(2, 2, null), reports[^1]);
        Assert.Equal(2, (await _logs.ReadAllAsync()).Count(entry => entry.Event == "retention.deleted"));
    }

    [Fact]
    public async Task Delete_run_removes_it_by_id_and_refuses_a_run_still_running()
    {
        var finished = await MakeRunAsync("finished", 1, BackupExecutionStatus.Success);
        var running = await MakeRunAsync("running", 1, BackupExecutionStatus.Running, finished: false);

        var deleted = await _retention.DeleteRunAsync(Destination, finished);
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => _retention.DeleteRunAsync(Destination, running));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => _retention.DeleteRunAsync(Destination, finished));

        Assert.Equal("finished", deleted.FolderName);
        Assert.False(Directory.Exists(deleted.DestinationPath));
        Assert.True(Directory.Exists(Path.Combine(Destination, "running")));
        Assert.Contains("em andamento", refusal.Message);
        Assert.Contains("não foi encontrada", missing.Message);
        Assert.Contains(await _logs.ReadAllAsync(), entry => entry.Event == "run.deleted" && entry.RunId == finished);
    }

    private async Task<Guid> MakeRunAsync(string name, int daysAgo, BackupExecutionStatus status, long bytes = 1,
        bool finished = true, string applicationId = BackupPathLayout.ApplicationId)
    {
        var directory = Path.Combine(Destination, name);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, "data.bin"), new byte[bytes]);
        var createdAt = DateTime.UtcNow.AddDays(-daysAgo);
        var manifest = new BackupManifest
        {
            ApplicationId = applicationId,
            RunId = Guid.NewGuid(),
            CreatedAtUtc = createdAt,
            FinishedAtUtc = finished ? createdAt.AddMinutes(1) : null,
            Status = status
        };
        await BackupPathLayout.WriteManifestAsync(directory, manifest);
        return manifest.RunId;
    }

    private long ManifestBytes(string name) =>
        new FileInfo(Path.Combine(Destination, name, BackupPathLayout.ManifestFileName)).Length;

    private string[] RemainingFolders() =>
        Directory.GetDirectories(Destination).Select(path => Path.GetFileName(path)).Order().ToArray();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Records reports as they are made, unlike Progress&lt;T&gt;, which posts them later.
    /// </summary>
    private sealed class SynchronousProgress(Action<RetentionCleanupProgress> report) : IProgress<RetentionCleanupProgress>
    {
        public void Report(RetentionCleanupProgress value) => report(value);
    }
}
