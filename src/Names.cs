namespace ValdaLia;

// The names this program goes by on a PC: its exe, its firewall rules, the arguments that start a
// second copy of it, and what sets the pipes of a test run apart from a running copy's.
internal static class Names
{
    public static string OwnExe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "melvofen.exe");

    // One rule for each port Melvofen is reached on; before the rename they were ValdaLia's.
    public static string FirewallRule(int port) => "Melvofen port " + port;
    public static string OldFirewallRule(int port) => "ValdaLia port " + port;

    // What a copy of Melvofen started by this one to do one job is given first on its command line.
    public const string InstanceArgs = "--melvofen-instance ";

    // Added to every pipe name, so a test run's pipes never meet those of a copy already running.
    public static string TestPipes { get; set; } = "";
}
