namespace ValdaLia;

// Windows Media Foundation: the H.264 decoder the remote screen's video goes through, and what is
// checked before its pictures are read.
internal static partial class Mf
{
    // Whether a decoded NV12 picture of width by height can be read from a buffer of bufferBytes
    // laid out as rows of pitch bytes: a luma plane of rows rows, then a chroma plane of half as
    // many, an odd count rounded up. A decoder may pad both, never shrink them. Counted in long,
    // where even int's largest pitch times one and a half of its largest row count fits.
    public static bool Nv12Fits(long bufferBytes, int pitch, int rows, int width, int height)
    {
        if (width <= 0 || height <= 0 || pitch < width || rows < height) return false;
        return (long)pitch * (rows + (rows + 1L) / 2) <= bufferBytes;
    }
}
