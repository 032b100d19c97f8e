using Concentus;
using Concentus.Enums;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MelvofenRelayWire;

namespace ValdaLia;

// This PC, connected to a host: as its controller with the password, or as a listener with the
// listen password. Nothing is sent to a host before its hello is signed by the identity this PC
// knows for it; the password itself is never sent.
internal sealed class Client : IDisposable
{
    readonly TcpClient _tcp;
    readonly NetworkStream _stream;
    readonly SecureLink _link;
    readonly Player _player;
    readonly Action<string> _status;
    readonly Func<TcpClient> _dial;
    readonly int _timeout;
    readonly byte[] _identity;
    readonly byte[] _laneKey;
    readonly ulong _id;
    volatile bool _closed;
    volatile bool _nvdaText, _soundOff, _helperThere, _secure, _paused;
    // Datagrams: pings each second both ways, and the microphone.
    readonly Socket _udp;
    readonly IPEndPoint _udpTo;
    readonly AesGcm _udpKey;
    readonly byte[]? _relayHead;
    readonly System.Threading.Timer _pinger;
    readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    long _udpSent, _udpBytes, _lastPing = -1;
    Microphone? _mic;
    IOpusEncoder? _encoder;
    uint _micSeq;
    volatile int _micStep = 4;
    // The host's sound, decoded into the player.
    readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(48000, 2);
    readonly short[] _pcm = new short[11520];

    public long UdpBytesReceived => Interlocked.Read(ref _udpBytes);
    // The last round trip of a ping, or -1 before one came back.
    public long LastPingMs => Interlocked.Read(ref _lastPing);

    public string? HostVersion { get; }
    // The host's wake cards, once it has told them (it tells a controller after logging in).
    public Task<string> WakeCards => _wakeCards.Task;
    readonly TaskCompletionSource<string> _wakeCards = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string? MovedTo { get; private set; }
    public bool ListenOnly { get; }
    public bool CanTunnel { get; }
    public bool CanNvda { get; }

    // A controller's files and clipboard, over a lane dialled again whenever it drops; a listener
    // has none.
    public FileChannel? Files { get; }
    public event Action<string>? ClipboardReceived;
    public event Action<string[]>? ClipboardFilesReceived;
    public void SendClipboard(string text) => Files?.SendClipboard(text);
    public Task<string> ListFolderAsync(string path) =>
        Files?.ListFolder(path) ?? Task.FromResult("E\tListening only, this PC cannot get files from the remote PC.");

    // What the host's NVDA says, as events and as lines, and what this PC is told about it.
    public event Action<NvdaEvent>? NvdaEventArrived;
    public event Action<string[]>? NvdaSpoke;
    public event Action<bool>? NvdaHelperThere;
    public event Action<string>? NvdaNote;

    // Whether the host's NVDA is wanted, and whether its sound is not: both together are text-only,
    // in which the sound waits while the add-on speaks, but not on a secure screen, where it cannot.
    public bool NvdaText
    {
        get => _nvdaText;
        set { _nvdaText = value; Send([Protocol.NvdaTextWanted, (byte)(value ? 1 : 0)]); Pause(); }
    }
    public bool SoundOff { get => _soundOff; set { _soundOff = value; Pause(); } }
    internal bool SoundPausedForTest => _paused;
    public bool Closed => _closed;
    internal byte[] TestLaneKey => _laneKey;

    Client(TcpClient tcp, NetworkStream stream, SecureLink link, Player player, Action<string> status, Func<TcpClient> dial,
        int timeout, byte[] identity, (byte[] Key, ulong Id) lanes, (byte[] Key, byte[]? RelayLink) udp, Auth.Role role, Auth.Offer offers, string version, string shown)
    {
        _tcp = tcp; _stream = stream; _link = link; _player = player; _status = status;
        Wasapi.NotLooped(player);
        _dial = dial; _timeout = timeout; _identity = identity; (_laneKey, _id) = lanes;
        _udpKey = new AesGcm(udp.Key, Protocol.DatagramTag);
        // Through a relay, datagrams go to the relay with the link's id in front.
        _relayHead = udp.RelayLink is { } l ? [Wire.Udp0, Wire.Udp1, .. l] : null;
        _udpTo = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        _udp = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true };
        _udp.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
        new Thread(Datagrams) { IsBackground = true, Name = "Melvofen datagrams" }.Start();
        _pinger = new System.Threading.Timer(_ => Datagram([Protocol.Ping, .. BitConverter.GetBytes(_clock.ElapsedMilliseconds)]), null, 0, 1000);
        ListenOnly = role == Auth.Role.Listener;
        CanTunnel = offers.HasFlag(Auth.Offer.Tunnels);
        CanNvda = offers.HasFlag(Auth.Offer.Nvda);
        if (!ListenOnly)
        {
            Files = new FileChannel(false, shown, status);
            Files.ClipboardReceived += t => ClipboardReceived?.Invoke(t);
            Files.ClipboardFilesReceived += p => ClipboardFilesReceived?.Invoke(p);
            new Thread(FileLane) { IsBackground = true, Name = "Melvofen files" }.Start();
        }
        HostVersion = version;
        new Thread(Read) { IsBackground = true, Name = "Melvofen connection" }.Start();
    }

    // What a host is known by in the trust store.
    public static string TrustKey(string address, int port) => address.Trim().ToLowerInvariant() + ":" + port;

    // A PC at an address, or through a Melvofen Relay: "name@relay[:port]", or "@relay[:port]"
    // for the PC hosting there with this password. A PC saved at an address that turns out to be
    // a relay's is reached through it by password, and MovedTo says where it is now.
    public static Client Connect(string address, int port, string password, Player player, Action<string> status,
        IHostTrust? trust = null, int timeout = 15000)
    {
        trust ??= Settings.Load();
        address = address.Trim();
        if (!address.Contains('@'))
        {
            var shownHere = port == 47120 ? address : address + ", port " + port;
            try { return Login(address, port, password, player, status, trust, timeout, shownHere, () => (Dial(address, port, timeout, shownHere), null)); }
            catch (RelayAnswered)
            {
                var relayAt = (address.Contains(':') ? "[" + address + "]" : address) + ":" + port;
                var moved = Relay.Tagged(relayAt, password);
                var c = Connect(moved, Wire.DefaultPort, password, player, status, trust, timeout);
                c.MovedTo = moved;
                status($"That PC is now reached through the Melvofen Relay at {relayAt}.");
                return c;
            }
        }
        bool byPassword = Relay.IsByPassword(address);
        var target = Relay.Parse(byPassword ? Relay.Channel(password) + "@" + Relay.Shown(address) : address, Wire.DefaultPort, out var why)
            ?? throw new InvalidOperationException(why ?? "That address cannot be used.");
        var relay = Relay.Resolve(target);
        var shown = byPassword ? "the PC through the relay " + Relay.Shown(address) : target.Name;
        return Login(address, port, password, player, status, trust, timeout, shown, () =>
        {
            var tcp = Relay.Dial(relay, target.Name, timeout, out var link);
            return (tcp, link);
        });
    }

    // What a relay answers with is not a PC's hello.
    sealed class RelayAnswered : Exception { }

    static Client Login(string address, int port, string password, Player player, Action<string> status,
        IHostTrust trust, int timeout, string shown, Func<(TcpClient Tcp, byte[]? RelayLink)> dialLink)
    {
        var (tcp, relayLink) = dialLink();
        try
        {
            var s = tcp.GetStream();
            s.ReadTimeout = s.WriteTimeout = timeout;
            var raw = new byte[Protocol.HelloBytes];
            s.ReadExactly(raw, 0, 4);
            if (relayLink == null && raw.AsSpan(0, 4).SequenceEqual(Wire.Magic)) throw new RelayAnswered();
            s.ReadExactly(raw, 4, raw.Length - 4);
            var hello = Protocol.ReadHello(raw);
            var key = TrustKey(address, port);
            var (known, ticket) = trust.Known(key);
            if (known != null && !known.AsSpan().SequenceEqual(hello.Identity))
                throw new HostChangedException(key, shown, known, hello.Identity);

            using var exchange = Protocol.NewExchange();
            byte[] answer = [.. Protocol.Point(exchange), .. RandomNumberGenerator.GetBytes(Protocol.NonceBytes)];
            s.Write(answer);
            byte[] transcript = [.. raw, .. answer];
            var (up, down, lanes, id, udp) = Protocol.Keys(exchange, hello.Exchange, transcript);
            var link = new SecureLink(up, down);
            try
            {
                link.Send(s, Auth.LoginMessage(Auth.Proof(password, hello.Salt, transcript), known != null ? ticket : null));
                var (role, offers, newTicket, version) = Auth.ReadAnswer(link.Receive(s));
                trust.Remember(key, hello.Identity, newTicket);
                s.ReadTimeout = s.WriteTimeout = Timeout.Infinite;
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                status(role == Auth.Role.Listener ? $"Listening to {shown}." : $"Controlling {shown}.");
                return new Client(tcp, s, link, player, status, () => dialLink().Tcp, timeout, hello.Identity, (lanes, id), (udp, relayLink), role, offers, version, shown);
            }
            catch { link.Dispose(); throw; }
        }
        catch (IOException e)
        {
            tcp.Dispose();
            throw new InvalidOperationException($"{shown} stopped answering before logging in finished: {e.Message}");
        }
        catch { tcp.Dispose(); throw; }
    }

    static TcpClient Dial(string address, int port, int timeout, string shown)
    {
        IPAddress[] addresses;
        try { addresses = Dns.GetHostAddresses(address); }
        catch (SocketException) { throw new InvalidOperationException($"Could not find {address}. Check the address."); }
        // A dual-mode IPv6 socket reaches IPv4 addresses too.
        var tcp = new TcpClient(AddressFamily.InterNetworkV6) { NoDelay = true };
        tcp.Client.DualMode = true;
        try
        {
            if (addresses.Length == 0 || !tcp.ConnectAsync(addresses, port).Wait(timeout))
                throw new TimeoutException($"No answer from {shown}. Check that it is turned on and hosting Melvofen.");
            return tcp;
        }
        catch (AggregateException e)
        {
            tcp.Dispose();
            throw new InvalidOperationException($"Could not reach {shown}: {e.InnerException?.Message ?? e.Message}");
        }
        catch { tcp.Dispose(); throw; }
    }

    // A lane of this session: a connection of its own to the same host, proven for its kind. Null
    // when it could not be opened. change, for tests, alters the request after it is made.
    (TcpClient, SecureLink)? Lane(byte[] magic, char kind, byte[] what, Action<byte[], byte[]>? change, int max = SecureLink.MainMax)
    {
        TcpClient? tcp = null;
        try
        {
            tcp = _dial();
            var s = tcp.GetStream();
            s.ReadTimeout = s.WriteTimeout = _timeout;
            var raw = new byte[Protocol.HelloBytes];
            s.ReadExactly(raw);
            var hello = Protocol.ReadHello(raw);
            if (!hello.Identity.AsSpan().SequenceEqual(_identity)) throw new InvalidOperationException("another host answered");
            var request = new byte[Protocol.LaneBytes];
            magic.CopyTo(request, 0);
            BitConverter.TryWriteBytes(request.AsSpan(4), _id);
            what.CopyTo(request, 12);
            RandomNumberGenerator.Fill(request.AsSpan(28, 16));
            Protocol.LaneProof(_laneKey, hello.Nonce, request.AsSpan(12, 16), request.AsSpan(28, 16), kind).CopyTo(request, 44);
            change?.Invoke(request, hello.Nonce);
            s.Write(request);
            var (up, down) = Protocol.LaneKeys(_laneKey, hello.Nonce, request.AsSpan(28, 16), kind);
            return (tcp, new SecureLink(up, down, max));
        }
        catch { tcp?.Dispose(); return null; }
    }

    void FileLane()
    {
        while (!_closed)
        {
            if (Lane(Protocol.FileMagic, 'L', new byte[16], null) is var (tcp, link))
                using (tcp)
                using (link)
                    Files!.Attach(tcp, link);
            if (!_closed) Thread.Sleep(1000);
        }
    }

    // A lane to a port of the host's; port 0 is not even tried.
    public (TcpClient, SecureLink)? OpenTunnelLane(int port) => TestTunnelLane(port);

    internal (TcpClient, SecureLink)? TestTunnelLane(int port, Action<byte[], byte[]>? change = null)
    {
        if (port is < 1 or > 65535) return null;
        var what = new byte[16];
        BitConverter.TryWriteBytes(what, (ushort)port);
        return Lane(Protocol.TunnelMagic, 'T', what, change);
    }

    // Null when something answers at that port of the host's, else what the host said.
    public Task<string?> ProbeTunnelAsync(int port) => Task.Run(() =>
    {
        if (OpenTunnelLane(port) is not var (tcp, link)) return "The remote PC did not answer. Try again in a moment.";
        using (tcp)
        using (link)
        {
            try
            {
                var f = link.Receive(tcp.GetStream());
                if (f.Length < 2 || f[0] != (byte)FileChannel.Status.Tunnel) return "The remote PC answered with something this Melvofen does not understand.";
                return f[1] == (byte)FileChannel.Status.Ok ? null : Theirs(System.Text.Encoding.UTF8.GetString(f, 2, f.Length - 2), port);
            }
            catch { return "The remote PC did not answer. Try again in a moment."; }
        }
    });

    // The host's words for a port it did not reach, or ours when it gave none.
    public static string Theirs(string why, int port) =>
        why.Trim().Length > 0 ? why.Trim() : $"The remote PC did not reach its port {port}.";

    // The host's screen, as pictures over a lane of its own, dialled again whenever it drops.
    public VideoStream? WatchScreen() =>
        _closed ? null : new VideoStream(() => Lane(Protocol.ScreenMagic, 'V', new byte[16], null, Protocol.ScreenMax));

    // The host installs the Melvofen Helper in its own NVDA; what came of it comes back as its words.
    public void InstallNvdaHelper() => Send([Protocol.InstallHelper]);

    public void SendKey(ushort vk, ushort scan, bool up, bool extended) =>
        Send([Protocol.Key, .. BitConverter.GetBytes(vk), .. BitConverter.GetBytes(scan), (byte)((up ? 1 : 0) | (extended ? 2 : 0))]);

    // This PC's microphone, played on the host, as Opus at the step the host asks for.
    public void SetMic(bool on)
    {
        lock (_udpKey)
        {
            _mic?.Dispose();
            _mic = null;
            if (!on || _closed) return;
            _encoder = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
            _mic = new Microphone(Heard);
        }
    }

    void Heard(short[] pcm)
    {
        var opus = new byte[1275];
        int n;
        uint seq;
        lock (_udpKey)
        {
            if (_encoder == null) return;
            _encoder.Bitrate = Protocol.OpusSteps[_micStep];
            n = _encoder.Encode(pcm, Microphone.FrameSamples, opus, opus.Length);
            seq = _micSeq;
            _micSeq += Microphone.FrameSamples / 240;
        }
        if (n > 0) Datagram([Protocol.Mic, .. BitConverter.GetBytes(seq), (byte)(Microphone.FrameSamples / 240), .. opus.AsSpan(0, n)]);
    }

    void Datagram(byte[] what)
    {
        byte[] d;
        lock (_udpKey) d = Protocol.Seal(_udpKey, _id, (ulong)Interlocked.Increment(ref _udpSent), false, what);
        if (_relayHead != null) d = [.. _relayHead, .. d];
        try { _udp.SendTo(d, _udpTo); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    void Datagrams()
    {
        var buf = new byte[2048];
        while (!_closed)
        {
            int n;
            try { n = _udp.Receive(buf); }
            catch (SocketException) { continue; }
            catch { return; }
            int at = _relayHead != null && n > _relayHead.Length && buf.AsSpan(0, 2).SequenceEqual(_relayHead.AsSpan(0, 2)) ? _relayHead.Length : 0;
            byte[]? what;
            lock (_udpKey) what = Protocol.Open(_udpKey, buf.AsSpan(at, n - at), true);
            if (what == null) continue;
            Interlocked.Add(ref _udpBytes, n);
            if (what[0] == Protocol.Pong && what.Length == 9)
                Interlocked.Exchange(ref _lastPing, _clock.ElapsedMilliseconds - BitConverter.ToInt64(what, 1));
            // Text-only mode holds the sound back: it is not played.
            else if (what[0] == Protocol.Sound && what.Length > 6 && !_paused) Sound(BitConverter.ToUInt32(what, 1), what[5], what.AsSpan(6));
        }
    }

    void Sound(uint seq, int ticks, ReadOnlySpan<byte> opus)
    {
        int n;
        try { n = _decoder.Decode(opus, _pcm, _pcm.Length / 2, false); }
        catch { return; }
        if (n > 0) _player.Push(seq, _pcm.AsSpan(0, n * 2), ticks, false, Player.Now);
    }

    void Send(byte[] m)
    {
        try { _link.Send(_stream, m); } catch { }
    }

    void Pause() => _paused = _nvdaText && _soundOff && _helperThere && !_secure;

    // Reads what the host sends until the connection ends.
    void Read()
    {
        byte[]? m = null;
        try
        {
            for (;;)
            {
                int n = _link.Receive(_stream, ref m);
                if (n == 0) continue;
                if (m[0] == 144 && NvdaEvent.Decode(m.AsSpan(1, n - 1)) is { } ev) Nvda(ev);
                else if (m[0] == Protocol.HelperState && n == 2) HelperState((m[1] & 1) != 0, (m[1] & 2) != 0);
                else if (m[0] == Protocol.Told) _status(System.Text.Encoding.UTF8.GetString(m, 1, n - 1));
                else if (m[0] == Protocol.MicStep && n == 2 && m[1] < Protocol.OpusSteps.Length) _micStep = m[1];
                else if (m[0] == Protocol.WakeCards) _wakeCards.TrySetResult(System.Text.Encoding.UTF8.GetString(m, 1, n - 1));
            }
        }
        catch { }
        if (!_closed) _status("The connection to the remote PC ended.");
        _closed = true;
        _link.Dispose();
    }

    void Nvda(NvdaEvent ev)
    {
        NvdaEventArrived?.Invoke(ev);
        if (ev.Kind == NvdaEventKind.Speak) NvdaSpoke?.Invoke([.. ev.Parts.Select(p => p.Text)]);
        // NVDA's own sounds are made here only while the host's sound is not heard.
        NvdaEvent.Perform(ev, _soundOff);
    }

    void HelperState(bool there, bool secure)
    {
        // Told once as a secure screen starts, when it brings back a sound that text-only held.
        if (secure && !_secure && _paused) NvdaNote?.Invoke("The remote PC is showing a secure screen, so you hear its sound.");
        _helperThere = there;
        _secure = secure;
        Pause();
        NvdaHelperThere?.Invoke(there);
    }

    public void Dispose()
    {
        _closed = true;
        SetMic(false);
        Files?.Dispose();
        _pinger.Dispose();
        try { _udp.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
        _player.Dispose();
    }
}
