/*
 * Protects the stored credentials (SendGrid key and sender, FTP password) with Windows DPAPI for
 * the current user, the application id serving as entropy, and keeps them as Base64 text. Values
 * protected under the legacy application id can be read once and re-protected under the current
 * one.
 */
using System.Security.Cryptography;
using System.Text;

namespace AutoBackupPlanner.Core;

public static class CredentialProtection
{
    public static string Protect(string value) => Protect(value, BackupPathLayout.ApplicationId);

    /// <summary>
    /// Throws FormatException for text that is not Base64 and CryptographicException for a value
    /// protected by another user or under another id.
    /// </summary>
    public static string Unprotect(string protectedValue) => Unprotect(protectedValue, BackupPathLayout.ApplicationId);

    /// <summary>
    /// Returns the value re-protected under the current id when it was protected under the legacy
    /// id, and null when it is blank, already current or unreadable.
    /// </summary>
    public static string? TryUpgradeLegacy(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue) || TryUnprotect(protectedValue, BackupPathLayout.ApplicationId) is not null)
            return null;
        return TryUnprotect(protectedValue, BackupPathLayout.LegacyApplicationId) is { } value ? Protect(value) : null;
    }

    private static string Protect(string value, string entropy) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));

    private static string Unprotect(string protectedValue, string entropy) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));

    private static string? TryUnprotect(string protectedValue, string entropy)
    {
        try { return Unprotect(protectedValue, entropy); }
        catch (Exception exception) when (exception is CryptographicException or FormatException) { return null; }
    }
}
