using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ValdaLia;

// Tests of controlling a running NVDA.
//   (no argument)                        - checks NvdaTrust's decisions about which nvda.exe to trust.
//   live speak [count] [gap in ms]       - speaks lines stamped with the time they were sent.
//   live latency [log]                   - reads a log of what the remote side received and reports how
//                                          long each of those stamped lines took to arrive.
static class SecTestNvda {
  internal static string? Run() {
    string[] all = Environment.GetCommandLineArgs();
    int i = Array.IndexOf(all, "live");
    // Everything after "live" is handed on as that mode's arguments.
    return i >= 0 ? Live(all[(i + 1)..]) : Trust();
  }

  static void Note(string s) {
    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "melvofen-nvdalive.txt"), DateTime.Now.ToString("HH:mm:ss.fff ") + s + Environment.NewLine); } catch { }
  }

  static string? Trust() {
    string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    // With never, only the location can grant trust. With always, the signature check is taken as
    // passed, so only the path rules can refuse.
    Func<string, bool> never = _ => false, always = _ => true;
    // Where nvda.exe sits and who signed it decide; a stray nvda.exe in Downloads is not NVDA.
    if (!NvdaTrust.TrustedNvdaPath(Path.Combine(pf, "NVDA", "nvda.exe"), never)) return "nvda.exe in Program Files, NVDA was not trusted";
    if (!NvdaTrust.TrustedNvdaPath(Path.Combine(pf86, "NVDA", "NVDA.EXE"), never)) return "nvda.exe in Program Files (x86), NVDA was not trusted";
    if (NvdaTrust.TrustedNvdaPath(@"C:\Users\Someone\Downloads\nvda.exe", never)) return "an unsigned nvda.exe in Downloads was trusted (the old check by name only)";
    // Only nvda.exe directly in the NVDA folder counts, not one in a folder below it.
    if (NvdaTrust.TrustedNvdaPath(Path.Combine(pf, "NVDA", "sub", "nvda.exe"), never)) return "an unsigned nvda.exe in a folder below Program Files, NVDA was trusted";
    // a path that climbs with .. must not, after resolving, pass as a trusted Program Files, NVDA path.
    if (NvdaTrust.TrustedNvdaPath(Path.Combine(pf, "NVDA", "..", "Evil", "nvda.exe"), never)) return "a path climbing out of Program Files, NVDA was trusted";
    // Even with a signature, only a file named nvda.exe is accepted.
    if (NvdaTrust.TrustedNvdaPath(Path.Combine(pf, "NVDA", "notepad.exe"), always)) return "a program not called nvda.exe was trusted";
    // a portable install is not under Program Files; what tells it from a planted file is the signature alone.
    if (!NvdaTrust.TrustedNvdaPath(@"D:\Portable\NVDA\nvda.exe", always)) return "a portable NVDA signed by NV Access was not trusted";
    // A bare name has no folder, so it could resolve anywhere.
    if (NvdaTrust.TrustedNvdaPath("nvda.exe", always)) return "a bare file name was trusted";
    var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    // Signatures of real files: a Microsoft-signed file is not signed by NV Access, and an installed NVDA is. Skipped where a file is missing.
    string notepad = Path.Combine(win, "notepad.exe");
    if (File.Exists(notepad) && NvdaTrust.SignedByNvAccess(notepad)) return "Notepad was taken for signed by NV Access";
    string installedNvda = Path.Combine(pf, "NVDA", "nvda.exe");
    if (File.Exists(installedNvda) && !NvdaTrust.SignedByNvAccess(installedNvda)) return "the installed NVDA's signature was not recognised as NV Access's";
    // And the whole decision against a real path: a nvda.exe sitting in the temp folder is not NVDA.
    string fake = Path.Combine(Path.GetTempPath(), "melvofen-sectest-nvda", "nvda.exe");
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(fake)!);
      File.WriteAllText(fake, "not a program");
      // This runs the real check from end to end with a real file that has no signature.
      if (NvdaTrust.IsTrustedNvda(fake)) return "a fake nvda.exe in the temp folder was trusted";
    } finally { try { Directory.Delete(Path.GetDirectoryName(fake)!, true); } catch { } }
    return null;
  }

  static string? Live(string[] args) {
    string mode = args.Length >= 1 ? args[0] : "speak";
    switch (mode) {
      case "speak":
        // By default this sends 20 lines 700 ms apart. A non-number throws.
        int count = args.Length > 1 ? int.Parse(args[1]) : 20, gap = args.Length > 2 ? int.Parse(args[2]) : 700;
        Speech.Init();
        for (int i = 0; i < count; i++) {
          // Each line carries its send time, so the receiving log can be matched against it later.
          Speech.Speak("melvofen latency " + DateTime.Now.ToString("HH:mm:ss.fff"));
          Thread.Sleep(gap);
        }
        // This gives the last line time to leave before the run ends.
        Thread.Sleep(500);
        Note("spoke " + count + " lines");
        return null;
      case "latency":
        if (args.Length <= 1) return Latency(Path.Combine(Path.GetTempPath(), "melvofen-testcontrol.txt"));
        return Latency(args[1]);
    }
    return "unknown live mode " + mode;
  }

  // Each log line that starts with the time it was written and holds what the remote NVDA received gives, for
  // every stamped line in it, the time from speaking to arriving.
  static string? Latency(string path) {
    var ms = new List<double>();
    foreach (string line in File.ReadAllLines(path)) {
      // A line counts only if it starts with "hh:mm:ss.fff" (12 characters and a space, hence at
      // least 13) and records remote NVDA speech.
      if (line.Length < 13 || !line.Contains("remote NVDA:") || !TimeSpan.TryParseExact(line.Substring(0, 12), @"hh\:mm\:ss\.fff", null, out TimeSpan heard)) continue;
      int at = 0;
      while ((at = line.IndexOf("melvofen latency ", at, StringComparison.Ordinal)) >= 0) {
        // 17 is the length of "melvofen latency ", so at now points at the 12-character send time.
        at += 17;
        // Times of day are compared, so a run across midnight gives negative values.
        if (at + 12 <= line.Length && TimeSpan.TryParseExact(line.Substring(at, 12), @"hh\:mm\:ss\.fff", null, out TimeSpan said))
          ms.Add((heard - said).TotalMilliseconds);
      }
    }
    if (ms.Count == 0) {
      Note("latency: no lines found in " + path);
      return "no latency lines in " + path;
    }
    ms.Sort();
    // With an odd count the median is the middle value. With an even count it is the mean of the
    // two middle ones, so {40, 60, 80, 100} gives 70.
    double median = ms.Count % 2 == 1 ? ms[ms.Count / 2] : (ms[ms.Count / 2 - 1] + ms[ms.Count / 2]) / 2;
    Note("latency over " + ms.Count + " lines: median " + median + " ms, best " + ms[0] + " ms, worst " + ms[ms.Count - 1] + " ms; all: " + string.Join(" ", ms));
    return null;
  }
}
