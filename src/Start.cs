namespace ValdaLia;

// The start. Each command mode runs one of the program's own checks, prints what it found and
// exits 0 when it passed, 1 when it did not.
internal static class Program
{
    const string Usage = """
        usage: melvofen securitytest nvda [live speak [COUNT [GAP_MS]] | live latency [LOG]]
               melvofen securitytest nvdahelper [live state|install|update|remove|listen [SECONDS]]
               melvofen securitytest lead|media|tunnels
               melvofen relaytest RELAYPORT HOSTPORT
               melvofen host
        """;

    [STAThread]
    static int Main(string[] args)
    {
        string? failed;
        if (args.FirstOrDefault() is "securitytest" or "relaytest") Settings.ForChecks();
        switch (args.FirstOrDefault())
        {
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
                Console.WriteLine(Usage);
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
        using var host = new Host(config.Port, config.Password, config.ListenPassword, Console.WriteLine);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
