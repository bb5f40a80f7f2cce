namespace Solneno;

/// <summary>Report a problem: what happened, an address to answer, and the details that go with
/// it, shown as they will be sent.</summary>
internal sealed class ReportForm : Form
{
    private readonly TextBox what = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox contact = new();

    /// <summary>What happened, in the person's own words.</summary>
    public string What => what.Text.Trim();
    /// <summary>Where to answer.</summary>
    public string Contact => contact.Text.Trim();
    /// <summary>The person chose to copy the report rather than send it.</summary>
    public bool Copy { get; private set; }

    public ReportForm(string details, bool notSignedIn)
    {
        int U(int v) => Dpi.Scale(v);
        Text = "Solneno — Report a problem"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new(U(20), U(16), U(20), U(16));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        what.Size = new(U(420), U(110));
        contact.Width = U(420);
        // Line ends are made CRLF, the only ones a multiline TextBox breaks on.
        var shown = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Size = new(U(420), U(140)),
            Text = details.Replace("\r\n", "\n").Replace("\n", "\r\n") };

        var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new(Padding.Left, Padding.Top), Margin = Padding.Empty };
        Label Say(string t) => new() { Text = t, AutoSize = true, MaximumSize = new(U(420), 0), Margin = new(0, U(8), 0, U(4)) };
        panel.Controls.Add(new Label { Text = "Report a problem", AutoSize = true, Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Bold) });
        panel.Controls.Add(Say("What happened, and what did you expect?"));
        panel.Controls.Add(what);
        panel.Controls.Add(Say(notSignedIn
            ? "You are not signed in, so the server can't tell who sent this. Your email address, so we can answer:"
            : "Your email address, if we should answer somewhere else (optional):"));
        panel.Controls.Add(contact);
        panel.Controls.Add(Say("Sent with it:"));
        panel.Controls.Add(shown);
        // DialogResult on the buttons closes the form with that result.
        var send = new Button { Text = "Send", AutoSize = true, DialogResult = DialogResult.OK, Padding = new(U(12), U(2), U(12), U(2)) };
        var copy = new Button { Text = "Copy", AutoSize = true, DialogResult = DialogResult.OK, Padding = new(U(12), U(2), U(12), U(2)) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new(U(12), U(2), U(12), U(2)) };
        copy.Click += (_, _) => Copy = true;
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new(0, U(10), 0, 0) };
        row.Controls.Add(cancel); row.Controls.Add(copy); row.Controls.Add(send);
        panel.Controls.Add(row);
        Controls.Add(panel);
        // Esc cancels; Enter adds a line to what happened, so there is no AcceptButton.
        CancelButton = cancel; ActiveControl = what;
    }
}
