namespace ValdaLia;

// The start. With no arguments on Windows, the main window. Each command mode runs one of the
// program's own checks, prints what it found and exits 0 when it passed, 1 when it did not.
internal static class Program
{
    const string Usage = """
        usage: melvofen securitytest nvda [live speak [COUNT [GAP_MS]] | live latency [LOG]]
               melvofen securitytest nvdahelper [live state|install|update|remove|listen [SECONDS]]
               melvofen securitytest lead|media|tunnels
               melvofen relaytest RELAYPORT HOSTPORT
               melvofen host
        """;
#if WINDOWS
    // Only the Windows build soaks: it counts Windows' own handles.
    const string WindowsUsage = "\n       melvofen soaktest MINUTES";
#else
    const string WindowsUsage = "";
#endif

    [STAThread]
    static int Main(string[] args)
    {
        string? failed;
        if (args.FirstOrDefault() is "securitytest" or "relaytest" or "soaktest") Settings.ForChecks();
        switch (args.FirstOrDefault())
        {
#if WINDOWS
            case null when OperatingSystem.IsWindows():
                Application.EnableVisualStyles();
                Application.Run(new MainForm());
                return 0;
            case "soaktest" when args.Length == 2 && int.TryParse(args[1], out var minutes):
                // Its report is a file; its first line, the verdict, is shown here as well.
                try
                {
                    int soaked = SoakTest.Run(minutes);
                    Console.WriteLine(File.ReadLines(Path.Combine(Path.GetTempPath(), "melvofen-soaktest.txt")).First());
                    return soaked;
                }
                catch (Exception e)
                {
                    Console.WriteLine("FAILED: " + e.GetType().Name + ": " + e.Message);
                    return 1;
                }
#endif
            case "securitytest" when args.Length > 1:
                failed = args[1] switch
                {
                    "nvda" => SecTestNvda.Run(),
                    "nvdahelper" => SecTestNvdaHelper.Run(),
                    "media" => SecTestMedia.Run(),
                    "lead" => SecTestLead.Run(),
                    "tunnels" => SecTestTunnels.Run(),
                    _ => "no such check: " + args[1],
                };
                break;
            case "relaytest" when args.Length == 3 && int.TryParse(args[1], out var relayPort) && int.TryParse(args[2], out var hostPort):
            {
                // Its report is a file; it is shown here as well.
                int result = RelayTest.Run(relayPort, hostPort);
                Console.WriteLine(File.ReadAllText(Path.Combine(Path.GetTempPath(), "melvofen-relaytest.txt")));
                return result;
            }
            case "host":
                return HostAlone();
            default:
                Console.WriteLine(Usage + WindowsUsage);
                return args.Length == 0 ? 0 : 1;
        }
        Console.WriteLine(failed == null ? "passed" : "FAILED: " + failed);
        return failed == null ? 0 : 1;
    }

    // A host by itself, from the service's settings, the way the Windows service runs one.
    static int HostAlone()
    {
        var config = ServiceHost.LoadConfig();
        if (config == null)
        {
            Console.WriteLine("No service settings that only an administrator can change were found, so there is nothing to host with.");
            return 1;
        }
        // As the service, the host follows the input desktop onto the sign-in and UAC screens.
        Native.FollowInputDesktop = true;
        using var host = new Host(config.Port, config.Password, config.ListenPassword, Console.WriteLine);
        if (!string.IsNullOrWhiteSpace(config.Relay) && host.UseRelay(config.Relay) is { } why)
            Console.WriteLine($"The relay in the service's settings cannot be used ({why}), so this PC is reached only on its port.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
