using System;
using System.Drawing;

namespace ValdaLia;

// A picture with something to look at, because a black window and a working decoder are the
// same window. The square moves with SquareX and SquareY.
internal sealed class TestScreen
{
    public const int Square = 40;
    public int Width = 640, Height = 360;
    public volatile int SquareX = 100, SquareY = 100;

    public Frame Take(int maxWidth)
    {
        // Four bytes per pixel, so 640 by 360 takes 921,600 bytes. The fourth byte stays 0.
        var px = new byte[Width * Height * 4];
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
        {
            int i = (y * Width + x) * 4;
            bool inSquare = x >= SquareX && x < SquareX + Square && y >= SquareY && y < SquareY + Square;
            // Bytes go blue, green, red, which is why the square writes 255 last and At reports it
            // as red. At x 320 of 640, blue is 127.
            px[i] = (byte)(inSquare ? 0 : x * 255 / Width);
            px[i + 1] = (byte)(inSquare ? 0 : y * 255 / Height);
            px[i + 2] = (byte)(inSquare ? 255 : 128);
        }
        return new() { Width = Width, Height = Height, Pixels = px };
    }

    /// <summary>
    /// The colour Take draws at this point, to check what the canvas shows.
    /// </summary>
    public Color At(int x, int y)
        => x >= SquareX && x < SquareX + Square && y >= SquareY && y < SquareY + Square
            ? Color.FromArgb(255, 0, 0)
            : Color.FromArgb(128, y * 255 / Height, x * 255 / Width);

    /// <summary>
    /// Compares each channel within the tolerance and ignores alpha.
    /// </summary>
    public static bool Near(Color a, Color b, int by) =>
        Math.Abs(a.R - b.R) <= by && Math.Abs(a.G - b.G) <= by && Math.Abs(a.B - b.B) <= by;
}

// Three pictures, each different in both size and content, so "which one are you choosing" has an
// answer and a second screen that is not a resized first one.
internal sealed class TestScreens
{
    public readonly TestScreen[] All =
    {
        new() { Width = 640, Height = 360 },
        new() { Width = 480, Height = 320, SquareX = 300, SquareY = 200 },
        new() { Width = 320, Height = 480, SquareX = 20, SquareY = 400 },
    };

    /// <summary>
    /// Entry by entry, these sizes match All.
    /// </summary>
    readonly ScreenInfo[] _where = { new(0, 0, 640, 360, true), new(640, 0, 480, 320, false), new(-320, -60, 320, 480, false) };

    public System.Collections.Generic.IReadOnlyList<ScreenInfo> Screens() => _where;

    public Frame Take(int maxWidth, int screen, int waitMs, out bool changed)
    {
        changed = true;
        // A screen number out of range shows the first screen.
        var s = screen >= 0 && screen < All.Length ? All[screen] : All[0];
        return s.Take(maxWidth);
    }
}
