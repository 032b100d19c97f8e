#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ValdaLia;

/// <summary>One dialog that asks which PC and connects. Choosing among the saved PCs is the first question itself (listed by name and address); choosing one connects at once with the remembered password, and the typing fields only turn up for a PC that is not in the list.</summary>
internal static class ConnectWizard
    {
        internal const string AddressHelp = "the PC's name or IP address, or the address of the Melvofen Relay it hosts through. Add a colon and the port number only if it is not the usual one.";

        public static Answer? Run(IWin32Window? owner, Settings settings, Action savedChanged, bool forCopy = false)
        {
            var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            var radios = new List<(RadioButton Button, SavedPc? Pc)>();
            var editPc = new Button { Text = "&Edit PC..." };
            var deletePc = new Button { Text = "&Delete PC" };
            var (addrLabel, addr) = WizardForm.Field("&Address", "", false, AddressHelp);
            var (pwLabel, pwBox) = WizardForm.Field("Pass&word", "", true, "the password chosen on that PC.");
            var save = new CheckBox { Text = "Sa&ve this PC for next time", AutoSize = true, Checked = true };
            var (nameLabel, nameBox) = WizardForm.Field("&Name for this PC", "", false, "optional, for example Office PC.");
            // The name only matters when the PC is kept, so its field follows the Save box.
            save.CheckedChanged += (_, _) => nameLabel.Enabled = nameBox.Enabled = save.Checked;
            var go = forCopy ? "&Next" : "&Connect";
            WizardForm? form = null;
            Route.Found? found = null;
            // Which of the choices above is chosen (null for a PC that is not in the list).
            SavedPc? Choice() => radios.FirstOrDefault(r => r.Button.Checked).Pc;
            var choosePage = new WizardForm.Page
            {
                Question = forCopy ? "Which PC should the copy connect to?" : "Which PC do you want to connect to?",
                Controls = new[] { list },
                Shown = () => settings.SavedPcs.Count > 0,
                FinishesHere = () => Choice() != null,                      // a PC is chosen and it connects at once
                NextText = () => Choice() != null ? go : "&Next",                   // a PC not among them is set up by typing
                Focus = () => radios.FirstOrDefault(r => r.Button.Checked).Button,
                Buttons = new[] { editPc, deletePc },
                ButtonShown = _ => Choice() != null,                        // Edit and Delete show for a saved PC
            };
            // This only acts while the list page is on screen, so Edit and Delete are not made
            // visible on the typing page.
            Action<object?, EventArgs> showActions = (_, _) => { if (choosePage?.Box?.Visible == true) editPc.Visible = deletePc.Visible = Choice() != null; };
            // The first question: the PCs this user can use, named and with their addresses, with a last choice to connect to one that is not among them. A passed selection is chosen; without one the first saved PC is.
            void RefreshList(SavedPc? select)
            {
                // The controls are copied with ToList before removing, since the live collection
                // cannot change while it is being enumerated. Each old radio is disposed because
                // it is never reused.
                foreach (var c in list.Controls.Cast<Control>().ToList()) { list.Controls.Remove(c); c.Dispose(); }
                radios.Clear();
                foreach (var p in settings.SavedPcs)
                    radios.Add((WizardForm.Choice(p.ToString().Replace("&", "&&")), p));
                radios.Add((WizardForm.Choice("&A new PC"), null));
                // The passed PC is matched by reference, not by address. A PC edited in place
                // stays selected after the rebuild.
                var chosen = radios.FirstOrDefault(r => r.Pc != null && ReferenceEquals(r.Pc, select)).Button
                    ?? ((select == null && settings.SavedPcs.Count > 0) ? radios[0].Button : radios[^1].Button);
                chosen.Checked = true;
                // Handlers are attached only after the initial Checked is set, so that set does
                // not run them. The showActions call after the loop applies the button visibility once by hand.
                foreach (var (b, _) in radios) { b.CheckedChanged += (_, _) => { form?.UpdateNext(); showActions(null, EventArgs.Empty); }; list.Controls.Add(b); }
                showActions(null, EventArgs.Empty);
            }
            // Preselects the saved PC with the same address and port as the settings' current
            // connection, if there is one.
            RefreshList(settings.SavedPcs.FirstOrDefault(p => p.Address == settings.Address && p.Port == settings.Port));
            editPc.Click += async (_, _) =>
            {
                var pc = Choice();
                if (pc == null) return;
                // The list is rebuilt only when the edit was saved, so the shown name and address
                // match the changed PC.
                if (await EditPc.Run(form!, pc, Route.KnownRelays(settings))) { savedChanged(); RefreshList(pc); form!.UpdateNext(); Speech.Speak("Saved " + pc + ".", interrupt: true); }
                form!.FocusPage();
            };
            deletePc.Click += (_, _) =>
            {
                var pc = Choice();
                if (pc == null) return;
                if (MessageBox.Show(form!, "Delete " + pc + " from your saved PCs?", "Delete PC", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    settings.SavedPcs.Remove(pc);
                    // RefreshList(null) moves the selection to the first remaining PC, or to "A
                    // new PC" once the last one is deleted.
                    savedChanged(); RefreshList(null); form!.UpdateNext();
                    Speech.Speak("Deleted " + pc + ".", interrupt: true);
                }
                form!.FocusPage();
            };
            var typePage = new WizardForm.Page
            {
                Question = "The PC's address and password",
                Controls = forCopy ? new Control[] { addrLabel, addr, pwLabel, pwBox, WizardForm.ShowPassword(pwBox), nameLabel, nameBox } : new Control[] { addrLabel, addr, pwLabel, pwBox, WizardForm.ShowPassword(pwBox), save, nameLabel, nameBox },
                Shown = () => Choice() == null,                      // only for a PC not among the choices
                NextText = () => go,
                Check = async () =>
                {
                    if (addr.Text.Trim().Length == 0) return ("Enter the address of the PC or of a Melvofen Relay.", false);
                    // The password is checked by length only and never trimmed, so spaces count as
                    // part of it.
                    if (pwBox.Text.Length == 0) return ("Enter the password.", false);
                    form!.ShowStatus("Looking for the PC.");
                    // Route.Find decides the final address and port, which may be a relay's, and
                    // the Answer is built from them.
                    found = await Route.Find(addr.Text, pwBox.Text, Route.KnownRelays(settings));
                    return found.Problem == null ? null : (found.Problem, found.CanCarryOn);
                },
            };
            form = new WizardForm(forCopy ? "A copy that connects to a PC" : "Connect to a PC", new List<WizardForm.Page> { choosePage, typePage });
            using (form)
            {
                // Cancelling the dialog gives null rather than an Answer.
                if (form.ShowDialog(owner) != DialogResult.OK) return null;
                var pc = Choice();
                // Address and port, name, password: the saved address and password are used as they are, so a PC reached through a Melvofen Relay stays itself rather than being remembered as the relay's own address.
                if (pc != null) return new Answer(pc.Address, pc.Port, Settings.Unprotect(pc.PasswordEnc), false, pc.Name, pc);
                // found is set by the typing page's Check, which has to pass before the dialog can
                // end with OK. A copy is never saved. Its name is kept even though the Save box is
                // not shown for it.
                return new Answer(found!.Address, found.Port, pwBox.Text, save.Checked && !forCopy, (save.Checked || forCopy) ? nameBox.Text.Trim() : "", null);
            }
        }

        /// <summary>What to connect with: the PC's address and port, the password to connect with (the saved one or the address page's), whether to remember it, and the name for it. A PC chosen from the list is carried whole in Saved: connected to just as remembered, password and all, and neither asked again nor changed.</summary>
        internal sealed record Answer(string Address, int Port, string Password, bool Save, string Name, SavedPc? Saved);
    }

    /// <summary>Changing one saved PC: its name, its address and its password. Reached from the Edit PC action on the Connect dialog's list of saved PCs. The address is typed and checked the same way as when connecting, with the relay addresses the caller passes; cancelling leaves the PC as it was.</summary>
internal static class EditPc
    {
        public static Task<bool> Run(IWin32Window? owner, SavedPc pc, List<string> knownRelays)
        {
            // Rebuilds the address as it would be typed. The usual port 47120 is left off. Any
            // other port is appended, and an address holding colons is bracketed first, so fe80::1
            // on port 5000 shows as [fe80::1]:5000. A by-password relay address is shown through
            // Relay.Shown instead.
            var shown = !Relay.IsByPassword(pc.Address) ? ((pc.Port != 47120) ? (pc.Address.Contains(':') ? "[" + pc.Address + "]" : pc.Address) + ":" + pc.Port : pc.Address) : Relay.Shown(pc.Address);
            var (nameLabel, name) = WizardForm.Field("&Name", pc.Name, false, "for example Office PC.");
            var (addrLabel, addr) = WizardForm.Field("&Address", shown, false, ConnectWizard.AddressHelp);
            var (pwLabel, pwBox) = WizardForm.Field("Pass&word", Settings.Unprotect(pc.PasswordEnc), true, "the password chosen on that PC.");
            WizardForm? form = null;
            Route.Found? found = null;
            var page = new WizardForm.Page
            {
                Question = "Change this saved PC",
                Controls = new Control[] { nameLabel, name, addrLabel, addr, pwLabel, pwBox, WizardForm.ShowPassword(pwBox) },
                NextText = () => "&Save",
                Check = async () =>
                {
                    if (addr.Text.Trim().Length == 0) return ("Enter the address of the PC or of a Melvofen Relay.", false);
                    if (pwBox.Text.Length == 0) return ("Enter the password.", false);
                    form!.ShowStatus("Checking the address.");
                    found = await Route.Find(addr.Text, pwBox.Text, knownRelays);
                    return found.Problem == null ? null : (found.Problem, found.CanCarryOn);
                },
            };
            form = new WizardForm("Edit PC", new List<WizardForm.Page> { page });
            using (form)
            {
                // found stays null if Check never succeeded. In that case nothing is written and
                // the PC is left as it was.
                if (form.ShowDialog(owner) != DialogResult.OK || found == null) return Task.FromResult(false);
                // The PC is changed only here, after Save. Cancelling leaves every field
                // untouched.
                pc.Name = name.Text.Trim();
                pc.Address = found.Address;
                pc.Port = found.Port;
                // The password as it stands in the box is kept, changed or not.
                pc.PasswordEnc = Settings.Protect(pwBox.Text);
                return Task.FromResult(true);
            }
        }
    }
