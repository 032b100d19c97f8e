namespace ValdaLia;

// The ports this PC is reached on, as the firewall's rules for them are kept: which are known, how
// one is remembered or forgotten, why saving failed, and how to tell the person.
internal sealed class PortBook
{
    public required Func<List<int>> Known { get; init; }
    public required Func<int, bool> Remember { get; init; }
    public required Func<int, bool> Forget { get; init; }
    public required Func<string?> SaveProblem { get; init; }
    public required Action<string, bool> Speak { get; init; }
    // What to tell the person to do first when the port they asked for cannot be used.
    public required string ChangePortHint { get; init; }
}
