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

    [Fact]
    public async Task AHostIsReachedThroughTheRelayByNameAndByPassword()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "relay-password", "relay-listen", _ => { }, null, identity, true);
        host.UseRelay(Relay.Parse("test-pc@127.0.0.1:" + _port, 0, out _),
                      Relay.Parse(Relay.Channel("relay-listen") + "@127.0.0.1:" + _port, 0, out _));
        Assert.True(TunnelTest.Until(() => host.RelayRegistered, 10000));
        Assert.Equal(true, Relay.Check("127.0.0.1:" + _port, "test-pc").HostHere);
        Assert.Equal(false, Relay.Check("127.0.0.1:" + _port, "nobody-here").HostHere);

        using (var c = Connect("test-pc@127.0.0.1:" + _port, _port, "relay-password"))
        {
            Assert.False(c.ListenOnly);
            // Datagrams come back through the relay, and a lane goes through it too.
            Assert.True(TunnelTest.Until(() => c.LastPingMs >= 0, 5000));
            using var echo = new TunnelTest.Echo();
            Assert.Null(await c.ProbeTunnelAsync(echo.Port));
        }
        using (var l = Connect("@127.0.0.1:" + _port, 47120, "relay-listen")) Assert.True(l.ListenOnly);
        var e = Assert.Throws<InvalidOperationException>(() => Connect("@127.0.0.1:" + _port, 47120, "nobody-uses-this"));
        Assert.StartsWith("No PC is hosting on this relay with that password", e.Message);
        e = Assert.Throws<InvalidOperationException>(() => Connect("test-pc@127.0.0.1:" + _port, _port, "wrong-password"));
        Assert.StartsWith("Wrong password", e.Message);
        // A PC saved at the relay's own port is reached through it by password.
        using (var moved = Connect("127.0.0.1", _port, "relay-listen"))
            Assert.True(moved.MovedTo is string to && Relay.IsByPassword(to));
    }

    // The program's own relay check, end to end; its host takes four ports in a row.
    [Fact]
    public void TheRelayChecksPass()
    {
        int hostPort = Enumerable.Range(0, 100).Select(_ => Random.Shared.Next(20000, 30000))
            .First(p => Enumerable.Range(p, 4).All(TunnelBook.LocalFree));
        Assert.True(RelayTest.Run(_port, hostPort) == 0, File.ReadAllText(Path.Combine(Path.GetTempPath(), "melvofen-relaytest.txt")));
    }

    [Fact]
    public void TheRelayCheckTellsARelayThatIsNotRunning()
    {
        Assert.True(Relay.Check("127.0.0.1:" + _port, null) is { Up: true, HostHere: null });
        Assert.False(Relay.Check("127.0.0.1:" + (_port == 65535 ? 1 : _port + 1), null).Up);
    }
}
