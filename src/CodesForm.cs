/*
 * Shows the audience's QR codes for the configured organisation and, beside them, check boxes that
 * choose the languages the slides are translated into. When the form is first shown it loads the
 * codes and then the languages, in that order. Each link becomes a card with a picture, the link
 * itself and buttons to copy, save or print it; the code is encoded again at a larger scale for
 * saving, printing and opening. The language boxes share the chosen list, the server's maximum and
 * a flag that stops checks set by code from being sent back to the server.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using QRCoder;

namespace Solneno;

/// <summary>For the audience: codes for the slides page and — when the room has a
/// start page — for that, each as a picture you can print or save, plus the link.</summary>
internal sealed class CodesForm : Form
{
    /// <summary>
    /// Holds one card per page link, laid out side by side without wrapping.
    /// </summary>
    private readonly FlowLayoutPanel cards = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
    /// <summary>
    /// Status line written by the copy, save and print buttons, and by LoadCodes when the room code
    /// can't be read.
    /// </summary>
    private readonly Label note = new() { AutoSize = true };
    /// <summary>
    /// Hidden until the server returns a language list that the check boxes can show.
    /// </summary>
    private readonly TableLayoutPanel langsBox = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false, ColumnCount = 4 };
    private readonly Label langsTitle = new() { AutoSize = true, Visible = false };
    private readonly Label langsNote = new() { AutoSize = true, Visible = false };
    /// <summary>
    /// One check box per offered language, created on the first successful Take; each box's Tag
    /// holds its language code.
    /// </summary>
    private readonly List<CheckBox> langBoxes = new();
    /// <summary>
    /// The selection last accepted by the server, or the new selection while a save is pending.
    /// </summary>
    private List<string> chosen = new();
    /// <summary>
    /// Cap used until the server sends its own max.
    /// </summary>
    private int langsMax = 6;
    /// <summary>
    /// Set while ShowLangs changes Checked, so the CheckedChanged handlers return at once instead
    /// of starting a save.
    /// </summary>
    private bool settingLangs;

    public CodesForm()
    {
        // Scales a layout size in pixels to the display's DPI.
        int U(int v) => Dpi.Scale(v);
        var cfg = Store.Settings;
        Text = "Solneno — QR codes"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new(U(20), U(16), U(20), U(16));
        // If the icon can't be read, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new(Padding.Left, Padding.Top), Margin = Padding.Empty };
        panel.Controls.Add(new Label { Text = cfg.Org + (cfg.RoomName == "" ? "" : " — " + cfg.RoomName), AutoSize = true, Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Bold), Margin = new(0, 0, 0, U(4)) });
        panel.Controls.Add(new Label { Text = "For the audience: print these, or put them on a slide. Click a code to open it as a picture, or its link to open the page.", AutoSize = true, MaximumSize = new Size(U(600), 0), Margin = new(0, 0, 0, U(10)) });
        langsTitle.Margin = new(0, 0, 0, U(4)); langsNote.MaximumSize = new Size(U(600), 0); langsNote.Margin = new(0, U(4), 0, U(12)); langsNote.ForeColor = SystemColors.GrayText;
        panel.Controls.Add(langsTitle); panel.Controls.Add(langsBox); panel.Controls.Add(langsNote);
        panel.Controls.Add(cards);
        note.Margin = new(0, U(8), 0, 0); panel.Controls.Add(note);
        Controls.Add(panel);
        // Both loads await network calls, so they run once the form is visible rather than holding
        // up the constructor; the codes come first.
        Shown += async (_, _) => { await LoadCodes(); await LoadLangs(); };
    }

    /// <summary>The slides' languages. Your text appears where it always did; the
    /// translations are added beside it.</summary>
    private async Task LoadLangs()
    {
        var (s, j) = await Watcher.Shared.Net.OrgCall(HttpMethod.Get, "/slides-languages");
        // Any status but 200, or a missing ok flag, leaves the whole language section hidden with
        // no message.
        if (s != 200 || j?["ok"]?.GetValue<bool>() != true) return;
        Take(j);
        langsTitle.Visible = langsNote.Visible = true;
        langsNote.Text = $"For every room of {Store.Settings.Org}. Your own text is never changed — the translations are added beside it.";
    }

    /// <summary>
    /// Reads a server reply: the cap, the offered choices and the current selection. It then shows
    /// either the check boxes or, when the selection can't be shown with them, a title that only
    /// names the languages.
    /// </summary>
    private void Take(JsonNode j)
    {
        int U(int v) => Dpi.Scale(v);
        langsMax = j["max"]?.GetValue<int>() ?? 6;
        // Entries without a code are dropped, and a missing name falls back to the code, so
        // {code:"de"} gives ("de", "de").
        var all = (j["choices"]?.AsArray() ?? []).Select(c => (code: (string?)c?["code"] ?? "", name: (string?)c?["name"] ?? (string?)c?["code"] ?? "")).Where(c => c.code != "").ToList();
        var chosenNow = (j["langs"]?.AsArray() ?? []).Select(x => (string?)x ?? "").Where(x => x != "").ToList();
        // An account that offers another set gets the message instead of a list.
        var known = all.Select(c => c.code).ToHashSet();
        // A selection larger than the cap can't be shown by the boxes either, because ShowLangs
        // would disable every unchecked box and leave no way back under the limit.
        if (chosenNow.Count > langsMax || chosenNow.Any(l => !known.Contains(l)))
        {
            langsTitle.Text = $"Translated into {string.Join(", ", chosenNow)}, as set for {Store.Settings.Org} by slides-service.example. Write to contact@slides-service.example to change it.";
            langsBox.Visible = false;
            return;
        }
        chosen = chosenNow;
        langsTitle.Text = $"Translate into — up to {langsMax}";
        // Boxes are built only once; the Take that follows each save only updates their checked
        // and enabled state.
        if (langBoxes.Count == 0)
        {
            foreach (var (code, name) in all)
            {
                var b = new CheckBox { Text = name, Tag = code, AutoSize = true, Margin = new(0, 0, U(16), U(2)) };
                // Each handler captures its own box, so a click toggles only that language.
                b.CheckedChanged += async (_, _) => await Toggle(b);
                langBoxes.Add(b); langsBox.Controls.Add(b);
            }
            langsBox.Visible = true;
        }
        ShowLangs(chosen);
    }

    /// <summary>
    /// A box is checked when its code is in the list, and unchecked boxes are disabled once the
    /// list reaches langsMax. With a max of 3 and three codes chosen, only the three checked boxes
    /// stay enabled until one is cleared.
    /// </summary>
    private void ShowLangs(List<string> langs)
    {
        settingLangs = true;
        foreach (var b in langBoxes)
        {
            b.Checked = langs.Contains((string)b.Tag!);
            b.Enabled = b.Checked || langs.Count < langsMax;
        }
        settingLangs = false;
    }

    /// <summary>
    /// Applies one box change at once, sends the whole new list to the server, then either takes
    /// the server's reply or puts the previous selection back.
    /// </summary>
    private async Task Toggle(CheckBox box)
    {
        if (settingLangs) return;
        var code = (string)box.Tag!;
        // chosen is always replaced, never changed in place, so this reference still holds the old
        // list for the rollback.
        var before = chosen;
        // Distinct stops a code that is already present from being added twice.
        var next = box.Checked ? chosen.Append(code).Distinct().ToList() : chosen.Where(c => c != code).ToList();
        // Over the cap, the boxes return to the old selection and no request is made.
        if (next.Count > langsMax) { ShowLangs(before); return; }
        chosen = next;
        ShowLangs(next);
        // Disabling the grid while the request runs stops a second toggle from saving a list built
        // before this one is answered.
        langsBox.Enabled = false;
        var (s, j) = await Watcher.Shared.Net.OrgCall(HttpMethod.Put, "/slides-languages",
            new JsonObject { ["langs"] = new JsonArray(next.Select(c => (JsonNode)c).ToArray()) });
        langsBox.Enabled = true;
        // Status 0 is reported as no connection; other failures show the server's error text or,
        // without one, the status code.
        if (s != 200 || j?["ok"]?.GetValue<bool>() != true)
        {
            chosen = before; ShowLangs(before);
            langsNote.Text = s == 0 ? "Can't reach " + Store.Settings.Server + " — the languages were not changed"
                : "The languages were not changed: " + ((string?)j?["error"] ?? $"{Store.Settings.Server} answered {s}"); return;
        }
        // The reply carries the saved state, so Take reads it again and can replace the selection
        // or switch to the title that only names the languages.
        Take(j);
        // Names follow the order of the boxes, not the order in which the languages were chosen.
        var names = langBoxes.Where(b => chosen.Contains((string)b.Tag!)).Select(b => b.Text);
        langsNote.Text = chosen.Count == 0 ? "The slides will not be translated."
            : "Saved. The slides are translated into " + string.Join(", ", names) + " from the next one shown.";
    }

    /// <summary>
    /// Builds the page links for the configured room or, without one, for the organisation's pages,
    /// and adds a card for each. The start page is added only when the Pictures setting is on.
    /// </summary>
    private async Task LoadCodes()
    {
        var cfg = Store.Settings;
        string pages = $"https://{cfg.Server}/org/{cfg.Org}/user";
        var list = new List<(string title, string url)>();
        await Watcher.Shared.Net.RefreshOffer();
        bool start = cfg.Pictures;
        if (cfg.Room is { } id)
        {
            // Finds the room's code by its Id; a null room list or a missing room gives an empty
            // code.
            string code = (await Watcher.Shared.Net.Rooms())?.FirstOrDefault(r => r.Id == id)?.Code ?? "";
            // Without a code no link can be built, so no cards are added.
            if (code == "") { note.Text = "This room's code can't be read just now — check Settings, or try again."; return; }
            if (start) list.Add(("Start page — choose how to follow", pages + "/room.html?room=" + code));
            list.Add(("Text — the slide's words, large", pages + "/slides.html?room=" + code));
        }
        else
        {
            await Watcher.Shared.Net.Rooms();
            // An empty token adds no query string; otherwise the token is escaped, so a token with
            // '&' or spaces stays one parameter.
            string key = cfg.OrgToken == "" ? "" : "?token=" + Uri.EscapeDataString(cfg.OrgToken);
            if (start) list.Add(("Start page — choose how to follow", pages + "/room.html" + key));
            list.Add(("Text — the slide's words, large", pages + "/slides.html" + key));
        }
        foreach (var (title, url) in list) cards.Controls.Add(Card(title, url));
    }

    /// <summary>
    /// Encodes the link with medium error correction and returns PNG bytes. pixelsPerModule sets
    /// the size of each module: 10 for the picture on screen, 20 for files and printing.
    /// </summary>
    private static byte[] Png(string url, int pixelsPerModule)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    private Control Card(string title, string url)
    {
        int U(int v) => Dpi.Scale(v);
        // File-name stem made from the organisation, the room name and the title's first word,
        // with characters that are invalid in file names removed; the title "Text — the slide's
        // words, large" contributes "Text".
        string safe = string.Concat($"{Store.Settings.Org} {Store.Settings.RoomName} {title.Split(' ')[0]}".Split(Path.GetInvalidFileNameChars())).Trim();
        // A column that flows top-down, not a one-column table: Mono's FlowLayoutPanel stretches a
        // table in its row over the cards after it.
        var card = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new(0, 0, U(24), 0) };
        card.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new(0, 0, 0, U(6)) });
        // The fixed square zooms the 10-pixel-per-module image to fit.
        var pic = new PictureBox { Size = new Size(U(240), U(240)), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand, BackColor = Color.White };
        pic.Image = Image.FromStream(new MemoryStream(Png(url, 10)));
        // Each click writes the larger picture to the same temp file, replacing the last one, and
        // opens it with the default viewer.
        pic.Click += (_, _) => { string p = Path.Combine(Path.GetTempPath(), safe + ".png"); File.WriteAllBytes(p, Png(url, 20)); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true }); };
        card.Controls.Add(pic);
        var link = new LinkLabel { Text = url, AutoSize = true, MaximumSize = new Size(U(260), 0), Margin = new(0, U(6), 0, U(6)) };
        link.LinkClicked += (_, _) => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); };
        card.Controls.Add(link);
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        // Adds a button to the row and runs the given action on click.
        Button B(string t, Action a) { var b = new Button { Text = t, AutoSize = true }; b.Click += (_, _) => a(); buttons.Controls.Add(b); return b; }
        B("Copy link", () => { Clipboard.SetText(url); note.Text = "Copied: " + url; });
        B("Save…", () =>
        {
            using var sf = new SaveFileDialog { Filter = "PNG picture|*.png", FileName = safe + ".png" };
            if (sf.ShowDialog(this) == DialogResult.OK) { File.WriteAllBytes(sf.FileName, Png(url, 20)); note.Text = "Saved: " + sf.FileName; }
        });
        B("Print…", () =>
        {
            using var doc = new System.Drawing.Printing.PrintDocument { DocumentName = "Solneno — " + safe };
            // The image is decoded once and disposed after the dialog returns, because PrintPage
            // draws it while Print runs.
            using var img = Image.FromStream(new MemoryStream(Png(url, 20)));
            doc.PrintPage += (_, e) =>
            {
                // Lays out the page top-down within the margins: the heading in a 60-unit band,
                // the title in 30 plus 10 spare, the code centred at 70% of the margin width, then
                // the link. With a margin width of 650, the code is 455 square.
                var g = e.Graphics!; var bounds = e.MarginBounds;
                using var bigFont = new Font("Segoe UI", 22, FontStyle.Bold);
                using var smallFont = new Font("Segoe UI", 12);
                var org = Store.Settings.Org + (Store.Settings.RoomName == "" ? "" : " — " + Store.Settings.RoomName);
                var top = bounds.Top; var sf = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString(org, bigFont, Brushes.Black, new RectangleF(bounds.Left, top, bounds.Width, 60), sf); top += 60;
                g.DrawString(title, smallFont, Brushes.Black, new RectangleF(bounds.Left, top, bounds.Width, 30), sf); top += 40;
                int side = (int)(bounds.Width * 0.7);
                // Nearest-neighbour scaling keeps the module edges sharp instead of blurring them.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.DrawImage(img, bounds.Left + (bounds.Width - side) / 2, top, side, side); top += side + 20;
                g.DrawString(url, smallFont, Brushes.Black, new RectangleF(bounds.Left, top, bounds.Width, 60), sf);
            };
            using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
            // Printing happens only when the dialog is confirmed.
            if (dlg.ShowDialog(this) == DialogResult.OK) { doc.Print(); note.Text = "Sent to the printer."; }
        });
        card.Controls.Add(buttons);
        return card;
    }
}
