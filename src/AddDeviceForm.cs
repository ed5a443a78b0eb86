/*
 * Shows a modal dialog where the user scans for devices and ticks the ones to add to a desk draft.
 * The picker lists rows from the draft, and the status line above it is chosen from the draft's
 * scanned flag and the picker's row count. "Scan again" runs the caller's scan callback and then
 * rebuilds the picker and status text. "Done" closes the dialog with an OK result.
 */
using System.Drawing;

namespace SwitchDesk;

// Dialog that scans for devices and lists the ones found for the desk draft.
internal sealed class AddDeviceForm : Form
{
    public AddDeviceForm(DeskDraft draft, Func<Task> scan)
    {
        Text = "Add a device";
        Icon = AppIcon.Window;
        Theme.Style(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.S(this, 620), Ui.S(this, 400));
        Padding = new Padding(16);

        var picker = new DevicePicker(draft, Ui.S(this, 566), taskbarOnly: true) { Dock = DockStyle.Fill };
        var status = Ui.Text("", Ui.S(this, 566));
        status.Dock = DockStyle.Top;
        status.Padding = new Padding(0, 0, 0, 10);

        // Rebuilds the picker before choosing the message, because the "nothing new" message
        // depends on the picker's fresh row count.
        void Refresh()
        {
            picker.Rebuild();
            status.Text = !draft.Scanned ? "Looking for devices…"
                : picker.Rows == 0 ? "Nothing new was found. Turn the device on, connect it to this computer, then scan again."
                : "Tick the devices to add to this desk.";
        }

        var again = Ui.Button("Scan again");
        again.Click += async (_, _) =>
        {
            // Disabling the button stops a second scan from starting while one is still running.
            again.Enabled = false; status.Text = "Looking for devices…";
            await scan();
            // The user may close the dialog while the scan is awaited, so the form's controls are
            // not touched after it has been disposed.
            if (IsDisposed) return;
            again.Enabled = true; Refresh();
        };

        var done = Ui.Primary("Done");
        done.DialogResult = DialogResult.OK;
        done.Margin = new Padding(8, 0, 0, 0);
        // With right-to-left flow, the first control added sits at the far right, so "Done"
        // appears to the right of "Scan again".
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        buttons.Controls.Add(done);
        buttons.Controls.Add(again);

        // WinForms lays out docked controls from the last added to the first, so adding the Fill
        // picker first lets it take only the space left by the status line and the button row.
        Controls.Add(picker);
        Controls.Add(status);
        Controls.Add(buttons);
        AcceptButton = done;
        Refresh();
    }
}
