namespace ValdaLia;

// Files and the clipboard between the controller and the host, over a lane of their own.
internal sealed class FileChannel
{
    // The first answer on a lane: message 129, then one of these, then words for the user.
    public enum Status : byte
    {
        Ok = 0,
        NotReached = 1,
        TooMany = 2,
        Tunnel = 129,
    }
}
