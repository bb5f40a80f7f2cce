namespace Solneno;

/// <summary>The presenter's window: the deck, slide by slide, at the window's size. The keys move
/// through it; closing the window ends the show.</summary>
internal sealed class PresenterForm : Form
{
    private readonly PdfShow show;
    private readonly PictureBox page = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Color.Black };

    public PresenterForm(PdfShow show)
    {
        this.show = show;
        Text = "Solneno — " + show.Title;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new(960, 600);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Controls.Add(page);
        Shown += async (_, _) => await Redraw();
        SizeChanged += async (_, _) => await Redraw();
        // The watcher sees the show gone and tells the server it has ended.
        FormClosed += (_, _) => show.End();
    }

    // Arrows and the like never reach KeyDown on a form, so they are taken here.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        int? to = keyData switch
        {
            Keys.Right or Keys.Down or Keys.PageDown or Keys.Space => show.Index + 1,
            Keys.Left or Keys.Up or Keys.PageUp => show.Index - 1,
            Keys.Home => 0,
            Keys.End => show.Count - 1,
            _ => null,
        };
        if (to is null) return base.ProcessCmdKey(ref msg, keyData);
        show.Index = Math.Clamp(to.Value, 0, show.Count - 1);
        _ = Redraw();
        return true;
    }

    private async Task Redraw()
    {
        int at = show.Index;
        var drawn = await show.Draw(at, ClientSize.Width, ClientSize.Height);
        // A slide moved past while it was drawn is not shown; the drawing of the new one follows.
        if (IsDisposed || at != show.Index) { drawn?.Dispose(); return; }
        var old = page.Image;
        page.Image = drawn;
        old?.Dispose();
    }
}
