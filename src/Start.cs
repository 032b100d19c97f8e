namespace ValdaLia;

// The start. Each command mode runs one of the program's own checks, prints what it found and
// exits 0 when it passed, 1 when it did not.
internal static class Program
{
    const string Usage = """
        usage: melvofen securitytest nvda [live speak [COUNT [GAP_MS]] | live latency [LOG]]
        """;

    [STAThread]
    static int Main(string[] args)
    {
        string? failed;
        switch (args.FirstOrDefault())
        {
            case "securitytest" when args.Length > 1:
                failed = args[1] switch
                {
                    "nvda" => SecTestNvda.Run(),
                    _ => "no such check: " + args[1],
                };
                break;
            default:
                Console.WriteLine(Usage);
                return args.Length == 0 ? 0 : 1;
        }
        Console.WriteLine(failed == null ? "passed" : "FAILED: " + failed);
        return failed == null ? 0 : 1;
    }
}
