/*
 * Checks a settings object before it is used and throws on the first problem it finds. It checks
 * the interval and retention ranges, that there is at least one source and a destination, and then
 * that each source exists on disk and does not overlap the destination. Source and destination
 * paths are made absolute and stripped of trailing separators first, so paths typed in different
 * ways compare the same.
 */
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>
/// Validates backup settings before they are used.
/// </summary>
public static class BackupSettingsValidator
{
    public static void Validate(BackupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.IntervalHours is < 1 or > 24)
            throw new InvalidOperationException("A frequência deve estar entre 1 e 24 horas.");
        if (settings.RetentionDays is < 1 or > 3_650)
            throw new InvalidOperationException("A retenção deve estar entre 1 e 3650 dias.");
        if (settings.Sources.Count == 0)
            throw new InvalidOperationException("Adicione pelo menos uma pasta ou arquivo de origem.");
        if (string.IsNullOrWhiteSpace(settings.DestinationPath))
            throw new InvalidOperationException("Escolha a pasta de destino.");

        // Normalized once here so every source is compared against the same absolute,
        // separator-trimmed destination.
        var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(settings.DestinationPath));
        foreach (var source in settings.Sources)
        {
            if (string.IsNullOrWhiteSpace(source.Path))
                throw new InvalidOperationException("Há uma origem sem caminho definido.");
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source.Path));
            // The kind decides the check, so a directory source pointing at a file counts as
            // missing, and the other way round.
            var exists = source.Kind is BackupSourceKind.Directory
                ? Directory.Exists(normalized)
                : File.Exists(normalized);
            if (!exists)
                throw new FileNotFoundException("A origem não está acessível: " + normalized);
            if (PathsOverlap(normalized, destination, source.Kind == BackupSourceKind.Directory))
                throw new InvalidOperationException("A origem e o destino de backup não podem conter um ao outro.");
        }
    }

    /// <summary>
    /// Paths overlap when they are equal ignoring case, when the destination lies inside a
    /// directory source, or when the source lies inside an existing destination directory. For
    /// example, source C:\Data and destination C:\Data\Backups give the relative path "Backups",
    /// which is a child, so validation fails.
    /// </summary>
    private static bool PathsOverlap(string source, string destination, bool sourceIsDirectory) =>
        string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
        || sourceIsDirectory && IsChildPath(destination, source)
        || Directory.Exists(destination) && IsChildPath(source, destination);

    private static bool IsChildPath(string path, string parent)
    {
        var relative = Path.GetRelativePath(parent, path);
        // "." means the same path and ".." or a "..\"-style prefix means outside the parent. A
        // rooted result means there is no relative route, as with another drive. Anything else is
        // inside.
        return relative is not "." and not ".." && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }
}
