using System.Drawing;
using System.Runtime.InteropServices;

namespace ValdaLia;

/// <summary>What the capture loop draws from: a DXGI-duplication session per screen, with a GDI fallback
/// that copies one monitor's rectangle when duplication has no frame. One instance is shared by all
/// viewers; Take, Idle, Dispose and Screens are serialised on one lock.</summary>
sealed class ScreenSource : IDisposable
{
    /// <summary>Per-monitor (v2) DPI awareness context, bound to the calling thread for the duration of each
    /// frame so capture bounds match the real monitors instead of being scaled to the system DPI. The
    /// awareness is per thread, so it is rebound at the top of every frame and restored afterwards.</summary>
    private static readonly IntPtr PerMonitorV2 = new(-4);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>The displays a viewer may pick from, refreshed at most every two seconds. A monitor created
    /// or removed while this is idle updates the list on the next probe, not instantly.</summary>
    public IReadOnlyList<ScreenInfo> Screens()
    { lock (_gate) return ScreensNow(); }

    private List<ScreenInfo> ScreensNow()
    {
        var now = Environment.TickCount64;
        if (_screens != null && now - _screensAt < 2000) return _screens;
        _screens = ScreenCapture.Screens();
        _screensAt = now;
        // ToList takes a snapshot, so entries can be removed from _dd while iterating.
        foreach (var a in _dd.Keys.Where(a => !_screens.Any(s => s.Area == a) || now - _ddUsed.GetValueOrDefault(a) > 15000).ToList())
        { _dd[a].Dispose(); _dd.Remove(a); _ddUsed.Remove(a); } // a monitor that vanished, or went unused for 15 seconds: stop duplicating it
        return _screens;
    }

    /// <summary>Next frame of screen 0 (null while nothing is ready): the duplicated frame, the cached shrink
    /// when the screen is unchanged, or a fresh aspect-preserving average-pool shrink to
    /// <paramref name="maxWidth"/>. <paramref name="changed"/> reports whether the screen repainted since
    /// the previous frame.</summary>
    public Frame? Take(int maxWidth, int waitMs, out bool changed)
        => Take(maxWidth, 0, waitMs, out changed);

    /// <summary>As above, choosing which screen to show: an index into the same list Screens returns.
    /// Out-of-range falls back to 0. Each screen gets its own duplication session.</summary>
    public Frame? Take(int maxWidth, int screen, int waitMs, out bool changed)
    {
        changed = false;
        lock (_gate)
        {
            if (_disposed) return null;
            var l = ScreensNow();
            return TakeNow(maxWidth, screen >= 0 && screen < l.Count ? l[screen] : l[0], waitMs, out changed);
        }
    }

    private Frame? TakeNow(int maxWidth, ScreenInfo screen, int waitMs, out bool changed)
    {
        // Awareness is per thread. The previous context is kept so finally can restore it, even
        // when capture throws.
        var old = OperatingSystem.IsWindows() ? SetThreadDpiAwarenessContext(PerMonitorV2) : 0; // user32 is Windows' alone
        try
        {
            if (Native.FollowInputDesktop) Native.FollowInputDesktopNow(); // refreshed here, before a duplication session maps its output
            var area = screen.Area;
            if (!_dd.TryGetValue(area, out var dd)) _dd[area] = dd = new(area);
            _ddUsed[area] = Environment.TickCount64;
            var f = dd.Take(waitMs, out changed);
            if (f != null)
            {
                // The main screen's fallback copies are keyed by Rectangle.Empty, because FromGdi
                // is handed a null area for it.
                foreach (var k in _gdi.Keys.Where(k => k.Item2 == (screen.Main ? Rectangle.Empty : area)).ToList()) _gdi.Remove(k); // duplication works for this screen: drop its GDI fallback copies
                if (maxWidth <= 0 || f.Width <= maxWidth) return f;
                // This hits only when duplication returns the same Frame object that was shrunk
                // last, at the same width.
                if (!changed && ReferenceEquals(_scaledFrom, f) && _scaledWidth == maxWidth && _scaled != null) return _scaled; // unchanged frame: reuse the cached shrink
                _scaledFrom = f;
                _scaledWidth = maxWidth;
                return _scaled = Smaller(f, maxWidth);
            }
            // GDI fallback, paced at a frame every 33 ms at best, widening to 500 ms while nothing changes.
            return FromGdi(maxWidth, screen.Main ? null : area, out changed);
        }
        finally { if (OperatingSystem.IsWindows()) SetThreadDpiAwarenessContext(old); }
    }

    private Frame? FromGdi(int maxWidth, Rectangle? area, out bool changed)
    {
        changed = false;
        var g = _gdi.GetValueOrDefault((maxWidth, area ?? Rectangle.Empty));
        // Evicts the oldest entries by At until fewer than 3 remain, so adding the new copy keeps
        // the cache at three or fewer. A key that is already cached skips this.
        while (g == null) // evict the least recently used copies
        {
            if (_gdi.Count < 3) break;
            _gdi.Remove(_gdi.MinBy(x => x.Value.At).Key);
        }
        g ??= _gdi[(maxWidth, area ?? Rectangle.Empty)] = new();

        // Sleeps only for what remains of the current gap since the last capture. An unchanged
        // screen doubles the gap 33, 66, 132, 264, then holds at 500 ms.
        var wait = g.Gap - (Environment.TickCount64 - g.At);
        if (wait > 0) Thread.Sleep((int)wait);
        g.At = Environment.TickCount64;
        var f = ScreenCapture.Capture(maxWidth, area);
        if (f == null) return null;
        // A size change counts as a change even if the bytes would match.
        if (g.Last != null && g.Last.Width == f.Width && g.Last.Height == f.Height && g.Last.Pixels.AsSpan().SequenceEqual(f.Pixels))
        { g.Gap = Math.Min(500, g.Gap * 2); return g.Last; } // nothing changed: hand back the kept frame
        g.Gap = 33; g.Last = f;
        changed = true;
        return f;
    }

    /// <summary>Box averaging down to exactly maxWidth, preserving the aspect ratio. Each output pixel
    /// averages its source rectangle, so downscaled text stays legible. Rows are computed in parallel.</summary>
    private static Frame Smaller(Frame f, int maxWidth)
    {
        var ow = maxWidth;
        // The product is taken in long so height times width cannot overflow int. A 3840×1080
        // frame shrunk to 1280 gets 1080 × 1280 / 3840 = 360 rows, never fewer than 1.
        var oh = Math.Max(1, (int)((long)f.Height * maxWidth / f.Width));
        var pixels = new byte[ow * oh * 4];
        Parallel.For(0, oh, y =>
        {
            // Math.Max gives every output row at least one source row, so n below is never zero
            // when upscaling rounds to an empty span. At 1080 → 360, row y averages source rows 3y
            // to 3y+2.
            var sy0 = y * f.Height / oh; var sy1 = Math.Max(sy0 + 1, (y + 1) * f.Height / oh); // integer bounds: no gaps or overlaps along the grid
            for (var x = 0; x < ow; x++)
            {
                var sx0 = x * f.Width / ow; var sx1 = Math.Max(sx0 + 1, (x + 1) * f.Width / ow);
                int r = 0, g = 0, b = 0, n = 0;
                for (var sy = sy0; sy < sy1; sy++) for (var sx = sx0; sx < sx1; sx++)
                {
                    var s = (sy * f.Width + sx) * 4;
                    r += f.Pixels[s]; g += f.Pixels[s + 1]; b += f.Pixels[s + 2]; n++;
                }
                var d = (y * ow + x) * 4;
                // Only the first three bytes are averaged; the fourth is always written as opaque
                // 255.
                pixels[d++] = (byte)(r / n); pixels[d++] = (byte)(g / n); pixels[d++] = (byte)(b / n); pixels[d] = 255;
            }
        });
        return new Frame { Width = ow, Height = oh, Pixels = pixels };
    }

    /// <summary>Releases duplication sessions, GDI fallback copies and cached frames while no viewer is
    /// attached; the monitor list is probed again on next use.</summary>
    public void Idle()
    {
        lock (_gate)
        {
            foreach (var d in _dd.Values) d.Dispose();
            _dd.Clear(); _ddUsed.Clear();
            // Clearing _screens makes the next call probe the monitors instead of reusing a list
            // up to 2 s old.
            _gdi.Clear(); _scaled = _scaledFrom = null; _screens = null;
        }
    }

    public void Dispose()
    { lock (_gate) { _disposed = true; foreach (var d in _dd.Values) d.Dispose(); _dd.Clear(); } }

    private Frame? _scaled;
    private Frame? _scaledFrom;
    private int _scaledWidth;
    private List<ScreenInfo>? _screens;
    private long _screensAt;
    private bool _disposed;

    /// <summary>One persistent session per display, created when that display is first shown and released
    /// when capture goes idle, keyed by that display's own bounds (<see cref="ScreenInfo.Area"/>).</summary>
    private readonly Dictionary<Rectangle, DesktopDuplication> _dd = new();
    private readonly Dictionary<Rectangle, long> _ddUsed = new();
    /// <summary>Keyed by screen area as well as width: a fallback copy of one monitor must never come back
    /// for a request about another.</summary>
    private readonly Dictionary<(int, Rectangle), GdiCopy> _gdi = new();
    private readonly object _gate = new();

    /// <summary>
    /// At is when the last capture began, and Gap is the current interval before the next one.
    /// </summary>
    private sealed class GdiCopy { public long At; public Frame? Last; public int Gap = 33; }
}
