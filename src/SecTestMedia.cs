using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValdaLia;

// Tests of the server's media handling: what NVDA is allowed to say and how often, the
// wake-a-computer list, and the displayed-picture decode.
static class SecTestMedia {
  /// <summary>
  /// Each test returns null on a pass or a message on a failure. The ?? chain stops at the first
  /// failure, so later tests run only if every earlier one passed.
  /// </summary>
  internal static string? Run() =>
    RemoteSpeech() ?? TestSwitches() ?? ControllerDll() ?? WakeCards() ?? H264Sizes() ?? StillPictures();

  static string? RemoteSpeech() {
    string big = new string('a', 1_000_000);
    string cut = Speech.Clean(big, 1000);
    if (cut.Length != 1000)
      return "a million-character line was not cut to " + 1000 + " (got " + cut.Length + ")";
    // The input mixes direction overrides and isolates, a bell, NEL and CR LF. Only the plain
    // letters may survive, which joins "PC" and "x".
    string junk = Speech.Clean("Back on \u202Ethis PC\a\u200F\u2066x\u0085\r\n", 1000);
    if (junk != "Back on this PCx") return "control or direction characters were not removed: " + Escape(junk);
    // The double space, the tab, the accented letter, the CJK characters and the emoji are all
    // ordinary screen-reader text and must pass through unchanged.
    foreach (string ok in new[] { "Hello world", "Notepad  edit  blank", "café 你好 😀", "tab\there", "1 of 3, heading level 2" })
      if (Speech.Clean(ok, 1000) != ok) return "normal NVDA text was changed: " + Escape(ok);
    // The emoji is a surrogate pair. A limit of 3 falls between its halves, so the whole pair must
    // go and leave "ab".
    if (Speech.Clean("ab😀", 3) != "ab") return "a cut left half of a two-part character";
    if (Speech.Clean(new string('b', 5000), 2000).Length != 2000) return "braille was not cut";
    const long T0 = 1_000_000_000_000;
    // 200 lines from one message should become 50. The first 49 stay as they are and the rest are
    // joined into the 50th, which is still held to 1000 characters.
    var burst = Speech.PrepareRemote([.. Enumerable.Range(0, 200).Select(i => "line " + i)], T0, out bool dropped);
    if (dropped || burst.Count != 50 || burst.Any(l => l.Length > 1000))
      return "a 200-line message gave " + burst.Count + " lines (dropped " + dropped + ")";
    if (burst[0] != "line 0" || burst[48] != "line 48" || !burst[49].StartsWith("line 49 line 50 "))
      return "a 200-line message was not kept in order with the rest joined";
    // The flood limit counts lines over time, so each group gets a timestamp 10 seconds past the
    // last one. That keeps earlier groups from counting against it.
    long t = T0 + 10_000;                          // well clear of the first group, so the flood count starts at zero
    var lines = Enumerable.Range(0, 30).Select(i => "item " + i).ToArray();
    var prepared = Speech.PrepareRemote(lines, t, out dropped);
    if (dropped || !prepared.SequenceEqual(lines)) return "a normal burst of 30 lines did not come through unchanged";
    t += 10_000;                                   // and well clear of that group too, before the flood
    // Forty 10-line messages arrive 10 ms apart, 400 lines in 0.4 s. The limit must let 100 lines
    // through alone and 20 as joined lines, and drop 10 whole messages.
    int spoke = 0, joined = 0, droppedMessages = 0;
    for (int i = 0; i < 40; i++) {
      var got = Speech.PrepareRemote([.. Enumerable.Range(0, 10).Select(j => "flood " + i + "." + j)], t + i * 10L, out bool d);
      if (d) droppedMessages++;
      // A flood line holds one space ("flood i.j"), so splitting on spaces gives more than two
      // parts only for a joined line.
      foreach (string l in got) if (l.Contains(' ') && l.Split(' ').Length > 2) joined++; else spoke++;
    }
    if (spoke != 100 || joined != 20 || droppedMessages != 10)
      return "the flood limit let through " + spoke + " lines and " + joined + " joined lines, dropping " + droppedMessages + " messages";
    // 1.5 s after the flood started, speech must flow again.
    var again = Speech.PrepareRemote(["after a second"], t + 1500, out bool droppedAfter);
    if (again.Count != 1 || droppedAfter) return "speech did not come back a second after a flood";
    // Cost per line on a normal stream, measured so a grossly slow regression shows up in the log. The budget is
    // deliberately generous, since a busy machine takes many times the measured cost.
    var sample = Enumerable.Range(0, 20).Select(i => "Typical NVDA line number " + i + ", button, Save").ToArray();   // built once - it is input, not the work being measured
    var clock = Stopwatch.StartNew();
    int timedLines = 0;
    // Each pass moves 1000 ms on, so the limit never trips and every one of the 40,000 lines is
    // timed.
    for (int i = 0; i < 2000; i++) timedLines += Speech.PrepareRemote(sample, t + 100_000 + i * 1000L, out _).Count;
    clock.Stop();
    // Milliseconds times 1000 over the line count gives microseconds per line. For example, 80 ms
    // over 40,000 lines gives 2 microseconds.
    double perLine = clock.Elapsed.TotalMilliseconds * 1000 / timedLines;
    // The timing file is only for the log, so a write failure must not fail the test.
    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "melvofen-securitytest-media-timing.txt"),
      "remote NVDA line prepared in " + perLine.ToString("0.000") + " microseconds on average over " + timedLines + " lines" + Environment.NewLine); } catch { }
    if (perLine > 100) return "preparing a remote NVDA line took " + perLine + " microseconds";
    return null;
  }

  static string? TestSwitches() {
    // MELVOFEN_SPEECH_LOG must not be written by an elevated copy, and must still be written by an ordinary test copy.
    string log = Path.Combine(Path.GetTempPath(), "melvofen-sectest-speechlog-" + Environment.ProcessId + ".txt");
    string? old = Environment.GetEnvironmentVariable("MELVOFEN_SPEECH_LOG");
    try {
      File.Delete(log);
      Environment.SetEnvironmentVariable("MELVOFEN_SPEECH_LOG", log);
      // The log setting is read when it is reloaded, so each change to PrivilegedForTest is
      // followed by ReloadTestLogForTest.
      Speech.PrivilegedForTest = true;                               // claim elevation; a real one cannot be arranged here
      Speech.ReloadTestLogForTest();
      Speech.Speak("elevated test line");
      Speech.Remote(["elevated remote line"]);
      Speech.Braille("elevated braille");
      // All three output paths have been tried while claiming elevation, and none of them may
      // create the file.
      if (File.Exists(log)) return "an elevated copy wrote to MELVOFEN_SPEECH_LOG";
      Speech.PrivilegedForTest = false;
      Speech.ReloadTestLogForTest();
      Speech.Remote(["ordinary remote line"]);
      if (!File.Exists(log) || !File.ReadAllText(log).Contains("ordinary remote line")) return "an ordinary test copy no longer wrote to MELVOFEN_SPEECH_LOG";
      return null;
    } finally {
      Environment.SetEnvironmentVariable("MELVOFEN_SPEECH_LOG", old);
      Speech.PrivilegedForTest = null;
      Speech.ReloadTestLogForTest();
      try { File.Delete(log); } catch { }
    }
  }

  static string? ControllerDll() {
    bool arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    string name = "nvdaControllerClient" + (arm ? "Arm64" : "64") + ".dll";
    string good = arm ? "c7f83cb2e23aad0df0ac1176e317069c6e7af26edc2494c6ad24c2ec10d81a40" : "796b9342eff8ab3f99a9c551ca0d615ab7de4944f99a69ce055f93a3abeaf377";

    // First: a file in a folder of its own, holding the right name but the wrong bytes. It must be refused.
    string dir = Path.Combine(Path.GetTempPath(), "melvofen-sectest-dll-" + Environment.ProcessId);
    try {
      Directory.CreateDirectory(dir);
      string squat = Path.Combine(dir, name);
      // The bytes start with the "MZ" mark of an executable, so the file is refused on its content
      // and not on its form.
      File.WriteAllBytes(squat, new byte[] { (byte)'M', (byte)'Z', 1, 2, 3, 4, 5, 6, 7, 8 });
      using var refused = Speech.OpenTrustedController(squat, good, out string why);
      if (refused != null) return "a planted controller DLL with the right name was accepted";
    } finally { try { Directory.Delete(dir, true); } catch { } }

    // Second: the DLL this build actually ships. It must be where the loader will find it, must pass, must load
    // with its speakText, and must not be writable while it is held open.
    const string searchDirsKey = "NATIVE_DLL_SEARCH_DIRECTORIES";
    string? located = null, dirs = AppContext.GetData(searchDirsKey) as string;
    // The runtime's native search folders come as one string separated by the path separator.
    // Relative entries are skipped, because they would resolve against the current folder.
    if (dirs != null) foreach (string d in dirs.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
      if (Path.IsPathFullyQualified(d) && File.Exists(Path.Combine(d, name))) { located = Path.Combine(d, name); break; }
    if (located == null) return "the shipped controller DLL is not in any native library folder (" + AppContext.GetData(searchDirsKey) + ")";
    using var open = Speech.OpenTrustedController(located, good, out string reason);
    if (open == null) return "the shipped controller DLL was refused: " + reason;
    // The load is tried while the trust check still holds the file open, so that holding it does
    // not block the loader.
    if (!NativeLibrary.TryLoad(located, out nint lib)) return "the shipped controller DLL would not load while held open";
    if (!NativeLibrary.TryGetExport(lib, "nvdaController_speakText", out _)) return "the shipped controller DLL has no speakText";
    // A loaded DLL is kept from writing by itself, so it is freed before the trust check's hold is tried.
    NativeLibrary.Free(lib);
    // Opening for writing while the file is held must fail with one of these two exceptions. If
    // the open succeeds, the file could be swapped after it was checked.
    try { using var held = new FileStream(located, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
      return "the controller DLL could be opened for writing while held"; } catch (IOException) { } catch (UnauthorizedAccessException) { }
    return null;
  }

  static string? WakeCards() {
    // The wake list is a setting a remote device can write, so every line from it is checked before a packet is
    // sent. This feeds the parser a long list on public networks, and a few private and shared networks.
    var many = Wake.Parse(string.Join("\n", Enumerable.Range(0, 200).Select(i => "0A1B2C3D" + (i & 255).ToString("X2") + "5F 8.8." + (i & 255) + ".1/30")));
    if (many.Count > 8) return "200 card lines gave " + many.Count + " cards";
    if (many.Any(c => c.Item2 != null)) return "a public network got a directed broadcast: " + many.First(c => c.Item2 != null).Item2;
    // The networks are a /24, a /16, one in the 100.64 shared range and a /8. The shared range
    // must get no directed broadcast.
    var nets  = Wake.Parse("0A1B2C3D4E5F 192.168.1.20/24\n0A1B2C3D4E60 172.20.0.5/16\n0A1B2C3D4E61 100.64.1.2/24\n0A1B2C3D4E62 10.1.2.3/8");
    if (nets.Count != 4 || nets[0].Item2?.ToString() != "192.168.1.255" || nets[1].Item2?.ToString() != "172.20.255.255"
        || nets[2].Item2 != null || nets[3].Item2?.ToString() != "10.255.255.255")
      return "wake broadcasts: " + string.Join(", ", nets.Select(c => c.Item2?.ToString() ?? "none"));
    return null;
  }

  // The buffer a decoded NV12 picture must fill: pitches and row counts that fit, and ones that must be refused.
  static string? H264Sizes() {
    int w = 1920, h = 1080;
    // For NV12, full-size luma plus half-size chroma gives 1920 * 1080 * 3 / 2 = 3,110,400 bytes.
    long need = (long)w * h * 3 / 2;                                              // a tightly packed 1920x1080 picture
    if (!Mf.Nv12Fits(need, w, h, w, h)) return "a picture that fits was refused";
    // A decoder may pad the picture to 2048 x 1088, which needs 2048 * 1088 * 3 / 2 = 3,342,336
    // bytes. That is accepted for a 1920 x 1080 picture.
    if (!Mf.Nv12Fits(3_342_336, 2048, 1088, w, h)) return "a padded picture that fits was refused";
    if (Mf.Nv12Fits(need - 1, w, h, w, h)) return "a buffer one byte short was taken";
    if (Mf.Nv12Fits(need * 100, 0, h, w, h)) return "a pitch of 0 was taken";
    if (Mf.Nv12Fits(need * 100, -w, h, w, h)) return "a negative pitch was taken";
    if (Mf.Nv12Fits(need * 100, 1280, h, w, h)) return "a pitch under the width was taken";
    if (Mf.Nv12Fits(need * 100, w, 720, w, h)) return "more rows read than the buffer has were taken";
    // A pitch near int.MaxValue times 65,535 rows overflows 32-bit arithmetic, so the size sum has
    // to stay correct at that scale.
    if (Mf.Nv12Fits(int.MaxValue, int.MaxValue, ushort.MaxValue, w, h)) return "a huge pitch overflowed the check";
    // Taken at face value, 1081 rows need 1920 * 1081 * 1.5 = 3,113,280 bytes. That much must be
    // refused, because rounding the odd count up needs 1920 * (1081 + 541) = 3,114,240.
    if (Mf.Nv12Fits(3_113_280, w, h + 1, w, h)) return "an odd row count was not rounded up";
    return null;
  }

  // A still picture over the compressed-size cap is refused, and a change to a whole 8K picture is decoded without
  // raising private memory by more than 100 MB.
  static string? StillPictures() {
    // 2^25 + 1 is one byte over 32 MB.
    const int Huge = (1 << 25) + 1;
    // The header is 20 bytes: a byte, two ushort sizes, a flag byte, a ushort count, four ushorts
    // for the rectangle and an int length.
    var big = new byte[20 + Huge];                                // one rectangle claiming a byte over 32 MB
    using (var w = new BinaryWriter(new MemoryStream(big))) {
      w.Write((byte)1); w.Write((ushort)8192); w.Write((ushort)8192); w.Write((byte)1);
      w.Write((ushort)1); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)8192); w.Write((ushort)8192); w.Write(Huge);
    }
    using (var c = new VideoCanvas())
      try { c.Apply(big, 0); return "an update over the compressed-size cap was taken"; } catch (InvalidDataException e) when (e.Message.Contains("too big")) { }
    byte[] strip;
    using (var bmp = new Bitmap(8192, 64, PixelFormat.Format32bppRgb)) {
      using var png = new MemoryStream();
      using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
      bmp.Save(png, ImageFormat.Png);
      strip = png.ToArray();
    }
    using var canvas = new VideoCanvas();
    // 8192 rows in strips of 64 make 128 rectangles.
    if (canvas.Apply(EightK(true), 0) != 128) return "a whole 8K picture was not applied";
    var changed = EightK(false);                                  // the same strips again, as a change to the picture
    // Collecting first keeps garbage from the strip encoding and the first apply out of the
    // baseline.
    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
    using var me = Process.GetCurrentProcess(); me.Refresh();
    long baseline = me.PrivateMemorySize64, peak = baseline;
    bool done = false;
    // The sampler polls every 2 ms so that a short peak during the decode is caught. done is read
    // and written through Volatile so that the loop sees the stop.
    var sampler = new Thread(() => { using var mine = Process.GetCurrentProcess(); while (!Volatile.Read(ref done)) { mine.Refresh(); peak = Math.Max(peak, mine.PrivateMemorySize64); Thread.Sleep(2); } })
      { IsBackground = true };
    sampler.Start();
    int n;
    try { n = canvas.Apply(changed, 0); }
    finally { Volatile.Write(ref done, true); sampler.Join(); }
    if (n != 128) return "a change to an 8K picture was not applied";
    // One point inside the picture must hold the colour the strips were filled with.
    if (canvas.At(10, 8000).ToArgb() != Color.SteelBlue.ToArgb()) return "the 8K picture was not drawn";
    long grew = peak - baseline;
    if (grew > 100L * 1024 * 1024) return "a still-picture update raised memory by " + (grew >> 20) + " MB";
    return null;

    // One strip's PNG, encoded once and reused for all 128 strips of the 8K picture; the flag marks the update
    // as the whole picture.
    byte[] EightK(bool whole) {
      using var ms = new MemoryStream();
      using (var w = new BinaryWriter(ms)) {
        w.Write((byte)1); w.Write((ushort)8192); w.Write((ushort)8192); w.Write((byte)(whole ? 1 : 0));
        w.Write((ushort)128);
        // Strip i covers rows i * 64 to i * 64 + 63 across the full 8192-pixel width.
        for (int i = 0; i < 128; i++) {
          w.Write((ushort)0); w.Write((ushort)(i * 64)); w.Write((ushort)8192); w.Write((ushort)64);
          w.Write(strip.Length); w.Write(strip);
        }
        w.Flush(); return ms.ToArray();
      }
    }
  }

  static string Escape(string s) => string.Concat(s.Select(c => c is >= (char)32 and <= (char)126 ? c.ToString() : "\\u" + ((int)c).ToString("X4")));
}
