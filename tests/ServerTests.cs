/*
 * Tests a TCP chat server run as a child process, reading its console output and connecting
 * clients on local port 9050. Each test waits for the "Waiting" line, joins clients that each get
 * a seven-byte welcome, and checks that text one client sends comes back to every client, sender
 * included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServerTests : IDisposable
{
    Process server = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConsoleApplication2.dll")) { RedirectStandardOutput = true });

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }

    static string Read(TcpClient c, int n)
    {
        byte[] data = new byte[n];
        // A read may return fewer bytes than asked, so this loops; a zero return means the peer
        // closed early and fails the test.
        for (int got = 0, recv; got < n; got += recv)
            Assert.NotEqual(0, recv = c.GetStream().Read(data, got, n - got));
        return Encoding.ASCII.GetString(data);
    }

    string Printed()
    {
        Task<string> line = server.StandardOutput.ReadLineAsync();
        // Fails after five seconds rather than blocking forever.
        Assert.True(line.Wait(5000));
        return line.Result;
    }

    static void Send(TcpClient c, string text)
    {
        c.GetStream().Write(Encoding.ASCII.GetBytes(text));
    }

    TcpClient Join()
    {
        TcpClient c = new TcpClient("127.0.0.1", 9050) { ReceiveTimeout = 5000 };
        Assert.Equal("welcome", Read(c, 7));
        return c;
    }

    [Fact]
    public void StartJoinAndRelayToAll()
    {
        Assert.Equal("Waiting", Printed());
        TcpClient a = Join(), b = Join();
        Send(a, "hello");
        Assert.Equal("hello", Read(a, 5));
        Assert.Equal("hello", Read(b, 5));
        Assert.Equal("hello", Printed());
    }

    [Fact]
    public void ClosedClientIsDroppedAndOthersChatOn()
    {
        Assert.Equal("Waiting", Printed());
        TcpClient a = Join(), b = Join(), reset = Join();
        a.Close();
        // Zero linger resets the connection instead of closing it gracefully.
        reset.Client.Close(0);
        Thread.Sleep(200);
        Send(b, "one");
        Assert.Equal("one", Read(b, 3));
        Send(b, "two");
        Assert.Equal("two", Read(b, 3));
    }
}
