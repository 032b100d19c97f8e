namespace ValdaLia;

// The diagnostic log: one timestamped line per event, in Melvofen's folder of the user's local
// settings, for finding out afterwards what a connection did.
internal static class DiagLog
{
    static readonly object Gate = new();

    public static string File { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Melvofen", "melvofen-diag.txt");

    public static void Write(string line)
    {
        // The log must never stop what it describes: a line that cannot be written is lost.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
