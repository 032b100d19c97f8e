namespace ValdaLia.Tests;

// A port of the host's reached at localhost here, between a Host and a Client on this machine.
public class TunnelTests
{
    [Fact]
    public void APortOfTheHostIsCarriedThereAndBackAndClosed()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", "listen-password", _ => { }, null, identity);
        using var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);
        Assert.Null(TunnelTest.Full(c, () => host.TestTunnels, 2));
    }

    [Fact]
    public void OnlyAControllersOwnProvenLaneReachesAPort()
    {
        using var echo = new TunnelTest.Echo();
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", "listen-password", _ => { }, null, identity);
        var trust = new LoginTests.MemoryTrust();
        using var listener = Client.Connect("127.0.0.1", host.ListeningPort, "listen-password", new Player("-", _ => { }), _ => { }, trust, 5000);
        var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", new Player("-", _ => { }), _ => { }, trust, 5000);
        Assert.False(listener.CanTunnel);
        Assert.Equal(-1, Answer(listener.TestTunnelLane(echo.Port)));
        Assert.Equal(-1, Answer(c.TestTunnelLane(echo.Port, (n, _) => n[47] ^= 1)));
        Assert.Equal(-1, Answer(c.TestTunnelLane(echo.Port, (n, nonce) =>
        {
            n[20] = (byte)Auth.LaneFlag.Key;
            Protocol.LaneProof(c.TestLaneKey, nonce, n.AsSpan(12, 16), n.AsSpan(28, 16), 'T').CopyTo(n, 44);
        })));
        Assert.Equal(0, Volatile.Read(ref echo.Accepted));
        Assert.Null(c.TestTunnelLane(0));
        Assert.Equal((int)FileChannel.Status.Ok, Answer(c.TestTunnelLane(echo.Port)));

        // 48 at once, the 49th refused as too many, and all of them ending with the session.
        var open = Enumerable.Range(0, Host.MaxTunnels).Select(_ => c.TestTunnelLane(echo.Port)!.Value).ToList();
        foreach (var (d, l) in open) Assert.Equal((byte)FileChannel.Status.Ok, l.Receive(d.GetStream())[1]);
        Assert.True(TunnelTest.Until(() => host.TestTunnels == Host.MaxTunnels, 5000));
        Assert.Equal((int)FileChannel.Status.TooMany, Answer(c.TestTunnelLane(echo.Port)));
        c.Dispose();
        Assert.True(TunnelTest.Until(() => host.TestTunnels == 0, 10000));
        Assert.Equal(-1, Answer(c.TestTunnelLane(echo.Port)));
        foreach (var (d, l) in open) { d.Dispose(); l.Dispose(); }
    }

    // The status a lane was answered with, or -1 when it was not answered.
    static int Answer((System.Net.Sockets.TcpClient Data, SecureLink Link)? lane)
    {
        if (lane is not var (data, link)) return -1;
        using (data)
        using (link)
        {
            try
            {
                var s = data.GetStream();
                s.ReadTimeout = 6000;
                var f = link.Receive(s);
                return f[0] == (byte)FileChannel.Status.Tunnel ? f[1] : -2;
            }
            catch { return -1; }
        }
    }
}
