using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ValdaLia;

/// <summary>
/// Connects, opens the screen, sends files both ways and loads the history menu over and over, and watches
/// what the operating system is counting for this process while it does — the things a check made five times
/// cannot show. Windows, dialogs, pens, bitmaps, shaders and the like are numbers it only hands out so many of:
/// a program that forgets to let one of them go looks fine for a while and then stops being able to draw a
/// window at all, and it is not something you can notice from the outside meanwhile.
/// </summary>
internal static class SoakTest
{
    private const int Port = 48200;
    private const string Password = "soak-pass";
    private const string ListenPassword = "soak-listen";
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "melvofen-soak");

    [DllImport("user32.dll")]
    private static extern int GetGuiResources(nint process, int flags);

    /// <summary>The numbers that say how much a run has piled up, taken once a round.</summary>
    private readonly record struct Sample(
        int Round,          // which round those were taken after
        long Managed,       // bytes actually held by the runtime's collector
        long Private,       // bytes this program has committed, including its own windows and buffers
        int Handles,        // kernel objects
        int Gdi,            // the operating system's drawing handles — a small fixed supply
        int User,           // the window system's — a small fixed supply too
        int Threads);       // threads this program started (the runtime's own are left out so they do not move)

    public static int Run(int minutes)
    {
        // The delay is turned off so the many logins do not slow the rounds, and the lock flag is
        // cleared before connecting.
        Host.WrongPasswordDelayMs = 0;
        Host.TestLocked = false;
        Names.TestPipes = "Soak";
        // Leftovers from an earlier run are removed so staged and downloaded files from before do
        // not take part in this run.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        FileChannel.StagingOverride = Path.Combine(Root, "stage");
        FileChannel.DownloadsOverride = Path.Combine(Root, "downloads");

        var lines = new List<string>();
        void Say(string s) { lines.Add(s); Console.WriteLine(s); }

        var file = Path.Combine(Root, "src", "up.bin");
        var back = Path.Combine(Root, "src", "down.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var body = new byte[256 * 1024];
        // A fixed seed gives the same 256 KB content on every run, so each round moves identical
        // bytes.
        new Random(5).NextBytes(body);
        File.WriteAllBytes(file, body);
        File.WriteAllBytes(back, body);

        using var main = new MenuStrip();
        var history = new ToolStripMenuItem("History");
        history.DropDownItems.Add(new ToolStripMenuItem("placeholder"));
        main.Items.Add(history);
        Menus.Attach(main);

        var samples = new List<Sample>();
        var failures = 0;
        using var host = new Host(Port, Password, ListenPassword, _ => { });
        Thread.Sleep(500);

        var clock = Stopwatch.StartNew();
        int round = 0;
        // At least 12 rounds run however short the time given, so the comparisons below, which
        // start from round 5 and the middle round, have samples apart to compare.
        while (clock.Elapsed.TotalMinutes < minutes || round < 12)
        {
            round++;
            var error = Round(host, file, back, history);
            if (error != null) { failures++; Say($"round {round}: {error}"); }
            var s = Measure(round);
            samples.Add(s);
            if (round % 5 == 0 || round <= 3)
                Say($"round {round}: managed {s.Managed >> 20} MB, private {s.Private >> 20} MB, " +
                    $"handles {s.Handles}, GDI {s.Gdi}, USER {s.User}, threads {s.Threads}");
        }

        // A run is fine when its counts have stopped relative to where it was — growing a little and then
        // holding is normal, the same way the first thousand iterations of a loop fill a cache that then stays
        // the same size. So the test is the difference between two points far enough apart to tell, not a
        // comparison against where it started.
        var early = samples[Math.Min(4, samples.Count - 1)];
        var end = samples[^1];
        // With 40 rounds this is round 21, and the second-half checks hold the run to a tighter
        // allowance from there on.
        var middle = samples[samples.Count / 2];   // long enough for things to have settled but not too long yet
        Say("");
        Say(Compare("handles", early, early.Handles, end.Handles, 60));
        Say(Compare("handles, second half", middle, middle.Handles, end.Handles, 30));
        Say(Compare("GDI objects", early, early.Gdi, end.Gdi, 10));
        Say(Compare("USER objects", early, early.User, end.User, 10));
        Say(Compare("threads of its own", early, early.Threads, end.Threads, 8));
        // Shifting by 20 gives whole megabytes, so 9,437,184 bytes reads as 9 MB and the
        // allowances are in the same unit.
        Say(Compare("managed memory", early, early.Managed >> 20, end.Managed >> 20, 8, " MB"));
        Say(Compare("managed memory, second half", middle, middle.Managed >> 20, end.Managed >> 20, 4, " MB"));
        // Private memory is what the operating system committed on this program's behalf — it only goes up when
        // it has to and does not come back down just because a collection ran, so it gets a wider allowance than
        // the managed heap; what it can still show is a window or a buffer that is never released.
        Say(Compare("private memory", early, early.Private >> 20, end.Private >> 20, 40, " MB"));

        var report = (failures == 0 ? "ALL PASSED" : failures + " FAILED") + $", {round} rounds in " +
            $"{clock.Elapsed.TotalMinutes:0.0} minutes" + Environment.NewLine + string.Join(Environment.NewLine, lines);
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "melvofen-soaktest.txt"), report);
        // Clearing out the folder is best effort, and the report is written outside it so it
        // survives.
        try { Directory.Delete(Root, true); } catch { }
        return failures == 0 ? 0 : 1;

        // Whether a count moved more than the line it is held to, from where it was near the start of
        // the run to where it ended — not from the first sample, which is taken while
        // a connection is still coming up and everything is still warming.
        string Compare(string what, Sample start, long before, long after, long allowed, string unit = "")
        {
            var bad = after - before > allowed;
            // Each allowance that is exceeded counts as a failure next to the rounds that failed,
            // so the exit code is 1 if either kind occurred.
            if (bad) failures++;
            return $"{(bad ? "FAIL  " : "ok    ")}{what}: {before}{unit} after round {start.Round}, {after}{unit} after round {end.Round} (allowed growth {allowed}{unit})";
        }
    }

    /// <summary>Connects the two connections, sends files both ways, watches the screen, and refills the
    /// history menu a few times — the same things a person would do over an evening.</summary>
    private static string? Round(Host host, string up, string down, ToolStripMenuItem history)
    {
        var here = new Player("-", _ => { });
        var there = new Player("-", _ => { });
        try
        {
            // Two connections are made with different passwords, one per password the host was
            // started with.
            using var ctrl = Client.Connect("127.0.0.1", Port, Password, here, _ => { });
            using var listener = Client.Connect("127.0.0.1", Port, ListenPassword, there, _ => { });
            string[]? atHost = null, atClient = null;
            void OnHostFiles(string[] p) => atHost = p;
            void OnClientFiles(string[] p) => atClient = p;
            host.ClipboardFilesReceived += OnHostFiles;
            ctrl.ClipboardFilesReceived += OnClientFiles;
            try
            {
                if (!Wait(() => ctrl.Files != null && host.ControllerFiles != null, 10000)) return "the file connection never opened";
                ctrl.Files!.SendFiles(new[] { up }, true);
                if (!Wait(() => atHost != null, 20000)) return "a file sent to the host never arrived";
                // Must be called before the host sends, so the client treats the incoming files as
                // clipboard files and raises the event waited on below.
                ctrl.Files!.ExpectClipboard();
                host.ControllerFiles!.SendFiles(new[] { down }, true);
                if (!Wait(() => atClient != null, 20000)) return "a file sent from the host never arrived";
            }
            finally
            {
                // Handlers are removed whatever happens, so the host does not keep a reference to
                // this round's closures and show up as growth in later rounds.
                host.ClipboardFilesReceived -= OnHostFiles;
                ctrl.ClipboardFilesReceived -= OnClientFiles;
            }

            using (var watch = ctrl.WatchScreen())
            {
                if (watch == null) return "the screen could not be watched";
                if (!Wait(() => watch.Pictures > 0, 10000)) return "no picture of the screen came";
                Thread.Sleep(2000);
            }

            for (int i = 0; i < 20; i++)
            {
                // The old items are disposed, not only removed, because each menu item holds
                // window-system objects that the USER count would otherwise show piling up.
                Menus.ClearAndDispose(history.DropDownItems);
                for (int j = 0; j < 100; j++) history.DropDownItems.Add(new MenuStatus($"line {j}").Item);
            }
            return null;
        }
        catch (Exception exc) { return exc.GetType().Name + ": " + exc.Message; }
        finally
        {
            here.Dispose(); there.Dispose();
            // Without this pause the next round's samples could still include the closing work of
            // this one.
            Thread.Sleep(1500);   // let each client's own acknowledgements of the last message reach the host
        }
    }

    private static bool Wait(Func<bool> done, int ms)
    {
        // Polls every 25 ms up to the budget, then checks once more, so a condition that turns
        // true during the last sleep still counts; 10000 ms gives at most 400 polls.
        for (int t = 0; t < ms / 25 && !done(); t++) Thread.Sleep(25);
        return done();
    }

    private static Sample Measure(int round)
    {
        // The managed heap is only what is still reachable right now, so a collection is run first — what
        // this is measuring for is anything kept hold of across rounds, and those
        // are the bytes that are left after the rest have been let go.
        GC.Collect();
        // Objects with finalizers survive the first collection and are only freed by the second
        // one, after their finalizers have run.
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.GetTotalMemory(true);
        var managed = GC.GetGCMemoryInfo().HeapSizeBytes;   // what the runtime is actually holding right now
        using var proc = Process.GetCurrentProcess();
        return new Sample(round, managed,
            proc.PrivateMemorySize64, proc.HandleCount,
            GetGuiResources(proc.Handle, 0), GetGuiResources(proc.Handle, 1),
            proc.Threads.Count - System.Threading.ThreadPool.ThreadCount);
    }
}
