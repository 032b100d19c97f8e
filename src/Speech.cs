using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ValdaLia;

// What Melvofen says goes to the NVDA running on this PC, through NVDA's controller DLL shipped
// beside the exe: its own messages, the lines the remote PC's NVDA spoke, and braille. The DLL is
// used only when its bytes are the ones NVDA publishes, checked while it is held open so it cannot
// be swapped between the check and the load. With MELVOFEN_SPEECH_LOG set, a test copy also writes
// every line it says to that file; an elevated copy never does.
internal static class Speech
{
    public const int MaxLine = 1000;
    public const int MaxBraille = 2000;
    // A message from the remote PC gives at most this many lines of its own; the rest are joined.
    const int MaxLinesAtOnce = 50;
    // Lines a second that are said as they came, then joined ones, past which whole messages go.
    const int OwnLinesASecond = 100;
    const int LinesASecond = 120;

    static readonly string DllName = "nvdaControllerClient" + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "Arm64" : "64") + ".dll";
    static readonly string DllSha256 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
        ? "c7f83cb2e23aad0df0ac1176e317069c6e7af26edc2494c6ad24c2ec10d81a40"
        : "796b9342eff8ab3f99a9c551ca0d615ab7de4944f99a69ce055f93a3abeaf377";

    static readonly object Gate = new();
    static readonly Queue<long> Said = new();
    static bool _tried;
    static IDisposable? _held;
    static unsafe delegate* unmanaged<char*, int> _speakText, _brailleMessage;
    static unsafe delegate* unmanaged<int> _cancelSpeech;
    static unsafe delegate* unmanaged<char*, int, int, int, int> _speakSsml;

    // Null: ask the system whether this copy is elevated.
    internal static bool? PrivilegedForTest;
    static string? _testLog = TestLog();

    static string? TestLog() =>
        (PrivilegedForTest ?? Environment.IsPrivilegedProcess) ? null : Environment.GetEnvironmentVariable("MELVOFEN_SPEECH_LOG");

    internal static void ReloadTestLogForTest() => _testLog = TestLog();

    // Loads NVDA's controller DLL once; without it, nothing is said but the test log.
    public static void Init()
    {
        lock (Gate)
        {
            if (_tried) return;
            _tried = true;
            var path = Path.Combine(AppContext.BaseDirectory, DllName);
            if (!File.Exists(path)) return;
            var held = OpenTrustedController(path, DllSha256, out var why);
            if (held == null) { DiagLog.Write("speech: " + why); return; }
            if (!NativeLibrary.TryLoad(path, out var lib)) { held.Dispose(); DiagLog.Write("speech: " + DllName + " would not load"); return; }
            unsafe
            {
                if (NativeLibrary.TryGetExport(lib, "nvdaController_speakText", out var speak))
                    _speakText = (delegate* unmanaged<char*, int>)speak;
                if (NativeLibrary.TryGetExport(lib, "nvdaController_brailleMessage", out var braille))
                    _brailleMessage = (delegate* unmanaged<char*, int>)braille;
                if (NativeLibrary.TryGetExport(lib, "nvdaController_speakSsml", out var ssml))
                {
                    _speakSsml = (delegate* unmanaged<char*, int, int, int, int>)ssml;
                    // The remote PC's pitched and spelled speech keeps its pitch and its spelling:
                    // symbols as NVDA is set, normal priority, without waiting.
                    NvdaEvent.RemoteSsml = (markup, plain) =>
                    {
                        Log("remote NVDA: " + plain);
                        unsafe { fixed (char* p = markup) _speakSsml(p, -1, 0, 1); }
                    };
                }
                if (NativeLibrary.TryGetExport(lib, "nvdaController_cancelSpeech", out var cancel))
                {
                    _cancelSpeech = (delegate* unmanaged<int>)cancel;
                    // The remote PC's cut-offs cut off what this PC's NVDA is saying of it.
                    NvdaEvent.RemoteCancel = () => { unsafe { _cancelSpeech(); } };
                }
            }
            _held = held;
        }
    }

    // The file held open for reading, with writing and deleting shut out, when its SHA-256 is the
    // one given; otherwise null and why.
    public static IDisposable? OpenTrustedController(string path, string sha256, out string why)
    {
        FileStream? file = null;
        try
        {
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(SHA256.HashData(file));
            if (!hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                file.Dispose();
                why = Path.GetFileName(path) + " is not the one NVDA publishes";
                return null;
            }
            why = "";
            return file;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            file?.Dispose();
            why = Path.GetFileName(path) + " could not be read: " + e.Message;
            return null;
        }
    }

    // Text a screen reader can say as it is: no control characters but the tab, no direction
    // marks, and at most max characters, never cutting a two-part character in half.
    public static string Clean(string text, int max)
    {
        var sb = new StringBuilder(Math.Min(text.Length, max));
        foreach (var c in text)
        {
            if (sb.Length >= max) break;
            if ((char.IsControl(c) && c != '\t') || c is '\u200E' or '\u200F' or '\u061C' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069'))
                continue;
            sb.Append(c);
        }
        if (sb.Length >= max && sb.Length > 0 && char.IsHighSurrogate(sb[^1])) sb.Length--;
        return sb.ToString();
    }

    // The lines of one message from the remote PC as they are to be said at nowMs: each cleaned,
    // at most 50, the rest joined into the last; once 100 lines have been said within a second,
    // the message is joined into one line, and past 120 it is dropped whole.
    public static List<string> PrepareRemote(IReadOnlyList<string> lines, long nowMs, out bool dropped)
    {
        lock (Said)
        {
            while (Said.Count > 0 && nowMs - Said.Peek() >= 1000) Said.Dequeue();
            var output = new List<string>();
            dropped = Said.Count >= LinesASecond;
            if (dropped) return output;
            int own = Math.Max(0, Math.Min(MaxLinesAtOnce, OwnLinesASecond - Said.Count));
            if (lines.Count <= own)
                foreach (var l in lines) output.Add(Clean(l, MaxLine));
            else
            {
                for (int i = 0; i < own - 1; i++) output.Add(Clean(lines[i], MaxLine));
                output.Add(Clean(string.Join(" ", lines.Skip(Math.Max(0, own - 1))), MaxLine));
            }
            output.RemoveAll(l => l.Length == 0);
            foreach (var _ in output) Said.Enqueue(nowMs);
            return output;
        }
    }

    // Something Melvofen itself says; interrupting cuts off what NVDA is saying first.
    public static void Speak(string text, bool interrupt = false)
    {
        var line = Clean(text, MaxLine);
        Log("said: " + line);
        Init();
        unsafe
        {
            if (interrupt && _cancelSpeech != null) _cancelSpeech();
            Call(_speakText, line);
        }
    }

    // What the remote PC's NVDA said, within the flood limit.
    public static void Remote(IReadOnlyList<string> lines, bool interrupt = false)
    {
        var prepared = PrepareRemote(lines, Environment.TickCount64, out _);
        Init();
        unsafe { if (interrupt && _cancelSpeech != null) _cancelSpeech(); }
        foreach (var line in prepared)
        {
            Log("remote NVDA: " + line);
            unsafe { Call(_speakText, line); }
        }
    }

    public static void Braille(string text)
    {
        var line = Clean(text, MaxBraille);
        Log("braille: " + line);
        Init();
        unsafe { Call(_brailleMessage, line); }
    }

    static unsafe void Call(delegate* unmanaged<char*, int> f, string text)
    {
        if (f == null) return;
        fixed (char* p = text) f(p);
    }

    static void Log(string line)
    {
        var log = _testLog;
        if (log == null) return;
        try { lock (Gate) File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine); }
        catch { }
    }
}
