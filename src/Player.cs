namespace ValdaLia;

// The sound output a connection plays into: the device it was given ("-" is the test's own
// device), and what it tells of itself.
internal sealed class Player : IDisposable
{
    readonly string _device;
    readonly Action<string> _status;

    public Player(string device, Action<string> status)
    {
        _device = device;
        _status = status;
    }

    public void Dispose() { }
}
