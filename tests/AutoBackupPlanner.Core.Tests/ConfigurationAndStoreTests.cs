/*
 * The configuration backup (export, import and its rejections) and the settings, profile and
 * support-info stores.
 */
using System.Text.Json.Nodes;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class ConfigurationAndStoreTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// One service is shared by all the tests, so it must hold no state between calls.
    /// </summary>
    private readonly ConfigurationBackupService _backups = new();

    [Fact]
    public async Task Configuration_backup_exports_settings_and_profile_and_imports_them_back()
    {
        var path = _temp.Combine("export", "config.json");
        // Non-default values are used, so the round trip shows each one survived export and
        // import.
        var settings = new BackupSettings
        {
            Sources = [new BackupSource { Path = "/data/photos", Kind = BackupSourceKind.Directory }],
            DestinationPath = "/backups",
            IntervalHours = 4,
            Theme = AppTheme.Light,
            Ftp = { Host = "ftp.local", Port = 2121, Encryption = FtpEncryption.None }
        };
        var profile = new UserProfile { PersonType = ProfilePersonType.LegalEntity, TradeName = "Loja", Email = "a@b.example" };
        // A fixed UTC instant, so CreatedAtUtc can be compared exactly.
        var createdAt = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

        await _backups.ExportAsync(path, settings, profile, createdAt);
        var imported = await _backups.ImportAsync(path);

        Assert.Equal((ConfigurationBackup.ExpectedFormat, createdAt), (imported.Format, imported.CreatedAtUtc));
        Assert.Equal("/data/photos", Assert.Single(imported.Settings.Sources).Path);
        Assert.Equal((4, AppTheme.Light, 2121, FtpEncryption.None),
            (imported.Settings.IntervalHours, imported.Settings.Theme, imported.Settings.Ftp.Port, imported.Settings.Ftp.Encryption));
        // For a legal entity the display name comes from TradeName.
        Assert.Equal("Loja", imported.Profile.DisplayName);
    }

    [Fact]
    public async Task Configuration_import_rejects_empty_foreign_and_invalid_backups()
    {
        var valid = _temp.Combine("valid.json");
        // A valid export is the base, and each rejected case changes a single field of it.
        await _backups.ExportAsync(valid, new BackupSettings(), new UserProfile(), DateTimeOffset.UtcNow);

        // A null change writes an empty file; otherwise the changed JSON is written. The GUID
        // names keep the cases from overwriting each other, and the rejection message is returned.
        async Task<string> Rejected(Action<JsonNode>? change)
        {
            var path = _temp.Combine(Guid.NewGuid() + ".json");
            var node = JsonNode.Parse(File.ReadAllText(valid))!;
            change?.Invoke(node);
            File.WriteAllText(path, change is null ? string.Empty : node.ToJsonString());
            return (await Assert.ThrowsAsync<InvalidDataException>(() => _backups.ImportAsync(path))).Message;
        }

        Assert.Contains("vazio", await Rejected(null));
        Assert.Contains("não é um backup válido", await Rejected(node => node["format"] = "Outro programa"));
        // A schema version the importer does not accept is rejected like a foreign format.
        Assert.Contains("não é um backup válido", await Rejected(node => node["schemaVersion"] = 3));
        // A colour with five hex digits is invalid; the property names in the file are camelCase.
        Assert.Contains("cor inválida", await Rejected(node => node["settings"]!["lightColors"]!["protectedSpaceOkColor"] = "#12345"));
        // Port 0 fails the FTP validation.
        Assert.Contains("FTP", await Rejected(node => node["settings"]!["ftp"]!["port"] = 0));
        Assert.Contains("perfil", await Rejected(node => node["profile"]!["email"] = "não é email"));
    }

    [Fact]
    public async Task Settings_store_gives_defaults_round_trips_and_moves_legacy_flat_colours_into_the_dark_palette()
    {
        var path = _temp.Combine("data", "settings.json");
        // The file does not exist yet, so the first load must fall back to defaults.
        var store = new SettingsStore(path);

        var defaults = await store.LoadAsync();
        // The defaults are a 6-hour interval, 30 retention days and the dark theme.
        Assert.Equal((6, 30, AppTheme.Dark), (defaults.IntervalHours, defaults.RetentionDays, defaults.Theme));
        defaults.RetentionDays = 12;
        await store.SaveAsync(defaults);
        var saved = await store.LoadAsync();
        // An old flat file: a top-level colour, with the light palette and FTP block set to null.
        File.WriteAllText(path, """{"protectedSpaceOkColor":"#010203","lightColors":null,"ftp":null}""");
        var legacy = await store.LoadAsync();

        Assert.Equal(12, saved.RetentionDays);
        // The flat colour moves into the dark palette and the flat property is cleared. The null
        // light palette becomes LightDefaults, and the null FTP block gets defaults with "/" as
        // the remote folder.
        Assert.Equal("#010203", legacy.DarkColors.ProtectedSpaceOkColor);
        Assert.Null(legacy.ProtectedSpaceOkColor);
        Assert.Equal(ThemeColors.LightDefaults().ProtectedSpaceOkColor, legacy.LightColors.ProtectedSpaceOkColor);
        Assert.Equal("/", legacy.Ftp.RemoteDirectory);
    }

    [Fact]
    public async Task Profile_and_support_info_stores_give_defaults_and_read_what_was_saved()
    {
        var profiles = new ProfileStore(_temp.Combine("data", "profile.json"));
        var infoPath = _temp.Combine("support.json");
        // Both loads run before any file exists and must give empty values, not throw.
        var emptyProfile = await profiles.LoadAsync();
        var emptyInfo = await new PlannerInfoStore(infoPath).LoadAsync();
        // Both names are set, so the display name shows SocialName taking precedence over
        // FullName.
        await profiles.SaveAsync(new UserProfile { SocialName = "Ana", FullName = "Ana Souza" });
        // Only Monday is true, and the donation block is null.
        File.WriteAllText(infoPath, """{"support":{"name":"Suporte","monday":true},"donation":null}""");

        var profile = await profiles.LoadAsync();
        var info = await new PlannerInfoStore(infoPath).LoadAsync();

        Assert.Equal(string.Empty, emptyProfile.DisplayName);
        Assert.Equal(string.Empty, emptyInfo.Support.Name);
        Assert.Equal("Ana", profile.DisplayName);
        Assert.Equal("Suporte", info.Support.Name);
        // The hours come from defaults, since the file gives none. Tuesday to Friday are false and
        // left out, while the weekend is reported as closed.
        Assert.Equal("Segunda: 09:00 às 18:00; Sábado e domingo: FECHADO", info.Support.GetAvailabilityDescription());
        // A null donation block is replaced by defaults with an empty Pix key.
        Assert.Equal(string.Empty, info.Donation.PixKey);
    }

    public void Dispose() => _temp.Dispose();
}
