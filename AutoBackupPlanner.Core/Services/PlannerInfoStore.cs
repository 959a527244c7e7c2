/*
 * Reads the app info JSON from its fixed path and returns defaults when the file is absent or
 * holds null.
 */
using System.Text.Json;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

/// <summary>Lê a versão e os dados de suporte e de doação, sempre como dados locais e nunca como código executável.</summary>
public sealed class PlannerInfoStore
{
    private readonly string _path;

    public PlannerInfoStore(string? path = null)
    {
        _path = path ?? BackupPathLayout.GetPlannerInfoPath();
    }

    public async Task<PlannerInfo> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return new PlannerInfo();
        await using var stream = File.OpenRead(_path);
        var info = await JsonSerializer.DeserializeAsync<PlannerInfo>(stream, BackupPathLayout.JsonOptions,
                       cancellationToken)
                   ?? new PlannerInfo();
        // Fills missing Support and Donation sections so callers can read them without null
        // checks.
        info.Support ??= new BackupSupportContact();
        info.Donation ??= new DonationInfo();
        return info;
    }
}
