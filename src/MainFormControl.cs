namespace ValdaLia;

// The controller's side of the main window: the remote PC's NVDA, control by keys, and the
// Melvofen commands pressed in NVDA through the Melvofen Helper.
internal sealed partial class MainForm : IMessageFilter
{
    // The connection this PC's keys go to while it controls by keys; control ends with it.
    Client? _keysTo;
    // The keys held down on the remote PC, let go there when control is given back.
    readonly HashSet<Native.Key> _held = [];

    void ServeKeysAndCommands()
    {
        // Only a genuine NVDA of this session is heard; its commands act on the window's thread.
        var commands = new NvdaHelper.CommandServer(DiagLog.Write);
        commands.Command += key => OnUi(() => Command(key));
        Application.AddMessageFilter(this);
        // Keys that went to the remote PC while this window lost the focus are let go there.
        Deactivate += (_, _) => LetGo();
        FormClosed += (_, _) =>
        {
            Application.RemoveMessageFilter(this);
            commands.Dispose();
        };
    }

    void Command(NvdaKey key)
    {
        switch (key.Command)
        {
            case NvdaKeyCommand.ConnectSaved: ConnectSaved(key.Number); break;
            case NvdaKeyCommand.Control: Control(); break;
            case NvdaKeyCommand.SendClipboard: SendClipboard(); break;
            case NvdaKeyCommand.GetClipboard: GetClipboard(); break;
            case NvdaKeyCommand.Disconnect: Disconnect(); break;
            case NvdaKeyCommand.Status: Say(ConnectedTo()); break;
            case NvdaKeyCommand.ListSaved: Say(_settings.SavedPcs.Count == 0 ? "No PC is saved. File, Connect to a PC saves one."
                : "The saved PCs: " + string.Join("; ", _settings.SavedPcs.Select((pc, i) => $"{i + 1}, {pc}")) + "."); break;
            case NvdaKeyCommand.Show:
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                break;
        }
    }

    // A saved PC, numbered as the saved list is, connected to as choosing it in the wizard does.
    void ConnectSaved(int number)
    {
        if (_settings.SavedPcs.ElementAtOrDefault(number - 1) is not { } pc) { Say($"There is no saved PC {number}."); return; }
        Connect(new ConnectWizard.Answer(pc.Address, pc.Port, Settings.Unprotect(pc.PasswordEnc), false, pc.Name, pc));
    }

    string ConnectedTo() => _client is not { Closed: false } c ? "Not connected."
        : c.ListenOnly ? $"Listening to {_pcName}."
        : KeysGo ? $"Controlling {_pcName}, and your keys go to it."
        : $"Controlling {_pcName}.";

    // The remote PC's NVDA, asked for when it offers it; whether its Melvofen Helper is there
    // is said when that changes.
    void HearNvda(Client c)
    {
        if (!c.CanNvda) return;
        var name = _pcName;
        bool? there = null;
        c.NvdaNote += Say;
        c.NvdaHelperThere += now =>
        {
            if (now == there) return;
            there = now;
            Say(now ? $"You hear {name}'s NVDA here."
                : $"{name} has no Melvofen Helper in a running NVDA, so its NVDA is not heard here. Settings, Install the helper on the remote PC puts it there.");
        };
        c.NvdaText = true;
    }

    bool KeysGo => _keysTo is { Closed: false } c && c == _client;

    // Takes control by keys, or gives it back.
    void Control()
    {
        if (KeysGo)
        {
            LetGo();
            _keysTo = null;
            Say($"You gave back control of {_pcName}: your keys stay on this PC.");
            return;
        }
        if (Controlling() is not { } c) return;
        _keysTo = c;
        Say($"The keys you press in this window go to {_pcName} now. The Melvofen Control command in NVDA gives them back.");
    }

    void LetGo()
    {
        if (KeysGo) foreach (var k in _held) _keysTo!.SendKey(k.Vk, k.Scan, true, k.Extended);
        _held.Clear();
    }

    // The keys pressed in this window, while it controls, go to the remote PC and not to this
    // one. The messages come after NVDA's keyboard hook, so keys NVDA takes for itself (the NVDA
    // key with its commands, the Melvofen Control command among them) never reach here.
    public bool PreFilterMessage(ref Message m)
    {
        if (Native.KeyOf(m.Msg, m.WParam, m.LParam) is not { } k || !KeysGo || !ContainsFocus) return false;
        _keysTo!.SendKey(k.Vk, k.Scan, k.Up, k.Extended);
        if (k.Up) _held.Remove(k with { Up = false });
        else _held.Add(k);
        return true;
    }
}
