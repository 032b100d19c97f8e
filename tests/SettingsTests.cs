using System.Security.Cryptography;
using System.Text;

namespace ValdaLia.Tests;

// Every settings file here is in a folder of its own under the temp folder, never the user's.
public class SettingsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("melvofen-settings-").FullName;
    string FilePath => Path.Combine(_dir, "settings.json");
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsAreSavedAndLoadedBack()
    {
        var s = Settings.Load(FilePath);
        // A file that does not exist yet gives the defaults.
        Assert.Equal((47120, 47200), (s.Port, s.RelayPort));
        s.Address = "office-pc";
        s.Port = 5000;
        s.RelayAddress = "relay.example.com";
        s.KnownPorts.Add(47120);
        s.SavedPcs.Add(new SavedPc { Address = "pc1", Port = 6000, Name = "Office" });
        Assert.True(s.Save(1));
        Assert.Null(s.SaveProblem);

        var again = Settings.Load(FilePath);
        Assert.Equal(("office-pc", 5000, "relay.example.com", 47200), (again.Address, again.Port, again.RelayAddress, again.RelayPort));
        Assert.Equal([47120], again.KnownPorts);
        Assert.Equal("Office", again.SavedPcs.Single().ToString());
    }

    [Fact]
    public void AFailedSaveSaysWhy()
    {
        // A folder that cannot be made: its "parent" is a file.
        File.WriteAllText(Path.Combine(_dir, "a-file"), "");
        var s = Settings.Load(Path.Combine(_dir, "a-file", "settings.json"));
        // A failed save returns false and puts the reason in SaveProblem.
        Assert.False(s.Save(2));
        Assert.Contains("could not be saved", s.SaveProblem);
        // The same save at a usable path succeeds.
        Assert.True(Settings.Load(FilePath).Save(1));
    }

    [Fact]
    public void ProtectedTextComesBackOnlyWhole()
    {
        var enc = Settings.Protect("pässword 1");
        Assert.DoesNotContain("pässword", enc);
        Assert.Equal("pässword 1", Settings.Unprotect(enc));
        // Protecting the same text twice gives different results.
        Assert.NotEqual(enc, Settings.Protect("pässword 1"));

        var bytes = Convert.FromBase64String(enc);
        // One changed bit must empty the result, not change the text.
        bytes[^1] ^= 1;
        // Each of these gives an empty string, not an exception.
        foreach (var junk in new[] { "", "not base64!", Convert.ToBase64String(bytes), Convert.ToBase64String(new byte[40]) })
            Assert.Equal("", Settings.Unprotect(junk));
    }

    [Fact]
    public void ATicketIsKeptOnlyForTheSameIdentity()
    {
        using var a = HostIdentity.Create();
        using var b = HostIdentity.Create();
        byte[] t1 = a.NewTicket(), t2 = b.NewTicket();
        var s = Settings.Load(FilePath);
        Assert.Equal((null, null), s.Known("pc"));

        s.Remember("pc", a.Public, t1);
        // A null ticket keeps the one stored for the same identity.
        s.Remember("pc", a.Public, null);
        var (id, ticket) = Settings.Load(FilePath).Known("pc");
        Assert.Equal(a.Public, id);
        Assert.Equal(t1, ticket);
        // The ticket is not in the file as plain base64.
        Assert.DoesNotContain(Convert.ToBase64String(t1), File.ReadAllText(FilePath));

        // A new identity drops the old identity's ticket.
        s.Remember("pc", b.Public, null);
        (id, ticket) = Settings.Load(FilePath).Known("pc");
        Assert.Equal(b.Public, id);
        Assert.Null(ticket);
        s.Remember("pc", b.Public, t2);
        Assert.Equal(t2, Settings.Load(FilePath).Known("pc").Ticket);
        Assert.Equal((null, null), s.Known("another pc"));
    }

    [Fact]
    public void ThisPcsIdentityIsMadeOnceAndKept()
    {
        var s = Settings.Load(FilePath);
        using var first = s.Identity();
        using var second = s.Identity();
        using var reloaded = Settings.Load(FilePath).Identity();
        Assert.Equal(first.Public, second.Public);
        Assert.Equal(first.Public, reloaded.Public);
        // The private key is not in the file as plain base64.
        Assert.DoesNotContain(Convert.ToBase64String(first.ExportPkcs8()), File.ReadAllText(FilePath));
        // Another settings file makes an identity of its own.
        Assert.NotEqual(first.Public, Settings.Load(Path.Combine(_dir, "other.json")).Identity().Public);
    }

    [Fact]
    public void OnlyFilesUsersCannotChangeAreProtected()
    {
        var temp = Path.Combine(_dir, "x.exe");
        File.WriteAllBytes(temp, [1]);
        // A file in a folder the user can write is not protected; nor is a missing one.
        Assert.False(ServiceHost.ProtectedFromUsers(temp));
        Assert.False(ServiceHost.ProtectedFromUsers(Path.Combine(_dir, "missing.exe")));
        // Checked on Linux only, with a file owned by root.
        if (OperatingSystem.IsLinux()) Assert.True(ServiceHost.ProtectedFromUsers("/usr/bin/env"));
    }
}
