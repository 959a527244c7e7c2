/*
 * The activity log (JsonLogStore) and the system-error log (SystemErrorLogStore).
 */
using System.Text.Json;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class LogStoreTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    [Fact]
    public async Task Log_store_keeps_daily_files_reads_newest_first_removes_clears_and_exports()
    {
        var store = new JsonLogStore(_temp.Combine("logs"));
        var old = Entry(DateTime.UtcNow.AddDays(-40), "old");
        var yesterday = Entry(DateTime.UtcNow.AddDays(-1), "yesterday");
        var today = Entry(DateTime.UtcNow, "today");
        foreach (var entry in new[] { yesterday, old, today }) await store.WriteAsync(entry);

        var files = Directory.GetFiles(_temp.Combine("logs")).Select(Path.GetFileName).Order().ToArray();
        var all = await store.ReadAllAsync();
        await store.ExportJsonAsync(_temp.Combine("export.json"));
        var exported = JsonSerializer.Deserialize<BackupLogEntry[]>(File.ReadAllText(_temp.Combine("export.json")), BackupPathLayout.JsonOptions)!;
        await store.RemoveAsync([yesterday.Id]);
        var afterRemove = await store.ReadAllAsync();
        var keptRemoved = await store.ClearAsync(30);
        var afterKeep = await store.ReadAllAsync();
        var clearedRemoved = await store.ClearAsync(null);

        Assert.Equal(3, files.Length);
        Assert.Equal($"backup-log-{today.TimestampUtc:yyyy-MM-dd}.json", files[^1]);
        Assert.Equal(["today", "yesterday", "old"], all.Select(entry => entry.Event).ToArray());
        Assert.Equal(["today", "yesterday", "old"], exported.Select(entry => entry.Event).ToArray());
        Assert.Equal(["today", "old"], afterRemove.Select(entry => entry.Event).ToArray());
        Assert.Equal(1, keptRemoved);
        Assert.Equal(["today"], afterKeep.Select(entry => entry.Event).ToArray());
        Assert.Equal(1, clearedRemoved);
        Assert.Empty(Directory.GetFiles(_temp.Combine("logs")));
    }

    [Fact]
    public async Task A_damaged_log_file_stops_reads_and_changes_and_is_left_untouched()
    {
        var store = new JsonLogStore(_temp.Combine("logs"));
        var damaged = _temp.WriteFile($"logs/backup-log-{DateTime.UtcNow:yyyy-MM-dd}.json", "[{ broken");

        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadAllAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => store.WriteAsync(Entry(DateTime.UtcNow, "new")));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ClearAsync(null));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.ClearAsync(0));

        Assert.Equal("[{ broken", File.ReadAllText(damaged));
    }

    [Fact]
    public async Task Error_store_imports_legacy_once_changes_status_removes_and_clears()
    {
        var store = new SystemErrorLogStore(_temp.Combine("logs"));
        var first = new SystemErrorRecord { Event = "a", Message = "first", TimestampUtc = DateTime.UtcNow.AddDays(-10) };
        var second = new SystemErrorRecord { Event = "b", Message = "second" };
        var third = new SystemErrorRecord { Event = "c", Message = "third" };
        await store.WriteAsync(first);

        await store.ImportLegacyAsync([first, second, second]);
        var imported = await store.ReadAllAsync();
        await store.UpdateStatusAsync(second.Id, SystemErrorLogStore.FixedStatus);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.UpdateStatusAsync(second.Id, "aberto"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpdateStatusAsync(Guid.NewGuid(), SystemErrorLogStore.OpenStatus));
        var updated = await store.ReadAllAsync();
        await store.WriteAsync(third);
        var removed = await store.RemoveAsync([third.Id, Guid.NewGuid()]);
        var kept = await store.ClearAsync(5);
        var remaining = await store.ReadAllAsync();
        var cleared = await store.ClearAsync(null);

        Assert.Equal(["second", "first"], imported.Select(error => error.Message).ToArray());
        Assert.Equal(SystemErrorLogStore.FixedStatus, updated.Single(error => error.Id == second.Id).Status);
        Assert.Equal(SystemErrorLogStore.OpenStatus, updated.Single(error => error.Id == first.Id).Status);
        Assert.Equal((1, 1), (removed, kept));
        Assert.Equal(second.Id, Assert.Single(remaining).Id);
        Assert.Equal(1, cleared);
        Assert.Empty(await store.ReadAllAsync());
    }

    private static BackupLogEntry Entry(DateTime timestampUtc, string name) =>
        new() { TimestampUtc = timestampUtc, Event = name, Message = name, Level = BackupLogLevel.Information };

    public void Dispose() => _temp.Dispose();
}
