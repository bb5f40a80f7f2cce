namespace Solneno.Tests;

public sealed class SettingsTests
{
    static SettingsForm Open()
    {
        App.OnUi(() => App.Part<ToolStripMenuItem>(App.Tray, "settings").PerformClick());
        return App.Opened<SettingsForm>();
    }

    static void Fill(SettingsForm form, string email, string password)
    {
        App.OnUi(() =>
        {
            App.Part<TextBox>(form, "server").Text = App.Root;
            App.Part<TextBox>(form, "org").Text = "demo";
            App.Part<TextBox>(form, "email").Text = email;
            App.Part<TextBox>(form, "password").Text = password;
        });
    }

    /// <summary>Saves, and gives what the dialog says once the server has answered.</summary>
    static string Save(SettingsForm form)
    {
        var message = App.Part<Label>(form, "message");
        App.OnUi(() => App.Part<Button>(form, "save").PerformClick());
        string said = "";
        App.Until(() => (said = App.Text(message)) is not ("" or "Checking…"));
        return said;
    }

    [Fact]
    public void SignsInThenChoosesTheRoom()
    {
        Store.Settings.Org = "";
        Store.Cookie = "";
        var form = Open();
        Fill(form, "ada@example.org", "lovelace");
        Assert.Equal($"Ready to send slides for demo on {App.Root}.", Save(form));
        App.Until(() => form.IsDisposed);

        // Opened again, the dialog lists the org's rooms.
        form = Open();
        var room = App.Part<ComboBox>(form, "room");
        App.Until(() => App.OnUi(() => room.Items.Count) == 3);
        App.OnUi(() => room.SelectedIndex = 1);
        Assert.Equal($"Ready to send slides for demo on {App.Root}, in Main hall.", Save(form));
        App.Until(() => form.IsDisposed);
        Assert.Equal(("r1", "Main hall"), (Store.Settings.Room, Store.Settings.RoomName));
    }

    [Fact]
    public void SavingWhileTheRoomsAreFetchedKeepsTheChosenRoom()
    {
        App.SignIn();
        // Save is pressed behind the dialog's opening, while its rooms are still on their way.
        App.OnUi(() =>
        {
            foreach (var open in Application.OpenForms.OfType<SettingsForm>().ToList()) open.Close();
            App.Part<ToolStripMenuItem>(App.Tray, "settings").PerformClick();
            var opened = Application.OpenForms.OfType<SettingsForm>().Last();
            App.Post(() => App.Part<Button>(opened, "save").PerformClick());
        });
        var form = App.Opened<SettingsForm>();
        App.Until(() => form.IsDisposed);
        Assert.Equal(("r1", "Main hall"), (Store.Settings.Room, Store.Settings.RoomName));
    }

    [Fact]
    public void SaysWhySendingIsNotReady()
    {
        Store.Cookie = "";
        var form = Open();
        Fill(form, "ada@example.org", "");
        Assert.Equal("Not signed in — enter your password and sign in.", Save(form));
        Fill(form, "ada@example.org", "wrong");
        Assert.Equal("Not signed in: Wrong email or password.", Save(form));
        Fill(form, "eve@example.org", "outsider");
        Assert.Equal("Signed in, but this account cannot send slides for demo — check the org, or sign in again.", Save(form));
        App.OnUi(form.Close);
    }

    [Fact]
    public void TheOrgsAdminChangesTheOfferOthersSeeIt()
    {
        App.SignIn();
        var form = Open();
        var (pictures, download, nearby) = (App.Part<CheckBox>(form, "pictures"), App.Part<CheckBox>(form, "download"), App.Part<CheckBox>(form, "nearby"));
        var note = App.Part<Label>(form, "offerNote");
        App.Until(() => App.Text(note) == "For every room of demo.");
        Assert.True(App.OnUi(() => pictures.Enabled && download.Enabled && nearby.Enabled));
        bool wanted = !App.OnUi(() => download.Checked);
        App.OnUi(() => download.Checked = wanted);
        App.Until(() => App.Text(note) == "Saved, for every room of demo.");
        Assert.Equal(wanted, (bool)App.Server.Org("demo")!["offer"]!["download"]!);
        App.OnUi(form.Close);

        App.SignIn("bob@example.org", "builder");
        form = Open();
        (pictures, download, nearby) = (App.Part<CheckBox>(form, "pictures"), App.Part<CheckBox>(form, "download"), App.Part<CheckBox>(form, "nearby"));
        note = App.Part<Label>(form, "offerNote");
        App.Until(() => App.Text(note).StartsWith("Set for demo."));
        Assert.False(App.OnUi(() => pictures.Enabled || download.Enabled || nearby.Enabled));
        Assert.Equal(wanted, App.OnUi(() => download.Checked));
        App.OnUi(form.Close);
    }
}
