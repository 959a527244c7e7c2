/*
 * Loads and saves settings.json in the data folder. Settings read from the file are normalized,
 * and saving replaces the file through a temporary copy.
 */
using System.Text.Json;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>Guarda as configurações em um arquivo JSON separado dos logs.</summary>
public sealed class SettingsStore
{
    private readonly string _settingsPath;

    public SettingsStore(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(BackupPathLayout.GetDataDirectory(), "settings.json");
    }

    public async Task<BackupSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_settingsPath)) return new BackupSettings();
        await using var stream = File.OpenRead(_settingsPath);
        var settings = await JsonSerializer.DeserializeAsync<BackupSettings>(stream, BackupPathLayout.JsonOptions,
                           cancellationToken)
                       ?? new BackupSettings();
        // Normalize runs on both the deserialized settings and the fallback used for a JSON null.
        return settings.Normalize();
    }

    public async Task SaveAsync(BackupSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)
                                  ?? throw new InvalidOperationException("O caminho das configurações é inválido."));
        var temporaryPath = $"{_settingsPath}.{Guid.NewGuid():N}.tmp";
        // CreateNew with a random suffix gives each save its own temporary file. WriteThrough and
        // the flush push the data to disk before Move with overwrite swaps the file in.
        await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                         FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, settings, BackupPathLayout.JsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        File.Move(temporaryPath, _settingsPath, true);
    }
}
