/*
 * Connects to FTP servers with FluentFTP to test a connection, to upload a local run folder below
 * a remote root, and to delete such a folder. Each public operation opens its own client through
 * ConnectAsync and disconnects when it is done. ConnectAsync checks the host, user and port, maps
 * the encryption choice, and sets a 15-second connect timeout and passive mode. Remote paths come
 * from NormalizeRemoteDirectory and GetRemoteRunPath, which reject ".." segments and run names
 * that contain separators.
 */
using FluentFTP;
using AutoBackupPlanner.Core.Models;

namespace AutoBackupPlanner.Core.Services;

public sealed record FtpConnectionInfo(
    string Host,
    int Port,
    string Username,
    string Password,
    string RemoteDirectory,
    FtpEncryption Encryption);

public sealed class FtpBackupService
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    public async Task TestAsync(FtpConnectionInfo connection, CancellationToken cancellationToken = default)
    {
        await using var client = await ConnectAsync(connection, cancellationToken);
        var root = NormalizeRemoteDirectory(connection.RemoteDirectory);
        // A missing root is created along with any missing parent folders, so a successful test
        // leaves the folder ready for uploads.
        if (!await client.DirectoryExists(root, cancellationToken))
            await client.CreateDirectory(root, true, cancellationToken);
        await client.Disconnect(cancellationToken);
    }

    public async Task<string> UploadRunAsync(FtpConnectionInfo connection, string localRunDirectory,
        string runFolderName, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(localRunDirectory))
            throw new DirectoryNotFoundException("A pasta da execução não foi encontrada: " + localRunDirectory);
        var remotePath = GetRemoteRunPath(connection.RemoteDirectory, runFolderName);

        await using var client = await ConnectAsync(connection, cancellationToken);
        // Mirror mode also deletes remote files that are absent from the local run folder.
        // Existing files are overwritten, and a file that fails verification is uploaded again.
        var results = await client.UploadDirectory(
            localRunDirectory,
            remotePath,
            FtpFolderSyncMode.Mirror,
            existsMode: FtpRemoteExists.Overwrite,
            verifyOptions: FtpVerify.Retry,
            token: cancellationToken);
        // Failures are collected before disconnecting. The exception reports their count, the
        // first local path and the first failure's inner exception.
        var failures = results.Where(result => result.IsFailed).ToArray();
        await client.Disconnect(cancellationToken);
        if (failures.Length > 0)
        {
            throw new IOException(
                $"{failures.Length} arquivo(s) não foram enviados ao FTP. Primeiro: {failures[0].LocalPath}",
                failures[0].Exception);
        }
        return remotePath;
    }

    public async Task<bool> DeleteRunAsync(FtpConnectionInfo connection, string runFolderName,
        CancellationToken cancellationToken = default)
    {
        var remotePath = GetRemoteRunPath(connection.RemoteDirectory, runFolderName);
        await using var client = await ConnectAsync(connection, cancellationToken);
        // A missing folder is reported as false rather than as an error.
        if (!await client.DirectoryExists(remotePath, cancellationToken))
        {
            await client.Disconnect(cancellationToken);
            return false;
        }
        await client.DeleteDirectory(remotePath, cancellationToken);
        await client.Disconnect(cancellationToken);
        return true;
    }

    public static string NormalizeRemoteDirectory(string remoteDirectory)
    {
        var normalized = (remoteDirectory ?? string.Empty).Trim().Replace('\\', '/');
        // The check runs before trimming, so "a/../b" and "..\x" are rejected, while a segment
        // such as "..." is allowed.
        if (normalized.Split('/').Any(segment => segment == ".."))
            throw new ArgumentException("A pasta remota não pode conter \"..\".", nameof(remoteDirectory));
        // For example, " backups\daily/ " becomes "/backups/daily", and null or blank input
        // becomes "/".
        return "/" + normalized.Trim('/');
    }

    public static string GetRemoteRunPath(string remoteDirectory, string runFolderName)
    {
        // The run name must be a single path segment, so it cannot climb out of the root or create
        // nested folders.
        if (string.IsNullOrWhiteSpace(runFolderName) || runFolderName.IndexOfAny(['/', '\\']) >= 0 ||
            runFolderName is "." or "..")
            throw new ArgumentException("O nome da execução é inválido para o FTP.", nameof(runFolderName));
        var root = NormalizeRemoteDirectory(remoteDirectory);
        // Handling the "/" root separately avoids a double slash such as "//run".
        return root == "/" ? "/" + runFolderName : root + "/" + runFolderName;
    }

    private static async Task<AsyncFtpClient> ConnectAsync(FtpConnectionInfo connection, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(connection.Host) || string.IsNullOrWhiteSpace(connection.Username))
            throw new InvalidOperationException("Informe o servidor e o usuário do FTP.");
        if (connection.Port is < 1 or > 65_535)
            throw new InvalidOperationException("A porta do FTP deve estar entre 1 e 65535.");

        // The host and user name are trimmed, but the password is passed exactly as given.
        var client = new AsyncFtpClient(connection.Host.Trim(), connection.Username.Trim(), connection.Password, connection.Port);
        client.Config.EncryptionMode = connection.Encryption switch
        {
            FtpEncryption.Explicit => FtpEncryptionMode.Explicit,
            FtpEncryption.Implicit => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.None
        };
        // 15 seconds, converted to the 15000 milliseconds the config expects.
        client.Config.ConnectTimeout = (int)ConnectTimeout.TotalMilliseconds;
        // Passive mode makes the client open the data connections to the server.
        client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        try
        {
            await client.Connect(cancellationToken);
            return client;
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
    }
}
