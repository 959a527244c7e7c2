/*
 * Saves the settings and profile to a JSON file and reads them back with checks. Export writes to
 * a unique temporary file beside the target and then moves it over the target, so the target is
 * either left as it was or replaced by a complete file. Import rejects missing, empty or oversized
 * files and checks the format marker, the schema version and the required parts. It then
 * normalizes the settings and validates both the settings and the profile before returning them.
 */
using AutoBackupPlanner.Core.Models;
using System.Text.Json;

namespace AutoBackupPlanner.Core.Services;

public sealed class ConfigurationBackupService
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, the largest file that import accepts.
    /// </summary>
    private const long MaximumBackupBytes = 10L * 1024 * 1024;
    public async Task ExportAsync(string path, BackupSettings settings, UserProfile profile, DateTimeOffset createdAtUtc,
        CancellationToken cancellationToken = default)
    {
        // GetDirectoryName returns null for a root path, and that case is turned into an error
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("O caminho do backup é inválido."));
        // The "N" format gives 32 hex digits without hyphens, so concurrent exports never share a
        // temporary name. CreateNew below fails rather than reuse an existing file.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                var backup = new ConfigurationBackup { CreatedAtUtc = createdAtUtc, Settings = settings, Profile = profile };
                await JsonSerializer.SerializeAsync(stream, backup, BackupPathLayout.JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // Runs only after the stream is closed, so the file that is moved in is fully written.
            // overwrite replaces an earlier export.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this deletes only what a
            // failed write or move left behind.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public async Task<ConfigurationBackup> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
            throw new FileNotFoundException("O arquivo de backup não foi encontrado.", path);
        // A zero-length file is rejected here, before any JSON parsing.
        if (fileInfo.Length is <= 0 or > MaximumBackupBytes)
            throw new InvalidDataException("O arquivo de backup está vazio ou excede o limite de 10 MB.");

        await using var stream = File.OpenRead(path);
        var backup = await JsonSerializer.DeserializeAsync<ConfigurationBackup>(stream, BackupPathLayout.JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("O arquivo não contém um backup de configurações.");
        // Two format markers are accepted, with schema versions 1 and 2 only.
        if (backup.Format is not (ConfigurationBackup.ExpectedFormat or ConfigurationBackup.LegacyFormat)
            || backup.SchemaVersion is < ConfigurationBackup.MinimumSchemaVersion or > ConfigurationBackup.CurrentSchemaVersion)
            throw new InvalidDataException("O arquivo não é um backup válido do AutoBackup Planner.");
        if (backup.Settings is null || backup.Profile is null || backup.CreatedAtUtc == default)
            throw new InvalidDataException("O backup está incompleto ou foi criado em formato incompatível.");
        // Normalization runs before validation, so the checks below see the normalized values.
        backup.Settings.Normalize();
        ValidateSettings(backup.Settings);
        UserProfileValidator.Validate(backup.Profile);
        return backup;
    }

    private static void ValidateSettings(BackupSettings settings)
    {
        // Enum.IsDefined rejects numeric theme values that have no named member, which JSON could
        // otherwise carry in.
        if ((settings.Sources is null) || (settings.DestinationPath is null) ||
            settings.IntervalHours is < 1 or > 24 || settings.RetentionDays is < 1 or > 3650 ||
            !Enum.IsDefined(settings.Theme))
        {
            throw new InvalidDataException("O backup contém configurações obrigatórias inválidas.");
        }
        if (!settings.DarkColors.All().All(IsValidColor) || !settings.LightColors.All().All(IsValidColor))
        {
            throw new InvalidDataException("O backup contém uma cor inválida.");
        }
        if (settings.Sources.Any(source => source is null || string.IsNullOrWhiteSpace(source.Path) ||
            !Enum.IsDefined(source.Kind)))
        {
            throw new InvalidDataException("O backup contém uma origem inválida.");
        }
        if (settings.Ftp.Port is < 1 or > 65535 || !Enum.IsDefined(settings.Ftp.Encryption))
            throw new InvalidDataException("O backup contém dados de FTP inválidos.");
    }

    /// <summary>
    /// A valid color is "#" followed by six hex digits in either case. "#1a2B3C" passes, while
    /// "#12345" fails on length and "#GGGGGG" fails on the digits.
    /// </summary>
    private static bool IsValidColor(string value) => value != null && value.Length == 7 && value[0] == '#' && value[1..].All(Uri.IsHexDigit);
}
