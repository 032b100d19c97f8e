using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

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
    volatile bool _closed;

    public string? HostVersion { get; }
    public bool ListenOnly { get; }
    public bool Closed => _closed;

    Client(TcpClient tcp, NetworkStream stream, SecureLink link, Player player, Action<string> status, Auth.Role role, string version)
    {
        _tcp = tcp; _stream = stream; _link = link; _player = player; _status = status;
        ListenOnly = role == Auth.Role.Listener;
        HostVersion = version;
        new Thread(Read) { IsBackground = true, Name = "Melvofen connection" }.Start();
    }

    // What a host is known by in the trust store.
    public static string TrustKey(string address, int port) => address.Trim().ToLowerInvariant() + ":" + port;

    public static Client Connect(string address, int port, string password, Player player, Action<string> status,
        IHostTrust? trust = null, int timeout = 15000)
    {
        trust ??= Settings.Load();
        address = address.Trim();
        var shown = port == 47120 ? address : address + ", port " + port;
        var tcp = Dial(address, port, timeout, shown);
        try
        {
            var s = tcp.GetStream();
            s.ReadTimeout = s.WriteTimeout = timeout;
            var raw = new byte[Protocol.HelloBytes];
            s.ReadExactly(raw);
            var hello = Protocol.ReadHello(raw);
            var key = TrustKey(address, port);
            var (known, ticket) = trust.Known(key);
            if (known != null && !known.AsSpan().SequenceEqual(hello.Identity))
                throw new HostChangedException(key, shown, known, hello.Identity);

            using var exchange = Protocol.NewExchange();
            byte[] answer = [.. Protocol.Point(exchange), .. RandomNumberGenerator.GetBytes(Protocol.NonceBytes)];
            s.Write(answer);
            byte[] transcript = [.. raw, .. answer];
            var (up, down, _) = Protocol.Keys(exchange, hello.Exchange, transcript);
            var link = new SecureLink(up, down);
            try
            {
                link.Send(s, Auth.LoginMessage(Auth.Proof(password, hello.Salt, transcript), known != null ? ticket : null));
                var (role, newTicket, version) = Auth.ReadAnswer(link.Receive(s));
                trust.Remember(key, hello.Identity, newTicket);
                s.ReadTimeout = s.WriteTimeout = Timeout.Infinite;
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                status(role == Auth.Role.Listener ? $"Listening to {shown}." : $"Controlling {shown}.");
                return new Client(tcp, s, link, player, status, role, version);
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

    // Reads what the host sends until the connection ends.
    void Read()
    {
        byte[]? m = null;
        try { for (;;) _link.Receive(_stream, ref m); }
        catch { }
        if (!_closed) _status("The connection to the remote PC ended.");
        _closed = true;
        _link.Dispose();
    }

    public void Dispose()
    {
        _closed = true;
        try { _tcp.Dispose(); } catch { }
        _player.Dispose();
    }
}
