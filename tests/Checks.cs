using System.Runtime.CompilerServices;

namespace ValdaLia.Tests;

// The program's own built-in checks, as the command modes run them, and what every test shares.
[Collection("static switches")]
public class Checks
{
    // No test reads or changes the user's own settings.
    [ModuleInitializer]
    internal static void OwnSettings() => Settings.ForChecks();

    [Fact]
    public void TheLoginChecksPass() => Assert.Null(SecTestLead.Run());

    [Fact]
    public void TheTunnelChecksPass() => Assert.Null(SecTestTunnels.Run());

    [Fact]
    public void TheNvdaHelperChecksPass() => Assert.Null(SecTestNvdaHelper.Run());
}
