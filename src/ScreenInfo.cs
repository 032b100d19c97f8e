using System.Drawing;

namespace ValdaLia;

// One display of a PC: where it sits on the desktop, its size, and whether it is the main one.
internal readonly record struct ScreenInfo(int X, int Y, int Width, int Height, bool Main)
{
    public Rectangle Area => new(X, Y, Width, Height);
}
