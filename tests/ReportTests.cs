using System.Reflection;

namespace Solneno.Tests;

/// <summary>Report a problem…, through the tray's own path.</summary>
public sealed class ReportTests
{
    static void Report(string what, string contact, string button)
    {
        App.Post(() => App.Part<ToolStripMenuItem>(App.Tray, "report").PerformClick());
        var form = App.Opened<ReportForm>();
        App.OnUi(() =>
        {
            App.Part<TextBox>(form, "what").Text = what;
            App.Part<TextBox>(form, "contact").Text = contact;
            App.All<Button>(form).Single(b => b.Text == button).PerformClick();
        });
    }

    /// <summary>What the message box that follows says, answered with the button named.</summary>
    static string Answer(string button)
    {
        var box = App.Opened<Form>("MessageBoxForm");
        var said = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box)!;
        App.OnUi(() => App.All<Button>(box).Single(b => b.Text == button).PerformClick());
        App.Until(() => box.IsDisposed || !App.OnUi(() => box.Visible));
        return said;
    }

    [Fact]
    public void ReportIsSentWithItsDetailsAndContact()
    {
        App.SignIn();
        Report("The map stays grey", "ada@elsewhere.example", "Send");
        var said = Answer("OK");
        var sent = App.Server.Reports.Last();
        Assert.StartsWith($"Sent — your reference is R-{1000 + App.Server.Reports.Count}.", said);
        Assert.Equal(("The map stays grey", "ada@elsewhere.example", "ada@example.org"), ((string?)sent["what"], (string?)sent["contact"], (string?)sent["from"]));
        Assert.Contains("Org:       demo", (string?)sent["log"]);
    }

    [Fact]
    public void UnsentReportIsCopiedForMail()
    {
        App.SignIn();
        Store.Settings.Server = "http://127.0.0.1:1";
        try
        {
            Report("No slides", "", "Send");
            Assert.StartsWith("The report was not sent.\n\nNo answer from http://127.0.0.1:1.", Answer("Yes"));
            var mail = "";
            App.Until(() => (mail = App.OnUi(Clipboard.GetText)).Contains("No slides"));
            Assert.StartsWith("To: support@helpdesk.example\r\nSubject: [Solneno W.0.20] Problem report — demo\r\n\r\nWhat happened:\r\nNo slides\r\n", mail);
            Assert.Contains("Server:    http://127.0.0.1:1", mail);

            // Copy puts the same mail there without sending.
            var sent = App.Server.Reports.Count;
            Report("Copied instead", "", "Copy");
            App.Until(() => App.OnUi(Clipboard.GetText).Contains("Copied instead"));
            Assert.Equal(sent, App.Server.Reports.Count);
        }
        finally { App.SignIn(); }
    }
}
