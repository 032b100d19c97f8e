namespace ValdaLia.Tests;

// How long a transfer has left, as the Transfers window says it.
public class DurationTests
{
    [Theory]
    [InlineData(0.2, "1 second")]
    [InlineData(125, "2 minutes 5 seconds")]
    [InlineData(3605, "1 hour")]
    [InlineData(90061, "1 day 1 hour")]
    public void SaysTheTwoLargestUnitsInWords(double seconds, string said) =>
        Assert.Equal(said, MainForm.Duration(TimeSpan.FromSeconds(seconds)));
}
