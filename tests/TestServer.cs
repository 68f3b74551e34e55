/*
 * Runs a python3 FTP or HTTP server module for a directory on a free loopback port, and returns
 * once a TCP connection succeeds.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A real FTP or HTTP server from Debian's python3 on 127.0.0.1, stopped on Dispose.
/// </summary>
sealed class TestServer : IDisposable
{
    private readonly Process process;
    public readonly int Port;

    private TestServer(string module, Func<int, string> args)
    {
        // Port 0 lets the operating system pick a free port; the listener is stopped so that the
        // server can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m " + module + " " + args(Port)) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        // Both output streams are read asynchronously, so the server never blocks on a full pipe.
        process.ErrorDataReceived += (s, e) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        // Polls for up to 100 × 100 ms = 10 seconds for the port to accept connections.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", Port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException(module + " did not start");
    }

    public static TestServer Ftp(string dir, string user, string password)
    {
        return new TestServer("pyftpdlib", port => string.Format("-i 127.0.0.1 -p {0} -d \"{1}\" -u {2} -P {3} -w", port, dir, user, password));
    }

    public static TestServer Http(string dir)
    {
        return new TestServer("http.server", port => string.Format("{0} -b 127.0.0.1 -d \"{1}\"", port, dir));
    }

    public string Host { get { return "127.0.0.1:" + Port; } }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already ended, and that
        // exception is ignored.
        try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
    }
}
