namespace ValdaLia;

// The main window's words and rules that need no window, kept apart from it so that the Linux build
// and the tests have them too.
internal sealed partial class MainForm
{
    // How long, as a person says it: "45 seconds", "2 minutes 5 seconds", "1 hour 20 minutes",
    // "3 days 4 hours": the largest unit and the one after it, leaving out a nought. Seconds are
    // rounded up, so a little time left never reads as none.
    public static string Duration(TimeSpan span)
    {
        long s = (long)Math.Ceiling(Math.Max(0, span.TotalSeconds));
        (long N, string Unit)[] all = [(s / 86400, "day"), (s / 3600 % 24, "hour"), (s / 60 % 60, "minute"), (s % 60, "second")];
        int first = Array.FindIndex(all, u => u.N > 0);
        if (first < 0) return "0 seconds";
        return string.Join(" ", all.Skip(first).Take(2).Where(u => u.N > 0).Select(u => u.N + " " + u.Unit + (u.N == 1 ? "" : "s")));
    }

    // A PC that answered with another identity, trusted as the person chose: its new identity is
    // remembered with no ticket, so the old identity's ticket is dropped.
    public static void TrustNewIdentity(IHostTrust trust, HostChangedException changed) => trust.Remember(changed.Pc, changed.NewIdentity, null);

    // What the wizard calls when it changed the saved PCs: they are saved, and the ports kept open
    // for a PC that is no longer saved close.
    public static Action SavedChanged(Settings settings, TunnelBook tunnels, Action save)
    {
        static string Key(SavedPc p) => Client.TrustKey(p.Address, p.Port);
        var saved = settings.SavedPcs.Select(Key).ToHashSet();
        return () =>
        {
            save();
            tunnels.CloseWhere(pc => saved.Contains(pc) && !settings.SavedPcs.Any(p => Key(p) == pc));
        };
    }
}
