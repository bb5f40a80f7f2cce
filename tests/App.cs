using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Solneno.TalkServer;

// The program has one tray, one watcher and one settings file, so the tests take their turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solneno.Tests;

/// <summary>The program as Main joins it, once for the whole run: the tray with its message loop on
/// a UI thread of its own, started on fresh settings; then the talk server stand-in on a free
/// loopback port.</summary>
internal static class App
{
    public static readonly Tray Tray;
    public static readonly Server Server;
    public static readonly string Root;
    /// <summary>What the first start did: the form it opened, and the watcher's first word.</summary>
    public static readonly Form? OpenedAtStart;
    public static readonly string StatusAtStart;
    static readonly Control ui;

    static App()
    {
        Tray? tray = null;
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            tray = new Tray();
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            Application.Run(tray);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        (Tray, ui) = (tray!, marshal!);
        OpenedAtStart = OnUi(() => Application.OpenForms.OfType<SettingsForm>().FirstOrDefault());
        Until(() => Watcher.Shared.Status == "Not set up yet");
        StatusAtStart = Watcher.Shared.Status;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = Server.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
        Root = "http://127.0.0.1:" + port;
    }

    public static T OnUi<T>(Func<T> work) => (T)ui.Invoke(work);
    public static void OnUi(Action work) => ui.Invoke(work);

    /// <summary>Waits for what the program does on its own threads.</summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("still waiting after " + seconds + " s");
            Thread.Sleep(50);
        }
    }

    /// <summary>Signs in and chooses the org and room, as Settings… does.</summary>
    public static void SignIn(string email = "ada@example.org", string password = "lovelace", string? room = "r1")
    {
        var s = Store.Settings;
        (s.Server, s.Org, s.Email) = (Root, "demo", email);
        s.Rooms["demo"] = room ?? "";
        s.RoomNames["demo"] = room == "r1" ? "Main hall" : "";
        Store.SaveSettings();
        Assert.Null(Task.Run(() => Watcher.Shared.Net.SignIn(email, password)).Result);
        Watcher.Shared.Reset();
    }

    /// <summary>A private part of one of the program's objects, as the person sees it.</summary>
    public static T Part<T>(object of, string name) =>
        (T)of.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(of)!;

    /// <summary>The open window of that kind, once the program has opened it.</summary>
    public static T Opened<T>(string? kind = null) where T : Form
    {
        T? form = null;
        Until(() => (form = OnUi(() => Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible && (kind is null || f.GetType().Name == kind)))) is not null);
        return form!;
    }

    /// <summary>For what opens a modal dialog: the UI thread stays in it until the test closes it.</summary>
    public static void Post(Action work) => ui.BeginInvoke(work);

    /// <summary>Every control of that kind in a window.</summary>
    public static List<T> All<T>(Control root) where T : Control => OnUi(() => Walk(root).OfType<T>().ToList());
    static IEnumerable<Control> Walk(Control c) => c.Controls.Cast<Control>().SelectMany(k => Walk(k).Prepend(k));

    /// <summary>A control's text, read on its own thread.</summary>
    public static string Text(Control c) => OnUi(() => c.Text);
}
