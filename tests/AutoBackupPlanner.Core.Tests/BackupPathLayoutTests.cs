/*
 * BackupPathLayout: source folder names, the manifest's legacy name, moving the legacy data folder
 * and recording the FTP outcome in a run's manifest.
 */
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Tests;

public sealed class BackupPathLayoutTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own temporary folder, removed
    /// by Dispose.
    /// </summary>
    private readonly TempDirectory _temp = new();

    [Fact]
    public void Source_folder_names_are_numbered_and_safe()
    {
        // The trailing separator is ignored, and index 0 becomes the prefix "01".
        Assert.Equal("01_Fotos", BackupPathLayout.GetSourceFolderName(0, new BackupSource { Path = "/data/Fotos/", Kind = BackupSourceKind.Directory }));
        // A file source is named without its extension, and index 11 becomes "12".
        Assert.Equal("12_report", BackupPathLayout.GetSourceFolderName(11, new BackupSource { Path = "/data/report.pdf", Kind = BackupSourceKind.File }));
        // Index 99 grows past two digits to "100". ".pdf" has no name left without its extension,
        // so the fallback "Arquivo" is used.
        Assert.Equal("100_Arquivo", BackupPathLayout.GetSourceFolderName(99, new BackupSource { Path = "/data/.pdf", Kind = BackupSourceKind.File }));
    }

    [Fact]
    public async Task Legacy_manifest_name_is_kept_and_ftp_status_needs_a_manifest()
    {
        var legacyRun = _temp.Combine("legacy");
        var newRun = _temp.Combine("new");
        _temp.WriteFile($"legacy/{BackupPathLayout.LegacyManifestFileName}",
            $$"""{"applicationId":"{{BackupPathLayout.LegacyApplicationId}}","status":"Success"}""");
        Directory.CreateDirectory(newRun);
        var uploadedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        await BackupPathLayout.UpdateFtpStatusAsync(legacyRun, uploadedAt, "/remote/legacy", null);
        // A folder with no manifest is rejected, and nothing is created in it, as the last
        // assertion checks.
        await Assert.ThrowsAsync<InvalidDataException>(() => BackupPathLayout.UpdateFtpStatusAsync(newRun, null, null, "falhou"));
        var manifest = await BackupPathLayout.TryReadManifestAsync(legacyRun);

        // GetManifestPath returns the legacy name when that file exists and the current name
        // otherwise.
        Assert.Equal(Path.Combine(legacyRun, BackupPathLayout.LegacyManifestFileName), BackupPathLayout.GetManifestPath(legacyRun));
        Assert.Equal(Path.Combine(newRun, BackupPathLayout.ManifestFileName), BackupPathLayout.GetManifestPath(newRun));
        // After the update the stored id must be accepted by IsApplicationId, and the status
        // written before stays Success.
        Assert.True(BackupPathLayout.IsApplicationId(manifest!.ApplicationId));
        Assert.Equal((uploadedAt, "/remote/legacy", BackupExecutionStatus.Success), (manifest.FtpUploadedAtUtc, manifest.FtpRemotePath, manifest.Status));
        Assert.Empty(Directory.GetFiles(newRun));
    }

    [Fact]
    public void Legacy_data_folder_moves_once_and_its_empty_parent_goes_with_it()
    {
        var legacy = _temp.Combine("ObtaZo", "AutoBackup");
        var current = _temp.Combine("EvdeNix", "AutoBackupPlanner");
        _temp.WriteFile("ObtaZo/AutoBackup/settings.json", "{}");

        // The first move returns true, and the parent folder it leaves empty is removed as well.
        Assert.True(BackupPathLayout.MigrateLegacyDataDirectory(legacy, current));
        Assert.False(Directory.Exists(_temp.Combine("ObtaZo")));
        // With the current folder already present, a recreated legacy folder is neither moved nor
        // merged. Both folders keep their own content.
        _temp.WriteFile("ObtaZo/AutoBackup/settings.json", "{\"new\":1}");
        Assert.False(BackupPathLayout.MigrateLegacyDataDirectory(legacy, current));

        Assert.Equal("{}", File.ReadAllText(Path.Combine(current, "settings.json")));
        Assert.True(File.Exists(Path.Combine(legacy, "settings.json")));
    }

    public void Dispose() => _temp.Dispose();
}
