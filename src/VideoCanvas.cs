using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;

namespace ValdaLia;

// The controller's picture of the remote screen, kept from the pictures the host sends (message
// 129, after the picture's number). All numbers are little-endian. Still pictures: kind 1, width
// and height (ushort), 1 when this is the whole picture or 0 for a change to the last one, a count
// (ushort), then each rectangle's x, y, width and height (ushort), the length of its PNG (int) and
// the PNG. Video: kind 2, width, height, 1 for a key picture, then the H.264 picture.
internal sealed class VideoCanvas : IDisposable
{
    const int Header = 8, RectHeader = 12;
    // The most one rectangle's PNG may be: a length past it is damage or an attack, not a picture.
    const int MostCompressed = 1 << 25;
    // The host sends its screen in strips this high, so a change is decoded a strip at a time.
    const int StripRows = 64;

    readonly object _gate = new();
    Bitmap? _picture;
    bool _disposed;

    // True once an H.264 picture came and no decoder could take it.
    public bool CannotDecode { get; private set; }

    public int Apply(byte[] frame, int offset) => Apply(frame, offset, frame.Length - offset);

    // How many rectangles were drawn (1 for a video picture), or -1 when the picture could not be
    // applied: none, a change to a picture not here, a PNG that is not one, or video nothing decodes.
    // Bytes that do not hold this format throw InvalidDataException, and change nothing.
    public int Apply(byte[] frame, int offset, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (count < 0 || count > frame.Length - offset) throw new ArgumentOutOfRangeException(nameof(count));
        var m = frame.AsSpan(offset, count);
        // An empty picture, which VideoStream passes on, is nothing to apply.
        if (m.Length < 6) return -1;
        int width = U16(m, 1), height = U16(m, 3);
        if (width == 0 || height == 0) throw new InvalidDataException("A picture of no size.");
        lock (_gate)
        {
            if (_disposed) return -1;
            return m[0] switch
            {
                1 => Stills(frame, offset, count, width, height, m[5] == 1),
                2 => Video(m[6..], width, height, m[5] == 1),
                _ => -1,
            };
        }
    }

    int Stills(byte[] frame, int offset, int count, int width, int height, bool whole)
    {
        var m = frame.AsSpan(offset, count);
        if (m.Length < Header) throw new InvalidDataException("A picture too short for its header.");
        int n = U16(m, 6);
        // Every rectangle is checked before any is drawn.
        for (int i = 0, at = Header; i < n; i++)
        {
            if (m.Length - at < RectHeader) throw new InvalidDataException("A picture cut short.");
            var r = m[at..];
            int x = U16(r, 0), y = U16(r, 2), w = U16(r, 4), h = U16(r, 6);
            int len = BinaryPrimitives.ReadInt32LittleEndian(r[8..]);
            if (len < 0 || len > MostCompressed) throw new InvalidDataException("A rectangle of the picture is too big: " + len + " bytes.");
            if (len > r.Length - RectHeader) throw new InvalidDataException("A picture cut short.");
            if (w == 0 || h == 0 || x + w > width || y + h > height) throw new InvalidDataException("A rectangle outside its picture.");
            at += RectHeader + len;
        }
        if (!Sized(width, height, whole)) return -1;
        // The whole canvas is locked, once: libgdiplus gives a lock of part of a picture the
        // picture's first row, not the part's. Locked as it is kept, it is not copied.
        var to = _picture!.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
        try
        {
            for (int i = 0, at = Header; i < n; i++)
            {
                var r = m[at..];
                int len = BinaryPrimitives.ReadInt32LittleEndian(r[8..]);
                if (!Draw(frame, offset + at + RectHeader, len, new Rectangle(U16(r, 0), U16(r, 2), U16(r, 4), U16(r, 6)), to)) return -1;
                at += RectHeader + len;
            }
        }
        finally { _picture.UnlockBits(to); }
        return n;
    }

    // A whole picture of a new size gets a new canvas; a change applies only to the picture it
    // changes. The canvas is reused, so an update never copies the whole picture.
    bool Sized(int width, int height, bool whole)
    {
        if (_picture is not null && _picture.Width == width && _picture.Height == height) return true;
        if (!whole) return false;
        _picture?.Dispose();
        _picture = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        return true;
    }

    // One rectangle's PNG, decoded by itself and copied row by row into its place.
    static unsafe bool Draw(byte[] frame, int at, int len, Rectangle where, BitmapData to)
    {
        using var png = new MemoryStream(frame, at, len, false);
        Bitmap part;
        try { part = new Bitmap(png); }
        catch (ArgumentException) { return false; }
        using (part)
        {
            if (part.Width != where.Width || part.Height != where.Height) return false;
            var from = part.LockBits(new Rectangle(Point.Empty, where.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte* into = (byte*)to.Scan0 + (long)where.Y * to.Stride + where.X * 4L;
                for (int y = 0; y < where.Height; y++)
                    Buffer.MemoryCopy((byte*)from.Scan0 + (long)y * from.Stride, into + (long)y * to.Stride, where.Width * 4L, where.Width * 4L);
            }
            finally { part.UnlockBits(from); }
        }
        return true;
    }

    int Video(ReadOnlySpan<byte> picture, int width, int height, bool key)
    {
        if (CannotDecode || !Sized(width, height, key)) return -1;
        switch (Mf.DecodeH264(picture, width, height, key, _picture!, out string why))
        {
            case Mf.Decoded.Drawn: return 1;
            case Mf.Decoded.NoDecoder:
                CannotDecode = true;
                DiagLog.Write("The remote screen's video cannot be shown: " + why);
                return -1;
            default: return -1;
        }
    }

    // The colour shown at a point of the picture; none outside it.
    public Color At(int x, int y)
    {
        lock (_gate)
            return _picture is null || x < 0 || y < 0 || x >= _picture.Width || y >= _picture.Height ? Color.Empty : _picture.GetPixel(x, y);
    }

    // The picture as big as fits into an area of a window, its shape kept; nothing while there is none.
    public void Draw(Graphics g, Rectangle into)
    {
        lock (_gate)
        {
            if (_picture is null) return;
            float scale = Math.Min((float)into.Width / _picture.Width, (float)into.Height / _picture.Height);
            int w = (int)(_picture.Width * scale), h = (int)(_picture.Height * scale);
            g.DrawImage(_picture, into.X + (into.Width - w) / 2, into.Y + (into.Height - h) / 2, w, h);
        }
    }

    // The host's side: a screen as one still picture, whole, in strips of 64 rows, each a PNG.
    public static unsafe byte[] Still(Frame f)
    {
        if (f.Width is <= 0 or > ushort.MaxValue || f.Height is <= 0 or > ushort.MaxValue || f.Pixels.Length < (long)f.Width * f.Height * 4)
            throw new ArgumentException("A screen of " + f.Width + " by " + f.Height + " cannot be sent as a picture.");
        int strips = (f.Height + StripRows - 1) / StripRows;
        var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((byte)1); w.Write((ushort)f.Width); w.Write((ushort)f.Height); w.Write((byte)1); w.Write((ushort)strips);
        // Three bytes a pixel, because the frame's fourth is unused, and a PNG need not carry it.
        using var full = new Bitmap(f.Width, StripRows, PixelFormat.Format24bppRgb);
        fixed (byte* px = f.Pixels)
            for (int i = 0; i < strips; i++)
            {
                int top = i * StripRows, rows = Math.Min(StripRows, f.Height - top);
                using var last = rows < StripRows ? new Bitmap(f.Width, rows, PixelFormat.Format24bppRgb) : null;
                var strip = last ?? full;
                var to = strip.LockBits(new Rectangle(0, 0, f.Width, rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    for (int y = 0; y < rows; y++)
                    {
                        byte* s = px + (long)(top + y) * f.Width * 4, d = (byte*)to.Scan0 + (long)y * to.Stride;
                        for (int x = 0; x < f.Width; x++, s += 4, d += 3) { d[0] = s[0]; d[1] = s[1]; d[2] = s[2]; }
                    }
                }
                finally { strip.UnlockBits(to); }
                w.Write((ushort)0); w.Write((ushort)top); w.Write((ushort)f.Width); w.Write((ushort)rows);
                // The PNG's length is known once it is written, so it is written after.
                long lengthAt = ms.Position;
                w.Write(0);
                w.Flush();
                strip.Save(ms, ImageFormat.Png);
                long end = ms.Position;
                ms.Position = lengthAt;
                w.Write((int)(end - lengthAt - 4));
                w.Flush();
                ms.Position = end;
            }
        return ms.ToArray();
    }

    static int U16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _picture?.Dispose();
            _picture = null;
        }
    }
}
