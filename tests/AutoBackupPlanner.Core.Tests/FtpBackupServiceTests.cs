/*
 * FtpBackupService against a local FTP server (Debian's pyftpdlib on 127.0.0.1, no encryption),
 * and the remote paths it refuses.
 */
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class FtpServerFixture : LocalServer
{
    public FtpServerFixture() : base("-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "{port}", "-w", "-d", "{folder}", "-u", "backup", "-P", "segredo")
    {
    }

    public FtpConnectionInfo Connection(string remoteDirectory) =>
        new("127.0.0.1", Port, "backup", "segredo", remoteDirectory, FtpEncryption.None);
}

public sealed class FtpBackupServiceTests(FtpServerFixture server) : IClassFixture<FtpServerFixture>
{
    private readonly FtpBackupService _ftp = new();

    [Fact]
    public async Task Test_creates_the_root_upload_sends_the_run_and_delete_removes_it_once()
    {
        using var temp = new TempDirectory();
        temp.WriteFile("run-1/01_Docs/a.txt", "conteúdo");
        temp.WriteFile("run-1/01_Docs/sub/b.txt", "b");
        var connection = server.Connection(" backups\\daily/ ");

        await _ftp.TestAsync(connection);
        Assert.True(Directory.Exists(Path.Combine(server.Folder, "backups", "daily")));
        var remotePath = await _ftp.UploadRunAsync(connection, temp.Combine("run-1"), "run-1");
        var uploaded = Path.Combine(server.Folder, "backups", "daily", "run-1");
        Assert.Equal("/backups/daily/run-1", remotePath);
        Assert.Equal("conteúdo", File.ReadAllText(Path.Combine(uploaded, "01_Docs", "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(uploaded, "01_Docs", "sub", "b.txt")));

        Assert.True(await _ftp.DeleteRunAsync(connection, "run-1"));
        Assert.False(Directory.Exists(uploaded));
        Assert.False(await _ftp.DeleteRunAsync(connection, "run-1"));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => _ftp.UploadRunAsync(connection, temp.Combine("none"), "none"));
    }

    [Fact]
    public async Task Remote_paths_that_climb_or_nest_and_missing_connection_data_are_refused()
    {
        Assert.Equal("/", FtpBackupService.NormalizeRemoteDirectory("  "));
        Assert.Equal("/run", FtpBackupService.GetRemoteRunPath("/", "run"));
        Assert.Throws<ArgumentException>(() => FtpBackupService.NormalizeRemoteDirectory("a/../b"));
        Assert.Throws<ArgumentException>(() => FtpBackupService.GetRemoteRunPath("/", "a/b"));
        Assert.Throws<ArgumentException>(() => FtpBackupService.GetRemoteRunPath("/", ".."));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _ftp.TestAsync(server.Connection("/") with { Username = " " }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _ftp.TestAsync(server.Connection("/") with { Port = 0 }));
    }
}
