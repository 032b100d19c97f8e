namespace ValdaLia.Tests;

// A port of the host's reached at localhost here, between a Host and a Client on this machine.
public class TunnelTests
{
    [Fact]
    public void APortOfTheHostIsCarriedThereAndBackAndClosed()
    {
        using var identity = HostIdentity.Create();
        using var host = new Host(0, "secret-password", "listen-password", _ => { }, null, identity);
        using var c = Client.Connect("127.0.0.1", host.ListeningPort, "secret-password", new Player("-", _ => { }), _ => { }, new LoginTests.MemoryTrust(), 5000);
        Assert.Null(TunnelTest.Full(c, () => host.TestTunnels, 2));
    }

    // The connect wizard's deleted PC takes the ports kept open for it along, through the main
    // window's own rule; another PC's stay.
    [Fact]
    public void ADeletedSavedPcsTunnelsClose()
    {
        SavedPc gone = new() { Address = "pc1" }, kept = new() { Address = "pc2" };
        // Never saved: the main window's saving is counted instead.
        var settings = Settings.Load(Path.Combine(Path.GetTempPath(), "melvofen-unsaved-" + Guid.NewGuid().ToString("N"), "settings.json"));
        settings.SavedPcs.AddRange([gone, kept]);
        using var book = new TunnelBook();
        // Local ports as the tunnel wizard offers them: the first free one from where it looks.
        var closing = book.Open(Client.TrustKey(gone.Address, gone.Port), "pc1", 80, TunnelBook.FreeNear(40000));
        var staying = book.Open(Client.TrustKey(kept.Address, kept.Port), "pc2", 80, TunnelBook.FreeNear(40000));
        int saves = 0;
        var changed = MainForm.SavedChanged(settings, book, () => saves++);
        settings.SavedPcs.Remove(gone);
        changed();
        Assert.Equal(1, saves);
        Assert.Equal([staying], book.All);
        Assert.True(TunnelBook.LocalFree(closing.LocalPort));
        Assert.False(TunnelBook.LocalFree(staying.LocalPort));
    }
}
