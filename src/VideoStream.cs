using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace ValdaLia;

// Asks the other end for its screen as pictures and applies them to the canvas. When the other end
// sends a note instead of a picture, the owner can show that note.
// Runs on its own background thread, which reconnects whenever the connection drops.
internal sealed class VideoStream : IDisposable
{
    public int Pictures, LastStrips, Reconnects;
    // The pictures that came as H.264.
    public int VideoFrames;
    public long Bytes;

    public event Action Updated;
    public event Action<string> Note;
    public event Action Stopped;

    // Pictures received in the last second.
    public int PerSecond
    {
        get
        {
            lock (_times)
            {
                long now = Environment.TickCount64;
                while (_times.Count > 0 && now - _times.Peek() > 1000) _times.Dequeue();
                return _times.Count;
            }
        }
    }

    public readonly VideoCanvas Canvas = new();
    readonly Queue<long> _times = new();
    readonly Func<(TcpClient, SecureLink)?> _dial;
    volatile bool _stop;
    int _disposedOnce;
    volatile TcpClient? _tcp;
    volatile SecureLink? _link;
    volatile bool _paused;
    int _videoFailures;
    volatile bool _noH264;
    // Sends come from the reading thread and from the owner's thread; one at a time.
    readonly object _sendGate = new object();
    volatile int _screen = -1;
    volatile int _asked = -1;

    public VideoStream(Func<(TcpClient, SecureLink)?> dial)
    {
        _dial = dial;
        new Thread(Loop) { IsBackground = true, Name = "Melvofen remote screen" }.Start();
    }

    // Remembered, so a new connection is told again.
    public void Pause(bool paused)
    {
        _paused = paused;
        Send(new byte[] { 4, (byte)(paused ? 1 : 0) });
    }
    public bool NoH264 => _noH264;
    public void Refresh() => Send(new byte[] { 3 });

    // What screens the other end has, and which one is shown. Null until it says.
    public ScreenChoice? Screens { get; private set; }
    public event Action<ScreenChoice>? ScreenTold;
    // -1 until a screen is chosen.
    public int Chosen => _screen;
    public void ChooseScreen(int screen)
    {
        // The screen goes out as one byte: 300 becomes 255, and -5 becomes 0.
        _asked = Math.Clamp(screen, 0, 255);
        _screen = _asked;
        Send(new byte[] { 6, (byte)_screen });
    }

    void Send(byte[] m)
    {
        // Read once, because the loop may clear either field while this runs.
        var tcp = _tcp; var link = _link;
        if (tcp is null || link is null) return;
        // Failures are ignored here; the reading thread notices a broken connection and
        // reconnects.
        try { lock (_sendGate) link.Send(tcp.GetStream(), m); } catch { }
    }

    void Loop()
    {
        bool first = true;
        while (!_stop)
        {
            (TcpClient tcp, SecureLink link) sock;
            { var s = _dial(); if (s is null) { Sleep(2000); continue; } sock = s.Value; }
            if (!first) Interlocked.Increment(ref Reconnects);
            first = false;
            // Until these are set, Send drops everything, so the resends below must come after.
            _tcp = sock.tcp; _link = sock.link;
            bool heard = false, worked = false;
            try
            {
                var stream = sock.tcp.GetStream();
                // A silent other end ends the connection after 15 seconds.
                stream.ReadTimeout = 15000;
                if (_paused) Send(new byte[] { 4, 1 });
                if (_noH264) Send(new byte[] { 5 });
                // A screen chosen earlier is asked for again on the new connection.
                int wanted = _screen;
                // Set before asking, so a late answer to an older request cannot change _screen.
                if (wanted >= 0) { _asked = wanted; Send(new byte[] { 6, (byte)wanted }); }
                byte[]? frame = null;
                while (!_stop)
                {
                    int len = sock.link.Receive(stream, ref frame);
                    if (len < 1) continue;
                    switch (frame[0])
                    {
                        case 129:
                            // Fewer than 5 bytes leaves no room for the picture's number.
                            if (len < 5) continue;
                            uint taken = BitConverter.ToUInt32(frame, 1);
                            int n = len - 5;
                            var drawn = Canvas.Apply(frame, 5, n);
                            // Only pictures whose first byte is 2 count as video; only those reset
                            // the failure count or add to VideoFrames.
                            bool counts = n > 0 && frame[5] == 2;
                            if (drawn < 0)
                            {
                                // The picture could not be applied: after repeated failures on key
                                // frames, or when video cannot be decoded at all, ask for pictures
                                // without video compression; either way ask for a full picture.
                                bool keyframe = counts && n > 5 && frame[5 + 5] == 1;
                                // Gives up on video after a decoder that cannot decode at all, or
                                // after the third failed key frame in a row. Once set, it stays
                                // set for this stream and every later connection.
                                if (!_noH264 && (Canvas.CannotDecode || (keyframe && ++_videoFailures >= 3)))
                                {
                                    _noH264 = true;
                                    Send(new byte[] { 5 });
                                }
                                Send(new byte[] { 3 });
                                // Keeps LastStrips at zero rather than a negative value for a
                                // picture that was not applied.
                                drawn = 0;
                            }
                            else if (counts && drawn > 0) _videoFailures = 0;
                            LastStrips = drawn;
                            if (counts) Interlocked.Increment(ref VideoFrames);
                            lock (_times)
                            {
                                long now = Environment.TickCount64;
                                _times.Enqueue(now);
                                while (_times.Count > 0 && now - _times.Peek() > 1000) _times.Dequeue();
                            }
                            worked = true;
                            Interlocked.Increment(ref Pictures);
                            Interlocked.Add(ref Bytes, len);
                            Updated?.Invoke();
                            // Tells the other end which picture was taken in.
                            var ack = new byte[5]; ack[0] = 2;
                            BitConverter.TryWriteBytes(ack.AsSpan(1), taken);
                            Send(ack);
                            break;
                        case 130:
                            heard = true;
                            // A frame holding only its type byte gives an empty note.
                            Note?.Invoke(System.Text.Encoding.UTF8.GetString(frame, 1, len - 1));
                            break;
                        case 132:
                            var told = ScreenChoice.From(frame, 1, len - 1);
                            if (told is null) break;
                            Screens = told;
                            // The answer to what was asked for decides which screen is shown.
                            if (!told.Refused && _asked >= 0 && told.Asked == _asked)
                                _screen = told.Gone ? -1 : told.Shown;
                            ScreenTold?.Invoke(told);
                            break;
                    }
                }
            }
            catch { }
            finally
            {
                // Cleared first so Send stops using a connection that is being closed.
                _tcp = null; _link = null;
                try { sock.tcp.Dispose(); } catch { }
                sock.link.Dispose();
            }
            // A note and no picture means the screen was refused: wait longer before asking again.
            Sleep(heard && !worked ? 20000 : 1000);
        }
    }

    /// <summary>
    /// Sleeps in 50 ms steps so Dispose is noticed quickly: 2000 ms is 40 steps, and less than 50
    /// ms sleeps not at all.
    /// </summary>
    void Sleep(int ms) { for (int i = 0; i < ms / 50 && !_stop; i++) Thread.Sleep(50); }

    /// <summary>
    /// Closing the socket makes the read fail, so the loop reconnects and Reconnects goes up.
    /// </summary>
    internal void TestCut() { try { _tcp?.Dispose(); } catch { } }

    public void Dispose()
    {
        // Only once.
        if (Interlocked.Exchange(ref _disposedOnce, 1) == 1) return;
        // The loop is not waited for; closing the socket ends a read in progress.
        _stop = true;
        try { _tcp?.Dispose(); } catch { }
        Canvas.Dispose();
        Stopped?.Invoke();
    }
}
