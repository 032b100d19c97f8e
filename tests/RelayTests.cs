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

    // The relay typed in Host this PC is kept in the settings the connect wizard reads, and the
    // host is reached through it by each password; it names a relayed controller by its real address.
    [Fact]
    public void AHostThroughTheRelayOfItsSettingsIsReachedByItsPasswords()
    {
        var dir = Directory.CreateTempSubdirectory("melvofen-settings-").FullName;
        try
        {
            var file = Path.Combine(dir, "settings.json");
            var s = Settings.Load(file);
            Assert.NotNull(s.KeepRelay("127.0.0.1:port", false));
            Assert.Null(s.KeepRelay(" 127.0.0.1:" + _port, false));
            Assert.True(s.Save(1));
            s = Settings.Load(file);
            Assert.Equal(["127.0.0.1:" + _port], Route.KnownRelays(s));

            using var identity = HostIdentity.Create();
            var said = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using var host = new Host(0, "secret-password", "listen-password", said.Enqueue, null, identity);
            Assert.Null(host.UseRelay("@" + s.HostRelay));
            for (int i = 0; i < 250 && !host.RelayRegistered; i++) Thread.Sleep(20);
            using (var l = Connect("@" + s.HostRelay, 47120, "listen-password")) Assert.True(l.ListenOnly);
            using var c = Connect("@" + s.HostRelay, 47120, "secret-password");
            Assert.False(c.ListenOnly);
            for (int i = 0; i < 100 && !said.Contains("127.0.0.1 is controlling this PC."); i++) Thread.Sleep(20);
            Assert.Contains("127.0.0.1 is controlling this PC.", said);
            Assert.DoesNotContain(said, line => line.StartsWith("fd6c"));
        }
        finally { Directory.Delete(dir, true); }
    }

    // Host this PC's relay-only box is refused with no relay; with one, the host has no port of its
    // own, and is reached through the relay alone.
    [Fact]
    public void AHostThroughTheRelayOnlyIsDecidedFromTheSettings()
    {
        var dir = Directory.CreateTempSubdirectory("melvofen-settings-").FullName;
        try
        {
            var s = Settings.Load(Path.Combine(dir, "settings.json"));
            Assert.StartsWith("To host through the relay only", s.KeepRelay(" ", true));
            Assert.False(s.HostsRelayOnly);
            Assert.Null(s.KeepRelay("127.0.0.1:" + _port, true));
            Assert.True(s.HostsRelayOnly);

            int port = Enumerable.Range(0, 100).Select(_ => Random.Shared.Next(20000, 30000)).First(TunnelBook.LocalFree);
            using var identity = HostIdentity.Create();
            using var host = new Host(port, "secret-password", null, _ => { }, null, identity, s.HostsRelayOnly);
            Assert.Null(host.UseRelay("@" + s.HostRelay));
            for (int i = 0; i < 250 && !host.RelayRegistered; i++) Thread.Sleep(20);
            Assert.True(TunnelBook.LocalFree(port));
            using var c = Connect("@" + s.HostRelay, 47120, "secret-password");
            Assert.False(c.ListenOnly);
        }
        finally { Directory.Delete(dir, true); }
    }
}
