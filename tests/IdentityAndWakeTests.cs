using System.Net;

namespace ValdaLia.Tests;

public class IdentityAndWakeTests
{
    [Fact]
    public void OnlyTheIssuingIdentityTakesItsTicketsAndSignatures()
    {
        using var host = HostIdentity.Create();
        // An identity read back from its PKCS#8 export takes the tickets of the one exported.
        using var again = HostIdentity.FromPkcs8(host.ExportPkcs8());
        using var other = HostIdentity.Create();
        var ticket = host.NewTicket();
        Assert.True(again!.TicketOk(ticket));
        Assert.False(other.TicketOk(ticket));
        // One bit changed in the ticket's 32nd byte is enough to refuse it.
        ticket[31] ^= 1;
        Assert.False(host.TicketOk(ticket));

        var signed = host.Sign("hello"u8);
        Assert.True(HostIdentity.Verify(again.Public, "hello"u8, signed));
        Assert.False(HostIdentity.Verify(other.Public, "hello"u8, signed));
        // Three bytes are no key: null comes back, not an exception.
        Assert.Null(HostIdentity.FromPkcs8([1, 2, 3]));
        // Four groups of four upper-case hex digits.
        Assert.Matches("^[0-9A-F]{4} [0-9A-F]{4} [0-9A-F]{4} [0-9A-F]{4}$", HostIdentity.Fingerprint(host.Public));
    }

    // A PC set up again answers at its address with a new identity, which its first status line
    // names: it is refused until trusted as the main window trusts it, then its ticket is its own.
    [Fact]
    public void APcSetUpAgainIsRefusedUntilItsNewIdentityIsTrusted()
    {
        var dir = Directory.CreateTempSubdirectory("melvofen-settings-").FullName;
        try
        {
            var trust = Settings.Load(Path.Combine(dir, "settings.json"));
            using var before = HostIdentity.Create();
            using var after = HostIdentity.Create();
            int port;
            // Port 0 lets the system choose; the second host takes the same port once the first is
            // disposed.
            using (var first = new Host(0, "secret-password", null, _ => { }, null, before))
            {
                port = first.ListeningPort;
                // This first login records the old identity in trust.
                Connect(port, trust).Dispose();
            }
            var said = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using var again = new Host(port, "secret-password", null, said.Enqueue, null, after);
            Assert.Contains(HostIdentity.Fingerprint(after.Public), said.First());
            var changed = Assert.Throws<HostChangedException>(() => Connect(port, trust));
            Assert.EndsWith($"It was {HostIdentity.Fingerprint(before.Public)} and is now {HostIdentity.Fingerprint(after.Public)}.", changed.Message);
            // Asking again changes nothing: the new identity is still refused.
            Assert.Throws<HostChangedException>(() => Connect(port, trust));

            MainForm.TrustNewIdentity(trust, changed);
            Connect(port, trust).Dispose();
            var (identity, ticket) = trust.Known(Client.TrustKey("127.0.0.1", port));
            Assert.Equal(after.Public, identity);
            // The ticket kept is one the new identity gave.
            Assert.True(after.TicketOk(ticket));
        }
        finally { Directory.Delete(dir, true); }

        static Client Connect(int port, IHostTrust trust) =>
            Client.Connect("127.0.0.1", port, "secret-password", new Player("-", _ => { }), _ => { }, trust, 5000);
    }

    [Fact]
    public void WakeCardsGetADirectedBroadcastOnlyOnAPrivateNetwork()
    {
        // 200 cards with distinct MACs, but only 8 are kept; 8.8.x.1 is a public address, so none
        // gets a directed broadcast.
        var many = Wake.Parse(string.Join("\n", Enumerable.Range(0, 200).Select(i => "0A1B2C3D" + (i & 255).ToString("X2") + "5F 8.8." + (i & 255) + ".1/30")));
        Assert.Equal(8, many.Count);
        Assert.All(many, c => Assert.Null(c.directed));
        var nets = Wake.Parse("0A1B2C3D4E5F 192.168.1.20/24\n0A1B2C3D4E60 172.20.0.5/16\n0A1B2C3D4E61 100.64.1.2/24\nZZ 10.1.2.3/8\n0A1B2C3D4E62 10.1.2.3/31");
        Assert.Equal(["192.168.1.255", "172.20.255.255", null, null], nets.Select(c => c.directed?.ToString()));
        var packet = Wake.MagicPacket(nets[0].mac);
        // Six 0xFF bytes, then the MAC 16 times: 6 + 16 × 6 = 102.
        Assert.Equal(102, packet.Length);
        Assert.Equal(nets[0].mac, packet[96..]);
        Assert.False(Wake.IsPrivate(IPAddress.Parse("172.32.0.1")));
    }

    // A controller is told the host's wake cards once it has logged in; a listener is not.
    [Fact]
    public async Task AControllerIsToldTheHostsWakeCards()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", "listen-password", _ => { }, null, identity);
        Client Connect(string password) => Client.Connect("127.0.0.1", host.ListeningPort, password, new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);
        using var c = Connect("secret-password");
        using var l = Connect("listen-password");
        Assert.Equal(Wake.Describe(), await c.WakeCards.WaitAsync(TimeSpan.FromSeconds(5)));
        // Time for a late card to arrive; the listener's must still not have come.
        await Task.Delay(200);
        Assert.False(l.WakeCards.IsCompleted);
    }
}
