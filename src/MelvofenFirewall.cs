/*
 * Describes the firewall rules for Melvofen, matching both Melvofen and older ValdaLia rule and
 * executable names, and builds a port book whose callbacks read and edit the settings' known
 * ports, saving after each change.
 */
namespace ValdaLia;

// The firewall rule profile, and the remembered ports.
static class MelvofenFirewall
{
    /// <summary>
    /// A new profile is built on each read; PortInUse gives the configured port only when the
    /// service is installed and its config loads, otherwise null.
    /// </summary>
    public static FirewallApp Profile => new()
    {
        Name = "Melvofen",
        RuleName = Names.FirewallRule, RulePrefix = "Melvofen port ",
        OldRuleName = Names.OldFirewallRule, OldRulePrefix = "ValdaLia port ", OldName = "ValdaLia",
        RuleNamePattern = @"^(Melvofen|ValdaLia) port \d+( [A-Za-z0-9]+)?$",
        ExeNamePattern = @"^(melvofen|valdalia)(-(x64|arm64))?\.exe$",
        ProcessNames = ["melvofen", "valdalia"], OwnExe = Names.OwnExe,
        ElevatedArgsPrefix = Names.InstanceArgs,
        ServiceExe = ServiceHost.ServiceExe,
        PortInUse = () => ServiceHost.IsInstalled() && ServiceHost.LoadConfig() is { } config ? config.Port : null,
        PortProblem = s => Protocol.PortProblem(s, out _),
        ListFile = "melvofen-firewall.txt"
    };

    public static PortBook Book(Settings settings) => new()
    {
        Known = () => settings.KnownPorts,
        Remember = port => Remember(settings, port),
        Forget = port => Forget(settings, port),
        SaveProblem = () => settings.SaveProblem,
        Speak = (text, interrupt) => Speech.Speak(text, interrupt),
        ChangePortHint = "change Port in the main window first"
    };

    public static bool Remember(Settings settings, int port)
    {
        // An already known port counts as remembered without saving again.
        if (settings.KnownPorts.Contains(port)) return true;
        settings.KnownPorts.Add(port);
        try { return settings.Save(1); } catch { return false; }
    }
    public static bool Forget(Settings settings, int port)
    {
        // Forgetting an unknown port is a success with nothing to save.
        if (!settings.KnownPorts.Remove(port)) return true;
        try { return settings.Save(1); } catch { return false; }
    }

}
