namespace ValdaLia;

using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Carries the bytes of one tunnelled connection between a socket on this computer and a secure lane.
/// The first message back says whether the other end reached the port it was asked for.
/// </summary>
internal sealed class TunnelPipe
{
    private readonly Socket _local;
    private readonly TcpClient _lane;
    private readonly SecureLink _link;
    private int _closed;

    public Client? Over { get; init; }

    public bool Closed => Volatile.Read(ref _closed) == 1;

    private long _lastAt = Environment.TickCount64;

    /// <summary>How long a pipe whose one way has ended may sit without traffic before it counts as stale.</summary>
    public const int HalfIdleMs = 120000;

    private volatile bool _half;

    public bool Stale(long now) => _half && now - Volatile.Read(ref _lastAt) > HalfIdleMs;

    public TunnelPipe(Socket local, TcpClient lane, SecureLink link)
    {
        _local = local;
        _lane = lane;
        _link = link;
        try
        {
            local.NoDelay = lane.NoDelay = true;
            // Blocking sends that wait: either end stopping early has to end the pipe.
            local.SendTimeout = lane.SendTimeout = 0;
            lane.GetStream().ReadTimeout = Timeout.Infinite;
            lane.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Probe after a minute of silence, every ten seconds, and give up after five unanswered probes.
            lane.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60);
            lane.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
            lane.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
        }
        catch { }
    }

    /// <summary>Pumps both ways until either side stops, and passes the first answer to whoever ran it.</summary>
    public void Run(Action<byte, string>? opened)
    {
        var stream = _lane.GetStream();
        // Two ways, each on its own; the pipe closes when both have ended, and one ending first marks it half closed.
        var left = 2;
        void Done()
        {
            // The first way to end only marks the pipe half closed, which lets Stale find it once
            // traffic stops.
            if (Interlocked.Decrement(ref left) == 0) Close();
            else _half = true;
        }
        // Down pumps on its own thread, up on this one. A second Close is caught by Interlocked inside itself.
        var down = new Thread(() => { try { Down(stream, opened); Done(); } catch { Close(); } }) { IsBackground = true, Name = "Melvofen tunnel in" };
        try { down.Start(); }
        catch { Close(); _link.Dispose(); return; }
        try
        {
            Up(stream);
            Done();
        }
        catch { Close(); }
        // Closing and disposing the link wait for Down, so it never receives on a disposed link.
        down.Join();
        Close();
        _link.Dispose();
    }

    private void Up(NetworkStream stream)
    {
        // Byte 0 is the message kind, 1 for data; the data read starts at index 1 so each send
        // needs no copy.
        var buf = new byte[1 + 32 * 1024];
        buf[0] = 1;
        // Its own, so nothing else that sends with this link can write into it.
        byte[]? outBuf = null;
        for (;;)
        {
            var n = _local.Receive(buf, 1, 32 * 1024, SocketFlags.None);
            // A read of zero means the local side stopped sending; the one-byte kind 2 passes that
            // on as a half close.
            if (n <= 0) { _link.Send(stream, [2], ref outBuf); return; }
            Volatile.Write(ref _lastAt, Environment.TickCount64);
            _link.Send(stream, buf.AsSpan(0, 1 + n), ref outBuf);
        }
    }

    private void Down(NetworkStream stream, Action<byte, string>? opened)
    {
        byte[]? buf = null;
        var first = opened is not null;
        for (;;)
        {
            var n = _link.Receive(stream, ref buf);
            // A message must have at least its kind byte.
            if (n == 0) throw new InvalidOperationException("An empty tunnel message.");
            Volatile.Write(ref _lastAt, Environment.TickCount64);
            if (first)
            {
                first = false;
                // The answer is passed on before it is checked, so a failure is reported too.
                if (buf[0] != (byte)FileChannel.Status.Tunnel || n < 2) throw new InvalidOperationException("The host did not say whether it reached the port.");
                opened!(buf[1], Encoding.UTF8.GetString(buf, 2, n - 2));
                // Any status but zero means the far port was not reached, so the pipe ends after
                // reporting it.
                if (buf[1] != (byte)FileChannel.Status.Ok) throw new InvalidOperationException("The host did not reach the port.");
                continue;
            }
            switch (buf[0])
            {
                case 1:
                    // Send may write less than asked, so it loops until all bytes after the kind
                    // byte are out.
                    for (var at = 1; at < n;) at += _local.Send(buf, at, n - at, SocketFlags.None);
                    break;
                case 2:
                    // Only a bare kind 2 is an end of sending; the local side gets the same half
                    // close and this way ends normally.
                    if (n == 1) { _local.Shutdown(SocketShutdown.Send); return; }
                    throw new InvalidOperationException("An unknown tunnel message.");
                default:
                    throw new InvalidOperationException("An unknown tunnel message.");
            }
        }
    }

    public void Close()
    {
        // Only the first caller closes the sockets; both pumping ways and Run all call this.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try { _local.Close(); } catch { }
        try { _lane.Close(); } catch { }
    }

    /// <summary>Reaches a port on this computer over IPv4 or IPv6 loopback, whichever connects first within
    /// three seconds, and closes the other attempt.</summary>
    public static Socket? ConnectHere(int port)
    {
        var tries = new List<(Socket Socket, Task Task)>();
        foreach (var ip in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            try
            {
                var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tries.Add((s, s.ConnectAsync(ip, port)));
            }
            catch { }
        }
        Socket? win = null;
        var deadline = Environment.TickCount64 + 3000;
        // Stops on a winner, when every try has finished, or after three seconds; each wait lasts
        // at most 50 ms, so the deadline is checked often.
        while ((win = Win(tries)) is null && tries.Any(t => !t.Task.IsCompleted) && Environment.TickCount64 < deadline)
            try { Task.WaitAny(tries.Where(t => !t.Task.IsCompleted).Select(t => t.Task).ToArray(), 50); }
            catch { }
        // A try that connected between the loop's two checks still wins.
        win ??= Win(tries);
        foreach (var (socket, task) in tries) if (!ReferenceEquals(socket, win))
        {
            try { socket.Dispose(); } catch { }
            // Observed once the race is over, or it outlives it as an unobserved exception.
            _ = task.ContinueWith(x => x.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        return win;
    }

    /// <summary>The first attempt that has connected, if any.</summary>
    private static Socket? Win(List<(Socket Socket, Task Task)> tries) =>
        tries.Where(t => t.Task.IsCompletedSuccessfully && t.Socket.Connected).Select(t => t.Socket).FirstOrDefault();
}
