// Stand-in for Windows' screen capture (the monitors Windows lists, and a GDI copy of one) and for
// DXGI desktop duplication, which have no screen here. The screens are TestScreens' three
// pictures, at TestScreens' places; nothing is ever duplicated, so ScreenSource always takes its
// copying path.
using System.Drawing;

namespace ValdaLia;

internal static class ScreenCapture
{
    static readonly TestScreens Test = new();

    public static List<ScreenInfo> Screens() => [.. Test.Screens()];

    // The screen at that area (null: the main one) as it is now, no wider than maxWidth (0: as it
    // is), keeping its shape. Null when no screen is there.
    public static Frame? Capture(int maxWidth, Rectangle? area)
    {
        var all = Test.Screens();
        for (int i = 0; i < all.Count; i++)
            if (area is null ? all[i].Main : all[i].Area == area)
                return Narrower(Test.All[i].Take(maxWidth), maxWidth);
        return null;
    }

    // Each pixel of the smaller picture is the one under its middle in the bigger.
    static Frame Narrower(Frame f, int maxWidth)
    {
        if (maxWidth <= 0 || f.Width <= maxWidth) return f;
        int w = maxWidth, h = Math.Max(1, (int)((long)f.Height * maxWidth / f.Width));
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            int sy = (int)((y * 2L + 1) * f.Height / (h * 2L));
            for (int x = 0; x < w; x++)
            {
                int sx = (int)((x * 2L + 1) * f.Width / (w * 2L));
                Array.Copy(f.Pixels, (sy * f.Width + sx) * 4, px, (y * w + x) * 4, 4);
            }
        }
        return new Frame { Width = w, Height = h, Pixels = px };
    }
}

// One screen's duplication session, which never has a picture here: there is no output at that
// area to duplicate.
internal sealed class DesktopDuplication : IDisposable
{
    public DesktopDuplication(Rectangle area) { }

    public Frame? Take(int waitMs, out bool changed)
    {
        changed = false;
        return null;
    }

    // A session here holds nothing to let go of.
    public void Dispose() { }
}
