using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ValdaLia;

// This PC, hosting: it listens on its port, greets every connection with a hello signed by its
// identity, takes a controller with the password or a listener with the listen password, and
// serves each logged-in connection until it ends.
internal sealed class Host : IDisposable
{
    // How long a wrong password waits for its refusal, so passwords cannot be tried quickly.
    public static int WrongPasswordDelayMs = 2000;
    public static string Version => typeof(Host).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    readonly string _password;
    readonly string? _listenPassword;
    readonly Action<string> _status;
    readonly HostIdentity _identity;
    readonly bool _ownIdentity;
    readonly TcpListener _listener;
    readonly Auth.Failures _failures = new();
    readonly ConcurrentDictionary<Session, byte> _sessions = new();
    volatile bool _stop;

    public int ListeningPort { get; }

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
        new Thread(Accept) { IsBackground = true, Name = "Melvofen host" }.Start();
        if (!relayOnly) status($"Hosting on port {ListeningPort}. Other PCs can connect with this PC's address and the password.");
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

    // One connection, from greeting to its end. proven is called once it has logged in.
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
                var salt = RandomNumberGenerator.GetBytes(Protocol.NonceBytes);
                var hello = Protocol.MakeHello(RandomNumberGenerator.GetBytes(Protocol.NonceBytes), salt, exchange, _identity);
                s.Write(hello);
                var answer = new byte[Protocol.AnswerBytes];
                s.ReadExactly(answer);
                byte[] transcript = [.. hello, .. answer];
                var (up, down, _) = Protocol.Keys(exchange, answer[..Protocol.KeyBytes], transcript);
                link = new SecureLink(down, up);
                if (Auth.ReadLogin(link.Receive(s)) is not var (proof, ticket)) return;

                var role = Role(proof, salt, transcript, ticket, from, out var why);
                if (role == null)
                {
                    if (WrongPasswordDelayMs > 0) Thread.Sleep(WrongPasswordDelayMs);
                    link.Send(s, Auth.RefusalMessage(why));
                    return;
                }
                link.Send(s, Auth.WelcomeMessage(role.Value, _identity.NewTicket(), Version));
                proven?.Invoke();
                s.ReadTimeout = s.WriteTimeout = Timeout.Infinite;
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                var session = new Session(tcp, s, link);
                _sessions.TryAdd(session, 0);
                _status(role == Auth.Role.Controller ? $"{Shown(from)} is controlling this PC." : $"{Shown(from)} is listening to this PC.");
                try { session.Run(); }
                finally
                {
                    _sessions.TryRemove(session, out _);
                    if (!_stop) _status($"{Shown(from)} disconnected.");
                }
            }
            catch { }
            finally { link?.Dispose(); }
        }
    }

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

    static string Shown(IPAddress a) => (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString();

    public void Dispose()
    {
        _stop = true;
        try { _listener.Stop(); } catch { }
        foreach (var s in _sessions.Keys) s.End();
        if (_ownIdentity) _identity.Dispose();
    }

    // One logged-in connection.
    sealed class Session(TcpClient tcp, NetworkStream stream, SecureLink link)
    {
        // Reads the controller's messages until the connection ends.
        public void Run()
        {
            byte[]? m = null;
            for (;;) link.Receive(stream, ref m);
        }

        public void End() { try { tcp.Dispose(); } catch { } }
    }
}
