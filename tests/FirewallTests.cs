namespace ValdaLia.Tests;

// The ports this PC is reached on, as the firewall's profile keeps them in the settings.
public sealed class FirewallTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("melvofen-firewall-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void APortIsRememberedAndForgottenInTheSettingsFile()
    {
        var file = Path.Combine(_dir, "settings.json");
        var book = MelvofenFirewall.Book(Settings.Load(file));
        // Remembering a port twice still succeeds and keeps a single copy.
        Assert.True(book.Remember(47120));
        Assert.True(book.Remember(47120));
        Assert.Equal([47120], Settings.Load(file).KnownPorts);
        Assert.True(book.Forget(47120));
        // Forgetting a port never remembered succeeds too.
        Assert.True(book.Forget(5000));
        Assert.Empty(Settings.Load(file).KnownPorts);
        Assert.Null(MelvofenFirewall.Profile.PortProblem("47120"));
        // 70000 is over the highest port, 65535.
        Assert.NotNull(MelvofenFirewall.Profile.PortProblem("70000"));
    }

    [Fact]
    public void APortThatCannotBeSavedSaysSoAndStaysInMemory()
    {
        // A file where the settings folder should be, so saving fails.
        File.WriteAllText(Path.Combine(_dir, "a-file"), "");
        var settings = Settings.Load(Path.Combine(_dir, "a-file", "settings.json"));
        var book = MelvofenFirewall.Book(settings);
        // A failed save returns false, but the port stays known in memory.
        Assert.False(book.Remember(6000));
        Assert.Equal([6000], book.Known());
        Assert.NotNull(book.SaveProblem());
    }
}
