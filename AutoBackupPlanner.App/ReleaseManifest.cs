/*
 * The release manifest that the update check downloads: the newest version, where its bundle
 * (a zip file) can be downloaded, the setup program inside the bundle and the page with the
 * installation instructions.
 */
using System.Text.Json;

namespace AutoBackupPlanner.Bundle;

public sealed class ReleaseManifest
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Version { get; set; } = string.Empty;
    public string BundleUrl { get; set; } = string.Empty;
    public string SetupProgram { get; set; } = string.Empty;
    public string InstructionsUrl { get; set; } = string.Empty;
}
