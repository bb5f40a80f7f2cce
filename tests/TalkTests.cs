using System.Text.Json.Nodes;

namespace Solneno.Tests;

/// <summary>What the tray asks of the talk server beside the slides: the QR codes and languages,
/// the welcome slide, the update check, and a send that fails.</summary>
public sealed class TalkTests
{
    static CodesForm OpenCodes()
    {
        App.OnUi(() => App.Part<ToolStripMenuItem>(App.Tray, "codes").PerformClick());
        return App.Opened<CodesForm>();
    }

    static List<string> Links(CodesForm form)
    {
        App.Until(() => App.All<LinkLabel>(form).Count > 0);
        return App.All<LinkLabel>(form).Select(App.Text).ToList();
    }

    [Fact]
    public void CodesLinkTheRoomAndTickedLanguagesAreSaved()
    {
        App.SignIn();
        var form = OpenCodes();
        Assert.Equal(["/room.html?room=HALL-1", "/slides.html?room=HALL-1"], Links(form).Select(l => l.Substring(l.LastIndexOf('/'))));

        var note = App.Part<Label>(form, "langsNote");
        App.Until(() => App.Text(note).StartsWith("For every room of demo."));
        var german = App.All<CheckBox>(form).Single(b => App.Text(b) == "German");
        App.OnUi(() => german.Checked = true);
        App.Until(() => App.Text(note) != "" && !App.Text(note).StartsWith("For every room"));
        Assert.Equal("Saved. The slides are translated into French, German from the next one shown.", App.Text(note));
        Assert.Contains("de", App.Server.Org("demo")!["langs"]!.AsArray().Select(l => (string?)l));
        App.OnUi(form.Close);

        // With no room, the links carry the org's audience token, which came with the room list.
        App.SignIn(room: null);
        form = OpenCodes();
        Assert.All(Links(form), l => Assert.EndsWith("?token=aud-demo-7Q2x", l));
        App.OnUi(form.Close);
    }

    [Fact]
    public void WelcomeSlideSaysLanguagesAndPhones()
    {
        App.SignIn();
        App.Post(() => App.Part<ToolStripMenuItem>(App.Tray, "welcome").PerformClick());
        var form = App.Opened<WelcomeForm>();
        App.OnUi(() =>
        {
            App.All<TextBox>(form).Single().Text = "Next: lunch";
            App.All<Button>(form).Single(b => b.Text == "Show").PerformClick();
        });
        App.Until(() => Watcher.Shared.Status.StartsWith("Welcome slide showing"));
        int languages = 1 + App.Server.Org("demo")!["langs"]!.AsArray().Count;
        Assert.Equal($"Welcome slide showing, in {languages} languages — 3 phones connected", Watcher.Shared.Status);
        Assert.Equal("Next: lunch", (string?)App.Server.Welcomes.Last()["notice"]);
        Assert.Equal("Next: lunch", Store.Settings.WelcomeNotices["demo r1"]);
    }

    [Fact]
    public void NewerVersionIsOffered()
    {
        App.SignIn();
        Task.Run(Watcher.Shared.CheckForUpdate).Wait();
        var update = App.Part<ToolStripMenuItem>(App.Tray, "update");
        App.Until(() => App.OnUi(() => update.Text) == "Update available: W.0.21…");
        Assert.Equal("http://127.0.0.1/solneno-W.0.21.msi", Watcher.Shared.Update?.url);
    }

    [Fact]
    public void FailedSendIsTheTraysProblemLine()
    {
        App.SignIn();
        Store.Settings.Server = "http://127.0.0.1:1";
        Watcher.Shared.Net.ForgetToken();
        try
        {
            Watcher.Shared.ShowWelcome("");
            var problem = App.Part<ToolStripMenuItem>(App.Tray, "problem");
            App.Until(() => App.OnUi(() => problem.Text) == "⚠ Can't reach http://127.0.0.1:1");
        }
        finally { App.SignIn(); }

        // A token the server no longer takes fails that send, and the next one asks for a new token.
        typeof(Network).GetField("token", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(Watcher.Shared.Net, "no longer good");
        JsonNode? Welcome() => Task.Run(() => Watcher.Shared.Net.Send("welcome", new JsonObject { ["notice"] = "" })).Result.answer;
        Assert.Equal("The sign-in for sending has expired.", (string?)Welcome()?["error"]);
        Assert.Equal(3, (int?)Welcome()?["connected"]);
    }
}
