using System.Runtime.InteropServices;

namespace ValdaLia;

// What the host does to this PC for its controller: keys pressed as if on its own keyboard, and
// following the desktop that takes input, which Windows changes for the sign-in and UAC screens.
internal static partial class Native
{
    // A key as the controller sends it: Windows' virtual key, the keyboard's scan code, whether it
    // is let go, and whether it is an extended key (the arrows beside the letters, right Ctrl...).
    public readonly record struct Key(ushort Vk, ushort Scan, bool Up, bool Extended);

    // A key as the controller's window gets it, from WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN or
    // WM_SYSKEYUP (the scan code in bits 16-23 of lParam, extended in bit 24); null for any other message.
    public static Key? KeyOf(int msg, nint wParam, nint lParam) => msg is 0x100 or 0x101 or 0x104 or 0x105
        ? new Key((ushort)wParam, (ushort)((lParam >> 16) & 0xFF), (msg & 1) != 0, (lParam & 0x1000000) != 0) : null;

    // The tests' seam: while set, keys go to it instead of the system, unless it answers false.
    public static volatile Func<ushort, ushort, bool, bool, bool>? KeySink;

    public static void Send(Key k)
    {
        var sink = KeySink;
        if (sink is not null && sink(k.Vk, k.Scan, k.Up, k.Extended)) return;
        // Keys reach only the desktop the thread is on, which may not be the one shown.
        if (FollowInputDesktop) FollowInputDesktopNow();
        Inject(k);
    }

    static volatile bool _follow;
    // Whether capture and keys follow the input desktop onto the sign-in and UAC screens, which
    // only a host running as the service may open. There are no such desktops off Windows.
    public static bool FollowInputDesktop { get => _follow; set => _follow = value && OperatingSystem.IsWindows(); }

    // The desktop this thread was moved to, kept open while the thread is on it.
    [ThreadStatic] static nint _desktop;

    // Moves the calling thread to the input desktop when that is not the one it is on. A thread
    // that may not (it has windows, or no right to that desktop) stays where it is.
    public static void FollowInputDesktopNow()
    {
        if (!OperatingSystem.IsWindows()) return;
        nint input = OpenInputDesktop(0, false, GenericAll);
        if (input == 0) return;
        if (Name(input) == Name(GetThreadDesktop(GetCurrentThreadId())) || !SetThreadDesktop(input))
        {
            CloseDesktop(input);
            return;
        }
        if (_desktop != 0) CloseDesktop(_desktop);
        _desktop = input;
    }

    static unsafe string? Name(nint desktop)
    {
        const int UoiName = 2;
        char* name = stackalloc char[256];
        return GetUserObjectInformation(desktop, UoiName, name, 256 * sizeof(char), out _) ? new string(name) : null;
    }

    const uint GenericAll = 0x10000000;

    [DllImport("user32.dll")]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll")]
    static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll")]
    static extern nint GetThreadDesktop(uint threadId);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW")]
    static extern unsafe bool GetUserObjectInformation(nint handle, int index, void* info, int length, out int needed);
}
