/*
 * A four-page first-run dialog that edits a DeskDraft built from the config and writes it into the
 * config only in Finish, or just marks setup done when skipped. ShowPage is the one place that
 * switches pages, rebuilds the editor on the page being shown and recomputes the Next button. The
 * editors' Edited events and the device scan also call UpdateNext, so the button follows the draft
 * as it changes. Scanning runs on a worker thread when the form is first shown and again on
 * request, and shortcut suggestions are made as the shortcuts page appears.
 */
namespace SwitchDesk;

/// First-run guide: the desk first, then the computers around it, then one
/// shortcut per computer.
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Page indices that double as step numbers: ShortcutsPage (3) is also the step count shown as
    /// "Step n of 3", and pages must be added to the list in this order so pages[i] is page i.
    /// </summary>
    private const int Welcome = 0, DevicesPage = 1, ComputersPage = 2, ShortcutsPage = 3;
    private readonly Config config;
    private readonly HotkeyWindow hotkeys;
    private readonly DeskDraft draft;
    private readonly List<Control> pages = [];
    private readonly Button back = Ui.Button("Back");
    private readonly Button next = Ui.Primary("Get started");
    private readonly Button scanAgain = Ui.Button("Scan again");
    private readonly LinkLabel skip = new()
    {
        Text = "Skip, I will set it up in Settings",
        AutoSize = true,
        Anchor = AnchorStyles.Left,
    };
    private readonly Label scanStatus;
    private readonly CheckBox startup = new()
    {
        Text = "Start SwitchDesk when I sign in",
        AutoSize = true,
        Margin = new(0, 10, 0, 4),
    };
    private readonly DevicePicker picker;
    private readonly ComputerEditor computers;
    private readonly ShortcutList shortcuts;
    /// <summary>
    /// Computers already offered a shortcut, so a suggested key the user later clears is not
    /// offered again when the shortcuts page reappears.
    /// </summary>
    private readonly HashSet<Target> suggested = [];
    /// <summary>
    /// Index of the visible page, set only in ShowPage and read by the Back and Next handlers,
    /// UpdateNext and Scan.
    /// </summary>
    private int page;
    /// <summary>
    /// Stops overlapping scans, since both the Shown event and the Scan again button start one.
    /// </summary>
    private bool scanning;

    /// <summary>True when the guide was skipped so Settings should open.</summary>
    public bool OpenSettings { get; private set; }

    public SetupForm(Config config, HotkeyWindow hotkeys)
    {
        this.config = config;
        this.hotkeys = hotkeys;
        draft = new(config);
        // The lambda runs the query each time it is called, so it yields every computer's current
        // shortcut in the draft plus the copy, paste and share shortcuts from the config.
        HotkeyCheck check = new(hotkeys, () => draft.Targets
            .Select(t => Hotkey.Parse(t.Hotkey))
            .Concat(new[] { config.CopyHotkey, config.PasteHotkey, config.ShareHotkey }
                .Select(Hotkey.Parse)));

        Text = "SwitchDesk setup";
        Icon = AppIcon.Window;
        Theme.Style(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(Ui.S(this, 760), Ui.S(this, 560));

        int margin = Ui.S(this, 48);
        // Width available to page content between the two side margins; the picker and shortcut
        // list take a further scrollbar width and 4 pixels off so their rows fit beside a
        // scrollbar.
        int content = ClientSize.Width - 2 * margin;
        TableLayoutPanel nav = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new(margin, Ui.S(this, 12), margin, Ui.S(this, 20)),
        };
        // The first column takes all spare width, keeping the skip link at the left and pushing
        // Back and Next to the right edge.
        nav.ColumnStyles.Add(new(SizeType.Percent, 100f));
        nav.ColumnStyles.Add(new());
        nav.ColumnStyles.Add(new());
        skip.LinkColor = skip.ActiveLinkColor = Theme.Accent;
        back.Anchor = next.Anchor = AnchorStyles.Right;
        back.Margin = new(0, 0, 8, 0);
        nav.Controls.Add(skip);
        nav.Controls.Add(back);
        nav.Controls.Add(next);

        Panel pane = new()
        {
            Dock = DockStyle.Fill,
            Padding = new(margin, Ui.S(this, 24), margin, 0),
        };

        // Welcome.
        FlowLayoutPanel steps = new()
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new(0, 12, 0, 0),
        };
        steps.Controls.Add(StepCard(1, "Pick the devices on this desk",
            "Any mix you like: a monitor, a keyboard, a mouse, or just one of them.", content));
        steps.Controls.Add(StepCard(2, "Add the computers that share it",
            "For each one, say which monitor input and which Easy-Switch channel it uses.", content));
        steps.Controls.Add(StepCard(3, "Choose a shortcut for each computer",
            "One key combination moves everything at once.", content));
        pages.Add(Page(Welcome, "Set up your desk",
            "SwitchDesk hands your monitor, keyboard and mouse from one computer to another with a single shortcut. Three steps and it is ready.",
            steps, null, content));

        // Step 1: devices.
        picker = new(draft, content - SystemInformation.VerticalScrollBarWidth - 4, false)
        {
            Dock = DockStyle.Fill,
        };
        picker.Edited += UpdateNext;
        scanStatus = Ui.Text("", content - Ui.S(this, 130), subtitle: true);
        scanStatus.Anchor = AnchorStyles.Left;
        scanStatus.Margin = new(12, 0, 0, 0);
        scanAgain.Click += async (_, _) => await Scan();
        FlowLayoutPanel scanRow = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new(0, 8, 0, 0),
        };
        scanRow.Controls.Add(scanAgain);
        scanRow.Controls.Add(scanStatus);
        pages.Add(Page(DevicesPage, "Which devices are on this desk?",
            "These were found on this computer. Tick the ones SwitchDesk should move. One device is enough, and you can change this later.",
            picker, scanRow, content));

        // Step 2: computers.
        computers = new(draft);
        computers.Edited += UpdateNext;
        pages.Add(Page(ComputersPage, "Which computers share this desk?",
            "For each computer, say where each device finds it. This computer is filled in from where the devices are right now.",
            computers, Ui.Text("Not sure which input or channel another computer uses? Run SwitchDesk on that computer: its setup shows where the devices are.",
                content, subtitle: true), content));

        // Step 3: shortcuts.
        shortcuts = new(draft, check, content - SystemInformation.VerticalScrollBarWidth - 4)
        {
            Dock = DockStyle.Fill,
        };
        shortcuts.Edited += UpdateNext;
        // Ticked on the first run; after that it shows whether starting at sign-in is currently
        // on.
        startup.Checked = !config.SetupDone || Startup.Enabled;
        pages.Add(Page(ShortcutsPage, "Choose a shortcut for each computer",
            "Click a box and press the keys: two of Ctrl, Alt, Shift plus one more key; Backspace clears it. A shortcut is optional: the tray menu always lists every computer.",
            shortcuts, Ui.Stack(startup,
                Ui.Text("The shared clipboard is separate and optional. Set it up later from Settings.",
                    content, subtitle: true)), content));

        // Every page sits in the same pane, hidden; ShowPage makes exactly one of them visible.
        foreach (Control p in pages)
        {
            pane.Controls.Add(p);
        }

        Controls.Add(pane);
        Controls.Add(nav);

        // Back is hidden on the Welcome page, so this never asks for a page below 0.
        back.Click += (_, _) => ShowPage(page - 1);
        next.Click += (_, _) =>
        {
            // Next on the last page is the only path to Finish.
            if (page == ShortcutsPage)
            {
                Finish();
            }
            else
            {
                ShowPage(page + 1);
            }
        };
        // Skipping saves the config marked as set up without applying the draft, and OpenSettings
        // tells the caller to open Settings next.
        skip.LinkClicked += (_, _) =>
        {
            this.config.SetupDone = true;
            this.config.Save();
            OpenSettings = true;
            Close();
        };
        // The first scan starts when the window is first displayed rather than while it is being
        // built.
        Shown += async (_, _) => await Scan();
        ShowPage(Welcome);
    }

    private Control StepCard(int number, string title, string text, int width)
    {
        Card card = new()
        {
            ColumnCount = 2,
            MinimumSize = new(width, 0),
            MaximumSize = new(width, 0),
            Padding = new(16, 14, 16, 14),
            Margin = new(0, 0, 0, 12),
        };
        card.ColumnStyles.Add(new());
        card.ColumnStyles.Add(new(SizeType.Percent, 100f));
        card.Controls.Add(new Badge(number));
        card.Controls.Add(Ui.Stack(
            Ui.Text(title, emphasized: true),
            Ui.Text(text, width - Ui.S(this, 90), subtitle: true)));
        return card;
    }

    private Control Page(int step, string heading, string help, Control body, Control? below, int width)
    {
        TableLayoutPanel page = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Visible = false,
        };
        page.ColumnStyles.Add(new(SizeType.Percent, 100f));
        // The Welcome page has no step bar; the computers page (2), for example, shows "Step 2 of
        // 3".
        if (step > 0)
        {
            FlowLayoutPanel dots = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new(0, 0, 0, 10),
            };
            dots.Controls.Add(Ui.Text($"Step {step} of {ShortcutsPage}", subtitle: true));
            dots.Controls.Add(new StepBar(step, ShortcutsPage));
            page.RowStyles.Add(new());
            page.Controls.Add(dots);
        }

        Label title = Ui.Heading(heading);
        if (step == Welcome)
        {
            title.Font = new(title.Font.FontFamily, 20f);
            title.Margin = new(0, Ui.S(this, 18), 0, 8);
        }

        Label note = Ui.Text(help, width, subtitle: true);
        note.Margin = new(0, 0, 0, 12);
        // Row styles are added in the same order as the controls, so each control lands in its own
        // row; only the body row is a percentage, letting it fill the leftover height while the
        // rest size to content.
        body.Margin = new();
        page.RowStyles.Add(new());
        page.RowStyles.Add(new());
        page.RowStyles.Add(new(SizeType.Percent, 100f));
        page.Controls.Add(title);
        page.Controls.Add(note);
        page.Controls.Add(body);
        if (below is not null)
        {
            below.Margin = new(0, 8, 0, 0);
            page.RowStyles.Add(new());
            page.Controls.Add(below);
        }

        return page;
    }

    /// <summary>Shows one step, preparing what it needs each time it appears.</summary>
    internal void ShowPage(int index)
    {
        page = index;
        // Shown before it is rebuilt: Mono's ListBox, given a selection while hidden, scrolls
        // past its last item and then fails to paint.
        for (int i = 0; i < pages.Count; i++)
        {
            pages[i].Visible = i == page;
        }

        // Each editor is rebuilt every time its page appears, so it reflects draft changes made on
        // other pages or by a scan.
        if (page == DevicesPage)
        {
            picker.Rebuild();
        }

        if (page == ComputersPage)
        {
            // The computers page always starts with at least one computer, so there is something
            // to fill in before Next can be enabled.
            if (draft.Targets.Count == 0)
            {
                draft.AddTarget();
            }

            computers.Rebuild();
        }

        if (page == ShortcutsPage)
        {
            // Suggestions go into the draft before the rebuild so the list shows them.
            SuggestShortcuts();
            shortcuts.Rebuild();
        }

        back.Visible = page > Welcome;
        skip.Visible = page == Welcome;
        next.Text = page == Welcome ? "Get started" : page == ShortcutsPage ? "Finish" : "Next";
        AcceptButton = next;
        // Next's state depends on the page just shown, so it is recomputed last.
        UpdateNext();
    }

    private void UpdateNext()
    {
        // The devices page needs at least one device, the computers page needs at least one
        // computer and none with a problem, the shortcuts page defers to the list's own check, and
        // Welcome is always ready.
        next.Enabled = page switch
        {
            DevicesPage => draft.Devices.Count > 0,
            ComputersPage => draft.Targets.Count > 0 && draft.Targets.All(t => draft.Problem(t) is null),
            ShortcutsPage => shortcuts.Valid,
            _ => true,
        };
    }

    /// <summary>Gives each new computer the next key in line, once, so switching just
    /// works. A computer that already has a shortcut, or whose next key is needed
    /// elsewhere, or taken, is left alone and the tray menu moves it instead.</summary>
    private void SuggestShortcuts()
    {
        // Only the digits 1 to 9 are offered, so computers from the tenth on get no suggestion.
        for (int i = 0; i < draft.Targets.Count && i < 9; i++)
        {
            Target target = draft.Targets[i];
            // HashSet.Add both tests and records, so each computer is considered at most once; one
            // that already has a shortcut is skipped before it is recorded.
            if (target.Hotkey is not null || !suggested.Add(target))
            {
                continue;
            }

            // The digit keys follow each other from D1, so the third computer (i = 2) is offered
            // Ctrl+Alt+3.
            Keys keys = Keys.Control | Keys.Alt | (Keys.D1 + i);
            // The key is given only if no computer in the draft already uses it and the hotkey
            // window reports it free; if the second computer already holds Ctrl+Alt+3, the third
            // computer stays without a shortcut.
            if (draft.Targets.All(t => Hotkey.Parse(t.Hotkey) != keys) && hotkeys.IsFree(keys))
            {
                target.Hotkey = Hotkey.Format(keys);
            }
        }
    }

    private async Task Scan()
    {
        if (scanning)
        {
            return;
        }

        scanning = true;
        scanAgain.Enabled = false;
        scanStatus.Text = "Looking for devices…";
        // Decided before the scan: true only when the draft has never been scanned and holds no
        // devices, so known devices are ticked automatically just once and later scans only
        // refresh the found list.
        bool first = !draft.Scanned && draft.Devices.Count == 0;
        // The scan runs on a worker thread to keep the window responsive; the code after the await
        // resumes on the UI thread.
        List<Found> found = await Task.Run(() => Desk.Scan(config));
        scanning = false;
        // The form may have been closed while the scan ran, so its controls must not be touched.
        if (IsDisposed)
        {
            return;
        }

        draft.SetFound(found);
        if (first)
        {
            foreach (Found device in found.Where(f => f.Known))
            {
                draft.Add(device);
            }
        }

        scanAgain.Enabled = true;
        scanStatus.Text = found.Count == 0
            ? "Nothing found. Turn a device on, connect it to this computer, then scan again."
            : "Missing something? Turn it on, connect it to this computer, then scan again.";
        // Only the visible page is rebuilt here; the other pages are rebuilt when ShowPage next
        // shows them.
        if (page == DevicesPage)
        {
            picker.Rebuild();
        }

        if (page == ComputersPage)
        {
            computers.Rebuild();
        }

        UpdateNext();
    }

    private void Finish()
    {
        // The config is saved before the start-at-sign-in setting is changed, so a failure there
        // is only logged and neither loses the setup nor keeps the dialog open.
        draft.Apply(config);
        config.SetupDone = true;
        config.Save();
        try
        {
            // The startup setting is written only when it differs from the checkbox.
            if (Startup.Enabled != startup.Checked)
            {
                Startup.Enabled = startup.Checked;
            }
        }
        catch (Exception ex)
        {
            Config.Log("Start with Windows: " + ex.Message);
        }

        // OK tells the caller setup was completed; skipping closes without it and sets
        // OpenSettings instead.
        DialogResult = DialogResult.OK;
        Close();
    }
}
