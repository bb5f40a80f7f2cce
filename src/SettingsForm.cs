/*
 * Runs a settings dialog that signs this PC in to a server, chooses the org and room, and shows or
 * changes what the org lets the audience have. The constructor builds a DPI-scaled two-column grid
 * and wires the events. Once the form is shown, LoadRooms and then LoadOffer fill the room list
 * and the checkboxes from Watcher.Shared.Net. Save runs Apply, which writes the fields to
 * Store.Settings, may sign in, resets the watcher and closes only once the account can send
 * slides. Ticking a box sends a PUT, and the settingOffer flag stops boxes set by code from
 * sending one.
 */
using System.Text.Json.Nodes;
using WinForms = System.Windows.Forms;

namespace Solneno;

/// <summary>Sign in and choose the room.</summary>
sealed class SettingsForm : WinForms.Form
{
    readonly WinForms.TextBox server = new() { Text = Store.Settings.Server };
    readonly WinForms.TextBox org = new() { Text = Store.Settings.Org };
    readonly WinForms.TextBox email = new() { Text = Store.Settings.Email };
    readonly WinForms.TextBox password = new() { UseSystemPasswordChar = true };
    readonly WinForms.ComboBox room = new() { DropDownStyle = WinForms.ComboBoxStyle.DropDownList };
    readonly WinForms.Button save = new() { Text = "Save", AutoSize = true, Padding = new(12, 2, 12, 2) };
    readonly WinForms.Label message = new() { AutoSize = true };
    /// <summary>
    /// Rooms from the last LoadRooms; combo index i+1 maps to rooms[i] because index 0 is "No
    /// room", and a stored room appended after them has no entry here.
    /// </summary>
    List<Room> rooms = [];

    readonly WinForms.CheckBox pictures = new() { Text = "Allow slide pictures — the audience may choose to see the slides themselves", AutoSize = true };
    readonly WinForms.CheckBox download = new() { Text = "Offer the slide images for download — for 5 minutes after the talk ends", AutoSize = true };
    readonly WinForms.Label offerNote = new() { AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText };
    readonly WinForms.CheckBox nearby = new() { Text = "Let people nearby find this talk — at talkserver.example/solneno/here, by where their phone is, with no QR code", AutoSize = true };
    readonly WinForms.Label noRoom = new() { AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText, Visible = false };
    readonly WinForms.Panel here = new() { AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink, Visible = false };
    readonly WinForms.Label hereTitle = new() { AutoSize = true };
    readonly PinMap map = new();
    readonly WinForms.Label hereCaption = new() { AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText };
    readonly WinForms.Button usePc = new() { Text = "Use this PC's location", AutoSize = true };
    /// <summary>
    /// True while code sets the checkboxes, so their CheckedChanged handlers return at once instead
    /// of calling the server.
    /// </summary>
    bool settingOffer;

    public SettingsForm()
    {
        Text = "Solneno — Settings";
        FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink;
        Padding = new(U(20), U(16), U(20), U(16));
        // If the icon can't be read the form keeps its default one.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(WinForms.Application.ExecutablePath); } catch { }

        // DPI-scale everything — at a scaled resolution an unscaled dialog overflows the screen
        foreach (var c in new WinForms.Control[] { server, org, email, password, room })
        { c.Width = U(320); c.Margin = new(0, U(3), 0, U(3)); }
        message.MaximumSize = new(U(320), 0);
        save.Margin = new(0, U(10), 0, U(4));

        var grid = new WinForms.TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            Location = new(Padding.Left, Padding.Top), Margin = WinForms.Padding.Empty
        };
        // Both columns size to their content; the table fills cells left to right, so each pair of
        // Adds makes one row of label and input.
        grid.ColumnStyles.Add(new(WinForms.SizeType.AutoSize));
        grid.ColumnStyles.Add(new(WinForms.SizeType.AutoSize));
        void Row(string label, WinForms.Control c)
        {
            grid.Controls.Add(new WinForms.Label { Text = label, AutoSize = true, Anchor = WinForms.AnchorStyles.Left, Margin = new(0, U(6), U(10), 0) });
            grid.Controls.Add(c);
        }
        var title = new WinForms.Label
        {
            Text = "Sign in to send your slides to talkserver.example.", AutoSize = true,
            Font = new(Font.FontFamily, Font.Size + 1.5f, System.Drawing.FontStyle.Bold),
            Margin = new(0, 0, 0, U(12))
        };
        grid.Controls.Add(title);
        grid.SetColumnSpan(title, 2);
        Row("Server", server);
        Row("Org", org);
        Row("Email", email);
        Row("Password", password);
        Row("Room", room);
        // Empty labels take the left cell so the button and the message line up under the inputs.
        grid.Controls.Add(new WinForms.Label());
        grid.Controls.Add(save);
        grid.Controls.Add(new WinForms.Label());
        grid.Controls.Add(message);

        var heading = new WinForms.Label
        {
            Text = "What the audience can have", AutoSize = true,
            Font = new(Font.FontFamily, Font.Size, System.Drawing.FontStyle.Bold),
            Margin = new(0, U(16), 0, U(4))
        };
        grid.Controls.Add(heading);
        grid.SetColumnSpan(heading, 2);

        var pin = new WinForms.TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink,
            Margin = WinForms.Padding.Empty
        };
        pin.ColumnStyles.Add(new(WinForms.SizeType.AutoSize));
        pin.ColumnStyles.Add(new(WinForms.SizeType.AutoSize));
        hereTitle.Margin = new(U(20), U(4), 0, U(4));
        map.Size = new(U(420), U(200));
        map.Margin = new(U(20), 0, 0, U(4));
        hereCaption.MaximumSize = new(U(260), 0);
        hereCaption.Margin = new(U(20), U(2), U(8), 0);
        usePc.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Left;
        pin.Controls.Add(hereTitle);
        pin.SetColumnSpan(hereTitle, 2);
        pin.Controls.Add(map);
        pin.SetColumnSpan(map, 2);
        pin.Controls.Add(hereCaption);
        pin.Controls.Add(usePc);
        here.Controls.Add(pin);

        noRoom.Text = "Only talks given in a room can be found — choose a room above, and Save.";
        noRoom.Margin = new(U(20), U(2), 0, U(2));
        foreach (var c in new WinForms.Control[] { pictures, download, nearby, noRoom, here, offerNote })
        {
            c.MaximumSize = new(U(440), 0);
            // The panel gets no margin because its own children carry the indent; noRoom keeps the
            // margin set just above.
            if (c != noRoom) c.Margin = c == here ? WinForms.Padding.Empty : new(0, U(2), 0, U(2));
            grid.Controls.Add(c);
            grid.SetColumnSpan(c, 2);
        }
        // Lifts the width cap the loop just gave the panel, so it can grow to whatever the pin
        // table needs.
        here.MaximumSize = System.Drawing.Size.Empty;
        // The boxes stay disabled until LoadOffer learns whether this sign-in may change them.
        pictures.Enabled = download.Enabled = nearby.Enabled = false;
        Controls.Add(grid);

        // Pressing Enter anywhere in the dialog runs Apply.
        AcceptButton = save;

        // with no password the button only saves the settings
        password.TextChanged += (_, _) => save.Text = password.Text == "" ? "Save" : "Sign in";

        save.Click += async (_, _) => await Apply();

        pictures.CheckedChanged += async (_, _) => await SetOffer("pictures", pictures);
        download.CheckedChanged += async (_, _) => await SetOffer("download", download);
        nearby.CheckedChanged += async (_, _) => await SetOffer("nearby", nearby);
        // A clicked point is stored as a manual pin, which takes the place of the PC's own
        // location until Use this PC's location clears it.
        map.Picked += (lat, lon) =>
        {
            Store.Settings.Pin = (lat, lon);
            Store.SaveSettings();
            Watcher.Shared.PlaceFound();
            DrawHere();
        };
        usePc.Click += (_, _) =>
        {
            // Clearing the pin and forcing a fresh location lookup makes the PC's own position the
            // talk's place again.
            Store.Settings.Pin = null;
            Store.SaveSettings();
            Place.Refresh(true);
            Watcher.Shared.PlaceFound();
            DrawHere();
        };

        // The fix arrives from another thread, so come back to this one first
        System.Action placeChanged = () =>
        { if (IsHandleCreated && !IsDisposed) BeginInvoke((System.Action)DrawHere); };
        Place.Changed += placeChanged;
        // Unsubscribing stops location updates from reaching this form once it is closed.
        FormClosed += (_, _) => Place.Changed -= placeChanged;

        // Rooms load before the offer, one after the other, both after the window is on screen.
        Shown += async (_, _) => { await LoadRooms(); await LoadOffer(); };
    }

    /// <summary>The map and the picking controls appear only while the permission is on — the map
    /// shows even before the PC has a fix, so a talk can be pinned.</summary>
    void DrawHere()
    {
        var set = Store.Settings;
        var on = set.Nearby;
        noRoom.Visible = false;
        if (on && !here.Visible) Place.Refresh(true); // opened later, or permitted alone — don't show the last fix
        here.Visible = on;
        if (!on) return;
        // With no stored room name the title says "this room".
        hereTitle.Text = set.Room == null
            ? "Where the talk is — click the map to mark it"
            : "Where " + (set.RoomName == "" ? "this room" : set.RoomName) + " is — click the map to mark it";
        map.Pin = set.Pin;
        map.Found = Place.Found;
        // The map centres on the manual pin first, else on the PC's fix; with neither it keeps its
        // current view.
        if (set.Pin is { } p) map.Show(p.Lat, p.Lon);
        else if (Place.Found is { } f) map.Show(f.Lat, f.Lon);
        // Only a manual pin can be cleared, so the button is off without one.
        usePc.Enabled = set.Pin != null;
        // The caption follows the same order as the map: pin, then fix with its accuracy truncated
        // (37.8 shows as 37 m), then Place's note, then a waiting text.
        hereCaption.Text = set.Pin != null ? "Marked on the map."
            : Place.Found is { } fix ? $"This PC's location, to within {(int)fix.Acc} m. Click the map if the talk is elsewhere."
            : Place.Note != "" ? Place.Note : "Finding this PC's location…";
    }

    void ShowOffer(bool pictures, bool download)
    {
        settingOffer = true;
        this.pictures.Checked = pictures;
        this.download.Checked = download;
        nearby.Checked = Store.Settings.Nearby; // the PC's own permission, not the org's
        settingOffer = false;
        // Redrawn after the boxes are set because the Nearby box decides whether the map shows.
        DrawHere();
    }

    /// <summary>What this org lets the audience have — shown, and changeable, where the org is set.</summary>
    async Task LoadOffer()
    {
        var set = Store.Settings;
        // Without an org there is nothing to ask, and the boxes keep their state.
        if (set.Org == "") { offerNote.Text = "Set the org first."; return; }
        var (code, r) = await Watcher.Shared.Net.OrgCall(HttpMethod.Get, "/slides-languages");
        // Success needs HTTP 200 and ok true; a missing key counts as false.
        if (code == 200 && r?["ok"]?.GetValue<bool>() == true)
        {
            var p = r["pictures"]?.GetValue<bool>() == true;
            var d = r["download"]?.GetValue<bool>() == true;
            var n = r["nearby"]?.GetValue<bool>() == true;
            Network.KeepOffer(p, d, n);
            // The boxes are drawn from Store.Settings after KeepOffer, not from p and d directly.
            ShowOffer(set.Pictures, set.Download);
            pictures.Enabled = download.Enabled = nearby.Enabled = true;
            offerNote.Text = "For every room of " + set.Org + ".";
        }
        else
        {
            await Watcher.Shared.Net.RefreshOffer(); // not signed in here — but the talk still knows
            ShowOffer(set.Pictures, set.Download);
            // Read-only here, as this session can't change the org's settings.
            pictures.Enabled = download.Enabled = nearby.Enabled = false;
            offerNote.Text = "Set for " + set.Org + ". Sign in as one of its clients to change them.";
        }
    }

    async Task SetOffer(string key, WinForms.CheckBox box)
    {
        if (settingOffer) return; // a box set from the settings themselves
        var set = Store.Settings;
        // CheckedChanged fires after the change, so the inverse is the state to restore on
        // failure.
        var was = !box.Checked;
        // All three boxes lock during the request so a second click can't send a PUT while this
        // one is pending.
        pictures.Enabled = download.Enabled = nearby.Enabled = false;
        var (code, r) = await Watcher.Shared.Net.OrgCall(
            HttpMethod.Put, "/slides-languages", new JsonObject { [key] = box.Checked });
        pictures.Enabled = download.Enabled = nearby.Enabled = true;
        if (code != 200 || r?["ok"]?.GetValue<bool>() != true)
        {
            // The revert runs under settingOffer so it doesn't send a PUT of its own.
            settingOffer = true; box.Checked = was; settingOffer = false;
            // Code 0 means no answer came; otherwise the server's error text is shown, or for
            // example "talkserver.example answered 403".
            offerNote.Text = code == 0 ? "Can't reach " + set.Server + " — not changed"
                : "Not changed: " + ((string?)r?["error"] ?? set.Server + " answered " + code);
            return;
        }
        // The server's answer, not the clicked box, decides what is kept and shown.
        Network.KeepOffer(r["pictures"]?.GetValue<bool>() == true, r["download"]?.GetValue<bool>() == true,
            r["nearby"]?.GetValue<bool>() == true);
        ShowOffer(set.Pictures, set.Download);
        offerNote.Text = "Saved, for every room of " + set.Org + ".";
    }

    async Task LoadRooms()
    {
        room.Items.Clear();
        // This first item is index 0, meaning no room.
        room.Items.Add("No room — the whole org");
        // Nothing is selected until the rooms are in, so a Save meanwhile leaves the stored room as it was.
        // A failed fetch yields an empty list, so only "No room" and any stored room show.
        rooms = await Watcher.Shared.Net.Rooms() ?? [];
        foreach (var r in rooms) room.Items.Add(r.Name);
        // Select whatever is chosen now — if that room has been deleted, show it anyway
        var chosen = Store.Settings.Room;
        // When no room is stored, or the stored one isn't listed, this gives -1.
        var idx = rooms.FindIndex(r => r.Id == chosen);
        if (idx >= 0) room.SelectedIndex = idx + 1;
        else if (chosen != null) { room.Items.Add(Store.Settings.RoomName); room.SelectedIndex = room.Items.Count - 1; }
        else room.SelectedIndex = 0;
    }

    async Task Apply()
    {
        var set = Store.Settings;
        // A blank server falls back to the default host; the name is trimmed and lowercased.
        set.Server = server.Text.Trim().ToLowerInvariant() is { Length: > 0 } s ? s : "talkserver.example";
        var orgBefore = set.Org;
        set.Org = org.Text.Trim().ToLowerInvariant();
        set.Email = email.Text.Trim();
        // SelectedIndex is -1 while rooms are still loading, and then the stored room is left
        // alone.
        if (set.Org == orgBefore && room.SelectedIndex >= 0)
        {
            // The rooms listed belong to the org as it was — apply the choice only while it is unchanged
            if (room.SelectedIndex == 0) { set.Rooms[set.Org] = ""; set.RoomNames.Remove(set.Org); }
            else if (room.SelectedIndex - 1 < rooms.Count)
            {
                var r = rooms[room.SelectedIndex - 1];
                set.Rooms[set.Org] = r.Id;
                set.RoomNames[set.Org] = r.Name;
            }
        }
        Store.SaveSettings();
        DrawHere(); // show the Nearby map even when there is no password to save
        // Save stays off during the checks and is turned back on by every path except a successful
        // close.
        save.Enabled = false;
        message.Text = "Checking…";

        if (password.Text != "")
        {
            var error = await Watcher.Shared.Net.SignIn(set.Email, password.Text);
            // The password is cleared whatever the result, which also sets the button text back to
            // Save.
            password.Text = "";
            if (error != null)
            {
                message.Text = "Not signed in: " + error;
                save.Enabled = true;
                return;
            }
        }

        Watcher.Shared.Reset(); // the room may have changed
        // An empty cookie means there is no session, whether none was entered or it has expired.
        if (Store.Cookie == "")
        {
            message.Text = "Not signed in — enter your password and sign in.";
            save.Enabled = true;
            return;
        }
        // A valid login that cannot send slides for this org is not a success
        if (await Watcher.Shared.Net.CanSend())
        {
            Watcher.Shared.Problem = "";
            message.Text = "Ready to send slides for " + set.Org + " on " + set.Server
                + (set.Room != null ? ", in " + set.RoomName + "." : ".");
            // After an org change the list is reloaded so it shows the new org's rooms.
            if (set.Org != orgBefore) await LoadRooms();
            // A pause of 1.2 seconds leaves the ready message readable before the dialog closes.
            await Task.Delay(1200);
            Close();
        }
        else
        {
            message.Text = "Signed in, but this account cannot send slides for " + set.Org + " — check the org, or sign in again.";
        }
        save.Enabled = true;
    }

    /// <summary>
    /// Design values are in 96-DPI units; at 150% scaling U(20) gives 30 pixels.
    /// </summary>
    int U(int v) => Dpi.Scale(v);
}
