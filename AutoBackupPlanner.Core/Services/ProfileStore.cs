/*
 * Loads and saves the user profile as profile.json in the data folder, returning an empty profile
 * when none has been saved. Saving writes a temporary file and moves it over the real one, so a
 * save that fails midway leaves the earlier profile file in place.
 */
using System.Text.Json;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>Perfil do usuário, separado das configurações técnicas dos destinos.</summary>
public sealed class ProfileStore
{
    private readonly string _profilePath;

    public ProfileStore(string? profilePath = null)
    {
        _profilePath = profilePath ?? Path.Combine(BackupPathLayout.GetDataDirectory(), "profile.json");
    }

    public async Task<UserProfile> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_profilePath)) return new UserProfile();
        await using var stream = File.OpenRead(_profilePath);
        // A file holding JSON null yields a new profile instead of null; malformed JSON throws
        // from the deserializer.
        return await JsonSerializer.DeserializeAsync<UserProfile>(stream, BackupPathLayout.JsonOptions,
                   cancellationToken)
               ?? new UserProfile();
    }

    public async Task SaveAsync(UserProfile profile, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_profilePath)
                                  ?? throw new InvalidOperationException("O caminho do perfil é inválido."));
        var temporaryPath = $"{_profilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, profile, BackupPathLayout.JsonOptions,
                    cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            File.Move(temporaryPath, _profilePath, true);
        }
        finally
        {
            // Runs whether or not the Move succeeded, so a temporary file left by a failed write
            // is removed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
