using System.Collections.Specialized;
using System.Runtime.InteropServices;
using MelvofenRelayWire;

namespace ValdaLia;

// The main window: a menu bar that opens each of Melvofen's windows and acts on what they answer,
// and a status line that is also spoken and kept in the History menu. It connects to one PC at a
// time, and may host this PC meanwhile.
internal sealed partial class MainForm : Form
{
    const int HistoryLines = 100;
    const int WM_CLIPBOARDUPDATE = 0x031D;

    readonly Settings _settings = Settings.Load();
    readonly TunnelBook _tunnels = new();
    readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(580, 0), Margin = new Padding(12) };
    readonly ToolStripMenuItem _history = new("&History");
    readonly ToolStripMenuItem _hostItem = new();
    readonly ToolStripMenuItem _helperItem = new();
    readonly List<MenuStatus> _said = [];
    Client? _client;
    // The connected PC as the trust store and the tunnels know it, and as a person does.
    string _pc = "", _pcName = "";
    Host? _host;
    int _hostPort;
    // The clipboard's sequence number once this program put the other PC's clipboard on it, so
    // that is not sent straight back.
    uint _clipboardFromPeer;

    public MainForm()
    {
        Text = "Melvofen";
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(640, 260);

        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Connect to a PC...", ConnectPc),
            Item("&Reach a port on the remote PC...", ReachPort),
            Item("Remote &ports open on this PC...", ShowTunnels),
            Item("&Transfers...", ShowTransfers),
            Item("Send &files...", SendFiles),
            Item("Send c&lipboard", SendClipboard),
            Item("&Get the remote clipboard", GetClipboard),
            Item("&Watch the remote screen...", ShowScreen),
            Item("Take or give &back control", Control),
            _micItem,
            _soundItem,
            Item("&Disconnect", Disconnect),
            new ToolStripSeparator(),
            Item("E&xit", Close),
        });
        SoundSwitches(file);
        var settings = new ToolStripMenuItem("&Settings");
        _hostItem.Click += (_, _) => HostOrStop();
        _helperItem.Click += (_, _) => Helper();
        settings.DropDownItems.AddRange(new ToolStripItem[] { _hostItem, Item("Play the controlling PC's &microphone into...", MicInto), _helperItem, Item("Install the helper on the &remote PC...", HelperRemote) });
        // Asked each time the menu opens, since NVDA and its add-ons change without Melvofen.
        settings.DropDownOpening += (_, _) =>
        {
            _hostItem.Text = _host == null ? "&Host this PC..." : "Stop &hosting this PC";
            _helperItem.Text = (NvdaHelper.GetState(null) is { } state ? NvdaHelper.MenuText(state) : null) ?? "The Melvofen &Helper NVDA add-on...";
        };
        // A menu with no items does not open, so History always has one.
        _history.DropDownItems.Add(new ToolStripMenuItem("Nothing has been said yet.") { Enabled = false });
        _history.DropDownOpening += (_, _) =>
        {
            Menus.ClearAndDispose(_history.DropDownItems);
            // The newest first, where the menu opens.
            for (int i = _said.Count - 1; i >= 0; i--) _history.DropDownItems.Add(_said[i].Item);
        };
        var menu = new MenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { file, settings, _history });
        Menus.Attach(menu);
        MainMenuStrip = menu;

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        layout.Controls.Add(_status);
        Controls.Add(layout);
        Controls.Add(menu);

        FormClosed += (_, _) =>
        {
            _client?.Dispose();
            _host?.Dispose();
            _tunnels.Dispose();
        };
        _tunnels.Said += Say;
        ServeKeysAndCommands();
        Say("Not connected. Alt opens the menus; File, Connect to a PC connects to one.");
    }

    static ToolStripMenuItem Item(string text, Action act) => new(text, null, (_, _) => act());

    // The status line: shown, spoken, and kept for History, from any thread.
    void Say(string text) => Status(text, true);

    void Status(string text, bool speak)
    {
        if (InvokeRequired) { OnUi(() => Status(text, speak)); return; }
        _status.Text = text;
        _status.AccessibleName = text;
        _said.Add(new MenuStatus(text));
        if (_said.Count > HistoryLines) _said.RemoveAt(0);
        if (speak) Speech.Speak(text);
    }

    // Work for the window's thread, from the connection's threads; none once the window is gone.
    void OnUi(Action act)
    {
        if (!IsHandleCreated || IsDisposed) return;
        try { BeginInvoke(act); } catch (InvalidOperationException) { }
    }

    bool SaveSettings()
    {
        if (_settings.Save(3)) return true;
        Say(_settings.SaveProblem ?? "Your settings could not be saved.");
        return false;
    }

    // The saved PC the trust store and the tunnels know by pc, if it is saved.
    SavedPc? SavedFor(string pc) => _settings.SavedPcs.FirstOrDefault(p => Client.TrustKey(p.Address, p.Port) == pc);

    // The connected PC when this PC controls it; otherwise null, and the person is told why.
    Client? Controlling()
    {
        if (_client is not { Closed: false } c) { Say("Not connected. File, Connect to a PC comes first."); return null; }
        if (c.ListenOnly) { Say($"You are only listening to {_pcName}, so that cannot be done."); return null; }
        return c;
    }

    void ConnectPc()
    {
        var answer = ConnectWizard.Run(this, _settings, SavedChanged(_settings, _tunnels, () => SaveSettings()));
        if (answer != null) Connect(answer);
    }

    // The wizard's answer, or a saved PC the add-on's Connect command named.
    async void Connect(ConnectWizard.Answer answer)
    {
        if (_client != null) Disconnect();
        // Named as the list of saved PCs would name it.
        var shown = (answer.Saved ?? new SavedPc { Address = answer.Address, Port = answer.Port, Name = answer.Name }).ToString();
        Say($"Connecting to {shown}.");
        // The empty device is the default one; the client disposes of its player.
        var player = new Player("", Say);
        Client c;
        try { c = await Task.Run(() => Client.Connect(answer.Address, answer.Port, answer.Password, player, Say)); }
        catch (Exception e)
        {
            player.Dispose();
            if (e is TimeoutException && Woken(answer.Saved)) { Say($"No answer from {shown}, so it was sent a wake-up. Try again in a minute."); return; }
            if (e is HostChangedException changed && TrustAgain(changed)) { Connect(answer); return; }
            // Melvofen's own refusals are whole sentences; anything else is named as a failure.
            Say(e is InvalidOperationException or TimeoutException ? e.Message : $"Could not connect to {shown}: {e.Message}");
            return;
        }
        if (IsDisposed) { c.Dispose(); return; }

        // A PC saved at an address that turned out to be a relay's is kept where it is now.
        var address = c.MovedTo ?? answer.Address;
        var port = c.MovedTo != null ? Wire.DefaultPort : answer.Port;
        var pc = answer.Saved;
        if (pc == null && answer.Save)
        {
            pc = SavedFor(Client.TrustKey(address, port));
            if (pc == null) _settings.SavedPcs.Add(pc = new SavedPc());
            pc.Name = answer.Name;
            pc.PasswordEnc = Settings.Protect(answer.Password);
        }
        if (pc != null) (pc.Address, pc.Port) = (address, port);
        // The wizard chooses the PC last connected to when it opens again.
        (_settings.Address, _settings.Port) = (address, port);
        SaveSettings();

        _client = c;
        _pc = Client.TrustKey(address, port);
        _pcName = pc?.ToString() ?? shown;
        c.ClipboardReceived += text => OnUi(() => PutOnClipboard(text, null, _pcName));
        c.ClipboardFilesReceived += paths => OnUi(() => PutOnClipboard(null, paths, _pcName));
        if (pc != null) KeepWake(c, pc);
        HearNvda(c);
        if (!c.CanTunnel) return;
        // Ports already open for this PC go over the new connection; those it keeps open again.
        _tunnels.Attach(_pc, c);
        foreach (var kept in pc?.Tunnels ?? [])
            if (_tunnels.Find(_pc, kept.RemotePort) == null) OpenTunnel(kept.RemotePort, kept.LocalPort);
    }

    // A PC that answered with another identity is trusted only when the person says so, No unless
    // they do, having compared the fingerprints.
    bool TrustAgain(HostChangedException changed)
    {
        if (MessageBox.Show(this, changed.Message + " Compare the new one with what Melvofen on that PC says when it starts hosting. Trust its new identity and connect?",
            "Identity changed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
        TrustNewIdentity(_settings, changed);
        return true;
    }

    // The wake cards the host tells are kept with its saved PC, to wake it when it does not answer.
    async void KeepWake(Client c, SavedPc pc)
    {
        var cards = await c.WakeCards;
        if (cards == pc.Wake) return;
        pc.Wake = cards;
        SaveSettings();
    }

    // Wakes a saved PC by the cards it told, if it told any.
    static bool Woken(SavedPc? pc)
    {
        var cards = Wake.Parse(pc?.Wake ?? "");
        foreach (var (mac, directed) in cards) Wake.Send(mac, directed is { } d ? [d] : []);
        return cards.Count > 0;
    }

    bool OpenTunnel(int remote, int local)
    {
        try
        {
            var t = _tunnels.Open(_pc, _pcName, remote, local);
            Say($"Port {remote} on {_pcName} is at {t.Address} now.");
            return true;
        }
        catch (InvalidOperationException e) { Say(e.Message); return false; }
    }

    void ReachPort()
    {
        if (Controlling() is not { } c) return;
        if (!c.CanTunnel) { Say($"{_pcName} does not let this PC reach its ports."); return; }
        var saved = SavedFor(_pc);
        var answer = TunnelWizard.Run(this, _pcName, saved != null, c.ProbeTunnelAsync, p => _tunnels.Find(_pc, p)?.LocalPort);
        if (answer == null || !OpenTunnel(answer.RemotePort, answer.LocalPort)) return;
        if (!answer.Keep || saved == null) return;
        saved.Tunnels.Add(new SavedTunnel { RemotePort = answer.RemotePort, LocalPort = answer.LocalPort });
        SaveSettings();
    }

    void ShowTunnels()
    {
        using var form = new TunnelsForm(_tunnels,
            t => SavedFor(t.Pc)?.Tunnels.Any(k => k.RemotePort == t.RemotePort && k.LocalPort == t.LocalPort) == true,
            CloseTunnel, Clipboard.SetText, Say);
        form.ShowDialog(this);
    }

    string CloseTunnel(TunnelBook.Tunnel t)
    {
        if (!_tunnels.Close(t)) return "That port was closed already.";
        // Closed by the person, it is not opened again at the next connection either.
        if (SavedFor(t.Pc) is { } pc && pc.Tunnels.RemoveAll(k => k.RemotePort == t.RemotePort) > 0) SaveSettings();
        return $"Closed localhost {t.LocalPort}, port {t.RemotePort} on {t.Name}.";
    }

    void ShowTransfers()
    {
        if (Controlling() is not { Files: { } files }) return;
        using var form = new TransfersForm(() => files.Transfers, files.Stop, files.StopAll, Say);
        form.ShowDialog(this);
    }

    void SendFiles()
    {
        if (Controlling() is not { Files: { } files }) return;
        using var pick = new OpenFileDialog { Multiselect = true, Title = "Send files to " + _pcName };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        if (files.SendFiles(pick.FileNames, false) is { } t) Say($"Sending {t.What} to {_pcName}. File, Transfers tells how it goes.");
    }

    void SendClipboard()
    {
        if (Controlling() is not { Files: { } files } c) return;
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                if (files.SendFiles([.. Clipboard.GetFileDropList().Cast<string>()], true) is { } t)
                    Say($"Sending {t.What} to {_pcName}'s clipboard. File, Transfers tells how it goes.");
            }
            else if (Clipboard.GetText() is { Length: > 0 } text)
            {
                // Said first, so that a refusal of too much text is the last word.
                Say($"Sending the clipboard's text to {_pcName}.");
                c.SendClipboard(text);
            }
            else Say("The clipboard holds no text or files to send.");
        }
        catch (ExternalException) { Say("Another program is holding this PC's clipboard. Try again in a moment."); }
    }

    void GetClipboard()
    {
        if (Controlling() is not { Files: { } files }) return;
        // The host sends what is copied there; this PC takes it only while it expects it.
        files.ExpectClipboard();
        Say($"Copy something on {_pcName} within two minutes, and it comes onto this PC's clipboard.");
    }

    void ShowScreen()
    {
        if (_client?.WatchScreen() is not { } stream) { Say("Not connected. File, Connect to a PC comes first."); return; }
        using var form = new ScreenForm(stream, _pcName, Say);
        form.ShowDialog(this);
    }

    void PutOnClipboard(string? text, string[]? paths, string from)
    {
        try
        {
            if (paths != null)
            {
                var list = new StringCollection();
                list.AddRange(paths);
                Clipboard.SetFileDropList(list);
            }
            else if (text is { Length: > 0 }) Clipboard.SetText(text);
            else Clipboard.Clear();
            _clipboardFromPeer = GetClipboardSequenceNumber();
            Say(paths != null ? $"The files from {from} are on this PC's clipboard." : $"The clipboard text from {from} is on this PC's clipboard.");
        }
        catch (ExternalException) { Say($"Another program is holding this PC's clipboard, so what {from} sent could not be put on it."); }
    }

    void Disconnect()
    {
        if (_client == null) { Say("Not connected."); return; }
        _client.Dispose();
        _client = null;
        // Its ports stay open here, waiting for it to connect again.
        Say($"Disconnected from {_pcName}.");
    }

    void HostOrStop()
    {
        if (_host != null) { StopHosting(); return; }
        var (portLabel, portBox) = WizardForm.Field("&Port", "47120", help: "the number other PCs connect to, usually 47120.");
        var (pwLabel, pwBox) = WizardForm.Field("Pass&word", "", true, "what a PC types to control this one.");
        var (listenLabel, listenBox) = WizardForm.Field("&Listen password", "", true, "optional: what a PC types to only listen.");
        var (relayLabel, relayBox) = WizardForm.Field("&Relay", _settings.HostRelay, help: "optional: a Melvofen Relay to host through as well, for PCs that cannot reach this one. Add a colon and the port number only if it is not the usual one.");
        var relayOnly = new CheckBox { Text = "Host through the relay &only, with no port open on this PC", AutoSize = true, Checked = _settings.RelayOnly };
        int port = 0;
        var page = new WizardForm.Page
        {
            Question = "Host this PC",
            Controls = [portLabel, portBox, pwLabel, pwBox, listenLabel, listenBox, WizardForm.ShowPassword(pwBox, listenBox), relayLabel, relayBox, relayOnly],
            NextText = () => "&Start hosting",
            Check = () => Task.FromResult<(string, bool)?>(
                Protocol.PortProblem(portBox.Text, out port) is { } problem ? (problem, false)
                : pwBox.Text.Length == 0 ? ("Choose the password that other PCs control this one with.", false)
                : listenBox.Text == pwBox.Text ? ("The listen password has to differ from the password.", false)
                : _settings.KeepRelay(relayBox.Text, relayOnly.Checked) is { } relayProblem ? (relayProblem, false)
                : null),
        };
        string password, listen;
        using (var form = new WizardForm("Host this PC", [page]))
        {
            if (form.ShowDialog(this) != DialogResult.OK) return;
            (password, listen) = (pwBox.Text, listenBox.Text);
        }
        try { _host = new Host(port, password, listen, Say, relayOnly: _settings.HostsRelayOnly); }
        catch (Exception e) { Say($"This PC could not host on port {port}: {e.Message}"); return; }
        _hostPort = port;
        _host.MicChosen = _settings.MicDevice;
        SaveSettings();
        // Through the relay by the passwords' channels, as the connect wizard finds it; working
        // them out takes a moment, so not on the window's thread.
        if (_settings.HostRelay is { Length: > 0 } relay) { var host = _host; Task.Run(() => host.UseRelay("@" + relay)); }
        _host.ClipboardReceived += text => OnUi(() => PutOnClipboard(text, null, "the controlling PC"));
        _host.ClipboardFilesReceived += paths => OnUi(() => PutOnClipboard(null, paths, "the controlling PC"));
        AddClipboardFormatListener(Handle);
        // Remembered, so that the firewall's rule for the port is kept while it is in use.
        var ports = MelvofenFirewall.Book(_settings);
        if (!_settings.HostsRelayOnly && !ports.Remember(port)) Tell(ports);
    }

    void StopHosting()
    {
        RemoveClipboardFormatListener(Handle);
        _host!.Dispose();
        _host = null;
        Say("This PC is not hosting any more.");
        // Stopped by the person, not merely closed with Melvofen: its port is no longer one this
        // PC is reached on.
        var ports = MelvofenFirewall.Book(_settings);
        if (!ports.Forget(_hostPort)) Tell(ports);
    }

    // Why the remembered ports could not be saved, through the book's own voice.
    void Tell(PortBook ports)
    {
        var why = ports.SaveProblem() ?? "The ports this PC is reached on could not be saved.";
        Status(why, false);
        ports.Speak(why, true);
    }

    // What is copied on this PC while it hosts, text or files, goes to the controller, which takes
    // it only when it asked for it (Get the remote clipboard).
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CLIPBOARDUPDATE && _host?.ControllerFiles is { } files && GetClipboardSequenceNumber() != _clipboardFromPeer)
        {
            try
            {
                if (Clipboard.ContainsFileDropList()) files.SendFiles([.. Clipboard.GetFileDropList().Cast<string>()], true);
                else if (Clipboard.GetText() is { Length: > 0 } text) files.SendClipboard(text);
            }
            catch (ExternalException) { }
        }
        base.WndProc(ref m);
    }

    void Helper()
    {
        if (NvdaHelper.GetState(null) is not { Offer: not NvdaHelperAction.None } state)
        {
            Say("NVDA was not found for this user, so there is nowhere to put the Melvofen Helper. Start NVDA and try again.");
            return;
        }
        var action = NvdaHelperForm.Ask(this, state);
        // Writing the add-on and restarting NVDA is not done on the window's thread.
        if (action != NvdaHelperAction.None) Task.Run(() => NvdaHelper.Apply(action, false, Say));
    }

    void HelperRemote()
    {
        if (Controlling() is not { } c || !NvdaHelperForm.AskRemote(this)) return;
        Say($"Asking {_pcName} to install the Melvofen Helper.");
        c.InstallNvdaHelper();
    }

    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint window);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint window);
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
}
