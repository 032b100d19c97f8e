using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ValdaLia.Tests;

// Connecting and logging in, between a Host and a Client on this machine.
[Collection("static switches")]
public class LoginTests
{
    internal sealed class MemoryTrust : IHostTrust
    {
        readonly ConcurrentDictionary<string, (byte[] Identity, byte[] Ticket)> _all = new();
        /// <summary>
        /// A PC never seen gives (null, null).
        /// </summary>
        public (byte[] Identity, byte[] Ticket) Known(string pc) => _all.TryGetValue(pc, out var k) ? k : (null, null);
        public void Remember(string pc, byte[] identity, byte[] ticket) =>
            _all[pc] = (identity, ticket ?? (_all.TryGetValue(pc, out var o) && o.Identity.AsSpan().SequenceEqual(identity) ? o.Ticket : null));
    }

    static Client Connect(Host host, string password, IHostTrust trust) =>
        Client.Connect("127.0.0.1", host.ListeningPort, password, new Player("-", _ => { }), _ => { }, trust, 5000);

    static Host NewHost(HostIdentity identity, string? listen = "listen-password") =>
        new(0, "secret-password", listen, _ => { }, null, identity);

    [Fact]
    public void EachPasswordLogsInAsItsRoleAndAWrongOneIsRefused()
    {
        using var identity = HostIdentity.Create();
        using var host = NewHost(identity);
        var trust = new MemoryTrust();
        using (var c = Connect(host, "secret-password", trust))
        {
            Assert.False(c.ListenOnly);
            Assert.Equal(Host.Version, c.HostVersion);
        }
        using (var l = Connect(host, "listen-password", trust)) Assert.True(l.ListenOnly);
        // Refused with an InvalidOperationException whose message starts "Wrong password".
        var e = Assert.Throws<InvalidOperationException>(() => Connect(host, "wrong", trust));
        Assert.StartsWith("Wrong password", e.Message);
        // The host's identity was remembered, with a ticket it gave.
        var (known, ticket) = trust.Known(Client.TrustKey("127.0.0.1", host.ListeningPort));
        Assert.Equal(identity.Public, known);
        Assert.True(identity.TicketOk(ticket));
    }

    [Fact]
    public void AClosedHostEndsTheClientsConnection()
    {
        using var identity = HostIdentity.Create();
        var host = NewHost(identity);
        using var c = Connect(host, "secret-password", new MemoryTrust());
        host.Dispose();
        // Polls for up to 250 × 20 ms, five seconds.
        for (int i = 0; i < 250 && !c.Closed; i++) Thread.Sleep(20);
        Assert.True(c.Closed);
    }

    [Fact]
    public void AWrongPasswordWaitsForItsRefusal()
    {
        using var identity = HostIdentity.Create();
        using var host = NewHost(identity);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Assert.Throws<InvalidOperationException>(() => Connect(host, "wrong", new MemoryTrust()));
        // The refusal is held at least WrongPasswordDelayMs; 50 ms allows for timer coarseness.
        Assert.True(clock.ElapsedMilliseconds >= Host.WrongPasswordDelayMs - 50);
    }

    [Fact]
    public async Task ALineHandedOverIsServedAndProvenOnlyOnceLoggedIn()
    {
        using var identity = HostIdentity.Create();
        using var host = NewHost(identity);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var proven = 0;
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        // The listener belongs to the test, and Serve gets each accepted TCP client; the callback
        // counts each time the lane is proven.
        var serve = Task.Run(() => { var tcp = l.AcceptTcpClient(); host.Serve(tcp, IPAddress.Parse("fd00::1"), () => Interlocked.Increment(ref proven)); });
        try
        {
            Assert.Throws<InvalidOperationException>(() =>
                Client.Connect("127.0.0.1", port, "wrong", new Player("-", _ => { }), _ => { }, new MemoryTrust(), 5000));
            // Serve returns after refusing the wrong password, with nothing proven.
            await serve.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(0, proven);
            // Each accepted client needs its own Serve.
            serve = Task.Run(() => { var tcp = l.AcceptTcpClient(); host.Serve(tcp, IPAddress.Parse("fd00::1"), () => Interlocked.Increment(ref proven)); });
            using var c = Client.Connect("127.0.0.1", port, "secret-password", new Player("-", _ => { }), _ => { }, new MemoryTrust(), 5000);
            // Waits up to 50 × 20 ms, one second.
            for (int i = 0; i < 50 && proven == 0; i++) Thread.Sleep(20);
            Assert.Equal(1, proven);
        }
        finally { l.Stop(); }
    }

    [Fact]
    public void ALinkRefusesAFrameChangedReplayedOrTooBig()
    {
        var up = RandomNumberGenerator.GetBytes(32);
        var down = RandomNumberGenerator.GetBytes(32);
        // The third argument limits a frame's size; 101 below is over it.
        var a = new SecureLink(up, down, 100);
        var b = new SecureLink(down, up, 100);
        var wire = new MemoryStream();
        a.Send(wire, "one"u8.ToArray());
        a.Send(wire, "two"u8.ToArray());
        var frames = wire.ToArray();
        // Each Receive takes one frame from the stream it is given.
        Assert.Equal("one"u8.ToArray(), b.Receive(new MemoryStream(frames)));
        // The first frame again, where the second should be.
        Assert.Throws<InvalidDataException>(() => b.Receive(new MemoryStream(frames)));
        var fresh = new SecureLink(down, up, 100);
        // A fresh link, so this refusal comes from the changed byte and not from a replay.
        frames[5] ^= 1;
        Assert.Throws<InvalidDataException>(() => fresh.Receive(new MemoryStream(frames)));
        Assert.Throws<InvalidDataException>(() => new SecureLink(down, up, 100).Receive(new MemoryStream([101, 0, 0, 0])));
    }
}
