using System.Buffers.Binary;

namespace ValdaLia;

// What a host tells a viewer about its screens (message 132): the screens it has, which one it
// shows, and the answer to the last choice asked for: refused, or gone when that screen is no more.
// The body is a flags byte (1 refused, 2 gone), the screen asked for (255 when none), the screen
// shown, a count, then each screen as four little-endian 32-bit numbers and a main byte.
internal sealed class ScreenChoice
{
    const int Each = 17;

    public IReadOnlyList<ScreenInfo> Screens { get; init; } = [];
    public int Shown { get; init; }
    public int Asked { get; init; } = -1;
    public bool Refused { get; init; }
    public bool Gone { get; init; }

    public byte[] Body()
    {
        var b = new byte[4 + Screens.Count * Each];
        b[0] = (byte)((Refused ? 1 : 0) | (Gone ? 2 : 0));
        b[1] = (byte)(Asked is >= 0 and < 255 ? Asked : 255);
        b[2] = (byte)Shown;
        b[3] = (byte)Screens.Count;
        for (int i = 0; i < Screens.Count; i++)
        {
            var at = b.AsSpan(4 + i * Each);
            var s = Screens[i];
            BinaryPrimitives.WriteInt32LittleEndian(at, s.X);
            BinaryPrimitives.WriteInt32LittleEndian(at[4..], s.Y);
            BinaryPrimitives.WriteInt32LittleEndian(at[8..], s.Width);
            BinaryPrimitives.WriteInt32LittleEndian(at[12..], s.Height);
            at[16] = (byte)(s.Main ? 1 : 0);
        }
        return b;
    }

    // Null when the body is not exactly one of these, or names a screen it does not list.
    public static ScreenChoice? From(byte[] frame, int offset, int count)
    {
        if (count < 4 || offset < 0 || offset + count > frame.Length) return null;
        var b = frame.AsSpan(offset, count);
        int n = b[3];
        if (count != 4 + n * Each || (b[0] & ~3) != 0 || (n > 0 && b[2] >= n)) return null;
        var screens = new ScreenInfo[n];
        for (int i = 0; i < n; i++)
        {
            var at = b[(4 + i * Each)..];
            int w = BinaryPrimitives.ReadInt32LittleEndian(at[8..]), h = BinaryPrimitives.ReadInt32LittleEndian(at[12..]);
            if (w <= 0 || h <= 0 || at[16] > 1) return null;
            screens[i] = new(BinaryPrimitives.ReadInt32LittleEndian(at), BinaryPrimitives.ReadInt32LittleEndian(at[4..]), w, h, at[16] == 1);
        }
        return new ScreenChoice
        {
            Screens = screens, Shown = b[2], Asked = b[1] == 255 ? -1 : b[1],
            Refused = (b[0] & 1) != 0, Gone = (b[0] & 2) != 0,
        };
    }
}
