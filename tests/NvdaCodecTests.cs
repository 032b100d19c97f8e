namespace ValdaLia.Tests;

// The NVDA keys and events as the add-on writes them and the program reads them.
public class NvdaCodecTests
{
    static readonly NvdaKeyCommand[] Plain =
        [NvdaKeyCommand.Control, NvdaKeyCommand.SendClipboard, NvdaKeyCommand.GetClipboard, NvdaKeyCommand.Disconnect,
         NvdaKeyCommand.Status, NvdaKeyCommand.ListSaved, NvdaKeyCommand.Show];

    [Fact]
    public void EveryKeyTheAddOnSendsComesBackTheSame()
    {
        var all = Enumerable.Range(1, 9).Select(n => new NvdaKey(NvdaKeyCommand.ConnectSaved, n)).Concat(Plain.Select(c => new NvdaKey(c)));
        foreach (var key in all)
        {
            var frame = key.Frame();
            Assert.Equal(2, BitConverter.ToInt32(frame, 0));
            Assert.Equal(key, NvdaKey.Parse(frame.AsSpan(4)));
        }
        // The add-on's script order is the byte order, Status being 6.
        Assert.Equal(Enumerable.Range(2, 7), Plain.Select(c => (int)c));
    }

    [Theory]
    [InlineData(new byte[] { 0, 0 })]
    [InlineData(new byte[] { 1, 0 })]
    [InlineData(new byte[] { 1, 10 })]
    [InlineData(new byte[] { 2, 1 })]
    [InlineData(new byte[] { 6, 1 })]
    [InlineData(new byte[] { 9, 0 })]
    [InlineData(new byte[] { 255, 0 })]
    [InlineData(new byte[] { 6 })]
    [InlineData(new byte[] { 6, 0, 0 })]
    public void AKeyBodyThatIsNotOneCommandIsRefused(byte[] body) => Assert.Null(NvdaKey.Parse(body));

    [Fact]
    public void EveryEventComesBackTheSameAndNoShortOrLongerBodyIsTaken()
    {
        var events = new[]
        {
            NvdaEvent.Speak(new NvdaSpeechPart("Hello world"), new NvdaSpeechPart("A", 30, true), new NvdaSpeechPart("é ✓ 😀", -100, Spelled: true)),
            NvdaEvent.Cancel(), NvdaEvent.Beep(20000, 5000, 50, 50), NvdaEvent.Wave("browse_Mode-2"), NvdaEvent.Braille("⠓⠑ hello"),
        };
        foreach (var ev in events)
        {
            var encoded = ev.Encode();
            var back = NvdaEvent.Decode(encoded);
            Assert.Equal(ev.ToString(), back?.ToString());
            Assert.Equal(ev.Parts, back!.Parts);
            for (var cut = ev.Kind == NvdaEventKind.Cancel ? 0 : 1; cut < encoded.Length; cut++)
                Assert.Null(NvdaEvent.Decode(encoded.AsSpan(0, cut)));
            Assert.Null(NvdaEvent.Decode([.. encoded, 0]));
        }
    }

    [Theory]
    [InlineData(new byte[] { 9 })]
    [InlineData(new byte[] { 1, 65 })]
    [InlineData(new byte[] { 1, 1, 4, 0, 1, 0, 97 })]
    [InlineData(new byte[] { 1, 1, 0, 0, 2, 0, 0xC3, 0x28 })]
    [InlineData(new byte[] { 3, 19, 0, 50, 0, 50, 50 })]
    [InlineData(new byte[] { 4, 5, 46, 46, 92, 120, 121 })]
    [InlineData(new byte[] { 2, 0 })]
    public void AJunkEventIsRefused(byte[] body) => Assert.Null(NvdaEvent.Decode(body));

    [Fact]
    public void ASoundIsOnlyEverAPlainName()
    {
        foreach (var name in new[] { "", "../x", "a b", "error.wav", new string('w', 41), "é" })
            Assert.Throws<ArgumentException>(() => NvdaEvent.Wave(name));
    }

    [Fact]
    public void ABurstIsMergedWithOnlyTheLastBrailleKeptAndCutOffsInPlace()
    {
        static byte[] Say(string s) => NvdaEvent.Message(NvdaEvent.Speak(new NvdaSpeechPart(s)));
        var merged = NvdaEvent.Merge([Say("one"), NvdaEvent.Message(NvdaEvent.Braille("b1")), Say("two"),
            NvdaEvent.Message(NvdaEvent.Cancel()), Say("three"), [0x91, 1], NvdaEvent.Message(NvdaEvent.Braille("b2"))]);
        Assert.Equal(["speak: one two", "cancel", "speak: three", "other", "braille: b2"],
            merged.Select(m => m[0] == 144 ? NvdaEvent.Decode(m.AsSpan(1))!.ToString() : "other"));
    }
}
