/*
 * Runs the tray icon for the program's life as the ApplicationContext passed to Application.Run.
 * The constructor builds the menu, wires each item to a form, dialog, shell launch or registry
 * change, then starts the shared Watcher and the update checks. Watcher.Shared is the state
 * everything reads: its Changed event may fire on any thread, so Draw is posted back through the
 * captured UI context, and Draw also runs whenever the menu opens. The settings and QR code
 * windows are kept in fields so at most one of each is open.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Solneno;

// The icon by the clock and its menu: what the watcher is doing, and the few things a person
// may want to do about it.
internal sealed class Tray : ApplicationContext
{
    /// <summary>
    /// A value named after the program under this current-user key, holding the quoted executable
    /// path, makes Windows start it at login.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string HelpPage = "https://help.example/docs/solneno.html";
    private const string SupportAddress = "support@helpdesk.example";

    private readonly NotifyIcon icon = new();
    /// <summary>
    /// Disabled items only display text set by Draw; problem stays clickable so it opens settings.
    /// </summary>
    private readonly ToolStripMenuItem status = new() { Enabled = false };
    private readonly ToolStripMenuItem problem = new();
    private readonly ToolStripMenuItem where = new() { Enabled = false };
    private readonly ToolStripMenuItem welcome = new("Show the welcome slide…");
    private readonly ToolStripMenuItem codes = new("QR codes…");
    private readonly ToolStripMenuItem present = new("Present…");
    private readonly ToolStripMenuItem help = new(AppInfo.Name + " Help");
    private readonly ToolStripMenuItem report = new("Report a problem…");
    private readonly ToolStripMenuItem update = new() { Visible = false };
    private readonly ToolStripMenuItem settings = new("Settings…");
    private readonly ToolStripMenuItem login = new("Open at Login") { CheckOnClick = true };
    private readonly ToolStripMenuItem quit = new("Quit " + AppInfo.Name);
    /// <summary>
    /// Captured here so Draw, which touches controls, always runs on the UI thread.
    /// </summary>
    private readonly SynchronizationContext ui;
    private readonly System.Windows.Forms.Timer updateTimer = new();

    /// <summary>
    /// Reused while open; a modeless form is disposed once closed, so a new one is created next
    /// time.
    /// </summary>
    private SettingsForm? settingsForm;
    private CodesForm? codesForm;

    public Tray()
    {
        // Current can be null before the message loop starts, hence the fallback; Place gets the
        // same context.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Place.Ui = ui;

        try
        {
            // Extraction can throw; the generic application icon is used instead.
            icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            icon.Icon = SystemIcons.Application;
        }

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            status,
            problem,
            new ToolStripSeparator(),
            present,
            new ToolStripSeparator(),
            where,
            codes,
            welcome,
            settings,
            login,
            new ToolStripSeparator(),
            help,
            report,
            new ToolStripMenuItem(AppInfo.Name + " " + AppInfo.Version) { Enabled = false },
            update,
            quit,
        });
        icon.ContextMenuStrip = menu;
        icon.Visible = true;

        // Double-clicking the icon, the problem item and the settings item all lead to the same
        // single settings window.
        icon.DoubleClick += (_, _) => ShowSettings();
        problem.Click += (_, _) => ShowSettings();
        settings.Click += (_, _) => ShowSettings();
        welcome.Click += (_, _) => AskWelcome();
        codes.Click += (_, _) => ShowCodes();
        // Async handlers here are fire-and-forget; ChooseDeck catches its own failures, so nothing
        // escapes into the message loop from that path.
        present.Click += async (_, _) => await ChooseDeck();
        report.Click += async (_, _) => await Report();

        help.Click += (_, _) =>
        {
            try
            {
                // If no browser opens, nothing is shown.
                Process.Start(new ProcessStartInfo(HelpPage) { UseShellExecute = true });
            }
            catch
            {
            }
        };

        update.Click += (_, _) =>
        {
            // Update is a pair of the newer version's name and the address to open; the address is
            // handed to the shell as is.
            if (Watcher.Shared.Update is { } newer)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(newer.url) { UseShellExecute = true });
                }
                catch
                {
                }
            }
        };

        // Once a day, and once shortly after starting.
        updateTimer.Interval = 24 * 60 * 60 * 1000;
        // The interval above is 24 × 60 × 60 × 1000 = 86,400,000 ms, within the Timer's int range.
        updateTimer.Tick += async (_, _) => await Watcher.Shared.CheckForUpdate();
        updateTimer.Start();
        // The continuation runs on a thread-pool thread, and the task CheckForUpdate returns is
        // not awaited.
        Task.Delay(5000).ContinueWith(_ => Watcher.Shared.CheckForUpdate());

        // Set before the handler is attached, so reading the registry does not write it back.
        login.Checked = OpensAtLogin;
        login.CheckedChanged += (_, _) => OpensAtLogin = login.Checked;

        quit.Click += (_, _) =>
        {
            // Hiding the icon before ExitThread keeps it from lingering in the tray after the loop
            // ends.
            Watcher.Shared.Stop();
            icon.Visible = false;
            ExitThread();
        };

        menu.Opening += (_, _) => Draw();
        // Post queues the redraw rather than running it on whichever thread raised Changed.
        Watcher.Shared.Changed += () => ui.Post(_ => Draw(), null);

        // Drawn before the watcher starts so the menu has text from the outset; an unconfigured
        // watcher opens settings at once.
        Draw();
        Watcher.Shared.Start();

        if (!Watcher.Shared.IsSetUp)
            ShowSettings();
    }

    private void Draw()
    {
        // Copies the watcher's state into the menu; for example an empty room name, an empty org
        // and server X give "no org on X".
        var watcher = Watcher.Shared;
        var s = Store.Settings;

        status.Text = watcher.Status;
        problem.Text = watcher.Problem == "" ? "" : "⚠ " + watcher.Problem;
        problem.Visible = watcher.Problem != "";

        welcome.Enabled = watcher.IsSetUp;
        codes.Enabled = watcher.IsSetUp;
        present.Enabled = watcher.IsSetUp;

        update.Visible = watcher.Update.HasValue;
        if (watcher.Update is { } newer)
            update.Text = "Update available: " + newer.version + "…";

        where.Text = (s.RoomName == "" ? "" : s.RoomName + " · ")
            + (s.Org == "" ? "no org" : s.Org)
            + " on " + s.Server;

        // The tip text has a length limit of its own.
        var tip = watcher.Problem != "" ? watcher.Problem : watcher.Status;
        // An 80-character problem is cut to its first 63 characters.
        icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    /// <summary>
    /// Each picture kind k becomes the pattern "*" + k, joined with semicolons for the dialog
    /// filter; any failure to present is logged through Store.NoteError and shown to the user.
    /// </summary>
    private async Task ChooseDeck()
    {
        var pictures = string.Join(";", PdfShow.PictureKinds.Select(k => "*" + k));

        using var dialog = new OpenFileDialog
        {
            Filter = "PDF, text or pictures|*.pdf;*.txt;" + pictures
                + "|PDF files|*.pdf|Text files|*.txt|Pictures (the whole folder is shown)|" + pictures,
            Title = "Choose a PDF, a text file, or a picture in a folder of pictures",
        };

        if (dialog.ShowDialog() != DialogResult.OK) return;

        try
        {
            await PdfShow.Start(dialog.FileName);
        }
        catch (Exception e)
        {
            var name = Path.GetFileName(dialog.FileName);
            Store.NoteError("Present: " + name + " would not open: " + e.Message);
            MessageBox.Show("“" + name + "” could not be presented.\n\n" + e.Message,
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task Report()
    {
        var watcher = Watcher.Shared;
        var s = Store.Settings;
        // Details are gathered before the form opens so the user sees exactly what will be sent or
        // copied.
        var details = watcher.ReportDetails();

        // The second argument is true when Store.Cookie is empty.
        using var form = new ReportForm(details, Store.Cookie == "");
        if (form.ShowDialog() != DialogResult.OK) return;

        var whole = $"What happened:\n{(form.What == "" ? "(nothing written)" : form.What)}\n\n{details}\n";

        // Copying skips the network entirely.
        if (form.Copy)
        {
            CopyReport(whole);
            return;
        }

        var body = new JsonObject
        {
            ["app"] = "windows",
            ["version"] = AppInfo.Version,
            ["os"] = RuntimeInformation.OSDescription,
            ["server"] = s.Server,
            ["org"] = s.Org,
            ["room"] = s.RoomName,
            ["what"] = form.What,
            ["log"] = details,
            ["contact"] = form.Contact,
        };

        var (code, answer) = await watcher.Net.Report(body);

        // Success needs both a 200 status and a string ref; a 200 without one falls through to the
        // failure path.
        if (code == 200 && (string?)answer?["ref"] is string reference)
        {
            MessageBox.Show("Sent — your reference is " + reference + ".\n\nQuote it if you write to "
                + SupportAddress + " about this.",
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Without a server answer the error names the server instead.
        var error = (string?)answer?["error"] ?? "No answer from " + s.Server + ".";
        if (MessageBox.Show("The report was not sent.\n\n" + error + "\n\nCopy it, to email to " + SupportAddress + "?",
                AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            CopyReport(whole);
    }

    private static void CopyReport(string text)
    {
        // The subject line includes the org name so reports can be told apart.
        var mail = $"To: {SupportAddress}\nSubject: [{AppInfo.Name} {AppInfo.Version}] Problem report — {Store.Settings.Org}\n\n{text}";
        try
        {
            // Line endings are first collapsed to LF so the second replace cannot produce CR CR
            // LF; clipboard failures are ignored.
            Clipboard.SetText(mail.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }
        catch
        {
        }
    }

    private void ShowCodes()
    {
        if (codesForm != null && !codesForm.IsDisposed)
        {
            codesForm.Activate();
            return;
        }

        codesForm = new CodesForm();
        codesForm.Show();
    }

    private void AskWelcome()
    {
        var s = Store.Settings;
        // Notices are stored per org and room pair, keyed as org, a space, then room.
        var key = s.Org + " " + s.Room;

        using var form = new WelcomeForm(s.WelcomeNotices.TryGetValue(key, out var notice) ? notice : "");
        if (form.ShowDialog() != DialogResult.OK) return;

        s.WelcomeNotices[key] = form.Notice;
        // Saved before being shown, so the notice persists even if showing it fails.
        Store.SaveSettings();
        Watcher.Shared.ShowWelcome(form.Notice);
    }

    private void ShowSettings()
    {
        if (settingsForm != null && !settingsForm.IsDisposed)
        {
            settingsForm.Activate();
            return;
        }

        settingsForm = new SettingsForm();
        // Settings may change the room, org or server, so the menu is redrawn when the window
        // closes.
        settingsForm.FormClosed += (_, _) => Draw();
        settingsForm.Show();
        settingsForm.Activate();
    }

    private static bool OpensAtLogin
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any string value under the name counts as on, whatever path it holds.
            return key?.GetValue(AppInfo.Name) is string;
        }
        set
        {
            // CreateSubKey opens the key or creates it; DeleteValue with false does not throw when
            // the value is already absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value)
                key.SetValue(AppInfo.Name, "\"" + Application.ExecutablePath + "\"");
            else
                key.DeleteValue(AppInfo.Name, false);
        }
    }
}
