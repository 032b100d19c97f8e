using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;

namespace ValdaLia;

/// <summary>
/// Everything tunnelling can be checked of that needs no second PC and no connection
/// to anyone: the whole path from a listener on this PC to a listener on the same PC
/// serving as the other end.
/// </summary>
internal static class TunnelTest
{
    /// <summary>Sends <paramref name="megabytes"/> of noise through one tunnel and compares
    /// what comes back, byte for byte. Null when it is all right.</summary>
    internal static string? RoundTrip(int localPort, int megabytes)
    {
        using var tcp = new TcpClient(AddressFamily.InterNetwork);
        tcp.Connect(IPAddress.Loopback, localPort);
        tcp.ReceiveTimeout = 20000;
        var s = tcp.GetStream();
        // The size in megabytes becomes bytes by shifting 20 bits; 2 gives 2,097,152 bytes.
        var data = RandomNumberGenerator.GetBytes(megabytes << 20);
        var want = SHA256.HashData(data);
        // Sending runs on its own thread so reading back happens at the same time; otherwise both
        // sides could block with full buffers.
        var send = new Thread(() =>
        {
            try
            {
                // Written in 60 KB pieces.
                for (int o = 0; o < data.Length; o += 60 * 1024) s.Write(data, o, Math.Min(60 * 1024, data.Length - o));
                // Shutting the send side lets the far end finish its echo and close, which ends
                // the read loop.
                tcp.Client.Shutdown(SocketShutdown.Send);
            }
            catch { }
        }) { IsBackground = true };
        send.Start();
        using var back = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[64 * 1024];
        long got = 0;
        try
        {
            int n;
            // Hashed as it arrives so the echoed data never has to be held in memory.
            while ((n = s.Read(buf)) > 0) { back.AppendData(buf, 0, n); got += n; }
        }
        catch (Exception e) { return $"the tunnel broke after {got} of {data.Length} bytes: {e.Message}"; }
        send.Join(5000);
        if (got != data.Length) return $"the tunnel brought back {got} of {data.Length} bytes";
        if (!back.GetHashAndReset().AsSpan().SequenceEqual(want)) return "the tunnel changed the bytes on the way";
        return null;
    }

    internal static bool Until(Func<bool> done, int ms)
    {
        // Checks every 20 ms, with one last check once the time is up.
        for (int t = 0; t < ms; t += 20) { if (done()) return true; Thread.Sleep(20); }
        return done();
    }

    /// <summary>
    /// The full path, end to end, against a real Host in this same process speaking for a
    /// second fake PC: an echo port, a tunnel opened to it, a probe, and bytes carried
    /// through, with the host's test lock lifted for the run and put back afterwards.
    /// </summary>
    internal static string? Full(Client c, Func<int> hostTunnels, int megabytes)
    {
        // The previous lock state is put back even if the run throws.
        var was = Host.TestLocked;
        Host.TestLocked = false;
        try { return FullUnlocked(c, hostTunnels, megabytes); }
        finally { Host.TestLocked = was; }
    }

    private static string? FullUnlocked(Client c, Func<int> hostTunnels, int megabytes)
    {
        using var echo = new Echo();
        using var tb = new TunnelBook();
        tb.Attach("test-pc:1", c);
        if (!c.CanTunnel) return "the host did not offer tunnels";

        var problem = c.ProbeTunnelAsync(echo.Port).GetAwaiter().GetResult();
        if (problem != null) return "a probe of the echo port said: " + problem;
        // A port nothing listens on must be reported as such.
        var dead = TunnelBook.FreeNear(40000 + Random.Shared.Next(9000));
        var lost = c.ProbeTunnelAsync(dead).GetAwaiter().GetResult();
        if (lost == null || !lost.Contains("Nothing")) return "a probe of a port nothing listens on did not say so";

        var local = TunnelBook.FreeNear(echo.Port + 1);
        var t = tb.Open("test-pc:1", "the test PC", echo.Port, local);
        // Opening a second tunnel on a local port that is taken must throw
        // InvalidOperationException; any return is a failure.
        try { tb.Open("test-pc:1", "the test PC", echo.Port + 7, local); return "a second tunnel took a local port already in use"; }
        catch (InvalidOperationException) { }

        var one = RoundTrip(local, megabytes);
        if (one != null) return one;

        // Several connections through the same tunnel at once.
        var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var runners = Enumerable.Range(0, 6).Select(_ => new Thread(() =>
        {
            var r = RoundTrip(local, 1);
            if (r != null) errors.Enqueue(r);
        }) { IsBackground = true }).ToList();
        runners.ForEach(x => x.Start());
        runners.ForEach(x => x.Join(60000));
        if (!errors.IsEmpty) return "six connections at once: " + errors.First();

        // Closing the tunnel closes the connection the remote PC made for it, and stops the port answering.
        var before = Volatile.Read(ref echo.Ended);
        using (var tcp = new TcpClient(AddressFamily.InterNetwork))
        {
            tcp.Connect(IPAddress.Loopback, local);
            var sconn = tcp.GetStream();
            sconn.Write([1, 2, 3]);
            sconn.ReadTimeout = 10000;
            var got = new byte[3];
            int have = 0;
            while (have < 3) { int n = sconn.Read(got, have, 3 - have); if (n <= 0) break; have += n; }
            if (have != 3) return "a short message did not come back through the tunnel";
            // Checked only after the echo comes back, once the host has its side of the
            // connection.
            if (!Until(() => hostTunnels() >= 1, 5000))
                return "the host did not count the open tunnel connection";
            tb.Close(t);
            try
            {
                sconn.ReadTimeout = 5000;
                // After Close, a read must return 0 or throw; any data means the connection was
                // left open.
                if (sconn.Read(got, 0, 3) > 0) return "a connection went on after its tunnel was closed";
            }
            catch (IOException) { }
        }
        if (!Until(() => Volatile.Read(ref echo.Ended) > before, 5000))
            return "closing the tunnel did not close the connection on the remote PC";
        if (!Until(() => hostTunnels() == 0, 5000))
            return $"the host still holds {hostTunnels()} tunnel connections after they all closed";
        // Any failure to connect within 2 seconds passes.
        try { using var tcp = new TcpClient(AddressFamily.InterNetwork); if (tcp.ConnectAsync(IPAddress.Loopback, local).Wait(2000) && tcp.Connected) return "a closed tunnel still listens"; } catch { }
        return null;
    }

    /// <summary>An echo server standing in for a program on the remote PC.</summary>
    internal sealed class Echo : IDisposable
    {
        public int Port { get; }
        private readonly TcpListener _l = new(IPAddress.Loopback, 0);
        private volatile bool _stop;
        public int Accepted, Ended;
        public Echo()
        {
            _l.Start();
            Port = ((IPEndPoint)_l.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (!_stop)
                {
                    Socket s;
                    try { s = _l.AcceptSocket(); } catch { break; }
                    // Accepted and Ended are changed with Interlocked because every connection has
                    // its own thread.
                    Interlocked.Increment(ref Accepted);
                    new Thread(() =>
                    {
                        try
                        {
                            var buf = new byte[64 * 1024]; int n;
                            while ((n = s.Receive(buf)) > 0)
                            {
                                int o = 0;
                                while (o < n) o += s.Send(buf, o, n - o, SocketFlags.None);
                            }
                            // The send side is shut after the incoming side ends, passing the end
                            // of data back through the tunnel.
                            s.Shutdown(SocketShutdown.Send);
                        }
                        catch { }
                        finally { s.Dispose(); Interlocked.Increment(ref Ended); }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
        public void Dispose() { _stop = true; try { _l.Stop(); } catch { } }
    }
}
