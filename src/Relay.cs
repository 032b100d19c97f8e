using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MelvofenRelayWire;

namespace ValdaLia;

/// <summary>
/// Relayed control. A Melvofen PC cannot be reached from outside a firewalled network - see
/// Melvofen Relay. Instead the PCs meet at a Melvofen Relay, which both dial out from: the host
/// announces its name and waits, the controller asks for that name and gets a link.
///
/// Past the handshake the link is ordinary TCP, exactly like a direct one, so everything
/// Melvofen does over it - video, audio, files, the clipboard - works unchanged.
///
/// A relayed controller is known to the host by a stand-in address (see <see cref="Stand"/>),
/// so everything Melvofen knows by address works through a relayed PC with no special case.
/// </summary>
static class Relay
{
    public sealed record Target(string Name, string RelayHost, int RelayPort)
    {
        /// <summary>
        /// Writes the form Parse reads back: brackets around an IPv6 relay so its colons are not
        /// taken for a port, and no port when it is the default 47200.
        /// </summary>
        public override string ToString() =>
            Name + "@" + (RelayHost.Contains(':') ? "[" + RelayHost + "]" : RelayHost) + (RelayPort == Wire.DefaultPort ? "" : ":" + RelayPort);
    }

    public sealed record CheckResult(bool Up, bool? HostHere, string Said);

    static int Count(this string s, Func<char, bool> f)
    {
        int n = 0;
        foreach (char ch in s) if (f(ch)) n++;
        return n;
    }

    /// <summary>
    /// Reads "office-pc@relay.example.com", with the port after - and "[::1]:47200" for
    /// an IPv6 address. It does not resolve the relay's address.
    /// </summary>
    public static Target? Parse(string text, int defaultPort, out string? problem)
    {
        problem = null;
        text = text.Trim();
        int at = text.IndexOf('@');
        if (at < 0)
            return null;          // an ordinary PC address, or a channel address - not ours

        string name = text[..at].Trim();
        string place = text[(at + 1)..].Trim();

        int port = defaultPort;
        // "[::1]:47200": a bracketed IPv6 address with a port after it.
        if (place.StartsWith('[') && place.IndexOf("]:", StringComparison.Ordinal) is int bracket && bracket > 0)
        {
            // For "[::1]:47200", bracket is the index of "]", so the port starts two characters
            // after it and the address is what lies between the brackets.
            if (!int.TryParse(place[(bracket + 2)..], out port)) { problem = "The relay's port after the colon is not a number."; return null; }
            place = place[1..bracket];
        }
        // "office-pc@relay.example.com:47200". An unbracketed IPv6 address has more than
        // one colon, so it is left whole.
        else if (place.Count(c => c == ':') == 1)
        {
            int colon = place.IndexOf(':');
            if (!int.TryParse(place[(colon + 1)..], out port)) { problem = "The relay's port after the colon is not a number."; return null; }
            place = place[..colon];
        }
        // "[::1]" with no port matches neither branch above; this strips its brackets.
        place = place.Trim('[', ']');

        if (!Wire.NameOk(name)) { problem = "The name before the @ must be 1 to 40 letters, digits, dashes, dots or underscores, like office-pc."; return null; }
        if (place.Length == 0) { problem = "Put the relay's address after the @, like office-pc@relay.example.com."; return null; }
        if (port is < 1 or > 65535) { problem = "The relay's port must be from 1 to 65535."; return null; }

        return new Target(name, place, port);
    }

    /// <summary>
    /// What the relay's refusal means, as something to show. The PC is named by
    /// <paramref name="name"/>, or called "the PC" when the link is by password.
    /// </summary>
    public static string Explain(Wire.Reason r, string name)
    {
        // Comparing who with "the PC" below works because a real name can never be that text: the
        // space fails NameOk.
        string who = IsChannel(name) ? "the PC" : name;     // a 40-character hash helps no one
        return r switch
        {
            Wire.Reason.NoSuchHost => who == "the PC"
                ? "No PC is hosting on this relay with that password right now. Check the password, and that Melvofen on the other PC is hosting through this relay."
                : $"No PC called {name} is connected to the relay right now.",
            Wire.Reason.HostDidNotAnswer => $"The relay found {who}, but it did not answer in time. Try again.",
            Wire.Reason.Busy => "The relay is busy, or has had too many connections from this PC. Try again in a minute.",
            Wire.Reason.NameTaken => "Another PC is already hosting on this relay with the same password. Each PC needs its own password.",
            Wire.Reason.NewNamesOff or Wire.Reason.TooManyNames => "The relay is not accepting new PCs. Update Melvofen Relay to the latest version.",
            Wire.Reason.BadSignature => "The relay could not verify this PC's identity. Try again.",
            Wire.Reason.Replaced => "Another copy of Melvofen on this PC is hosting through the relay with the same password.",
            _ => "The relay refused the connection.",
        };
    }

    /// <summary>
    /// Whether the relay settings can be used with <paramref name="address"/> at all: relay-only
    /// on, with a host running, and an address that parses.
    /// </summary>
    public static bool OnlyUsable(bool relayOnly, bool relayHosting, string? address, int port)
        => relayOnly && relayHosting && !string.IsNullOrWhiteSpace(address)
           && Parse("x@" + address.Trim(), port, out _) is not null;

    // ---- The host's password, as a channel: what a PC that cannot be told apart can be found by ----

    // PBKDF2 rather than one hash, so a short password does not open to a billion guesses a
    // second: each one is 600,000 SHA-256s. The result is cached per password.
    static readonly ConcurrentDictionary<string, string> Channels = new();

    /// <summary>
    /// 20 bytes come out as 40 lowercase hex characters, exactly the shape IsChannel recognises.
    /// The cache is never emptied, so each distinct password stays in memory for the life of the
    /// process.
    /// </summary>
    public static string Channel(string password) => Channels.GetOrAdd(password, p => Convert.ToHexString(
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(p), "Melvofen relay channel 1"u8.ToArray(),
            600_000, HashAlgorithmName.SHA256, 20)).ToLowerInvariant());

    /// <summary>Whether a name is the 40-character hash a password becomes, not a PC somebody called PC.</summary>
    public static bool IsChannel(string name) => name is { Length: 40 } && name.All(char.IsAsciiHexDigitLower);

    /// <summary>A bare password where the relay's name went: start the client with '@'.</summary>
    public static bool IsByPassword(string address) => address.TrimStart().StartsWith('@');

    // ---- What is filed: the channel, never the password ----

    /// <summary>What is saved for a PC reached by password: the channel goes where the
    /// password did, with the relay's address after it.</summary>
    public static string WithChannel(string address, string password) =>
        IsByPassword(address) ? Channel(password) + "@" + RelayPart(address) : address;

    /// <summary>What a saved PC's address is shown as: for a PC reached by password, the
    /// relay's address alone.</summary>
    public static string Shown(string address) => IsByPassword(address) ? RelayPart(address) : address;

    /// <summary>What a PC reached through the relay is saved under: the relay address with
    /// a short tag of its channel after a '#', so two PCs on one relay are filed apart.
    /// The tag is public and points at nothing; the password stays what tells it apart.</summary>
    public static string Tagged(string relayAt, string password)
    {
        // Hashing the channel rather than the password keeps the tag one step further from it.
        // Four bytes give an eight-character hex tag.
        byte[] h = SHA256.HashData(Encoding.ASCII.GetBytes("Melvofen saved PC tag 1|" + Channel(password)));
        return "@" + relayAt + "#" + Convert.ToHexString(h, 0, 4).ToLowerInvariant();
    }

    static string RelayPart(string address)
    {
        // Drops the leading '@' and any "#tag" after the relay address. This assumes the address
        // starts with '@', which IsByPassword checks first.
        string a = address.Trim()[1..];
        int i = a.IndexOf('#');
        return i < 0 ? a : a[..i];
    }

    /// <summary>
    /// The relay's address to dial - its first address, preferring IPv4. Blocks while the
    /// name looks up, like every other name Melvofen is handed. An IPv6 address goes over
    /// dual-mode so one socket dials either way.
    /// </summary>
    public static IPEndPoint Resolve(Target t) => new(ResolveAll(t)[0], t.RelayPort);

    /// <returns>The relay's addresses, IPv4 ones first.</returns>
    public static IPAddress[] ResolveAll(Target t)
    {
        IPAddress[] ip;
        try { ip = Dns.GetHostAddresses(t.RelayHost); }
        catch (Exception ex) when (ex is SocketException or ArgumentException) { ip = []; }
        if (ip.Length == 0)
            throw new InvalidOperationException($"Could not find the relay {t.RelayHost}. Check its address.");

        IPAddress[] v4 = Array.FindAll(ip, x => x.AddressFamily == AddressFamily.InterNetwork);
        IPAddress[] v6 = Array.FindAll(ip, x => x.AddressFamily != AddressFamily.InterNetwork);
        // IPv4 first, because Resolve takes only the first address.
        return v4.Length > 0 ? v4.Concat(v6).ToArray() : v6;
    }

    /// <summary>
    /// Keeps a long-lived stream alive across a NAT or firewall. A machine's default is
    /// two hours idle before the first probe, which is a long time to find out a link is
    /// dead. Every option is best-effort - a machine that refuses one keeps its old
    /// behaviour rather than refusing to connect.
    /// </summary>
    internal static void Tune(Socket s, int idleSeconds, int intervalSeconds, int probes)
    {
        // Each option gets its own try, so a platform without the TCP keepalive options still
        // keeps NoDelay.
        try { s.NoDelay = true; } catch { }
        try
        {
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, idleSeconds);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, intervalSeconds);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, probes);
        }
        catch { }
    }

    /// <summary>
    /// Dials the relay and reads its greeting. Returns the connection, its stream and the
    /// relay's ID - the greeting past its magic.
    /// </summary>
    static (TcpClient, NetworkStream, byte[]) Open(IPEndPoint relay, int timeoutMs)
    {
        // An IPv6 socket with DualMode set dials both an IPv4 and an IPv6 relay address, so
        // Resolve's choice of family needs no second code path.
        TcpClient c = new(AddressFamily.InterNetworkV6) { NoDelay = true };
        c.Client.DualMode = true;
        // 30 s idle, then a probe every 5 s, six probes, so a dead relay link shows up in about a
        // minute.
        Tune(c.Client, 30, 5, 6);
        try
        {
            bool connected;
            try { connected = c.ConnectAsync(relay.Address, relay.Port).Wait(timeoutMs); }
            catch (AggregateException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            { throw new InvalidOperationException($"The relay at {relay.Address} is not running on port {relay.Port}."); }
            if (!connected)
                throw new TimeoutException($"No answer from the relay at {relay.Address}, port {relay.Port}.");

            // Deadlines rather than indefinite: if the relay's address answers TCP but belongs
            // to something that is not speaking this protocol, the handshake must give up the
            // way every other dial does instead of hanging the caller.
            NetworkStream s = c.GetStream();
            s.ReadTimeout = timeoutMs;
            s.WriteTimeout = timeoutMs;

            byte[] greeting = new byte[Wire.ServerHelloBytes];
            try { Wire.ReadExactly(s, greeting); }
            catch (IOException) { throw new InvalidOperationException("That is not a Melvofen Relay, or its port is wrong."); }
            // Any 36 bytes arrive from something that merely answers TCP, so the magic is what
            // proves a relay.
            if (!greeting.AsSpan(0, 4).SequenceEqual(Wire.Magic))
                throw new InvalidOperationException("That is not a Melvofen Relay, or its port is wrong.");

            // 36 bytes are four of magic followed by the relay's 32-byte ID.
            return (c, s, greeting[4..]);
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>
    /// Checks that the relay at an address is up and speaking this protocol, and whether
    /// the named PC is hosting on it. Time-boxed, so it tells "nothing is there" from a
    /// relay that answers.
    /// </summary>
    public static CheckResult Check(string relayAddress, string? name)
    {
        // With no name, "x" stands in so the relay part can be parsed; the name is not sent in
        // that case.
        Target? t = Parse((string.IsNullOrWhiteSpace(name) ? "x" : name.Trim()) + "@" + relayAddress, Wire.DefaultPort, out string? why);
        if (t is null)
            return new CheckResult(false, null, why ?? "That is not a relay address.");

        string shown = t.RelayHost + (t.RelayPort == Wire.DefaultPort ? "" : ", port " + t.RelayPort);
        try
        {
            var (c, s, _) = Open(Resolve(t), 6000);
            using (c)
            {
                // Asked with no name at all is the pairing dialog asking whether a relay is
                // there - it has no PC to look for, and the answer is about the relay alone.
                Wire.WriteFrame(s, Wire.Ping, string.IsNullOrWhiteSpace(name) ? ReadOnlySpan<byte>.Empty : Wire.NameBody(t.Name));
                var (kind, answer) = Wire.ReadFrame(s);

                // A relay that declines this particular question is still a relay.
                if (kind == Wire.Refused)
                    return answer.Length >= 1 && (Wire.Reason)answer[0] != Wire.Reason.WrongVersion
                        ? new CheckResult(true, null, $"The relay {shown} is reachable, but declined the check: {Explain((Wire.Reason)answer[0], t.Name)}")
                        : new CheckResult(true, null, $"The relay {shown} is reachable. It runs an older version of Melvofen Relay, so it cannot report which PCs are connected.");

                // An answer that is neither a refusal nor a usable ping still came from something
                // past the magic check, so the relay counts as up with no word on the host.
                if (kind != Wire.Ok || answer.Length < 1)
                    return new CheckResult(true, null, $"The relay {shown} is reachable.");

                return (Wire.PingAnswer)answer[0] switch
                {
                    Wire.PingAnswer.HostHere => new CheckResult(true, true,
                        IsChannel(t.Name) ? $"The relay {shown} is reachable, and a PC is hosting on it with this password." : $"The relay {shown} is reachable, and {t.Name} is connected to it."),
                    Wire.PingAnswer.HostAbsent => new CheckResult(true, false,
                        IsChannel(t.Name) ? $"The relay {shown} is reachable, but no PC is hosting on it with this password right now." : $"The relay {shown} is reachable, but no PC called {t.Name} is connected to it right now."),
                    _ => new CheckResult(true, null, $"The relay {shown} is reachable."),
                };
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            return new CheckResult(false, null, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or SocketException or AggregateException or InvalidDataException)
        {
            return new CheckResult(false, null, $"The relay {shown} did not respond correctly. Check its address and port, and that Melvofen Relay is running there.");
        }
    }

    // ---- Controller: connect by name ----

    /// <summary>
    /// Asks the relay for a host named <paramref name="name"/> and waits for the link.
    /// Blocks - the caller is the connect worker, as a direct dial's DNS lookup is.
    /// Returns the live connection and the host's identity key.
    /// </summary>
    public static TcpClient Dial(IPEndPoint relay, string name, int timeoutMs, out byte[] id)
    {
        var (c, s, _) = Open(relay, timeoutMs);
        try
        {
            Wire.WriteFrame(s, Wire.Connect, Wire.NameBody(name));

            // The relay now waits for the named host, so the read gets ten seconds more.
            s.ReadTimeout = Wire.PairWaitMs + timeoutMs;

            (byte type, byte[] answer) ans;
            try { ans = Wire.ReadFrame(s); }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            { throw new InvalidOperationException($"The relay closed the connection before {(IsChannel(name) ? "the PC" : name)} answered. Try again."); }

            if (ans.type == Wire.Refused && ans.answer.Length >= 1)
                throw new InvalidOperationException(Explain((Wire.Reason)ans.answer[0], name));
            if (ans.type != Wire.Ok || ans.answer.Length != Wire.IdBytes)
                throw new InvalidOperationException("The relay answered with something Melvofen does not understand. Update Melvofen Relay.");

            id = ans.answer;

            // The link is handed over without deadlines.
            s.ReadTimeout = -1;
            s.WriteTimeout = -1;
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    // ---------------------------------------------------------------------
    // Where a relayed controller answers from
    // ---------------------------------------------------------------------
    //
    // The address a relayed controller's peer sees is a stand-in: "fd6c"
    // followed by a hash of the real address and the link's ID, which names
    // nothing a PC could route to. The host records both, with the relay
    // link it came through, and forgets them when the link closes.
    static readonly ConcurrentDictionary<ulong, (IPAddress Stand, string Real, RelayHost Via)> Pairings = new();

    internal static IPAddress Stand(string realAddress, ReadOnlySpan<byte> id)
    {
        byte[] bytes;
        if (IPAddress.TryParse(realAddress, out IPAddress? ip))
        {
            // A v4-mapped address stands for the same PC as its plain v4 form; an IPv6
            // address is hashed by its first eight bytes.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            bytes = ip.GetAddressBytes();
            // Only the first eight bytes of an IPv6 address, its network prefix, go into the hash.
            // Two controllers on one network share those six hash bytes and differ only by the
            // link ID.
            if (bytes.Length == 16) bytes = bytes[..8];
        }
        else
        {
            // A name that is not an address, such as a host name, is hashed as its text.
            bytes = Encoding.UTF8.GetBytes(realAddress);
        }

        byte[] hash = SHA256.HashData(bytes);
        byte[] stand = new byte[16];
        stand[0] = 0xfd;
        stand[1] = 0x6c;
        hash.AsSpan(0, 6).CopyTo(stand.AsSpan(2));
        id.CopyTo(stand.AsSpan(8));
        return new IPAddress(stand);
    }

    internal static bool IsStand(IPAddress a) =>
        a.AddressFamily == AddressFamily.InterNetworkV6 && a.GetAddressBytes()[0] == 0xfd && a.GetAddressBytes()[1] == 0x6c;

    // The link's ID, carried in the stand-in's last eight bytes.
    internal static ulong IdOf(IPAddress stand) => BitConverter.ToUInt64(stand.GetAddressBytes(), 8);

    internal static bool Remember(ReadOnlySpan<byte> id, IPAddress stand, string real, RelayHost via) =>
        Pairings.TryAdd(BitConverter.ToUInt64(id), (stand, real, via));

    internal static void Forget(ReadOnlySpan<byte> id, IPAddress stand, RelayHost via) =>
        Pairings.TryRemove(new KeyValuePair<ulong, (IPAddress, string, RelayHost)>(BitConverter.ToUInt64(id), (stand, RealOf(id), via)));

    static string RealOf(ReadOnlySpan<byte> id) => Pairings.TryGetValue(BitConverter.ToUInt64(id), out var p) ? p.Real : "";

    internal static string? RealAddress(IPAddress a) =>
        IsStand(a) && Pairings.TryGetValue(IdOf(a), out var p) ? p.Real : null;

    // A pairing only exists while its relay link does - the host forgets it when the
    // link closes - so a connection hosted through a relay is recognised by it.
    internal static (RelayHost Via, ulong RelayId)? RouteOf(IPAddress a) =>
        IsStand(a) && Pairings.TryGetValue(IdOf(a), out var p) ? (p.Via, IdOf(a)) : null;

    // By the link's ID rather than its stand-in: the relay link it came through, and the stand-in.
    internal static (RelayHost Via, IPAddress Stand)? RouteOfId(ulong id) =>
        Pairings.TryGetValue(id, out var p) ? (p.Via, p.Stand) : null;
}
