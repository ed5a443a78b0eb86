/*
 * Runs either as a command-line tool, when arguments are given, or as a single-instance tray
 * application. In tray mode TrayContext loads the config, builds the menu, registers global
 * shortcuts and starts a ClipPeer that exchanges the text held in a SharedSlot with one other
 * computer. Shortcut presses and menu clicks either switch to a configured target on a background
 * task or copy, paste or send text through that slot. Work that finishes on background tasks or in
 * peer events comes back to the UI thread through menu.BeginInvoke before it touches the menu, the
 * config or balloon tips. The clipBusy flag keeps copy and paste from overlapping, and the editing
 * flag allows one setup or settings window at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SwitchDesk {
/// <summary>Runs from the tray icon, or by itself when an argument is given.</summary>
internal sealed class TrayContext : ApplicationContext {
    // Ids of the three fixed shortcuts. The switch targets use their
    // position + 1, so each id stays distinct.
    private const int CopyHotkeyId = 0x1001;
    private const int PasteHotkeyId = 0x1002;
    private const int ShareHotkeyId = 0x1003;

    /// <summary>
    /// Read by the menu, the shortcuts and the clipboard peer, changed in place by the setup and
    /// settings windows, and saved here after a successful profile check.
    /// </summary>
    private readonly Config config;
    private readonly HotkeyWindow hotkeys = new HotkeyWindow();
    private readonly ContextMenuStrip menu = new ContextMenuStrip();
    private readonly NotifyIcon icon;
    /// <summary>
    /// The shared clipboard text; the peer reads and replaces it, and its Changed event refreshes
    /// the status line.
    /// </summary>
    private readonly SharedSlot slot = new SharedSlot();
    private readonly ClipPeer peer;
    /// <summary>
    /// A disabled item used only as a status line; UpdateClipStatus rewrites its text.
    /// </summary>
    private readonly ToolStripMenuItem clipStatus = new ToolStripMenuItem { Enabled = false };
    private ClipboardForm clipForm;
    /// <summary>
    /// Held across the awaits in CopyShared and PasteShared, so a second press during a copy or
    /// paste is ignored instead of taking a second clipboard snapshot.
    /// </summary>
    private bool clipBusy;
    private bool editing; // set while a management window is open

    public TrayContext() {
        config = Config.Load();
        Theme.Apply(config.Theme);

        // Reading Handle creates the menu's window handle now, so BeginInvoke on the menu works
        // from background tasks before the menu has ever been shown.
        _ = menu.Handle; // constructed while the menu may not be showing
        icon = new NotifyIcon {
            Icon = AppIcon.Tray,
            Text = "SwitchDesk",
            ContextMenuStrip = menu,
            Visible = true,
        };
        icon.MouseClick += (_, e) => {
            if (e.Button == MouseButtons.Right) {
                // Only a right click opens the menu, through NotifyIcon's non-public
                // ShowContextMenu; if reflection finds no such method, the null-conditional call
                // does nothing.
                typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(icon, null);
            }
        };
        // The three fixed ids are checked first; any other id is a target's index plus one, as
        // RegisterHotkeys assigns, so id 1 switches to Targets[0].
        hotkeys.Pressed += id => {
            if (id == CopyHotkeyId) { CopyShared(); return; }
            if (id == PasteHotkeyId) { PasteShared(); return; }
            if (id == ShareHotkeyId) { ShareWindowsClipboard(); return; }
            SwitchTo(config.Targets[id - 1], true);
        };
        peer = new ClipPeer(slot);
        // Both events go to OnClipChanged, which moves the status update onto the UI thread.
        slot.Changed += OnClipChanged;
        peer.StatusChanged += OnClipChanged;

        BuildMenu();
        RegisterHotkeys(true);
        StartSharedClipboard();
        CheckProfiles();

        // The first run goes straight to choosing shortcuts, so the program
        // is not a tray icon with an empty menu.
        if (!config.SetupDone && config.Targets.Count == 0) {
            // BeginInvoke posts the wizard to the message loop, so it opens once Application.Run
            // is pumping messages rather than inside this constructor.
            menu.BeginInvoke(new Action(() => EditShortcuts(true)));
        }
    }

    /// <summary>Gets the newest monitor profiles, at most once a week.</summary>
    private void CheckProfiles(bool force = false) {
        // Skips the check unless forced when auto-update is off or the last check is under seven
        // days old; with no earlier check the pattern fails and the check runs, and one made three
        // days ago is skipped.
        if (!force && (!config.AutoUpdateProfiles
                       || config.ProfilesChecked is DateTime last
                       && DateTime.UtcNow - last < TimeSpan.FromDays(7))) {
            return;
        }
        _ = Task.Run(async () => {
            Profiles.UpdateResult result = await Profiles.UpdateAsync();
            Config.Log(result.ToString());
            try {
                // The download runs on the thread pool, while saving and the balloon run on the UI
                // thread; BeginInvoke throws InvalidOperationException once the menu's handle is
                // gone.
                menu.BeginInvoke(new Action(() => {
                    if (result.Error == null) {
                        config.ProfilesChecked = DateTime.UtcNow; // an unreachable site is retried
                        config.Save();
                    }
                    // A balloon appears only when profiles were added or updated, so a check that
                    // changes nothing stays silent.
                    if (result.Added + result.Updated > 0) {
                        Warn(result.ToString());
                    }
                }));
            } catch (InvalidOperationException) {
                // the tray context closed before the check came back
            }
        });
    }

    /// <summary>
    /// Rebuilds every item from scratch, so it can be called again after settings change; each
    /// target item's click handler captures its own target.
    /// </summary>
    private void BuildMenu() {
        menu.Items.Clear();
        if (config.Targets.Count == 0) {
            menu.Items.Add("Set up SwitchDesk…", null, (_, _) => EditShortcuts(true));
        }
        foreach (Target target in config.Targets) {
            var item = new ToolStripMenuItem("Switch to " + target.Name) {
                ShortcutKeyDisplayString = target.Hotkey,
            };
            item.Click += (_, _) => SwitchTo(target, false);
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(clipStatus);
        menu.Items.Add("Show Shared Clipboard…", null, (_, _) => ShowSharedClipboard());
        menu.Items.Add(new ToolStripMenuItem("Send Windows Clipboard to Shared",
                        null, (_, _) => ShareWindowsClipboard()) {
            ShortcutKeyDisplayString = config.ShareHotkey,
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings…", null, (_, _) => EditShortcuts(false));
        // The check mark is read back from Startup.Enabled after each toggle, so it shows what the
        // setting holds after the change.
        var startup = new ToolStripMenuItem("Start with Windows") { Checked = Startup.Enabled };
        startup.Click += (_, _) => {
            Startup.Enabled = !Startup.Enabled;
            startup.Checked = Startup.Enabled;
        };
        menu.Items.Add(startup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
    }

    /// <summary>
    /// Clears every shortcut first, then registers targets under their index plus one and the fixed
    /// ones under their own ids. A shortcut that parses to Keys.None is skipped without a warning,
    /// and all registrations that fail are joined into a single balloon, shown only when warn is
    /// true.
    /// </summary>
    private void RegisterHotkeys(bool warn = true) {
        hotkeys.UnregisterAll();
        var failed = new List<string>();
        for (int i = 0; i < config.Targets.Count; i++) {
            Keys key = Hotkey.Parse(config.Targets[i].Hotkey);
            if (key != Keys.None && !hotkeys.Register(i + 1, key)) {
                failed.Add(config.Targets[i].Hotkey + " (" + config.Targets[i].Name + ")");
            }
        }
        var fixedHotkeys = new[] {
            (CopyHotkeyId, config.CopyHotkey, "Copy to shared clipboard"),
            (PasteHotkeyId, config.PasteHotkey, "Paste shared clipboard"),
            (ShareHotkeyId, config.ShareHotkey, "Send Windows clipboard to shared"),
        };
        foreach (var (id, hk, label) in fixedHotkeys) {
            Keys key = Hotkey.Parse(hk);
            if (key != Keys.None && !hotkeys.Register(id, key)) {
                failed.Add(hk + " (" + label + ")");
            }
        }
        if (failed.Count > 0 && warn) {
            Warn("Shortcut already in use: " + string.Join(", ", failed));
        }
    }

    /// <summary>
    /// Alternates between the setup wizard and the settings window until neither asks for the
    /// other. For example, setup with OpenSettings opens settings, settings with RunSetup goes back
    /// to setup, and a settings window with Reopen opens again on the same section after the theme
    /// is reapplied.
    /// </summary>
    private void EditShortcuts(bool setup) {
        if (editing) return;
        editing = true;
        bool recording = false; // set while a shortcut box is being clicked
        // While a shortcut box records, every shortcut is unregistered so the pressed keys reach
        // the box instead of firing; afterwards they are registered again without warnings.
        Action<bool> onRecording = on => {
            recording = on;
            if (on) hotkeys.UnregisterAll();
            else RegisterHotkeys(false);
        };
        int? openSection = null; // which settings page to open on
        bool? next = setup; // true: the setup wizard, false: settings, null: done
        try {
            while (next.HasValue) {
                if (next.Value) {
                    // The wizard runs with no shortcuts registered.
                    hotkeys.UnregisterAll();
                    using (var run = new SetupForm(config, hotkeys)) {
                        run.ShowDialog();
                        next = run.OpenSettings ? false : null;
                    }
                    continue;
                }

                RegisterHotkeys(false);
                HotkeyBox.Recording += onRecording;
                using (var form = new SettingsForm(config, hotkeys, openSection,
                           new SettingsHost(ClipState, StartSharedClipboard, ShowSharedClipboard,
                               () => { BuildMenu(); if (!recording) RegisterHotkeys(false); }))) {
                    try {
                        form.ShowDialog();
                    } finally {
                        // Recording is subscribed through the type, so the handler is removed as
                        // each window closes; otherwise later passes of the loop would attach it
                        // again.
                        HotkeyBox.Recording -= onRecording;
                    }
                    openSection = form.Reopen ? form.Section : null;
                    if (form.Reopen) Theme.Apply(config.Theme);
                    next = form.Reopen ? false : form.RunSetup ? true : null;
                }
            }
        } finally {
            // Cleared in finally so a window that throws does not block later attempts to open
            // settings.
            editing = false;
        }
        // After the windows close, the menu, shortcuts (now with warnings) and peer are rebuilt
        // from whatever the config holds.
        BuildMenu();
        RegisterHotkeys(true);
        StartSharedClipboard();
    }

    private void StartSharedClipboard() {
        // Configured from the config on every call, so an edited host or key takes effect when
        // settings close.
        peer.Configure(config.PeerHost, ClipWire.ParseKey(config.Key));
        string listenError = peer.Listen();
        if (listenError != null) {
            Config.Log($"Shared clipboard: cannot listen on port {ClipWire.Port}: {listenError}");
            Warn($"Shared clipboard cannot listen on port {ClipWire.Port}: {listenError}");
        }
        // The fetch task is not awaited here; its outcome reaches the status line through the
        // peer's and slot's events.
        if (peer.Configured) peer.Fetch(TimeSpan.FromSeconds(2)); // show the peer's slot
        UpdateClipStatus();
    }

    /// <summary>
    /// Raised by the slot and the peer, possibly off the UI thread, so the update is posted to the
    /// menu.
    /// </summary>
    private void OnClipChanged() {
        try {
            menu.BeginInvoke(new Action(UpdateClipStatus));
        } catch (InvalidOperationException) {
            // closed after this event started
        }
    }

    /// <summary>
    /// Gives the settings window a label and a flag: "Unreachable" with false, "Connected" with
    /// true, "Ready" with true while reachability is unknown, and "Not set up" with null.
    /// </summary>
    private (string, bool?) ClipState() => peer.Configured
        ? (peer.Reachable == false ? ("Unreachable", false) : peer.Reachable == true ? ("Connected", true) : ("Ready", true))
        : ("Not set up", null);

    private void UpdateClipStatus() {
        int length = slot.Value.Text.Length;
        // For example, one character reads "1 character" and 12345 reads "12,345 characters" under
        // an English culture, because N0 adds grouping.
        clipStatus.Text = "Shared clipboard: " + (peer.Configured
            ? (peer.Reachable == false ? "other computer unreachable"
               : length == 0 ? "empty" : $"{length:N0} character{(length == 1 ? "" : "s")}")
            : "not set up");
    }

    private void ShowSharedClipboard() {
        // One window is reused and made again only after it has been closed and disposed.
        if (clipForm == null || clipForm.IsDisposed) {
            clipForm = new ClipboardForm(slot, peer, ShareWindowsClipboard);
        }
        clipForm.Show();
        clipForm.Activate();
    }

    /// <summary>Puts the focused app's selected text into the shared clipboard.</summary>
    private async void CopyShared() {
        if (clipBusy || !SharedClipboardReady()) return;
        clipBusy = true;
        try {
            // Waits for the copy shortcut's keys to come up so the sent Ctrl+C is not combined
            // with them; a false result ends the copy.
            if (!await Keyboard.WaitForRelease(Hotkey.Parse(config.CopyHotkey))) return;
            // A null snapshot means the Windows clipboard could not be taken, and the copy stops
            // before anything is sent.
            var saved = ClipboardSnapshot.Take(hotkeys.Handle);
            if (saved == null) { Warn("Shared clipboard: the Windows clipboard is in use by another app."); return; }
            // The clipboard sequence number before Ctrl+C shows whether the app copied anything.
            uint before = WinClipboard.Sequence;
            Keyboard.SendCtrl(Keys.C);
            // Polls every 10 ms for about a second, up to 100 checks, until the sequence number
            // changes.
            for (int waited = 0; waited < 1000 && WinClipboard.Sequence == before; waited += 10) {
                await Task.Delay(10); // wait for the app, up to a second
            }
            if (WinClipboard.Sequence == before) {
                saved.Discard(); return; // nothing was selected, or the app does not copy
            }
            // A short pause after the change before the text is read.
            await Task.Delay(50);
            string text = WinClipboard.ReadText(hotkeys.Handle);
            // Puts back what the Windows clipboard held before, so the user's own clipboard is
            // left as it was.
            saved.Restore(hotkeys.Handle);
            if (!string.IsNullOrEmpty(text)) Share(text);
        } catch (Exception ex) {
            Config.Log($"Shared clipboard copy: {ex}");
        } finally {
            clipBusy = false;
        }
    }

    /// <summary>
    /// Reads the Windows clipboard directly, with no keystroke and no snapshot, and does not set
    /// clipBusy.
    /// </summary>
    private void ShareWindowsClipboard() {
        if (clipBusy || !SharedClipboardReady()) return;
        string text = WinClipboard.ReadText(hotkeys.Handle);
        if (text != null && text.Length > 0) Share(text);
    }

    private void Share(string text) {
        if (!ClipWire.Fits(text)) {
            Warn("Shared clipboard: the text is too large to share (about 2 MB at most).");
            return;
        }
        // The slot changes locally even if sending fails, and the result of Send is not waited on.
        slot.SetLocal(text);
        peer.Send(); // the status line shows the outcome either way
    }

    /// <summary>Pastes the shared clipboard where the cursor is, then gives back the Windows clipboard.</summary>
    private async void PasteShared() {
        if (clipBusy || !SharedClipboardReady()) return;
        clipBusy = true;
        try {
            // Fetching again first, so pasting picks up what the other
            // computer copied a moment ago.
            if (!await peer.Fetch(TimeSpan.FromMilliseconds(500))) await peer.Fetch(TimeSpan.FromSeconds(2));
            string text = slot.Value.Text;
            if (text.Length == 0) return;
            if (!await Keyboard.WaitForRelease(Hotkey.Parse(config.PasteHotkey))) return;
            var saved = ClipboardSnapshot.Take(hotkeys.Handle);
            if (saved == null) { Warn("Shared clipboard: the Windows clipboard is in use by another app."); return; }
            // Line endings are converted for Windows before the text goes on the clipboard, and
            // Ctrl+V is sent only if it was set.
            if (WinClipboard.SetTemporaryText(hotkeys.Handle, WinClipboard.WindowsLineEndings(text))) {
                Keyboard.SendCtrl(Keys.V);
                await Task.Delay(400); // give the app time to read it before it is replaced
            }
            // Restored whether or not the text could be set.
            saved.Restore(hotkeys.Handle);
        } catch (Exception ex) {
            Config.Log($"Shared clipboard paste: {ex}");
        } finally {
            clipBusy = false;
        }
    }

    private bool SharedClipboardReady() {
        bool ready = peer.Configured;
        if (!ready) Warn("Shared clipboard: set the other computer and the key in Settings first.");
        return ready;
    }

    private void SwitchTo(Target target, bool fromHotkey) {
        _ = Task.Run(() => {
            // Runs on the thread pool, so the 400 ms wait does not hold up the UI.
            if (fromHotkey) Thread.Sleep(400); // let the keys pressed for the shortcut come up first
            // Only error lines are kept and joined with "; ", so a switch that succeeds shows
            // nothing.
            var problems = Switcher.Switch(target, config, fromHotkey ? "shortcut" : "menu")
                .Where(l => l.IsError).Select(l => l.Text).ToList();
            if (problems.Count == 0) return;
            string message = "Switch to " + target.Name + ": " + string.Join("; ", problems);
            menu.BeginInvoke(new Action(() => Warn(message)));
        });
    }

    /// <summary>
    /// Every warning is a balloon with a 5000 ms timeout.
    /// </summary>
    private void Warn(string message) =>
        icon.ShowBalloonTip(5000, "SwitchDesk", message, ToolTipIcon.Warning);

    protected override void ExitThreadCore() {
        // The icon is hidden first, then the listener is stopped and the shortcut window disposed,
        // before the message loop ends.
        icon.Visible = false;
        peer.StopListening(); // closes the listener and any computer that stayed connected
        hotkeys.Dispose();
        base.ExitThreadCore();
    }
}

internal static class Program {
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args) {
        if (args.Length > 0) {
            // This project builds as a WinExe, so a command prompt does not
            // attach to its output. Re-attach for switch results and errors.
            AttachConsole(-1);
            // Command mode skips the single-instance check and the tray, and returns an exit code
            // instead.
            return RunCommand(args);
        }
        // The mutex stays held for as long as Application.Run runs; when another instance already
        // owns it, first is false and this process exits.
        using var single = new Mutex(true, @"SwitchDesk.SingleInstance", out bool first);
        if (!first) return 0; // already running
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
        return 0;
    }

    /// <summary>
    /// Exit codes: 0 for success, 1 when the operation fails, and 2 for bad usage, an unknown
    /// target or a shared clipboard that is not set up.
    /// </summary>
    private static int RunCommand(string[] args) {
        Config config = Config.Load();
        // Cases guarded by when fall through to the usage message if the argument count is wrong,
        // as does --report with more than one note.
        switch (args[0]) {
            case "--version":
                Console.WriteLine("SwitchDesk " + App.Version);
                return 0;
            case "--list":
                Console.WriteLine(config.DescribeTargets());
                return 0;
            case "--detect":
                Console.WriteLine(Detect.Run(config));
                return 0;
            case "--report":
                if (args.Length <= 2) {
                    // .Result blocks the console thread until the report is sent.
                    Report.Result report = Report.SendAsync(Detect.Run(config), null,
                        args.Length == 2 ? args[1] : null).Result;
                    (report.Ok ? Console.Out : Console.Error).WriteLine(report.Message);
                    return report.Ok ? 0 : 1;
                }
                break;
            case "--update-profiles":
                Profiles.UpdateResult update = Profiles.UpdateAsync().Result;
                Console.WriteLine(update);
                if (update.Error == null) {
                    config.ProfilesChecked = DateTime.UtcNow;
                    config.Save();
                }
                return update.Error == null ? 0 : 1;
            case "--status":
                List<MonitorInfo> monitors = MonitorControl.Open();
                try {
                    foreach (MonitorInfo m in monitors) {
                        string input = MonitorControl.ReadInput(m.Handle) is int v
                            ? v + " (" + Profiles.InputLabel(v, config.ProfileFor(m)) + ")"
                            : "no answer";
                        Console.WriteLine($"Monitor {m.Label} ({m.Manufacturer}-{m.Product}): input {input}");
                    }
                    if (monitors.Count == 0) Console.WriteLine("Monitor: none found");
                } finally {
                    // The monitors opened above are always closed, even if reading an input
                    // throws.
                    MonitorControl.Close(monitors);
                }
                foreach (LogitechDevice d in LogitechDevice.OpenAll()) {
                    // Each device is disposed after use, and an error from one device is printed
                    // without stopping the rest.
                    using (d) {
                        try {
                            Console.WriteLine(d.Describe() + ": "
                                + (d.GetChannel() is { } ch ? $"channel {ch.Item1} of {ch.Item2}" : "no host switching"));
                        } catch (Exception ex) {
                            Console.WriteLine(d.Name + ": " + ex.Message);
                        }
                    }
                }
                Console.WriteLine("Targets:");
                Console.WriteLine(config.DescribeTargets());
                return 0;
            case "--switch" when args.Length == 2:
                Target target = config.FindTarget(args[1]);
                if (target == null) {
                    Console.Error.WriteLine("Unknown target \"" + args[1] + "\". Known targets:");
                    Console.Error.WriteLine(config.DescribeTargets());
                    return 2;
                }
                var result = Switcher.Switch(target, config, "command line");
                foreach (var line in result) (line.IsError ? Console.Error : Console.Out).WriteLine(line.Text);
                bool failed = result.Any(l => l.IsError);
                if (!failed) Console.WriteLine("Switched to " + target.Name + ".");
                return failed ? 1 : 0;
            case "--clip-get" when args.Length == 1:
            // Both labels share a body; --clip-get only matches with no text, so args.Length == 2
            // means --clip-set and passes its text.
            case "--clip-set" when args.Length == 2:
                return RunClipCommand(config, args.Length == 2 ? args[1] : null);
        }
        Console.Error.WriteLine("Usage: SwitchDesk [--status | --list | --switch \"<target>\" | --detect | --report [\"<notes>\"] | --update-profiles | --clip-get | --clip-set \"<text>\" | --version]");
        return 2;
    }

    /// <summary>
    /// Talks with the other computer's SwitchDesk. With text, answers whether
    /// that computer is now holding it; without, shows what it is holding.
    /// </summary>
    private static int RunClipCommand(Config config, string text) {
        // Sending uses one slot and peer, and reading back uses a fresh slot and probe, so the
        // fetched value is not mixed up with the one just set.
        var local = new SharedSlot();
        var peer = new ClipPeer(local);
        peer.Configure(config.PeerHost, ClipWire.ParseKey(config.Key));
        if (!peer.Configured) {
            Console.Error.WriteLine("Set the other computer and the key in Settings first.");
            return 2;
        }
        if (text != null) {
            local.SetLocal(text);
            if (!peer.Send().Result) {
                Console.Error.WriteLine("No \"ok\" from " + config.PeerHost + ".");
                return 1;
            }
            Console.WriteLine($"Set acknowledged, time {local.Value.Stamp}.");
        }
        // Taken after SetLocal, so it holds the text and stamp that were sent.
        var sent = local.Value;
        var remote = new SharedSlot();
        var probe = new ClipPeer(remote);
        probe.Configure(config.PeerHost, ClipWire.ParseKey(config.Key));
        if (!probe.Fetch(TimeSpan.FromSeconds(2)).Result) {
            Console.Error.WriteLine("No valid \"clip\" reply from " + config.PeerHost + ".");
            return 1;
        }
        var read = remote.Value;
        Console.WriteLine($"Slot on {config.PeerHost}: {read.Text.Length} characters, time {read.Stamp}.");
        if (text == null) return 0;
        // Both text and stamp must match to count as the same; any difference returns 1.
        bool same = read.Text == sent.Text && read.Stamp == sent.Stamp;
        Console.WriteLine(same
            ? "Read back the same text and time."
            : "Read back something different: the other computer has a newer slot.");
        return same ? 0 : 1;
    }
}
}
