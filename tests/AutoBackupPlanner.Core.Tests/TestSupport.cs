/*
 * Helpers shared by the tests: a temporary folder removed afterwards, and local servers started as
 * child processes on 127.0.0.1 (Debian's pyftpdlib FTP server and the SendGrid stand-in).
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AutoBackupPlanner.Core.Tests;

internal sealed class TempDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("abp-test-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string WriteFile(string relativePath, string content)
    {
        var path = Combine(relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>
/// A server process started by a fixture; it is killed when the fixture is disposed.
/// </summary>
public abstract class LocalServer : IDisposable
{
    /// <summary>
    /// The interpreter that Debian's python3-pyftpdlib installs into.
    /// </summary>
    protected const string Python = "/usr/bin/python3";
    private readonly Process _process;

    protected LocalServer(params string[] arguments)
    {
        Port = FreePort();
        var start = new ProcessStartInfo(Python) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument.Replace("{port}", Port.ToString()).Replace("{folder}", Folder));
        _process = Process.Start(start)!;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Listening())
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The local server did not start: " + _process.StandardError.ReadToEnd());
            Thread.Sleep(100);
        }
    }

    public int Port { get; }

    /// <summary>
    /// The server's own folder ("{folder}" in its arguments), removed with it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("abp-server-").FullName;

    public static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(System.IO.Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return directory.FullName;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private bool Listening()
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Folder, true);
    }
}
