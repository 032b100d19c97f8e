using System.Collections.Concurrent;
using Concentus;
using Concentus.Enums;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MelvofenRelayWire;

namespace ValdaLia;

// This PC, hosting: it listens on its port, greets every connection with a hello signed by its
// identity, takes a controller with the password or a listener with the listen password, and
// serves each logged-in connection until it ends.
internal sealed class Host : IDisposable
{
    // How long a wrong password waits for its refusal, so passwords cannot be tried quickly.
    public static int WrongPasswordDelayMs = 2000;
    public static string Version => typeof(Host).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    // Null: whether this PC's screen is locked is asked of the system.
    public static bool? TestLocked;
    public const int MaxTunnels = 48;

    readonly string _password;
    readonly string? _listenPassword;
    readonly Action<string> _status;
    readonly HostIdentity _identity;
    readonly bool _ownIdentity;
    readonly TcpListener _listener;
    readonly Auth.Failures _failures = new();
    readonly ConcurrentDictionary<ulong, Session> _sessions = new();
    volatile bool _stop;
    int _tunnels, _viewers;

    // The add-on's connection and the secure screen as this PC sees them, unless a test says.
    public bool? TestHelperConnected { get => _testHelper; set { _testHelper = value; TellHelperState(); } }
    public bool? TestSecureScreen { get; set; }
    bool? _testHelper;
    volatile bool _secure;
    readonly NvdaHelper.Server _nvda;
    readonly System.Threading.Timer _secureWatch;
    readonly NativeService.SecureScreenSettle _settle = new();
    readonly Socket _udp;
    readonly Lazy<ScreenSource> _screen = new(() => new ScreenSource());
    readonly List<RelayHost> _relays = new();
    // This PC's sound as its output device plays it, for every controller and listener.
    readonly Wasapi.Loopback? _sound;
    readonly IOpusEncoder _soundEncoder = OpusCodecFactory.CreateEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_AUDIO);
    uint _soundSeq;

    // The device chosen in Settings for the controlling PC's microphone; empty: MicIn's hints find one.
    public volatile string? MicChosen;

    public int ListeningPort { get; }

    // The files and clipboard of the controller logged in last, once its lane for them is there.
    public FileChannel? ControllerFiles =>
        _sessions.Values.Where(s => s.Files is { Connected: true }).OrderBy(s => s.Since).LastOrDefault()?.Files;
    public event Action<string>? ClipboardReceived;
    public event Action<string[]>? ClipboardFilesReceived;
    public void SendClipboard(string text) => ControllerFiles?.SendClipboard(text);
    static bool Locked => TestLocked ?? NativeService.InputDesktopIsSecure() == true;
    public bool RelayRegistered { get { lock (_relays) return _relays.Count > 0 && _relays.All(r => r.Registered); } }

    // Hosting through a Melvofen Relay as well: by a name, or by the channels of the passwords;
    // not once this host is closed.
    public void UseRelay(Relay.Target? target, Relay.Target? listenTarget = null)
    {
        lock (_relays)
        {
            foreach (var r in _relays) r.Dispose();
            _relays.Clear();
            foreach (var t in new[] { target, listenTarget })
                if (t != null && !_stop) _relays.Add(new RelayHost(t, this, _identity, (d, n, to) => _udp.SendTo(d, 0, n, SocketFlags.None, to), _status));
        }
    }

    // Hosting through the relay a setting names: "@relay[:port]" by the channels of the passwords,
    // as the controllers that know only the relay and a password look for it; "name@relay[:port]"
    // by name. Null, or why it cannot be used.
    public string? UseRelay(string relay)
    {
        bool byPassword = Relay.IsByPassword(relay);
        string Channel(string password) => Relay.Channel(password) + "@" + Relay.Shown(relay);
        if (Relay.Parse(byPassword ? Channel(_password) : relay, Wire.DefaultPort, out var why) is not { } target) return why ?? "it names no PC";
        UseRelay(target, byPassword && _listenPassword != null ? Relay.Parse(Channel(_listenPassword), Wire.DefaultPort, out _) : null);
        return null;
    }

    // Connections to this PC's ports carried for controllers right now.
    public int TestTunnels => Volatile.Read(ref _tunnels);

    public Host(int port, string password, string? listenPassword, Action<string> status,
        Settings? settings = null, HostIdentity? identity = null, bool relayOnly = false)
    {
        _password = password;
        _listenPassword = string.IsNullOrEmpty(listenPassword) ? null : listenPassword;
        _status = status;
        _ownIdentity = identity == null;
        _identity = identity ?? (settings ?? Settings.Load()).Identity();
        // A host reached only through the relay takes connections from this PC alone, on a port of
        // its own; any other listens on its port over IPv4 and IPv6 both.
        if (relayOnly) _listener = new TcpListener(IPAddress.IPv6Loopback, 0);
        else if (Socket.OSSupportsIPv6) { _listener = new TcpListener(IPAddress.IPv6Any, port); _listener.Server.DualMode = true; }
        else _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        ListeningPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Datagrams (pings, the microphone) come to the same port number; a relay-only host's come
        // only through the relay, to a port of its own.
        bool v6 = Socket.OSSupportsIPv6;
        _udp = new Socket(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        if (v6) _udp.DualMode = true;
        _udp.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, relayOnly ? 0 : ListeningPort));
        new Thread(Datagrams) { IsBackground = true, Name = "Melvofen host datagrams" }.Start();
        new Thread(Accept) { IsBackground = true, Name = "Melvofen host" }.Start();
        // A PC's sound is more than speech, so it goes at one of the richer steps.
        _soundEncoder.Bitrate = Protocol.OpusSteps[2];
        // The device whose sound is sent is the one MicIn keeps the microphone away from.
        try { _sound = new Wasapi.Loopback(Wasapi.DefaultOutputId(), Sound); }
        catch (IOException e) { DiagLog.Write("This PC's sound is not sent: " + e.Message); }
        // This PC's NVDA, through the Melvofen Helper add-on, and whether the secure screen shows.
        _nvda = new NvdaHelper.Server(DiagLog.Write);
        _nvda.Event += NvdaEventNow;
        _nvda.ConnectedChanged += _ => TellHelperState();
        _secureWatch = new System.Threading.Timer(_ =>
        {
            if (_settle.Next(TestSecureScreen ?? NativeService.InputDesktopIsSecure()) is bool secure) SetSecureScreen(secure);
        }, null, 500, 500);
        // The fingerprint lets a controller told that this PC's identity changed compare it by eye.
        if (!relayOnly) status($"Hosting on port {ListeningPort} as {HostIdentity.Fingerprint(_identity.Public)}. Other PCs can connect with this PC's address and the password.");
    }

    void Accept()
    {
        while (!_stop)
        {
            TcpClient tcp;
            try { tcp = _listener.AcceptTcpClient(); }
            catch { if (_stop) return; Thread.Sleep(50); continue; }
            var from = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address;
            try { new Thread(() => Serve(tcp, from, null)) { IsBackground = true, Name = "Melvofen host connection" }.Start(); }
            catch { tcp.Dispose(); }
        }
    }

    // One connection, from greeting to its end: a login, or a lane of a logged-in controller's.
    // proven is called once it has logged in.
    public void Serve(TcpClient tcp, IPAddress from, Action? proven)
    {
        using (tcp)
        {
            SecureLink? link = null;
            try
            {
                var s = tcp.GetStream();
                s.ReadTimeout = s.WriteTimeout = 15000;
                using var exchange = Protocol.NewExchange();
                var nonce = RandomNumberGenerator.GetBytes(Protocol.NonceBytes);
                var salt = RandomNumberGenerator.GetBytes(Protocol.NonceBytes);
                var hello = Protocol.MakeHello(nonce, salt, exchange, _identity);
                s.Write(hello);
                var answer = new byte[Protocol.AnswerBytes];
                s.ReadExactly(answer, 0, 1);
                if (answer[0] == Protocol.TunnelMagic[0]) { Lane(tcp, s, nonce, answer[0]); return; }
                s.ReadExactly(answer, 1, answer.Length - 1);
                byte[] transcript = [.. hello, .. answer];
                var (up, down, lanes, id, udp) = Protocol.Keys(exchange, answer[..Protocol.KeyBytes], transcript);
                link = new SecureLink(down, up);
                if (Auth.ReadLogin(link.Receive(s)) is not var (proof, ticket)) return;

                var role = Role(proof, salt, transcript, ticket, from, out var why);
                if (role == null)
                {
                    if (WrongPasswordDelayMs > 0) Thread.Sleep(WrongPasswordDelayMs);
                    link.Send(s, Auth.RefusalMessage(why));
                    return;
                }
                var offers = role == Auth.Role.Controller ? Auth.Offer.Tunnels | Auth.Offer.Nvda : Auth.Offer.Nvda;
                var session = new Session(this, tcp, s, link, role.Value, lanes, id, udp);
                if (role == Auth.Role.Controller)
                {
                    session.Files = new FileChannel(true, Shown(from), _status, () => Locked);
                    session.Files.ClipboardReceived += t => ClipboardReceived?.Invoke(t);
                    session.Files.ClipboardFilesReceived += p => ClipboardFilesReceived?.Invoke(p);
                }
                _sessions[id] = session;
                try
                {
                    link.Send(s, Auth.WelcomeMessage(role.Value, offers, _identity.NewTicket(), Version));
                    // A controller keeps them, to wake this PC when it does not answer.
                    if (role == Auth.Role.Controller) session.Queue([Protocol.WakeCards, .. System.Text.Encoding.UTF8.GetBytes(Wake.Describe())]);
                    proven?.Invoke();
                    s.ReadTimeout = s.WriteTimeout = Timeout.Infinite;
                    tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    _status(role == Auth.Role.Controller ? $"{Shown(from)} is controlling this PC." : $"{Shown(from)} is listening to this PC.");
                    session.Run();
                }
                finally
                {
                    _sessions.TryRemove(id, out _);
                    session.End();
                    if (!_stop) _status($"{Shown(from)} disconnected.");
                }
            }
            catch { }
            finally { link?.Dispose(); }
        }
    }

    // A lane: carried only when its proof was made for its kind with the key of a session that
    // is still logged in; anything else is closed without a word.
    void Lane(TcpClient tcp, NetworkStream s, byte[] nonce, byte first)
    {
        var request = new byte[Protocol.LaneBytes];
        request[0] = first;
        s.ReadExactly(request, 1, request.Length - 1);
        char kind = request.AsSpan(0, 4).SequenceEqual(Protocol.TunnelMagic) ? 'T' : request.AsSpan(0, 4).SequenceEqual(Protocol.FileMagic) ? 'L'
            : request.AsSpan(0, 4).SequenceEqual(Protocol.ScreenMagic) ? 'V' : '\0';
        if (kind == '\0' || !_sessions.TryGetValue(BitConverter.ToUInt64(request, 4), out var session)) return;
        var proof = Protocol.LaneProof(session.LaneKey, nonce, request.AsSpan(12, 16), request.AsSpan(28, 16), kind);
        if (!CryptographicOperations.FixedTimeEquals(proof, request.AsSpan(44))) return;
        var (up, down) = Protocol.LaneKeys(session.LaneKey, nonce, request.AsSpan(28, 16), kind);
        using var link = new SecureLink(down, up, kind == 'V' ? Protocol.ScreenMax : SecureLink.MainMax);
        if (kind == 'T') Tunnel(session, tcp, s, link, request);
        else if (kind == 'V') Screen(session, tcp, s, link);
        // A file lane asks for nothing more than to be one.
        else if (kind == 'L' && session.Files is { } files && request.AsSpan(12, 16).IndexOfAnyExcept((byte)0) < 0) files.Attach(tcp, link);
    }

    // This PC's screen as pictures, for as long as the viewer wants them: a picture goes when the
    // screen changed, at most two on the way at once; the viewer may pause, ask again, or choose
    // another screen. While nothing goes, an empty message every 5 seconds keeps the viewer, which
    // drops a lane silent for 15, from taking a still or paused screen for a lost lane. A screen
    // that is no more is told as gone, and the first is shown instead. Capture lets go of its
    // screens when the last viewer's lane ends.
    void Screen(Session session, TcpClient tcp, NetworkStream s, SecureLink link)
    {
        var source = _screen.Value;
        int screen = 0, onTheWay = 0, asked = -1;
        bool paused = false, again = true;
        uint number = 0;
        long sent = Environment.TickCount64;
        var gate = new object();
        s.ReadTimeout = Timeout.Infinite;
        void Tell(bool refused = false, bool gone = false)
        {
            var told = new ScreenChoice { Screens = source.Screens(), Shown = screen, Asked = asked, Refused = refused, Gone = gone };
            link.Send(s, [132, .. told.Body()]);
        }
        new Thread(() =>
        {
            byte[]? m = null;
            try
            {
                for (;;)
                {
                    int n = link.Receive(s, ref m);
                    lock (gate)
                    {
                        if (m[0] == 2 && n == 5) onTheWay = Math.Max(0, onTheWay - 1);
                        else if (m[0] == 3) again = true;
                        else if (m[0] == 4 && n == 2) paused = m[1] == 1;
                        else if (m[0] == 6 && n == 2)
                        {
                            asked = m[1];
                            bool there = asked < source.Screens().Count;
                            if (there) { screen = asked; again = true; }
                            Tell(!there);
                        }
                        Monitor.PulseAll(gate);
                    }
                }
            }
            catch { try { tcp.Dispose(); } catch { } }
        }) { IsBackground = true, Name = "Melvofen screen asks" }.Start();
        Interlocked.Increment(ref _viewers);
        try
        {
            lock (gate) Tell();
            while (!session.Ended && tcp.Connected)
            {
                int which;
                bool force;
                if (Environment.TickCount64 - sent >= 5000) { link.Send(s, []); sent = Environment.TickCount64; }
                lock (gate)
                {
                    if (paused || onTheWay >= 2) { Monitor.Wait(gate, 500); continue; }
                    if (screen > 0 && screen >= source.Screens().Count) { screen = 0; again = true; Tell(gone: true); }
                    which = screen; force = again; again = false;
                }
                var frame = source.Take(1920, which, 100, out bool changed);
                // A picture asked for and not taken is still owed.
                if (frame == null && force) lock (gate) again = true;
                if (frame == null || !(changed || force)) { if (!changed) Thread.Sleep(30); continue; }
                byte[] picture = [129, .. BitConverter.GetBytes(++number), .. VideoCanvas.Still(frame)];
                lock (gate) onTheWay++;
                link.Send(s, picture);
                sent = Environment.TickCount64;
            }
        }
        catch { }
        finally { if (Interlocked.Decrement(ref _viewers) == 0) source.Idle(); }
    }

    // Only a controller's tunnel reaches a port, and only to a port of this PC's own loopback.
    void Tunnel(Session session, TcpClient tcp, NetworkStream s, SecureLink link, byte[] request)
    {
        int port = BitConverter.ToUInt16(request, 12);
        if (session.Role != Auth.Role.Controller || port == 0 || request.AsSpan(14, 14).IndexOfAnyExcept((byte)0) >= 0) return;
        try
        {
            if (Interlocked.Increment(ref _tunnels) > MaxTunnels)
            {
                link.Send(s, Answer(FileChannel.Status.TooMany, "This PC is carrying too many connections to its ports at once. Close some and try again."));
                return;
            }
            var local = TunnelPipe.ConnectHere(port);
            if (local == null)
            {
                link.Send(s, Answer(FileChannel.Status.NotReached, $"Nothing answers at port {port} on the remote PC. Check that the program there is running."));
                return;
            }
            var pipe = new TunnelPipe(local, tcp, link);
            link.Send(s, Answer(FileChannel.Status.Ok, ""));
            if (!session.Carry(pipe)) { pipe.Close(); return; }
            try { pipe.Run(null); }
            finally { session.Drop(pipe); }
        }
        finally { Interlocked.Decrement(ref _tunnels); }
    }

    static byte[] Answer(FileChannel.Status status, string words) =>
        [(byte)FileChannel.Status.Tunnel, (byte)status, .. System.Text.Encoding.UTF8.GetBytes(words)];

    // A message from a logged-in controller or listener.
    void Heard(Session session, byte[] m, int n)
    {
        switch (m[0])
        {
            case Protocol.Key when n == 6 && session.Role == Auth.Role.Controller:
                Native.Send(new Native.Key(BitConverter.ToUInt16(m, 1), BitConverter.ToUInt16(m, 3), (m[5] & 1) != 0, (m[5] & 2) != 0));
                break;
            case Protocol.NvdaTextWanted when n == 2:
                session.NvdaText = m[1] == 1 && session.Role == Auth.Role.Controller;
                if (session.NvdaText) session.Queue(HelperState());
                break;
            // Only a controller may change this PC's NVDA. Installing writes files and restarts
            // NVDA, so it is not done on the thread reading the controller's messages.
            case Protocol.InstallHelper when n == 1 && session.Role == Auth.Role.Controller:
                _status("The controlling PC asked for the Melvofen Helper NVDA add-on to be installed here.");
                ThreadPool.QueueUserWorkItem(_ => NvdaHelper.Apply(NvdaHelperAction.Install, true, session.Tell));
                break;
        }
    }

    // Datagrams of logged-in sessions: pings answered, the controller's microphone played.
    void Datagrams()
    {
        var buf = new byte[2048];
        EndPoint any = new IPEndPoint(_udp.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_stop)
        {
            int n;
            EndPoint from = any;
            try { n = _udp.ReceiveFrom(buf, ref from); }
            catch (SocketException) { continue; }
            catch { return; }
            var d = buf[..n];
            var sender = (IPEndPoint)from;
            // What came through a relay comes from a controller's stand-in address.
            RelayHost[] relays;
            lock (_relays) relays = [.. _relays];
            if (relays.Any(r => !r.Unwrap(ref d, ref sender))) continue;
            if (d.Length < Protocol.DatagramHead || !_sessions.TryGetValue(BitConverter.ToUInt64(d, 0), out var session)) continue;
            if (session.Open(d) is not { } what) continue;
            session.UdpTo = sender;
            if (what[0] == Protocol.Ping && what.Length == 9) session.Datagram(_udp, [Protocol.Pong, .. what[1..]]);
            else if (what[0] == Protocol.Mic && what.Length > 6 && session.Role == Auth.Role.Controller)
                session.Mic.Push(BitConverter.ToUInt32(what, 1), what[5], what.AsSpan(6), session.Tell);
        }
    }

    // 20 ms of this PC's sound, as Opus, to every session; silence is not sent, but its time is
    // counted, so the sequence keeps the sound's own pace.
    void Sound(short[] pcm)
    {
        uint seq = _soundSeq;
        _soundSeq += Wasapi.Loopback.FrameSamples / 240;
        if (_sessions.IsEmpty || pcm.AsSpan().IndexOfAnyExcept((short)0) < 0) return;
        var opus = new byte[1275];
        int n = _soundEncoder.Encode(pcm, Wasapi.Loopback.FrameSamples, opus, opus.Length);
        if (n <= 0) return;
        byte[] what = [Protocol.Sound, .. BitConverter.GetBytes(seq), (byte)(Wasapi.Loopback.FrameSamples / 240), .. opus.AsSpan(0, n)];
        foreach (var s in _sessions.Values) s.Datagram(_udp, what);
    }

    // What this PC's NVDA said, as lines, to the controllers that asked for it.
    public void NvdaLines(IReadOnlyList<string> lines)
    {
        var parts = lines.Where(l => l.Length > 0).Select(l => new NvdaSpeechPart(l.Length > NvdaEvent.MaxText ? l[..NvdaEvent.MaxText] : l)).ToList();
        for (int at = 0; at < parts.Count;)
        {
            // As many whole lines as one event holds.
            int take = 0, text = 0;
            while (at + take < parts.Count && take < NvdaEvent.MaxParts && text + parts[at + take].Text.Length <= NvdaEvent.MaxText)
                text += parts[at + take++].Text.Length;
            NvdaEventNow(NvdaEvent.Speak([.. parts.GetRange(at, take)]));
            at += take;
        }
    }

    // One event from this PC's NVDA, queued at once for every controller that asked for NVDA.
    public void NvdaEventNow(NvdaEvent ev) => ToNvdaText(NvdaEvent.Message(ev));

    void ToNvdaText(byte[] m)
    {
        foreach (var s in _sessions.Values) if (s.NvdaText) s.Queue(m);
    }

    // What a slow controller's queue may lose: single NVDA events, never a cut-off or the state.
    public static bool IsDroppableNvda(byte[] m) => m.Length >= 2 && m[0] == 144 && m[1] != (byte)NvdaEventKind.Cancel;

    public void SetSecureScreen(bool secure)
    {
        _secure = secure;
        TellHelperState();
    }

    byte[] HelperState() =>
        [Protocol.HelperState, (byte)(((_testHelper ?? _nvda.Connected) ? 1 : 0) | (_secure ? 2 : 0))];

    void TellHelperState() => ToNvdaText(HelperState());

    // Who the proof shows the controller to be, or null and why not. A blocked address gets in
    // only with a ticket this host gave, and still needs the password.
    Auth.Role? Role(byte[] proof, byte[] salt, byte[] transcript, byte[]? ticket, IPAddress from, out string why)
    {
        why = "";
        if (_failures.Blocked(from) && (ticket == null || !_identity.TicketOk(ticket)))
        {
            why = "Wrong password too many times from your address, so this PC takes no password from it for half an hour.";
            return null;
        }
        Auth.Role? role = null;
        if (CryptographicOperations.FixedTimeEquals(proof, Auth.Proof(_password, salt, transcript))) role = Auth.Role.Controller;
        else if (_listenPassword != null && CryptographicOperations.FixedTimeEquals(proof, Auth.Proof(_listenPassword, salt, transcript))) role = Auth.Role.Listener;
        if (role == null)
        {
            _failures.Failed(from);
            why = "Wrong password. Check it, and that it is the one chosen on that PC.";
            return null;
        }
        _failures.Passed(from);
        return role;
    }

    // A relayed controller by the real address the relay told, not by its stand-in.
    static string Shown(IPAddress a) => RelayHost.RealAddress(a) ?? (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString();

    public void Dispose()
    {
        _stop = true;
        try { _listener.Stop(); } catch { }
        foreach (var s in _sessions.Values) s.End();
        lock (_relays) foreach (var r in _relays) r.Dispose();
        _secureWatch.Dispose();
        _sound?.Dispose();
        _nvda.Dispose();
        try { _udp.Dispose(); } catch { }
        if (_screen.IsValueCreated) _screen.Value.Dispose();
        if (_ownIdentity) _identity.Dispose();
    }

    // One logged-in connection, and the tunnels it opened, which end with it. What is sent to it
    // goes through one queue, so NVDA's bursts are merged and nothing overtakes anything.
    sealed class Session(Host host, TcpClient tcp, NetworkStream stream, SecureLink link, Auth.Role role, byte[] laneKey, ulong id, byte[] udpKey)
    {
        // Past this much waiting, a slow controller loses single NVDA events rather than falling behind.
        const int MaxQueued = 4 << 20;
        public readonly Auth.Role Role = role;
        public readonly byte[] LaneKey = laneKey;
        public volatile bool NvdaText;
        public FileChannel? Files;
        public readonly long Since = Environment.TickCount64;
        public volatile IPEndPoint? UdpTo;
        readonly AesGcm _udpKey = new(udpKey, Protocol.DatagramTag);
        long _udpSent;
        readonly ConcurrentDictionary<TunnelPipe, byte> _pipes = new();
        readonly List<byte[]> _out = new();
        int _queued;
        bool _sending;
        volatile bool _ended;
        MicIn? _mic;
        System.Threading.Timer? _micTick;

        public bool Ended => _ended;

        public byte[]? Open(ReadOnlySpan<byte> d) { lock (_udpKey) return Protocol.Open(_udpKey, d, false); }

        public void Datagram(Socket udp, byte[] what)
        {
            var to = UdpTo;
            if (to == null) return;
            byte[] d;
            lock (_udpKey) d = Protocol.Seal(_udpKey, id, (ulong)Interlocked.Increment(ref _udpSent), true, what);
            if (Relay.RouteOf(to.Address) is var (via, link)) via.SendUdp(link, d, d.Length);
            else try { udp.SendTo(d, to); } catch (SocketException) { }
        }

        public void Tell(string words) => Queue([Protocol.Told, .. System.Text.Encoding.UTF8.GetBytes(words)]);

        // The controller's microphone, played here from its first packet; twice a second the
        // controller is told the step that suits the line.
        public MicIn Mic
        {
            get
            {
                lock (_out)
                {
                    // Read again with every packet, so a choice made meanwhile is taken.
                    _mic?.Chosen = host.MicChosen;
                    if (_mic != null) return _mic;
                    _mic = new MicIn(Wasapi.DefaultOutputId, DiagLog.Write) { Chosen = host.MicChosen };
                    _micTick = new System.Threading.Timer(_ =>
                    {
                        if (_mic.Tick(Tell) is int step and >= 0) Queue([Protocol.MicStep, (byte)step]);
                    }, null, 500, 500);
                    return _mic;
                }
            }
        }

        // Reads the controller's messages until the connection ends.
        public void Run()
        {
            byte[]? m = null;
            for (;;)
            {
                int n = link.Receive(stream, ref m);
                if (n > 0) host.Heard(this, m, n);
            }
        }

        public void Queue(byte[] m)
        {
            lock (_out)
            {
                if (_ended || (_queued > MaxQueued && IsDroppableNvda(m))) return;
                _out.Add(m);
                _queued += m.Length;
                if (_sending) return;
                _sending = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Send());
        }

        // Everything queued goes out, merged; more that comes meanwhile goes next.
        void Send()
        {
            for (;;)
            {
                List<byte[]> batch;
                lock (_out)
                {
                    if (_out.Count == 0 || _ended) { _sending = false; return; }
                    batch = [.. _out];
                    _out.Clear();
                    _queued = 0;
                }
                try { foreach (var m in NvdaEvent.Merge(batch)) link.Send(stream, m); }
                catch { End(); }
            }
        }

        // False once the session has ended: a pipe arriving then is not carried.
        public bool Carry(TunnelPipe pipe)
        {
            _pipes.TryAdd(pipe, 0);
            if (!_ended) return true;
            _pipes.TryRemove(pipe, out _);
            return false;
        }

        public void Drop(TunnelPipe pipe) => _pipes.TryRemove(pipe, out _);

        public void End()
        {
            _ended = true;
            _micTick?.Dispose();
            _mic?.Dispose();
            Files?.Dispose();
            try { tcp.Dispose(); } catch { }
            foreach (var p in _pipes.Keys) p.Close();
        }
    }
}
