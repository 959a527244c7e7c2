/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the Core
 * only when it is built off Windows, where the package does not work. It keeps a random 256-bit key
 * for the current user in a file readable by that user alone and seals each value with AES-GCM,
 * the entropy serving as associated data. A wrong entropy, a changed value or another user's key
 * fails authentication and throws CryptographicException, as DPAPI does.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateUserKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey.Value, TagBytes);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceBytes + TagBytes), sealedData.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The data is not a protected value.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(UserKey.Value, TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes), encryptedData.AsSpan(NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateUserKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "dpapi-standin");
        var path = Path.Combine(directory, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(directory);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var stream = new FileStream(path, options);
            stream.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another process created the key first; its key is the user's key.
            return File.ReadAllBytes(path);
        }
    }
}
