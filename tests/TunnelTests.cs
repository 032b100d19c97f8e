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
}
