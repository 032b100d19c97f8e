// Stand-in for the Melvofen Relay server, which cannot be had here: a small working relay that
// speaks what Relay.cs and RelayHost.cs send (the names and framing are Wire.cs's), so hosts
// register on it, controllers find them by name and are linked to them, and datagrams pass
// between the two ends of a link.
//
// Started as "MelvofenRelay [PORT]" (default Wire.DefaultPort), it listens for TCP and UDP on that
// port number, IPv4 and IPv6 alike. One thread serves each TCP line, one thread the UDP socket.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MelvofenRelayWire;

namespace MelvofenRelay;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = Wire.DefaultPort;
        if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out port) || port is < 1 or > 65535)))
        {
            Console.Error.WriteLine($"Usage: MelvofenRelay [PORT]   (a TCP and UDP port from 1 to 65535; {Wire.DefaultPort} if none)");
            return 2;
        }
        Server relay;
        try { relay = new Server(port); }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"Cannot listen on port {port}: {e.Message}");
            return 1;
        }
        Console.WriteLine($"Melvofen Relay stand-in listening on TCP and UDP port {port}, IPv4 and IPv6.");
        relay.Run();
        return 0;
    }
}

/// <summary>One TCP line to the relay: its stream, where it comes from, and a lock so frames
/// written from several threads (a host's probe answers, an Incoming) never interleave.</summary>
internal sealed class Line(Socket socket)
{
    public readonly NetworkStream Stream = new(socket, ownsSocket: true)
    {
        // Until a line is linked, nobody may stall the relay by not reading what it is sent.
        WriteTimeout = Wire.RequestDeadlineMs,
    };
    public readonly IPAddress Ip = Server.Plain(((IPEndPoint)socket.RemoteEndPoint!).Address);
    private readonly object _write = new();

    /// <summary>False when the line is gone; it is closed then.</summary>
    public bool Send(byte type, ReadOnlySpan<byte> body)
    {
        try { lock (_write) Wire.WriteFrame(Stream, type, body); return true; }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { Close(); return false; }
    }

    public void Close() { try { Stream.Dispose(); } catch { } }
}

/// <summary>A host's registration: the name it holds, the key that holds it, its line, the id it
/// announces its UDP address with, and that address once announced.</summary>
internal sealed class Registration(string key, byte[] publicKey, Line line, ulong id)
{
    public readonly string Key = key;
    public readonly byte[] PublicKey = publicKey;
    public readonly Line Line = line;
    public readonly ulong Id = id;
    public IPEndPoint? Udp;
}

/// <summary>A client waiting for its host to open a line and send Accept with the same token.</summary>
internal sealed record Pending(byte[] Token, TaskCompletionSource<Line> Accepted);

/// <summary>A linked pair, for datagrams: the host it reached, and the client's UDP address, which
/// is learned from the client's own datagrams (only from the address its TCP line came from).</summary>
internal sealed class Link(Registration host, IPAddress clientIp)
{
    public readonly Registration Host = host;
    public readonly IPAddress ClientIp = clientIp;
    public IPEndPoint? Client;
}

internal sealed class Server
{
    // Distinct names one client address may ask about with Ping in an hour. RelayTest asks about
    // four distinct names before it tries 40 new ones and wants at least 10 of those declined
    // (so at most 34), and its 45 repeats of one name must all be answered (so at least 4).
    // Past it a new name is declined with Busy, which Relay.Explain words as "too many
    // connections from this PC".
    public const int PingNamesPerHour = 20;
    private const long HourMs = 3_600_000;
    private const int MaxThreads = 2000;          // lines being served at once; more are closed at once

    private readonly Socket _tcp, _udp;
    private readonly object _gate = new();        // guards every map below
    private readonly Dictionary<string, Registration> _hosts = new();      // by Wire.NameKey
    private readonly Dictionary<ulong, Registration> _registrations = new(); // by registration id
    private readonly Dictionary<ulong, Pending> _pending = new();          // by link id
    private readonly Dictionary<ulong, Link> _links = new();               // by link id
    private readonly Dictionary<IPAddress, Dictionary<string, long>> _asked = new(); // pinged names, when first asked
    private int _threads;

    public Server(int port)
    {
        _tcp = Listen(SocketType.Stream, ProtocolType.Tcp, port);
        _tcp.Listen(512);
        _udp = Listen(SocketType.Dgram, ProtocolType.Udp, port);
    }

    // One dual-mode IPv6 socket takes IPv4 too; a machine without IPv6 gets an IPv4 one.
    private static Socket Listen(SocketType type, ProtocolType protocol, int port)
    {
        bool v6 = Socket.OSSupportsIPv6;
        var s = new Socket(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, type, protocol);
        try
        {
            if (v6) s.DualMode = true;
            s.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, port));
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>A v4-mapped address as plain IPv4, so one client is one key whichever way it came.</summary>
    public static IPAddress Plain(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;

    public void Run()
    {
        new Thread(Datagrams) { IsBackground = true, Name = "relay udp" }.Start();
        while (true)
        {
            Socket s;
            try { s = _tcp.Accept(); }
            catch (SocketException) { Thread.Sleep(50); continue; }   // e.g. out of handles for a moment
            if (Interlocked.Increment(ref _threads) > MaxThreads)
            {
                Interlocked.Decrement(ref _threads);
                s.Dispose();
                continue;
            }
            s.NoDelay = true;
            new Thread(() =>
            {
                try { Serve(s); }
                catch { s.Dispose(); }
                finally { Interlocked.Decrement(ref _threads); }
            }, 256 * 1024) { IsBackground = true, Name = "relay line" }.Start();
        }
    }

    // Any id, registration or link, is unique among all of them. Called under _gate.
    private ulong NewId()
    {
        while (true)
        {
            ulong id = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(Wire.IdBytes));
            if (!_registrations.ContainsKey(id) && !_pending.ContainsKey(id) && !_links.ContainsKey(id)) return id;
        }
    }

    private void Serve(Socket socket)
    {
        var line = new Line(socket);
        bool handedOver = false;
        byte[] challenge = RandomNumberGenerator.GetBytes(Wire.ChallengeBytes);
        // Nothing usable within the deadline, and the line is closed without a word.
        using var deadline = new Timer(_ => line.Close(), null, Wire.RequestDeadlineMs, Timeout.Infinite);
        try
        {
            line.Stream.Write([.. Wire.Magic, .. challenge]);
            while (true)
            {
                // A frame longer than MaxBody, or a line closed mid frame, throws: closed unanswered.
                var (type, body) = Wire.ReadFrame(line.Stream);
                if (type == Wire.Ping)
                {
                    Ping(line, body);
                    deadline.Change(Wire.RequestDeadlineMs, Timeout.Infinite);   // room for another
                    continue;
                }
                deadline.Change(Timeout.Infinite, Timeout.Infinite);
                if (type == Wire.Register) { if (Register(line, challenge, body) is { } reg) HostLine(reg); }
                else if (type == Wire.Connect) Connect(line, body);
                else if (type == Wire.Accept) handedOver = Accept(line, body);
                return;                                               // anything else: closed unanswered
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or SocketException or ObjectDisposedException) { }
        finally { if (!handedOver) line.Close(); }
    }

    private static string NameOf(byte[] body, bool whole, out int used)
    {
        string? name = Wire.ReadName(body, out used);
        if (name == null || (whole && used != body.Length)) throw new InvalidDataException("not a name");
        return name;
    }

    // ---- Register: name body, BE16 key length, SubjectPublicKeyInfo, P1363 signature to the end

    private Registration? Register(Line line, byte[] challenge, byte[] body)
    {
        string name = NameOf(body, false, out int at);
        if (body.Length < at + 2) throw new InvalidDataException("no key length");
        int keyLength = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(at));
        if (body.Length <= at + 2 + keyLength) throw new InvalidDataException("no key or no signature");
        byte[] publicKey = body[(at + 2)..(at + 2 + keyLength)];
        byte[] signature = body[(at + 2 + keyLength)..];
        if (!Proven(publicKey, signature, Wire.RegisterSignedBytes(challenge, name)))
        {
            line.Send(Wire.Refused, [(byte)Wire.Reason.BadSignature]);
            return null;
        }
        Registration? old, reg = null;
        lock (_gate)
        {
            _hosts.TryGetValue(Wire.NameKey(name), out old);
            // Another key holds the name: refused. The same key takes it again: the old line goes.
            if (old == null || old.PublicKey.AsSpan().SequenceEqual(publicKey))
            {
                reg = new Registration(Wire.NameKey(name), publicKey, line, NewId());
                _hosts[reg.Key] = reg;
                _registrations[reg.Id] = reg;
                if (old != null) _registrations.Remove(old.Id);
            }
        }
        if (reg == null) { line.Send(Wire.Refused, [(byte)Wire.Reason.NameTaken]); return null; }
        if (old != null) { old.Line.Send(Wire.Refused, [(byte)Wire.Reason.Replaced]); old.Line.Close(); }
        // Registered before Ok goes out, so the host's UDP announce that follows finds it.
        return line.Send(Wire.Ok, BitConverter.GetBytes(reg.Id)) ? reg : null;
    }

    private static bool Proven(byte[] publicKey, byte[] signature, byte[] signed)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out int read);
            // Platforms name P-256 by its OID or by one of several friendly names.
            Oid? curve = key.ExportParameters(false).Curve.Oid;
            bool p256 = curve?.Value == "1.2.840.10045.3.1.7" || curve?.FriendlyName is "nistP256" or "ECDSA_P256" or "secP256r1";
            return read == publicKey.Length && key.KeySize == 256 && p256
                && key.VerifyData(signed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Serves a registered host's line until it breaks or stays silent too long.</summary>
    private void HostLine(Registration reg)
    {
        reg.Line.Stream.ReadTimeout = Wire.SilentDeadAfterMs;
        try
        {
            while (true)
            {
                var (type, body) = Wire.ReadFrame(reg.Line.Stream);
                if (type == Wire.KeepAlive && body is [Wire.ProbeAsk]) reg.Line.Send(Wire.KeepAlive, [Wire.ProbeAnswer]);
                // Anything else a host sends on this line is heard (it is not silence) and ignored.
            }
        }
        finally
        {
            lock (_gate)
            {
                if (_hosts.TryGetValue(reg.Key, out var current) && current == reg) _hosts.Remove(reg.Key);
                _registrations.Remove(reg.Id);
            }
        }
    }

    // ---- Ping: name body or empty; Ok + a PingAnswer byte, or Refused + Busy past the limit

    private void Ping(Line line, byte[] body)
    {
        if (body.Length == 0) { line.Send(Wire.Ok, [(byte)Wire.PingAnswer.NoName]); return; }
        string key = Wire.NameKey(NameOf(body, true, out _));
        bool declined = false, here;
        lock (_gate)
        {
            long now = Environment.TickCount64;
            if (_asked.Count > 1024)                  // forget addresses whose hour has passed
                foreach (var (ip, old) in _asked)
                    if (old.Values.All(t => now - t > HourMs)) _asked.Remove(ip);
            if (!_asked.TryGetValue(line.Ip, out var names)) _asked[line.Ip] = names = new();
            foreach (var (n, t) in names) if (now - t > HourMs) names.Remove(n);
            // A name asked again is not counted anew; a new one past the limit is declined.
            if (!names.ContainsKey(key))
            {
                if (names.Count >= PingNamesPerHour) declined = true;
                else names[key] = now;
            }
            here = _hosts.ContainsKey(key);
        }
        if (declined) line.Send(Wire.Refused, [(byte)Wire.Reason.Busy]);
        else line.Send(Wire.Ok, [(byte)(here ? Wire.PingAnswer.HostHere : Wire.PingAnswer.HostAbsent)]);
    }

    // ---- Connect: name body. The host is sent Incoming and opens a line with Accept (id + token)

    private void Connect(Line client, byte[] body)
    {
        string key = Wire.NameKey(NameOf(body, true, out _));
        var pending = new Pending(RandomNumberGenerator.GetBytes(Wire.TokenBytes),
            new TaskCompletionSource<Line>(TaskCreationOptions.RunContinuationsAsynchronously));
        Registration? host;
        ulong id = 0;
        lock (_gate)
        {
            if (_hosts.TryGetValue(key, out host)) _pending[id = NewId()] = pending;
        }
        if (host == null) { client.Send(Wire.Refused, [(byte)Wire.Reason.NoSuchHost]); return; }

        // Incoming: link id, token, one length byte, the client's real address in ASCII.
        byte[] real = Encoding.ASCII.GetBytes(client.Ip.ToString());
        byte[] incoming = [.. BitConverter.GetBytes(id), .. pending.Token, (byte)real.Length, .. real];
        Line? hostLine = null;
        if (host.Line.Send(Wire.Incoming, incoming) && pending.Accepted.Task.Wait(Wire.PairWaitMs))
            hostLine = pending.Accepted.Task.Result;
        else
            lock (_gate)
                // Accept sets the result under this lock, so an id already taken has its line.
                if (!_pending.Remove(id)) hostLine = pending.Accepted.Task.Result;
        if (hostLine == null) { client.Send(Wire.Refused, [(byte)Wire.Reason.HostDidNotAnswer]); return; }

        var link = new Link(host, client.Ip);
        lock (_gate) _links[id] = link;
        try
        {
            if (hostLine.Send(Wire.Ok, []) && client.Send(Wire.Ok, BitConverter.GetBytes(id)))
                Task.WaitAny(client.Stream.CopyToAsync(hostLine.Stream), hostLine.Stream.CopyToAsync(client.Stream));
        }
        finally
        {
            lock (_gate) _links.Remove(id);
            hostLine.Close();                         // the client's line is closed by Serve
        }
    }

    /// <summary>True when the line was handed to the client waiting with this id and token.</summary>
    private bool Accept(Line line, byte[] body)
    {
        if (body.Length != Wire.IdBytes + Wire.TokenBytes) throw new InvalidDataException("not id and token");
        ulong id = BitConverter.ToUInt64(body);
        lock (_gate)
        {
            if (_pending.TryGetValue(id, out var p) && CryptographicOperations.FixedTimeEquals(p.Token, body.AsSpan(Wire.IdBytes)))
            {
                _pending.Remove(id);
                p.Accepted.SetResult(line);
                return true;
            }
        }
        line.Send(Wire.Refused, [(byte)Wire.Reason.BadRequest]);
        return false;
    }

    // ---- UDP: 'K', 'R', an 8-byte id (machine order, as RelayHost writes it), then data

    private void Datagrams()
    {
        var buffer = new byte[65536];
        while (true)
        {
            EndPoint sender = new IPEndPoint(_udp.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int n;
            // Windows reports an earlier send's unreachable port here; it is nobody's business.
            try { n = _udp.ReceiveFrom(buffer, ref sender); }
            catch (SocketException) { continue; }
            const int head = 2 + Wire.IdBytes;
            if (n < head || n > head + Wire.MaxUdpPayload || buffer[0] != Wire.Udp0 || buffer[1] != Wire.Udp1) continue;
            var from = (IPEndPoint)sender;
            ulong id = BitConverter.ToUInt64(buffer, 2);
            IPEndPoint? to = null;
            lock (_gate)
            {
                // A host's announce: its registration id and nothing after.
                if (n == head && _registrations.TryGetValue(id, out var reg)) reg.Udp = from;
                else if (_links.TryGetValue(id, out var link))
                {
                    if (from.Equals(link.Host.Udp)) to = link.Client;
                    else if (Plain(from.Address).Equals(link.ClientIp)) { link.Client = from; to = link.Host.Udp; }
                    if (n == head) to = null;             // only data is forwarded
                }
            }
            // Unchanged, header and all; everything else is dropped and never answered.
            if (to != null) try { _udp.SendTo(buffer, n, SocketFlags.None, to); } catch (SocketException) { }
        }
    }
}
