using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValdaLia.Tests;

// Hosting through the relay stand-in, and reaching the host through it, on this machine.
[Collection("static switches")]
public sealed class RelayTests : IDisposable
{
    readonly Process _relay;
    readonly int _port;

    public RelayTests()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/MelvofenRelay/bin/Debug/net10.0/MelvofenRelay.dll"));
        _relay = Process.Start(new ProcessStartInfo("dotnet", [dll, _port.ToString()]) { RedirectStandardOutput = true })!;
        _relay.StandardOutput.ReadLine();
    }

    public void Dispose() { _relay.Kill(); _relay.Dispose(); }

    static Client Connect(string address, int port, string password) =>
        Client.Connect(address, port, password, new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 8000);

    // The program's own relay check, end to end; its host takes four ports in a row.
    [Fact]
    public void TheRelayChecksPass()
    {
        int hostPort = Enumerable.Range(0, 100).Select(_ => Random.Shared.Next(20000, 30000))
            .First(p => Enumerable.Range(p, 4).All(TunnelBook.LocalFree));
        Assert.True(RelayTest.Run(_port, hostPort) == 0, File.ReadAllText(Path.Combine(Path.GetTempPath(), "melvofen-relaytest.txt")));
    }

}
