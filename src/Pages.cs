/*
 * Three WinForms editors over a shared DeskDraft: a computer list with a detail pane, a column of
 * shortcut cards, and a grid with one row per computer. Each one rebuilds its controls from
 * draft.Targets and draft.Devices. The controls' handlers capture the Target they were built for
 * and change it or the draft in place, then raise Edited so the owner can react. ShortcutList and
 * ComputerGrid judge shortcuts with a shared HotkeyCheck, while ComputerEditor and ComputerGrid
 * show per-computer problems from draft.Problem. Adding or removing a computer changes
 * draft.Targets, so the affected view calls its rebuild afterwards.
 */
namespace SwitchDesk;

/// <summary>A list of computers and, for the one selected, its name and where each device goes
/// when switching to it.</summary>
internal sealed class ComputerEditor : TableLayoutPanel {
  /// <summary>
  /// Raised after an add, a removal, a rename or a device choice, once the draft already holds the
  /// change.
  /// </summary>
  public event Action? Edited;

  private readonly DeskDraft draft;
  /// <summary>
  /// Derived from the control's font at construction and used for the computer names drawn in the
  /// list.
  /// </summary>
  private readonly Font bold;
  /// <summary>
  /// Owner-drawn, so its items are Target objects and DrawComputer paints them instead of their
  /// ToString text.
  /// </summary>
  private readonly ListBox list = new() {
    DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, BorderStyle = BorderStyle.None,
    Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), AccessibleName = "Computers"
  };
  /// <summary>
  /// Its three columns hold label, field and bin button for the name, then glyph, device name and
  /// choice for each device.
  /// </summary>
  private readonly Card detail = new() { Dock = DockStyle.Fill, AutoSize = false, ColumnCount = 3,
    Margin = new Padding(12, 0, 0, 0), Padding = new Padding(16, 14, 16, 12) };
  private readonly ToolTip tip = new();

  public ComputerEditor(DeskDraft draft) {
    this.draft = draft;
    bold = new Font(Font, FontStyle.Bold);
    Dock = DockStyle.Fill;
    Margin = new Padding(0);
    ColumnCount = 2;
    RowCount = 2;
    ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(this, 200)));
    ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
    RowStyles.Add(new RowStyle(SizeType.AutoSize));
    list.ItemHeight = Ui.S(this, 46);
    list.BackColor = Theme.Card;
    list.DrawItem += DrawComputer;
    // Each selection change, including those made by Rebuild, replaces the whole detail pane for
    // the new selection.
    list.SelectedIndexChanged += (_, _) => BuildDetail();
    Button add = Ui.Button("Add a computer");
    add.Dock = DockStyle.Fill;
    // Passing the new target makes Rebuild select it, so its detail opens at once.
    add.Click += (_, _) => { Target made = draft.AddTarget(); Rebuild(made); Edited?.Invoke(); };
    detail.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    detail.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    Controls.Add(list, 0, 0);
    Controls.Add(detail, 1, 0);
    // The detail spans both rows, so the add button sits only under the list.
    SetRowSpan(detail, 2);
    Controls.Add(add, 0, 1);
  }

  private Target? Current => list.SelectedItem as Target;

  /// <summary>
  /// Keeps the current selection when it is still in the draft, otherwise selects the first target.
  /// After "Remove this computer" the list still holds the removed target, so select is that
  /// target, Contains fails and Targets[0] is chosen. BuildDetail is called directly so the empty
  /// prompt also appears when there are no targets and no selection is set.
  /// </summary>
  public void Rebuild(Target? select = null) {
    select ??= Current;
    list.BeginUpdate();
    list.Items.Clear();
    foreach (Target target in draft.Targets) list.Items.Add(target);
    list.EndUpdate();
    if (draft.Targets.Count > 0)
      list.SelectedItem = select != null && draft.Targets.Contains(select) ? select : draft.Targets[0];
    BuildDetail();
  }

  /// <summary>
  /// Splits each item into halves: the bold name or "(no name)" on top, and either "This computer"
  /// in the accent colour or draft.Short below. With an item height of 46, half is 23.
  /// </summary>
  private void DrawComputer(object? sender, DrawItemEventArgs e) {
    if (e.Index < 0 || list.Items[e.Index] is not Target target) return;
    using SolidBrush back = new(e.State.HasFlag(DrawItemState.Selected) ? Theme.Selected : Theme.Card);
    e.Graphics.FillRectangle(back, e.Bounds);
    int inset = Ui.S(this, 10);
    int half = e.Bounds.Height / 2;
    Rectangle top = new(e.Bounds.X + inset, e.Bounds.Y + Ui.S(this, 4), e.Bounds.Width - 2 * inset, half - Ui.S(this, 2));
    Rectangle bottom = new(top.X, e.Bounds.Y + half, top.Width, half - Ui.S(this, 4));
    TextRenderer.DrawText(e.Graphics, target.Name.Trim().Length > 0 ? target.Name : "(no name)", bold, top,
      Theme.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    bool here = draft.IsHere(target);
    TextRenderer.DrawText(e.Graphics, here ? "This computer" : draft.Short(target), Font, bottom,
      here ? Theme.Accent : Theme.Muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
  }

  /// <summary>
  /// Clears and refills the detail pane for Current, so every control and handler in it belongs to
  /// that one target.
  /// </summary>
  private void BuildDetail() {
    detail.SuspendLayout();
    Ui.Clear(detail);
    Target? target = Current;
    if (target == null) {
      detail.Controls.Add(Ui.Text("Add the first computer: this one. Its devices are filled in from where they are now.", Ui.S(this, 380), enabled: true));
      detail.ResumeLayout();
      return;
    }

    Label problem = Ui.Text("", Ui.S(this, 400));
    problem.ForeColor = Theme.Warn;
    problem.Margin = new Padding(0, 10, 0, 0);
    // Refreshes the warning, repaints the list so the selected row shows the new name or "This
    // computer" state, and reports the edit.
    void ShowProblem() {
      problem.Text = Sentence(draft.Problem(target));
      list.Invalidate();
      Edited?.Invoke();
    }

    Label nameLabel = Ui.Text("Name", 0, true);
    nameLabel.Anchor = AnchorStyles.Left;
    nameLabel.Margin = new Padding(0, 0, 12, 0);
    TextBox nameBox = new() { Text = target.Name, AccessibleName = "Name" };
    Field nameField = new(nameBox, Ui.S(this, 200)) { Anchor = AnchorStyles.Left | AnchorStyles.Right,
      Margin = new Padding(0, 0, 10, 0) };
    // The name is written to the target on every keystroke, not when the box loses focus.
    nameBox.TextChanged += (_, _) => { target.Name = nameBox.Text; ShowProblem(); };
    Button remove = Ui.Bin("Remove this computer", tip);
    remove.Anchor = AnchorStyles.Left;
    // Removes without asking. Rebuild then falls back to the first remaining computer.
    remove.Click += (_, _) => { draft.Targets.Remove(target); Rebuild(null); Edited?.Invoke(); };
    detail.Controls.Add(nameLabel);
    detail.Controls.Add(nameField);
    detail.Controls.Add(remove);

    Label meaning = Ui.Text("When you switch to this computer:", 0, true);
    meaning.Margin = new Padding(0, 14, 0, 6);
    detail.Controls.Add(meaning);
    detail.SetColumnSpan(meaning, 3);

    // Each device fills one row of the three columns: type glyph, device name, choice box.
    foreach (DeskDevice device in draft.Devices) {
      Label name = Ui.Text(device.Name, bold: true);
      name.Anchor = AnchorStyles.Left;
      ComboBox where = new() { Width = Ui.S(this, 190), Margin = new Padding(0, 4, 0, 4),
        AccessibleName = device.Name };
      // The box is filled before its handler is attached, so filling it does not call Store.
      Choice.Fill(where, draft, device, target);
      where.SelectedIndexChanged += (_, _) => { Choice.Store(where, device, target); ShowProblem(); };
      detail.Controls.Add(Ui.Glyph(draft.TypeOf(device)));
      detail.Controls.Add(name);
      detail.Controls.Add(where);
    }
    if (draft.Devices.Count == 0) {
      Label none = Ui.Text("No devices were ticked in the step before. Go back and tick at least one.",
        Ui.S(this, 380), enabled: true);
      detail.Controls.Add(none);
      detail.SetColumnSpan(none, 3);
    }
    detail.Controls.Add(problem);
    detail.SetColumnSpan(problem, 3);
    // Sets the warning for the target as it is now, before any edit calls ShowProblem.
    problem.Text = Sentence(draft.Problem(target));
    detail.ResumeLayout();
  }

  /// <summary>A problem as a sentence: capitalised, with a full stop; nothing when there is none.</summary>
  private static string Sentence(string? text) =>
    text == null ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1) + ".";
}

/// <summary>One card per computer, with its summary, its shortcut and whether that shortcut is available.</summary>
internal sealed class ShortcutList : FlowLayoutPanel {
  public event Action? Edited;

  private readonly DeskDraft draft;
  private readonly HotkeyCheck check;
  /// <summary>
  /// Used as both minimum and maximum width, so every card has exactly this width.
  /// </summary>
  private readonly int rowWidth;
  /// <summary>
  /// Box and status pairs from the last Build, read by Valid and ShowStatus.
  /// </summary>
  private readonly List<(HotkeyBox Box, Label Status)> rows = [];

  public ShortcutList(DeskDraft draft, HotkeyCheck check, int rowWidth) {
    this.draft = draft;
    this.check = check;
    this.rowWidth = rowWidth;
    FlowDirection = FlowDirection.TopDown;
    WrapContents = false;
    AutoScroll = true;
    Margin = new Padding(0);
  }

  /// <summary>
  /// True when no box's value has a problem, and also when there are no rows.
  /// </summary>
  public bool Valid => rows.All(r => check.Problem(r.Box.Value) == null);

  public void Rebuild() => Ui.Quiet(this, Build);

  private void Build() {
    SuspendLayout();
    Ui.Clear(this);
    rows.Clear();
    foreach (Target target in draft.Targets) {
      Card row = new() { ColumnCount = 3, MinimumSize = new Size(rowWidth, 0), MaximumSize = new Size(rowWidth, 0) };
      row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(this, 170)));
      HotkeyBox box = new() { AccessibleName = "Shortcut for " + target.Name };
      Field boxField = new(box, Ui.S(this, 140)) { Anchor = AnchorStyles.Left, Margin = new Padding(8, 0, 10, 0) };
      Label status = Ui.Text("", Ui.S(this, 170));
      status.Anchor = AnchorStyles.Left;
      // The stored shortcut is loaded before ValueChanged is subscribed, so loading it does not
      // write back or raise Edited.
      box.Set(Hotkey.Parse(target.Hotkey));
      // A value of 0 clears the target's shortcut to null. The status of every row is then
      // refreshed, not only this one.
      box.ValueChanged += (_, _) => { target.Hotkey = box.Value == 0 ? null : Hotkey.Format(box.Value); ShowStatus(); Edited?.Invoke(); };
      row.Controls.Add(Ui.Stack(
        Ui.Text(target.Name, bold: true),
        Ui.Text(draft.Summary(target), Ui.S(this, 330), true)));
      row.Controls.Add(boxField);
      row.Controls.Add(status);
      Controls.Add(row);
      rows.Add((box, status));
    }
    ShowStatus();
    ResumeLayout();
  }

  /// <summary>
  /// Gives each row one of three states: the problem, capitalised, in the warning colour; "No
  /// shortcut" in muted text for 0; or "Available" in the ok colour.
  /// </summary>
  private void ShowStatus() {
    foreach ((HotkeyBox box, Label status) in rows) {
      string? problem = check.Problem(box.Value);
      status.Text = problem == null
        ? (box.Value == 0 ? "No shortcut" : "Available")
        : char.ToUpperInvariant(problem[0]) + problem.Substring(1);
      status.ForeColor = problem != null ? Theme.Warn : box.Value == 0 ? Theme.Muted : Theme.Ok;
    }
  }
}

/// <summary>One row per computer, labelled by name, with a column per device and one for its shortcut.</summary>
internal sealed class ComputerGrid : Card {
  public event Action? Edited;

  private readonly DeskDraft draft;
  private readonly HotkeyCheck check;
  /// <summary>
  /// Each target with its shortcut box, so Problems can check both after the build.
  /// </summary>
  private readonly List<(Target Target, HotkeyBox Box)> rows = [];
  private readonly ToolTip tip = new();
  // One font for every row's mark, since a rebuild disposes the labels but not their fonts.
  private static readonly Font HereFont = new("Segoe MDL2 Assets", 10F);

  public ComputerGrid(DeskDraft draft, HotkeyCheck check) {
    this.draft = draft;
    this.check = check;
    Padding = new Padding(10, 8, 10, 10);
  }

  /// <summary>
  /// Per row, the draft's problem wins; only when there is none is the shortcut checked, prefixed
  /// "shortcut ". If the check returns "taken" for a computer named " Desk ", the entry is "Desk:
  /// shortcut taken". A blank name reads "A computer".
  /// </summary>
  public List<string> Problems() => [
    .. rows.Select(r => (r.Target, Problem: draft.Problem(r.Target)
          ?? (check.Problem(r.Box.Value) is string shortcut ? "shortcut " + shortcut : null)))
      .Where(r => r.Problem != null)
      .Select(r => (r.Target.Name.Trim().Length > 0 ? r.Target.Name.Trim() : "A computer") + ": " + r.Problem),
  ];

  public void Rebuild() => Ui.Quiet(this, Build);

  private void Build() {
    SuspendLayout();
    Ui.Clear(this);
    rows.Clear();
    ColumnStyles.Clear();
    // One column for the name, one per device, one for the shortcut and one for the bin button;
    // with two devices that makes five.
    ColumnCount = draft.Devices.Count + 3;
    Controls.Add(Header("Computer"));
    foreach (DeskDevice device in draft.Devices) Controls.Add(Header(device.Name, draft.TypeOf(device)));
    Controls.Add(Header("Shortcut"));
    // An empty cell fills the header row's last column, above the bin buttons, so each computer
    // row starts in the first column.
    Controls.Add(new Label { Size = Size.Empty });
    foreach (Target target in draft.Targets.ToList()) {
      TextBox name = new() { Text = target.Name, AccessibleName = "Computer name" };
      Field nameField = new(name, Ui.S(this, 104));
      name.TextChanged += (_, _) => { target.Name = name.Text; Edited?.Invoke(); };
      Label here = new() { Font = HereFont, ForeColor = Theme.Accent,
        Size = new Size(Ui.S(this, 20), nameField.Height), TextAlign = ContentAlignment.MiddleCenter,
        Margin = new Padding(0), UseMnemonic = false };
      // Shows the mark only while draft.IsHere holds. It runs again after each device choice for
      // this target.
      void ShowHere() {
        bool yes = draft.IsHere(target);
        here.Text = yes ? "\uE977" : "";
        here.AccessibleName = yes ? "This computer" : "";
        tip.SetToolTip(here, yes ? "This computer" : null);
      }

      ShowHere();
      FlowLayoutPanel namePart = Ui.Stack(nameField, here);
      namePart.FlowDirection = FlowDirection.LeftToRight;
      namePart.Margin = new Padding(0, 6, 4, 6);
      Controls.Add(namePart);
      foreach (DeskDevice device in draft.Devices) {
        ComboBox where = new() {
          Width = Ui.S(this, 110), Margin = new Padding(0, 6, 8, 6), Anchor = AnchorStyles.Top | AnchorStyles.Left,
          AccessibleName = $"{device.Name} for {target.Name}"
        };
        // Filled before its handler is attached, so the initial selection does not store anything.
        Choice.Fill(where, draft, device, target);
        where.SelectedIndexChanged += (_, _) => { Choice.Store(where, device, target); ShowHere(); Edited?.Invoke(); };
        Controls.Add(where);
      }
      HotkeyBox box = new() { PlaceholderText = "Press keys", AccessibleName = "Shortcut for " + target.Name };
      Field boxField = new(box, Ui.S(this, 96)) { Margin = new Padding(0, 6, 6, 6), Anchor = AnchorStyles.Top | AnchorStyles.Left };
      box.Set(Hotkey.Parse(target.Hotkey));
      // This grid shows no status beside the box; shortcut problems appear only through Problems.
      box.ValueChanged += (_, _) => { target.Hotkey = box.Value == 0 ? null : Hotkey.Format(box.Value); Edited?.Invoke(); };
      Controls.Add(boxField);
      Button remove = Ui.Bin("Remove " + target.Name, tip);
      remove.Height = nameField.Height;
      remove.Margin = new Padding(0, 6, 0, 6);
      remove.Anchor = AnchorStyles.Top | AnchorStyles.Left;
      remove.Click += (_, _) => {
        string shown = target.Name.Trim().Length > 0 ? target.Name.Trim() : "this computer";
        // Removal asks first; declining leaves the draft and grid unchanged.
        if (!Ui.Confirm(this, "Remove " + shown + "?", "Its shortcut and positions are deleted.")) return;
        draft.Targets.Remove(target);
        Rebuild();
        Edited?.Invoke();
      };
      Controls.Add(remove);
      rows.Add((target, box));
    }
    if (draft.Targets.Count == 0) {
      Label none = Ui.Text("No computers yet. Add one for each computer that shares this desk.", Ui.S(this, 520), enabled: true);
      none.Margin = new Padding(0, 8, 0, 4);
      Controls.Add(none);
      // The message spans every column so it is not squeezed into the name column.
      SetColumnSpan(none, ColumnCount);
    }
    ResumeLayout();
  }

  /// <summary>
  /// Without a type it returns a plain label. With one, it returns the device glyph and the name
  /// side by side in an auto-sizing panel.
  /// </summary>
  private Control Header(string text, string? type = null) {
    Label name = Ui.Text(text, Ui.S(this, 92), type == null, true);
    name.Anchor = AnchorStyles.Left;
    name.AutoEllipsis = true;
    if (type == null) {
      name.Margin = new Padding(0, 4, 8, 4);
      return name;
    }
    Label glyph = Ui.Glyph(type);
    glyph.Font = new Font(glyph.Font.FontFamily, 10F);
    glyph.Margin = new Padding(0, 0, 4, 0);
    return new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      WrapContents = false, Margin = new Padding(0, 4, 8, 4), Controls = { glyph, name } };
  }
}
