/*
 * Resolves where the planner keeps its data folder, logs, profile and support file, names each run
 * folder and its numbered per-source subfolders, and reads and writes the JSON manifest kept
 * inside a run folder. GetDataDirectory checks the override first, then uses the legacy folder
 * only while the default one is absent. MigrateLegacyDataDirectory moves the legacy folder into
 * the default location so that later lookups land there. Manifest writes go through a temporary
 * file that then replaces the target, and UpdateFtpStatusAsync needs a readable manifest to exist
 * before it rewrites the FTP fields.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core;

/// <summary>
/// Define a estrutura de pastas para um diretório isolado por execução.
/// </summary>
public static class BackupPathLayout
{
    public const string ApplicationId = "EvdeNix.AutoBackupPlanner.v1";
    /// <summary>
    /// GetManifestPath chooses between this name and the legacy one, and IsApplicationId accepts
    /// both identifiers.
    /// </summary>
    public const string ManifestFileName = ".autobackup-planner.json";
    public const string LegacyApplicationId = "ObtaZo.AutoBackup.v1";
    public const string LegacyManifestFileName = ".welronix-backup.json";
    /// <summary>
    /// Reading and writing manifests both use these options, so property casing and enum-as-text
    /// must stay the same on both sides or existing manifests stop deserializing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// When this is set to non-whitespace text, it replaces the data directory, moves support.json
    /// beside it and turns migration into a no-op.
    /// </summary>
    public static string? DataDirectoryOverride { get; set; }
    /// <summary>
    /// The comparison is ordinal, so a case difference is rejected.
    /// </summary>
    public static bool IsApplicationId(string? applicationId) =>
        string.Equals(applicationId, ApplicationId, StringComparison.Ordinal) ||
        string.Equals(applicationId, LegacyApplicationId, StringComparison.Ordinal);

    public static string GetDataDirectory()
    {
        if (!string.IsNullOrWhiteSpace(DataDirectoryOverride))
            return DataDirectoryOverride;

        var current = GetDefaultDataDirectory();
        var legacy = GetLegacyDataDirectory();

        // Preserve data created before the company rename if the new folder has
        // not been created yet. Once EvdeNix exists, it is authoritative.
        return !Directory.Exists(current) && Directory.Exists(legacy)
            ? legacy
            : current;
    }

    private static string GetDefaultDataDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvdeNix",
            "AutoBackupPlanner");

    private static string GetLegacyDataDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObtaZo",
            "AutoBackup");

    /// <summary>
    /// Returns false without touching disk whenever an override is active.
    /// </summary>
    public static bool MigrateLegacyDataDirectory()
    {
        return string.IsNullOrWhiteSpace(DataDirectoryOverride) &&
               MigrateLegacyDataDirectory(GetLegacyDataDirectory(), GetDefaultDataDirectory());
    }

    public static bool MigrateLegacyDataDirectory(string legacyDirectory, string dataDirectory)
    {
        // Never merges: an existing target or a missing legacy folder leaves both untouched and
        // returns false.
        if (Directory.Exists(dataDirectory) || !Directory.Exists(legacyDirectory))
            return false;

        // Directory.Move needs the destination's parent to exist, so it is created first.
        var parent = Path.GetDirectoryName(dataDirectory);
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);

        Directory.Move(legacyDirectory, dataDirectory);

        var legacyParent = Path.GetDirectoryName(legacyDirectory);
        // The legacy parent folder is removed only when the move left it completely empty, so
        // anything else stored there is kept.
        if (!string.IsNullOrEmpty(legacyParent) &&
            Directory.Exists(legacyParent) &&
            !Directory.EnumerateFileSystemEntries(legacyParent).Any())
        {
            Directory.Delete(legacyParent);
        }

        return true;
    }

    public static string GetLogsDirectory() =>
        Path.Combine(GetDataDirectory(), "logs");

    public static string GetProfilePath() =>
        Path.Combine(GetDataDirectory(), "profile.json");

    public static string GetPlannerInfoPath()
    {
        if (!string.IsNullOrWhiteSpace(DataDirectoryOverride))
            return Path.Combine(DataDirectoryOverride, "support.json");

        // Without an override, support.json is read from the application's own folder, not from
        // the data directory.
        return Path.Combine(AppContext.BaseDirectory, "support.json");
    }

    public static string CreateRunFolderName(DateTime localNow, Guid runId) =>
        $"{localNow.ToString("dd_MM_yyyy__HHmmss", CultureInfo.InvariantCulture)}_{runId:N}";

    /// <summary>
    /// Index 0 with the directory source "C:\Data\Fotos" gives "01_Fotos", and index 11 with the
    /// file "report.pdf" gives "12_report". Invalid file-name characters become '_'. A name that is
    /// empty after trimming falls back to "Pasta" or "Arquivo", and the hundredth source gets the
    /// three-digit prefix "100".
    /// </summary>
    public static string GetSourceFolderName(int index, BackupSource source)
    {
        var name = source.Kind == BackupSourceKind.Directory
            ? new DirectoryInfo(source.Path).Name
            : Path.GetFileNameWithoutExtension(source.Path);
        var safe = string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();
        if (string.IsNullOrWhiteSpace(safe)) safe = source.Kind == BackupSourceKind.Directory ? "Pasta" : "Arquivo";
        return $"{index + 1:00}_{safe}";
    }

    public static string GetManifestPath(string backupDirectory)
    {
        var current = Path.Combine(backupDirectory, ManifestFileName);
        var legacy = Path.Combine(backupDirectory, LegacyManifestFileName);
        // The legacy name is returned only when it exists and the current one does not. New run
        // folders therefore always get the current name, while older runs keep updating their
        // legacy file.
        return File.Exists(current) || !File.Exists(legacy) ? current : legacy;
    }

    /// <summary>
    /// Returns null for a missing file, malformed JSON or an IOException. Other failures, such as
    /// denied access, still propagate.
    /// </summary>
    public static async Task<BackupManifest?> TryReadManifestAsync(string backupDirectory, CancellationToken cancellationToken = default)
    {
        var path = GetManifestPath(backupDirectory);
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<BackupManifest>(stream, JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static async Task WriteManifestAsync(string backupDirectory, BackupManifest manifest, CancellationToken cancellationToken = default)
    {
        var path = GetManifestPath(backupDirectory);
        // A unique temporary name opened with CreateNew and WriteThrough is flushed and then moved
        // over the target, so readers see either the old manifest or the complete new one.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        await using (var stream = new FileStream(
            temporaryPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, manifest, JsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static async Task UpdateFtpStatusAsync(
        string backupDirectory,
        DateTime? uploadedAtUtc,
        string? remotePath,
        string? error,
        CancellationToken cancellationToken = default)
    {
        // A missing or unreadable manifest becomes an exception here, because TryReadManifestAsync
        // reports both as null.
        var manifest = await TryReadManifestAsync(backupDirectory, cancellationToken)
            ?? throw new InvalidDataException("O manifesto da execução não foi encontrado.");
        manifest.FtpUploadedAtUtc = uploadedAtUtc;
        manifest.FtpRemotePath = remotePath;
        manifest.FtpError = error;
        await WriteManifestAsync(backupDirectory, manifest, cancellationToken);
    }
}
