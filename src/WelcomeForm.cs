/*
 * A modal dialog that edits the text shown under the room's name on the welcome slide. The caller
 * passes the current text in and, after an OK result, reads Notice back trimmed.
 */
namespace Solneno;

/// <summary>Set the welcome slide the page shows on the phones.</summary>
internal sealed class WelcomeForm : Form
{
    /// <summary>
    /// Multi-line box in which Enter inserts a new line instead of pressing a button.
    /// </summary>
    private readonly TextBox text = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };

    /// <summary>What to show under the room's name.</summary>
    public string Notice => text.Text.Trim();

    public WelcomeForm(string notice)
    {
        int U(int v) => Dpi.Scale(v);
        var s = Store.Settings;
        Text = "Solneno — Welcome slide"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new(U(20), U(16), U(20), U(16));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Turns every line ending into CRLF for the text box, so "a\nb" and "a\r\nb" both become
        // "a\r\nb". Replacing CRLF with LF first keeps an existing CRLF from turning into CR CR
        // LF.
        text.Text = notice.Replace("\r\n", "\n").Replace("\n", "\r\n");
        text.Size = new(U(420), U(110));

        var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new(Padding.Left, Padding.Top), Margin = Padding.Empty };
        panel.Controls.Add(new Label { Text = "Show the welcome slide", AutoSize = true, Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Bold), Margin = new(0, 0, 0, U(8)) });
        panel.Controls.Add(new Label { Text = $"It shows {s.Org}{(s.RoomName == "" ? "" : " — " + s.RoomName)} on the phones, with “the slides will appear here” in each language. Anything you write below goes under the room’s name: the next talk, or the session’s programme. Up to 5 lines.", AutoSize = true, MaximumSize = new(U(420), 0), Margin = new(0, 0, 0, U(8)) });
        panel.Controls.Add(text);
        // Each button's DialogResult closes the dialog with that result, so no click handlers are
        // needed.
        var ok = new Button { Text = "Show", AutoSize = true, DialogResult = DialogResult.OK, Padding = new(U(12), U(2), U(12), U(2)) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new(U(12), U(2), U(12), U(2)) };
        // Right-to-left flow puts Cancel at the far right with Show to its left.
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new(0, U(10), 0, 0) };
        row.Controls.Add(cancel); row.Controls.Add(ok);
        panel.Controls.Add(row);
        Controls.Add(panel);
        // Escape cancels. There is no AcceptButton, so Enter adds a line in the text box instead
        // of closing the dialog.
        CancelButton = cancel; ActiveControl = text;
    }
}
