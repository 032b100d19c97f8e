using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ValdaLia;

/// <summary>
/// The host's end of a connection's port forwards, checked in isolation.
/// </summary>
/// <remarks>
/// Only a controller is offered tunnels; a lane is carried only with its own proof, made as a tunnel lane for its port
/// with this session's key; and every tunnel ends with the session that opened it.
/// </remarks>
internal static class SecTestTunnels
{
    private const int Port = 47371;

    /// <summary>Runs the checks with pipe names of their own, no wrong-password delay and the PC unlocked, and puts those back afterwards.</summary>
    internal static string Run()
    {
        // These are process-wide settings. Each is saved before it is changed and restored in the
        // finally block, even when a check fails or throws.
        int wasWrongPasswordDelayMs = Host.WrongPasswordDelayMs;
        Host.WrongPasswordDelayMs = 0;
        string wasTestPipes = Names.TestPipes;
        Names.TestPipes = wasTestPipes + "SecTunnels";
        bool? wasTestLocked = Host.TestLocked;
        Host.TestLocked = false;
        try
        {
            return Checks();
        }
        catch (Exception ex)
        {
            return "Tunnels: the test itself failed: " + ex;
        }
        finally
        {
            Host.TestLocked = wasTestLocked;
            Host.WrongPasswordDelayMs = wasWrongPasswordDelayMs;
            Names.TestPipes = wasTestPipes;
        }
    }

    private static Player Silent() => new("-", _ => { });

    /// <summary>The echo counts a connection on its own thread, a moment after the host has answered for
    /// it, so a count taken after a proven lane is read once it holds still.</summary>
    private static int Settled(TunnelTest.Echo echo)
    {
        int n;
        do { n = Volatile.Read(ref echo.Accepted); Thread.Sleep(100); } while (n != Volatile.Read(ref echo.Accepted));
        return n;
    }

    /// <summary>The tunnel answer to a lane, or -1 if it was not answered.</summary>
    private static int Answer((TcpClient Data, SecureLink Link)? lane)
    {
        // A missing lane, a read that times out after 6000 ms, or any other exception all give -1.
        // A frame that is not a tunnel status gives -2.
        if (lane is not var (data, link)) return -1;
        using (data)
        using (link)
        {
            try
            {
                var stream = data.GetStream();
                stream.ReadTimeout = 6000;
                byte[] f = link.Receive(stream);
                return f.Length < 2 || f[0] != (byte)FileChannel.Status.Tunnel ? -2 : f[1];
            }
            catch { return -1; }
        }
    }

    private static string? Checks()
    {
        using var echo = new TunnelTest.Echo();
        using var host = new Host(Port, "secret-password", "listen-password", _ => { });
        using var c = Client.Connect("127.0.0.1", Port, "secret-password", Silent(), _ => { });

        // A listen-only connection, next to the controller.
        using var listener = Client.Connect("127.0.0.1", Port, "listen-password", Silent(), _ => { });

        // Waits about 2 s at most for both connections to finish their handshakes. It does not
        // fail by itself if they don't.
        for (int i = 0; i < 100 && (c.HostVersion is null || listener.HostVersion is null); i++) Thread.Sleep(20);

        // The host offers tunnels to a controller it talks to - and to no other connection.
        if (!c.CanTunnel) return "the host did not offer tunnels to a controller";
        if (Answer(c.TestTunnelLane(echo.Port)) != (int)FileChannel.Status.Ok) return "a proper tunnel lane was not carried";
        if (listener.CanTunnel) return "a listen-only connection was offered tunnels";
        // Answers alone cannot show whether a refused lane still dialled the echo port. The echo's
        // accept count is read before each refused lane and compared after it.
        int acceptedBefore = Settled(echo);
        if (Answer(listener.TestTunnelLane(echo.Port)) != -1) return "a listen-only connection's tunnel lane was answered";
        if (Volatile.Read(ref echo.Accepted) != acceptedBefore) return "a listen-only connection reached a port on the host";

        // A lane whose proof or port was changed on the way is refused.
        if (Answer(c.TestTunnelLane(echo.Port, (n, _) => n[47] ^= 1)) != -1) return "a tunnel lane with a wrong proof was answered";
        // The changed port has to fit in a ushort. For example, 65535 becomes 65534, and any other
        // port gets one added.
        int other = echo.Port == 65535 ? echo.Port - 1 : echo.Port + 1;
        if (Answer(c.TestTunnelLane(echo.Port, (n, _) =>
            BitConverter.TryWriteBytes(n.AsSpan(12, 2), (ushort)other))) != -1) return "a tunnel lane whose port was changed on the way was answered";

        // A lane with a flag set after its port is refused, even with a proof made for it.
        byte[] key = c.TestLaneKey;
        if (Answer(c.TestTunnelLane(echo.Port, (n, nonce) =>
        {
            // The proof is made again over bytes 12 to 43 with this session's key, so the flag at
            // byte 20 is covered by it. A refusal here comes from the flag, not from a bad proof.
            n[20] = (byte)Auth.LaneFlag.Key;
            Protocol.LaneProof(key, nonce, n.AsSpan(12, 16), n.AsSpan(28, 16), 'T').CopyTo(n.AsSpan(44));
        })) != -1) return "a tunnel lane with something after its port was answered";
        if (Volatile.Read(ref echo.Accepted) != acceptedBefore) return $"a refused tunnel lane still reached the port ({echo.Accepted - acceptedBefore})";

        // Given a proof of its own, made as a tunnel lane, it comes through, so the rejections above are not a lane that never carried any.
        if (Answer(c.TestTunnelLane(echo.Port, (n, nonce) =>
            Protocol.LaneProof(key, nonce, n.AsSpan(12, 16), n.AsSpan(28, 16), 'T').CopyTo(n.AsSpan(44)))) != (int)FileChannel.Status.Ok)
            return "a tunnel lane with its proof made again was not carried (check 4 proves nothing)";
        // The proven lane above was accepted by the echo, so the baseline is read again here. The
        // same happens after the lock check.
        acceptedBefore = Settled(echo);

        // A file lane's proof, made about the same port with the same key, does not open a tunnel.
        if (Answer(c.TestTunnelLane(echo.Port, (n, nonce) =>
            Protocol.LaneProof(key, nonce, n.AsSpan(12, 16), n.AsSpan(28, 16), 'L').CopyTo(n.AsSpan(44)))) != -1)
            return "a tunnel lane with a file lane's proof was answered";

        // A tunnel lane relabelled as a file lane neither replaces the PC's file channel nor reaches the port.
        TunnelTest.Until(() => host.ControllerFiles is not null, 3000);
        var before = host.ControllerFiles;
        var asFile = c.TestTunnelLane(echo.Port, (n, _) => Protocol.FileMagic.CopyTo(n, 0));
        // The host gets time to act on the relabelled lane before the file channel is compared.
        Thread.Sleep(2500);
        if (asFile is var (dd, dl)) { dd.Dispose(); dl.Dispose(); }
        if (before is not null && !ReferenceEquals(host.ControllerFiles, before))
            return "a tunnel lane relabelled as a file lane replaced the PC's file channel";
        if (Volatile.Read(ref echo.Accepted) != acceptedBefore) return $"a refused tunnel lane still reached the port ({echo.Accepted - acceptedBefore})";

        // A tunnel lane is still carried while the remote PC is locked.
        Host.TestLocked = true;
        try
        {
            if (Answer(c.TestTunnelLane(echo.Port)) != (int)FileChannel.Status.Ok)
                return "a tunnel lane was refused while the remote PC was locked";
        }
        finally { Host.TestLocked = false; }
        acceptedBefore = Settled(echo);

        // A lane to port 0 is not even tried by the client, and not answered by the host even when properly proven.
        if (c.TestTunnelLane(0) is not null) return "a tunnel lane to port 0 was even tried";
        if (Answer(c.TestTunnelLane(echo.Port, (n, nonce) =>
        {
            // Both port bytes are zeroed and the proof is then remade to match. Port zero is then
            // the only thing wrong with this lane.
            n[12] = n[13] = 0;
            Protocol.LaneProof(key, nonce, n.AsSpan(12, 16), n.AsSpan(28, 16), 'T').CopyTo(n.AsSpan(44));
        })) != -1) return "a properly proven tunnel lane to port 0 was answered";
        if (Volatile.Read(ref echo.Accepted) != acceptedBefore) return $"a refused tunnel lane still reached the port ({echo.Accepted - acceptedBefore})";

        // The host carries tunnel lanes up to its limit, and refuses one more as too many.
        var open = new List<(TcpClient, SecureLink)>();
        try
        {
            // The earlier lanes must drain first, so that the count reaches exactly 48 only from
            // this loop.
            if (!TunnelTest.Until(() => host.TestTunnels == 0, 5000)) return $"the host still counted {host.TestTunnels} tunnel connections after the ones above closed";
            for (int i = 0; i < Host.MaxTunnels; i++)
            {
                var lane = c.TestTunnelLane(echo.Port);
                if (lane is null) return $"tunnel lane {i + 1} could not be opened";
                var (d, l) = lane.Value;
                open.Add(lane.Value);
                var s = d.GetStream();
                s.ReadTimeout = 6000;
                byte[] f = l.Receive(s);
                // Each lane's status is read before the next one opens, so the host never holds
                // unanswered lanes.
                if (f.Length < 2 || f[1] != (byte)FileChannel.Status.Ok) return $"tunnel lane {i + 1} of {Host.MaxTunnels} was refused";
            }
            if (host.TestTunnels != Host.MaxTunnels) return $"the host counted {host.TestTunnels} tunnel connections, not {Host.MaxTunnels}";
            if (Answer(c.TestTunnelLane(echo.Port)) != (int)FileChannel.Status.TooMany)
                return "a tunnel lane past the limit was not refused as too many";

            // Every open one of them ends when the controller's session does.
            int ended = Volatile.Read(ref echo.Ended);
            // Disposing the controller ends its session. Every lane opened on it, and every echo
            // connection behind them, must then end.
            c.Dispose();
            if (!TunnelTest.Until(() => host.TestTunnels == 0, 15_000)) return $"the host still holds {host.TestTunnels} tunnel connections after the controller's session ended";
            if (!TunnelTest.Until(() => Volatile.Read(ref echo.Ended) - ended >= Host.MaxTunnels, 5000))
                return "connections to the host's port stayed open after the session ended";

            // Each held lane has to fail when read, either by closing or by timing out after 3000
            // ms. A frame that does arrive fails the test.
            foreach (var (d, l) in open)
            {
                try
                {
                    var s = d.GetStream();
                    s.ReadTimeout = 3000;
                    l.Receive(s);
                    return "a tunnel lane carried on after its session ended";
                }
                catch { }
            }
        }
        finally
        {
            foreach (var (d, l) in open) { d.Dispose(); l.Dispose(); }
        }

        // After the session ended, no tunnel lane is answered and none reaches the port.
        acceptedBefore = Volatile.Read(ref echo.Accepted);
        if (Answer(c.TestTunnelLane(echo.Port)) != -1) return "a tunnel lane was answered after its session ended";
        if (Volatile.Read(ref echo.Accepted) != acceptedBefore) return "a tunnel lane reached the port after its session ended";

        // The host's end dials this PC's own loopback.
        using (var probe = TunnelPipe.ConnectHere(echo.Port))
            if (probe is null || !IPAddress.IsLoopback(((IPEndPoint)probe.RemoteEndPoint!).Address))
                return "the host's end did not dial this PC's own loopback";
        // Null means every check passed.
        return null;
    }
}
