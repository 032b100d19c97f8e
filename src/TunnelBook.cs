using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValdaLia;

/// <summary>
/// What the person asked for on this PC: ports of the remote PC, each reached at a port
/// of localhost here.
/// </summary>
internal sealed class TunnelBook : IDisposable
{
    internal sealed class Tunnel
    {
        public required string Pc { get; init; }
        public required string Name { get; init; }
        public required int RemotePort { get; init; }
        public required int LocalPort { get; init; }
        internal readonly List<TcpListener> Listeners = [];
        internal readonly List<TunnelPipe> Pipes = [];
        /// <summary>
        /// Connections that have taken a slot under MaxPerPc but are still waiting for the PC or a
        /// lane; counted with Pipes when checking the limit.
        /// </summary>
        internal int Waiting;
        /// <summary>
        /// Starts far in the past so that the first message from a tunnel always passes the
        /// 30-second limit in Tell.
        /// </summary>
        internal long SaidAt = long.MinValue / 2;
        /// <summary>
        /// Volatile because accept and carry threads read it without the lock to know when to stop.
        /// </summary>
        internal volatile bool Closed;
        /// <summary>The ports here are not web pages; the rest are given as web addresses.</summary>
        static readonly HashSet<int> NotWeb = [21, 22, 23, 25, 110, 143, 445, 1433, 3306,
                                               3389, 5432, 5900, 6379, 27017];
        public string Address =>
            NotWeb.Contains(RemotePort) ? $"localhost:{LocalPort}" : $"http://localhost:{LocalPort}";
    }

    /// <summary>The most tunnels in use on this PC at once, across every PC it holds open.</summary>
    public const int MaxTunnels = 64;

    /// <summary>The most connections to one PC's ports that may be carried or waiting at once.</summary>
    public const int MaxPerPc = 32;

    /// <summary>How long a connection waits for its PC to come back, before giving up.</summary>
    public static int WaitForPcMs = 20000;

    public event Action<string>? Said;

    readonly object _gate = new();
    readonly List<Tunnel> _all = [];
    /// <summary>
    /// Keyed by PC name without regard to case, matching Same, so a client attached under one
    /// spelling serves tunnels named in another.
    /// </summary>
    readonly Dictionary<string, Client> _clients = new(StringComparer.OrdinalIgnoreCase);
    readonly System.Threading.Timer _watch;
    bool _watching;

    /// <summary>
    /// Created stopped; it only runs while _watching is set, and IdleCheck stops it again once no
    /// tunnel is left.
    /// </summary>
    public TunnelBook() => _watch = new System.Threading.Timer(_ => Watch(), null, Timeout.Infinite, Timeout.Infinite);

    public int Count { get { lock (_gate) return _all.Count; } }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while tunnels open and close.
    /// </summary>
    public IReadOnlyList<Tunnel> All { get { lock (_gate) return _all.ToList(); } }

    public Tunnel? Find(string pc, int remotePort)
    {
        lock (_gate) return _all.Find(t => Same(t.Pc, pc) && t.RemotePort == remotePort);
    }

    /// <summary>How many open connections this one tunnel is using.</summary>
    public int Connections(Tunnel t) { lock (_gate) return t.Pipes.Count(p => !p.Closed); }

    /// <summary>Whether its PC is connected right now.</summary>
    public bool Ready(Tunnel t) { lock (_gate) return _clients.TryGetValue(t.Pc, out var c) && !c.Closed; }

    static bool Same(string a, string b) => String.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public void Attach(string pc, Client c) { lock (_gate) _clients[pc] = c; }

    static string Taken(int port) => $"Port {port} is already used on this PC.";

    static TcpListener Listen(IPAddress at, int port)
    {
        // Exclusive use keeps another program from binding the same port alongside this listener.
        var l = new TcpListener(at, port) { ExclusiveAddressUse = true };
        // Backlog of 16 pending connections before the system refuses more.
        l.Start(16);
        return l;
    }

    /// <summary>Whether this PC has <paramref name="port"/> free: nothing is listening at it,
    /// and a listener of its own on localhost can take it.</summary>
    public static bool LocalFree(int port)
    {
        // Out-of-range ports are never free, so callers need no check of their own.
        if (port is < 1 or > 65535) return false;
        try
        {
            // The listener table is checked first because a program listening on another address
            // may not stop a bind on loopback; if reading the table fails, the bind test alone
            // decides.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port))
                return false;
        }
        catch { }
        try
        {
            // A real bind is the final word: it catches ports held in ways the table does not
            // show.
            var probe = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            probe.Start();
            probe.Stop();
            return true;
        }
        catch { return false; }
    }

    /// <summary>The port itself when it is free, otherwise the next one that is, or else
    /// any free port, so the number that is put in the box is one that can be opened.</summary>
    public static int FreeNear(int port)
    {
        // Tries at most 200 ports upward from the given one, never past 65535; for example 65500
        // tries only 36.
        for (int p = Math.Clamp(port, 1, 65535), n = 0; p <= 65535 && n < 200; p++, n++)
            if (LocalFree(p)) return p;
        try
        {
            // Port 0 lets the system pick any free port; 0 is returned if even that fails.
            var any = new TcpListener(IPAddress.Loopback, 0);
            any.Start();
            var port0 = ((IPEndPoint)any.LocalEndpoint).Port;
            any.Stop();
            return port0;
        }
        catch { return 0; }
    }

    /// <summary>Opens localPort here for the PC's remotePort: listening on IPv4 and IPv6 localhost,
    /// each connection carried over a lane of the PC's. A local port already taken throws
    /// InvalidOperationException, in words to show the person.</summary>
    public Tunnel Open(string pc, string name, int remotePort, int localPort)
    {
        var t = new Tunnel { Pc = pc, Name = name, RemotePort = remotePort, LocalPort = localPort };
        lock (_gate)
        {
            if (_all.Count >= MaxTunnels) throw new InvalidOperationException($"{MaxTunnels} ports of other PCs are open here already. Close one first.");
            try
            {
                t.Listeners.Add(Listen(IPAddress.Loopback, localPort));
                // IPv6 localhost only where this PC has it; IPv4 is enough to be reached.
                if (Socket.OSSupportsIPv6) try { t.Listeners.Add(Listen(IPAddress.IPv6Loopback, localPort)); } catch (SocketException) { }
            }
            catch (SocketException) { Shut(t); throw new InvalidOperationException(Taken(localPort)); }
            _all.Add(t);
            if (!_watching) { _watching = true; _watch.Change(5000, 5000); }
        }
        foreach (var l in t.Listeners)
            new Thread(() => Accept(t, l)) { IsBackground = true, Name = "Melvofen tunnel door" }.Start();
        DiagLog.Write($"tunnels: localhost {localPort} is {name}'s port {remotePort}");
        return t;
    }

    /// <summary>Takes one tunnel down: its door is closed, its connections are dropped,
    /// and its localhost port stops answering. Asking again for the same
    /// PC port afterwards opens it anew.</summary>
    public bool Close(Tunnel t)
    {
        lock (_gate)
        {
            // A tunnel not in the list was already closed, so a second Close does nothing and
            // returns false.
            if (!_all.Remove(t)) return false;
            Shut(t);
            IdleCheck();
        }
        DiagLog.Write($"tunnels: closed localhost {t.LocalPort}");
        return true;
    }

    /// <summary>Closes every tunnel whose PC is gone, with nothing to say about it.</summary>
    public void CloseWhere(Func<string, bool> gone)
    {
        lock (_gate)
        {
            foreach (var t in _all.Where(t => gone(t.Pc)).ToList()) { _all.Remove(t); Shut(t); }
            // A client is forgotten once no tunnel refers to its PC.
            foreach (var pc in _clients.Keys.Where(pc => !_all.Any(t => Same(t.Pc, pc))).ToList())
                _clients.Remove(pc);
            IdleCheck();
        }
    }

    /// <summary>
    /// Callers hold _gate. Setting Closed first makes the accept loop end when Stop makes
    /// AcceptSocket throw, instead of retrying.
    /// </summary>
    void Shut(Tunnel t)
    {
        t.Closed = true;
        foreach (var l in t.Listeners) { try { l.Stop(); } catch { } }
        foreach (var p in t.Pipes) p.Close();
    }

    void IdleCheck()
    {
        if (_all.Count == 0 && _watching)
        {
            _watching = false;
            _watch.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var t in _all) Shut(t);
            _all.Clear();
            _clients.Clear();
            _watching = false;
        }
        _watch.Dispose();
    }

    /// <summary>Drops connections that have gone quiet, and those whose PC has left.</summary>
    void Watch()
    {
        var now = Environment.TickCount64;
        lock (_gate)
        {
            // Runs under the lock because Carry adds and removes pipes under the same lock.
            foreach (var t in _all)
                foreach (var p in t.Pipes)
                    if ((p.Over is { Closed: true }) || p.Stale(now)) p.Close();
        }
    }

    void Accept(Tunnel t, TcpListener l)
    {
        while (!t.Closed)
        {
            Socket sock;
            // A failed accept after the tunnel closed ends the loop; any other failure is retried
            // after 50 ms so a repeating error does not spin.
            try { sock = l.AcceptSocket(); } catch { if (t.Closed) break; Thread.Sleep(50); continue; }
            try
            {
                // One thread per connection, since Carry blocks while waiting for the PC and while
                // copying.
                new Thread(() => Carry(t, sock)) { IsBackground = true, Name = "Melvofen tunnel" }.Start();
            }
            catch { try { sock.Dispose(); } catch { } }
        }
    }

    void Carry(Tunnel t, Socket local)
    {
        var waiting = false;
        TunnelPipe? pipe = null;
        (TcpClient, SecureLink)? lane = null;
        try
        {
            bool full;
            lock (_gate)
            {
                if (t.Closed) return;
                // The limit counts every tunnel to the same PC, carried plus waiting, so 32 is
                // shared across all its ports.
                var busy = _all.Where(x => Same(x.Pc, t.Pc)).Sum(x => x.Pipes.Count + x.Waiting);
                full = busy >= MaxPerPc;
                if (!full)
                {
                    t.Waiting++;
                    waiting = true;
                }
            }
            if (full) { Tell(t, $"Too many connections to {t.Name}'s ports at once, so some were turned away. " +
                                $"They work again once others close."); return; }
            Client? over = null;
            var deadline = Environment.TickCount64 + WaitForPcMs;
            // Polls every 100 ms until the PC is attached and open, the deadline passes, or the
            // tunnel closes.
            while (!t.Closed)
            {
                lock (_gate) over = _clients.TryGetValue(t.Pc, out var c) && !c.Closed ? c : null;
                if (over != null || Environment.TickCount64 > deadline) break;
                Thread.Sleep(100);
            }
            if (t.Closed) return;
            if (over == null) { Tell(t, $"{t.Name} is not connected right now, so localhost {t.LocalPort} cannot reach it."); return; }
            lane = over.OpenTunnelLane(t.RemotePort);
            if (lane is null)
            {
                Tell(t, $"{t.Name} did not answer for localhost {t.LocalPort}. Try again in a moment.");
                return;
            }
            pipe = new TunnelPipe(local, lane.Value.Item1, lane.Value.Item2) { Over = over };
            // The slot moves from Waiting to Pipes in one step so the count never dips. If the
            // tunnel closed meanwhile, Shut missed this pipe, so it is closed here.
            lock (_gate) { t.Waiting--; waiting = false; t.Pipes.Add(pipe); if (t.Closed) pipe.Close(); }
            pipe.Run((code, why) => { if (code != 0) Tell(t, Client.Theirs(why, t.RemotePort)); });
        }
        catch { }
        finally
        {
            // Gives back whatever slot is still held, whether the connection failed early or
            // finished.
            lock (_gate) { if (waiting) t.Waiting--; if (pipe != null) t.Pipes.Remove(pipe); }
            // A lane that never became a pipe still holds its socket and its link; they are closed here.
            if (pipe == null && lane != null) { try { lane.Value.Item1.Dispose(); } catch { } lane.Value.Item2.Dispose(); }
            pipe?.Close();
            try { local.Dispose(); } catch { }
        }
    }

    void Tell(Tunnel t, string words)
    {
        var now = Environment.TickCount64;
        // At most one message per tunnel every 30 seconds, so a burst of failing connections gives
        // one notice.
        lock (_gate) { if (now - t.SaidAt < 30000) return; t.SaidAt = now; }
        DiagLog.Write($"tunnels: {words}");
        Said?.Invoke(words);
    }
}
