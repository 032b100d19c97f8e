namespace ValdaLia;

// The main window's switches for sound: this PC's microphone on the remote PC, the remote PC's
// sound here, and where a controlling PC's microphone plays on this one while it hosts.
internal sealed partial class MainForm
{
    readonly ToolStripMenuItem _micItem = new(), _soundItem = new();
    // The connection this PC's microphone goes to, while it does.
    Client? _micFor;

    void SoundSwitches(ToolStripMenuItem file)
    {
        _micItem.Click += (_, _) => Mic();
        _soundItem.Click += (_, _) => Sound();
        file.DropDownOpening += (_, _) =>
        {
            _micItem.Text = _micFor != null && _micFor == _client ? "Turn the &microphone off" : "Turn the &microphone on";
            _soundItem.Text = _client?.SoundOff == true ? "Turn the remote PC's s&ound on" : "Turn the remote PC's s&ound off";
        };
    }

    void Mic()
    {
        if (Controlling() is not { } c) return;
        bool on = _micFor != c;
        c.SetMic(on);
        _micFor = on ? c : null;
        Say(on ? $"Sending your microphone to {_pcName}." : "Your microphone is off.");
    }

    // Off, the remote PC's sound waits whenever its NVDA speaks here as text.
    void Sound()
    {
        if (Controlling() is not { } c) return;
        c.SoundOff = !c.SoundOff;
        Say(c.SoundOff ? $"{_pcName}'s sound is off whenever its NVDA's speech comes here as text." : $"{_pcName}'s sound is on.");
    }

    // The device this PC plays a controlling PC's microphone into, now and the next time it hosts;
    // none chosen, the host finds a virtual cable by itself. A choice that would be heard back is
    // refused there, in the words the controlling PC is told.
    void MicInto()
    {
        var found = WizardForm.Choice("A virtual &cable, found by itself", string.IsNullOrEmpty(_settings.MicDevice));
        var devices = Wasapi.OutputDevices().Select(d => (Radio: WizardForm.Choice(d.Name.Replace("&", "&&"), d.Id == _settings.MicDevice), d.Id, d.Name)).ToList();
        var page = new WizardForm.Page
        {
            Question = "Play the controlling PC's microphone into",
            Controls = [found, .. devices.Select(d => d.Radio)],
            NextText = () => "&Choose",
        };
        using (var form = new WizardForm("Play the controlling PC's microphone into", [page]))
            if (form.ShowDialog(this) != DialogResult.OK) return;
        var chosen = devices.FirstOrDefault(d => d.Radio.Checked);
        _settings.MicDevice = chosen.Id;
        _host?.MicChosen = chosen.Id;
        SaveSettings();
        Say("A controlling PC's microphone plays into " + (chosen.Name ?? "a virtual cable found by itself") + (_host != null ? " now." : " when this PC hosts."));
    }
}
