using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using MelvofenRelayWire;

namespace ValdaLia;

/// <summary>
/// Holds one host's line to a Melvofen Relay. The relay knows the host as a name.
/// When a client asks for that name, the relay passes the host an id and a token.
/// The host copies the id and the token onto a fresh line to the relay, then serves
/// the client over it; the relay copies everything between the lines that carry the
/// same token.
///
/// The line is kept alive with a small heartbeat the host sends and the relay may
/// answer. When the host hears nothing for too long it drops the line and reconnects.
/// </summary>
internal sealed class RelayHost : IDisposable
{
    /// <summary>
    /// Every host that is not yet disposed, so TestDropLines can reach their lines.
    /// </summary>
    private static readonly ConcurrentDictionary<RelayHost, byte> Live = new();
    private readonly SemaphoreSlim _accepting = new(64, 64);
    internal static int Registrations;
    private readonly Relay.Target _target;
    private readonly Host _host;
    private readonly HostIdentity _identity;
    private readonly Action<byte[], int, IPEndPoint> _sendUdp;
    private readonly Action<string> _status;
    private volatile bool _stop;
    private volatile TcpClient? _line;
    private volatile IPEndPoint? _relay;
    private volatile IPEndPoint? _relayUdp;
    private volatile byte[]? _announce;
    private readonly ManualResetEventSlim _wake = new(false);
    private readonly ConcurrentDictionary<ulong, long> _offered = new();
    private string? _lastSaid;

    public RelayHost(Relay.Target target, Host host, HostIdentity identity,
        Action<byte[], int, IPEndPoint> sendUdp, Action<string> status)
    {
        _target = target; _host = host; _identity = identity; _sendUdp = sendUdp; _status = status;
        Live.TryAdd(this, 0);
        new Thread(Run) { IsBackground = true, Name = "Melvofen relay line" }.Start();
    }

    private void Say(string s)
    {
        if (s == _lastSaid) return;
        _lastSaid = s;
        _status(s);
    }

    public bool Registered { get; private set; }
    public string Name => _target.Name;
    public static string? RealAddress(IPAddress a) => Relay.RealAddress(a);

    private void Run()
    {
        // attempt drives the ordinary back-off; taken counts how often another copy has taken the
        // name.
        int attempt = 0, taken = 0;
        while (!_stop)
        {
            bool refused = false, replaced = false;
            long upSince = 0;
            string? blip = null;
            int wait;
            try
            {
                var (tcp, s, hello, relay) = Dial();
                _line = tcp;
                using (tcp)
                {
                    if (_stop) break;
                    byte[] publicKey = _identity.SubjectPublicKeyInfo();
                    // The signature covers the relay's hello as well as the name, so a signed
                    // registration fits only this connection.
                    byte[] proof = _identity.Sign(Wire.RegisterSignedBytes(hello, _target.Name));
                    byte[] name = Wire.NameBody(_target.Name);
                    // Layout: name body, a two-byte big-endian length of the public key, the
                    // public key, then the signature, which runs to the end of the body with no
                    // length of its own.
                    byte[] body = new byte[name.Length + 2 + publicKey.Length + proof.Length];
                    name.CopyTo(body, 0);
                    body[name.Length] = (byte)(publicKey.Length >> 8);
                    body[name.Length + 1] = (byte)publicKey.Length;
                    publicKey.CopyTo(body, name.Length + 2);
                    proof.CopyTo(body, name.Length + 2 + publicKey.Length);
                    Wire.WriteFrame(s, Wire.Register, body);
                    var (type, reply) = Wire.ReadFrame(s);
                    if (type == Wire.Refused && reply.Length >= 1)
                    {
                        var why = (Wire.Reason)reply[0];
                        // Only these refusals are about the name itself and get the fixed 30 s
                        // wait; any other refusal goes down the normal back-off path.
                        refused = why is Wire.Reason.NameTaken or Wire.Reason.NameReserved or Wire.Reason.TooManyNames;
                        throw new InvalidOperationException(Relay.Explain(why, _target.Name));
                    }
                    // The 8 bytes of the Ok reply become bytes 2..9 of the UDP announce datagram,
                    // after the Udp0 and Udp1 markers.
                    if (type != Wire.Ok || reply.Length != Wire.IdBytes)
                        throw new InvalidOperationException("The relay answered with something Melvofen does not understand. Update Melvofen Relay.");
                    _relay = relay;
                    // Mapped, or the socket, which is dual-mode, sends these without a word.
                    _relayUdp = relay.AddressFamily == AddressFamily.InterNetwork
                        ? new IPEndPoint(relay.Address.MapToIPv6(), relay.Port) : relay;
                    var announce = new byte[10];
                    announce[0] = Wire.Udp0; announce[1] = Wire.Udp1;
                    reply.CopyTo(announce, 2);
                    _announce = announce;
                    AnnounceUdp();
                    Registered = true;
                    Interlocked.Increment(ref Registrations);
                    upSince = Environment.TickCount64;
                    string up = Relay.IsChannel(_target.Name)
                        ? $"Connected to the Melvofen Relay at {_target.RelayHost}. Other computers can now connect through it."
                        : $"Reachable through the relay {_target.RelayHost} as {_target.Name}.";
                    // The status line is shown only while no takeover has happened; after one, a
                    // re-registration goes only to the diagnostic log so the user is not told it
                    // flips back and forth.
                    if (taken == 0) Say(up);
                    else DiagLog.Write("relay: registered again while another copy of Melvofen shares this place");
                    Serve(tcp, s);     // until the line breaks
                }
            }
            catch (ReplacedException)
            {
                replaced = true;
                // quiet: this is a second copy of this software: not an error.
            }
            catch (Exception e)
            {
                if (_stop) break;
                blip = e is InvalidOperationException or TimeoutException
                    ? e.Message : $"Lost the connection to the relay {_target.RelayHost}; trying again.";
            }
            Registered = false;
            _line = null;
            if (_stop) return;
            // A line that worked for a while is forgiven, so the next hiccup starts over.
            if (!replaced && upSince != 0 && Environment.TickCount64 - upSince >= 600_000) taken = 0;
            if (replaced)
            {
                // Another copy holds the name: wait longer each time it takes it again.
                taken++;
                // Back-off while another copy keeps winning the name: first takeover waits about
                // 30 s, the second about 2 min, every later one about 5 min, each put through
                // Jitter (a 30 s base gives 22.5 to 37.5 s).
                var quiet = taken == 1 ? 30_000 : taken == 2 ? 120_000 : 300_000;
                wait = Jitter(quiet);
                if (taken == 1)
                    Say($"Another copy of Melvofen on this PC is hosting through the relay {_target.RelayHost} with the same password, " +
                        "so this one stepped aside. It keeps checking quietly in the background.");
                else DiagLog.Write($"relay: another copy of Melvofen took this place again ({taken} times); waiting {wait / 1000} s");
            }
            else if (refused)
            {
                wait = Jitter(30_000);
                if (blip != null) Say(blip);
            }
            else if (upSince != 0 && Environment.TickCount64 - upSince >= 10_000)
            {
                // A line that stayed up at least 10 s counts as healthy, so the back-off resets
                // and the redial waits under a quarter second.
                attempt = 0;                 // up a while: a fresh drop does not earn a wait
                wait = Random.Shared.Next(0, 250);
            }
            else
            {
                attempt++;
                // Doubles from 1 s per failed attempt and stops at 16 s, which the 15 s cap cuts
                // down: attempts 1..5 give 1, 2, 4, 8, 15 s before jitter.
                wait = Jitter(Math.Min(15_000, 1_000 << Math.Min(attempt - 1, 4)));
                Say(blip ?? $"Lost the connection to the relay {_target.RelayHost}; trying again.");
            }
            _wake.Wait(wait);
        }
    }

    /// <summary>Between three and five quarters of the wait, so hosts do not retry in step.</summary>
    private static int Jitter(int ms) => ms * 3 / 4 + Random.Shared.Next(0, ms / 2 + 1);

    /// <summary>
    /// Drops every live host's relay line at once, for tests. Each host reconnects on its own.
    /// </summary>
    internal static int TestDropLines()
    {
        int dropped = 0;
        foreach (var h in Live.Keys)
        {
            var l = h._line;
            if (l == null) continue;
            try { l.Dispose(); } catch { }
            dropped++;
        }
        return dropped;
    }

    // Tries each address the relay's name resolves to, in turn.
    private (TcpClient Tcp, NetworkStream Stream, byte[] Hello, IPEndPoint Relay) Dial()
    {
        Exception? last = null;
        foreach (var ip in Relay.ResolveAll(_target))
        {
            if (_stop) break;
            var relay = new IPEndPoint(ip, _target.RelayPort);
            try
            {
                var (tcp, s, hello) = OpenLine(relay, controlLine: true);
                return (tcp, s, hello, relay);
            }
            catch (Exception e) { last = e; }
        }
        throw last ?? new InvalidOperationException($"Could not find the relay {_target.RelayHost}. Check its address.");
    }

    private static (TcpClient, NetworkStream, byte[]) OpenLine(IPEndPoint relay, bool controlLine)
    {
        var tcp = new TcpClient(AddressFamily.InterNetworkV6) { NoDelay = true };
        tcp.Client.DualMode = true;          // reaches IPv4 relays too
        try
        {
            if (controlLine) Relay.Tune(tcp.Client, 15, 3, 5);
            else Relay.Tune(tcp.Client, 30, 5, 6);
            if (!tcp.ConnectAsync(relay.Address, relay.Port).Wait(8000))
                throw new TimeoutException($"No answer from the relay at {relay.Address}, port {relay.Port}.");
            var s = tcp.GetStream();
            s.ReadTimeout = 8000; s.WriteTimeout = 8000;
            // Four bytes of magic, then the rest of the relay's hello.
            var hello = new byte[Wire.ServerHelloBytes];
            Wire.ReadExactly(s, hello);
            if (!hello.AsSpan(0, 4).SequenceEqual(Wire.Magic))
                throw new InvalidOperationException("That is not a Melvofen Relay, or its port is wrong.");
            return (tcp, s, hello[4..]);
        }
        catch (AggregateException ae)
        {
            tcp.Dispose();
            throw new InvalidOperationException($"Could not reach the relay at {relay.Address}, port {relay.Port}: {ae.InnerException?.Message ?? ae.Message}");
        }
        catch { tcp.Dispose(); throw; }
    }

    private void Serve(TcpClient tcp, NetworkStream s)
    {
        // A relay that dropped without a word is found in under a minute.
        s.ReadTimeout = 60_000;
        var writeGate = new object();
        long lastHeard = Environment.TickCount64;
        bool answers = false;
        int beats = 0;
        using var beat = new System.Threading.Timer(_ =>
        {
            long silent = Environment.TickCount64 - Volatile.Read(ref lastHeard);
            // Until the relay has answered a heartbeat with 2 it is given 35 s of silence; once it
            // has shown it answers, 15 s is enough to give up on it.
            if (silent > (Volatile.Read(ref answers) ? Wire.ProbedDeadAfterMs : Wire.SilentDeadAfterMs))
            {
                DiagLog.Write($"relay: no word from the relay for {silent / 1000} s; connecting again");
                // Disposing the client makes the blocked ReadFrame in Serve throw, which ends
                // Serve and sends Run into its reconnect path.
                try { tcp.Dispose(); } catch { }
                return;
            }
            // The lock stops heartbeat frames from the timer thread interleaving with any other
            // write on the same stream.
            try { lock (writeGate) Wire.WriteFrame(s, Wire.KeepAlive, Probe); }
            catch { try { tcp.Dispose(); } catch { } }
            // Every other beat, remind the relay of this host's UDP address.
            if (Interlocked.Increment(ref beats) % 2 == 0) AnnounceUdp();
        }, null, Wire.ProbeMs, Wire.ProbeMs);
        while (!_stop)
        {
            var (type, body) = Wire.ReadFrame(s);
            Volatile.Write(ref lastHeard, Environment.TickCount64);
            // A heartbeat body of 2 marks a relay that answers heartbeats; any frame at all,
            // heartbeats included, resets the silence clock.
            if (type == Wire.KeepAlive) { if (body.Length >= 1 && body[0] == Wire.ProbeAnswer) Volatile.Write(ref answers, true); continue; }
            if (type == Wire.Refused && body.Length >= 1 && (Wire.Reason)body[0] == Wire.Reason.Replaced)
                throw new ReplacedException();
            // Incoming body: 8-byte id, 16-byte token, a one-byte length n, then n ASCII bytes of
            // the client's real address, with n at most 64.
            if (type != Wire.Incoming || body.Length < 25) continue;
            byte[] id = body[..8], token = body[8..24];
            int n = body[24];
            if (body.Length < 25 + n || n > 64) continue;
            string real = System.Text.Encoding.ASCII.GetString(body, 25, n);
            var relay = _relay;
            if (relay == null) continue;
            ulong key = BitConverter.ToUInt64(id);
            // A client retries the same id. Answered ids stay one minute to catch the repeats.
            long now = Environment.TickCount64;
            // Old entries are swept only when the map passes 512, so a quiet host does not scan on
            // every offer.
            if (_offered.Count > 512)
                foreach (var k in _offered) if (now - k.Value > 60_000) _offered.TryRemove(k.Key, out _);
            // A repeat of an id already being answered is dropped here instead of opening a second
            // line.
            if (!_offered.TryAdd(key, now)) continue;
            // At most 64 clients are accepted at once.
            if (!_accepting.Wait(0)) { _offered.TryRemove(key, out _); continue; }
            // Thread creation is the only failure left.
            int released = 0;
            // The slot is released exactly once: either when Host.Serve calls the proven callback
            // or when the thread ends, whichever comes first, guarded by the exchange on released.
            try { new Thread(() => { try { Accept(relay, id, token, real, key, () => { if (Interlocked.Exchange(ref released, 1) == 0) _accepting.Release(); }); } finally { if (Interlocked.Exchange(ref released, 1) == 0) _accepting.Release(); } }) { IsBackground = true, Name = "Melvofen relay accept" }.Start(); }
            catch { _accepting.Release(); _offered.TryRemove(key, out _); }
        }
    }

    private void Accept(IPEndPoint relay, byte[] id, byte[] token, string real, ulong key, Action proven)
    {
        TcpClient? tcp = null;
        bool completed = false, answered = false;   // answered: the relay linked this line to the client

        var stand = Relay.Stand(real, id);
        try
        {
            // Client lines use different keepalive settings from the control line, since they may
            // sit idle for a long time once linked.
            var (t, s, _) = OpenLine(relay, controlLine: false);
            tcp = t;
            byte[] body = new byte[24];
            id.CopyTo(body, 0); token.CopyTo(body, 8);
            Wire.WriteFrame(s, Wire.Accept, body);
            var (type, _) = Wire.ReadFrame(s);
            // Any answer but Ok means the relay would not pair this line; the finally clause
            // frees the id so a retry can be offered.
            if (type != Wire.Ok) { tcp.Dispose(); return; }
            answered = true;
            // From here the line is the client's and may stay idle.
            s.ReadTimeout = Timeout.Infinite;
            s.WriteTimeout = Timeout.Infinite;
            // If Relay.Remember refuses, the line is dropped and Forget is skipped, because
            // completed is still false.
            if (!Relay.Remember(id, stand, real, this)) { tcp.Dispose(); return; }
            completed = true;
            AnnounceUdp();                  // the client is about to send datagrams
            _host.Serve(tcp, stand, proven);
        }
        catch { try { tcp?.Dispose(); } catch { } }
        finally { if (completed) Relay.Forget(id, stand, this);
            // An id the relay never linked may be offered again.
            if (!answered) _offered.TryRemove(key, out _); }
    }

    /// <summary>Tells the relay which UDP address this host's datagrams come from.</summary>
    private void AnnounceUdp()
    {
        var r = _relayUdp; var a = _announce;
        if (r == null || a == null) return;
        try { _sendUdp(a, a.Length, r); } catch { }
    }

    private static readonly byte[] Probe = { Wire.ProbeAsk };
    // Reused per thread to frame outgoing datagrams.
    [ThreadStatic] private static byte[]? _udpOut;

    /// <summary>
    /// Sends one datagram through the relay to the client with this id, behind a ten-byte header.
    /// </summary>
    public void SendUdp(ulong id, byte[] data, int length)
    {
        var r = _relayUdp;
        // Data is capped at 1500 bytes so the framed datagram, 1510 bytes at most, fits the
        // per-thread buffer.
        if (r == null || length > Wire.MaxUdpPayload) return;     // never as IP fragments
        var f = _udpOut ?? (_udpOut = new byte[1510]);
        f[0] = Wire.Udp0; f[1] = Wire.Udp1;
        // The id is written in the machine's byte order, the same order Unwrap reads it back with
        // BitConverter.ToUInt64.
        BitConverter.TryWriteBytes(f.AsSpan(2), id);
        Buffer.BlockCopy(data, 0, f, 10, length);
        try { _sendUdp(f, 10 + length, r); } catch { }
    }

    private sealed class ReplacedException : Exception { }  // The relay handed this name to another copy.

    /// <summary>
    /// Takes apart a datagram that came through the relay: false for one that belongs to no known
    /// client, true otherwise, with the sender replaced by the client's stand-in address.
    /// </summary>
    public bool Unwrap(ref byte[] d, ref IPEndPoint from)
    {
        var r = _relayUdp;
        if (r == null) return true;                 // EP not tunneled: dispatch as always
        // A direct match is tried first; Same only runs when the two forms differ, such as a
        // mapped IPv6 address against a plain IPv4 one.
        bool farEnd = from.Port == r.Port && from.Address.Equals(r.Address);
        if (!farEnd)                                // dual-mode socket: the kernel tags v4 with the mapped form
            farEnd = Same(from, r);
        if (!farEnd) return true;                   // not from the relay: dispatch as always
        // A datagram from the relay's address that is not a tunnel frame with data after the
        // header is swallowed, not dispatched.
        if (d.Length <= 10 || d[0] != Wire.Udp0 || d[1] != Wire.Udp1) return false;
        var route = Relay.RouteOfId(BitConverter.ToUInt64(d, 2));
        if (route == null) return false;            // Still a tunnel packet whatever it was bound for.
        from = new IPEndPoint(route.Value.Stand, 1);
        d = d[10..];
        return true;
    }

    private static bool Same(IPEndPoint a, IPEndPoint b)
    {
        var x = a.Address.IsIPv4MappedToIPv6 ? a.Address.MapToIPv4() : a.Address;
        var y = b.Address.IsIPv4MappedToIPv6 ? b.Address.MapToIPv4() : b.Address;
        return a.Port == b.Port && x.Equals(y);
    }

    /// <summary>
    /// Setting _wake cuts short a back-off wait, and disposing the line breaks a blocked read, so
    /// Run sees _stop promptly.
    /// </summary>
    public void Dispose() { _stop = true; Live.TryRemove(this, out _); try { _wake.Set(); } catch { } try { _line?.Dispose(); } catch { } }
}
