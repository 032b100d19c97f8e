namespace ValdaLia;

// Settings' list of saved PCs. Apart from Settings.cs only because SavedPc cannot compile until
// Relay does: the csproj leaves this file out while SavedPc.cs is on the NotYet list, and it can go
// into Settings.cs once they are both built. Meanwhile Settings keeps a file's SavedPcs as it found
// them, among what it does not know.
internal sealed partial class Settings
{
    List<SavedPc> _savedPcs = new();

    // A file may say null where the list belongs.
    public List<SavedPc> SavedPcs { get => _savedPcs; set => _savedPcs = value ?? new(); }
}
