/*
 * Watches for a running PowerPoint slide show or an open PDF on a background thread and mirrors
 * what is on screen to the server. When a new show appears it sends the first slide, then the
 * whole deck, then the first slide again unless the server's answer says "cue". On a slide change
 * it sends only that slide, and sends the deck as well when the server answers that it does not
 * know the show. Slide pictures are exported one step per tick while the keyboard focus of the
 * show window is watched and handed back, and the finished pictures go out with the deck. Sends
 * queued through Enqueue run one after another; requested figure uploads run on a second chain of
 * their own.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Solneno;

internal sealed class Watcher {
    public static readonly Watcher Shared = new();
    public readonly Network Net = new();

    public string Status { get; private set; } = "Waiting for a PowerPoint show";
    public bool Following { get; private set; }
    public string Problem { get; set; } = "";
    /// <summary>
    /// Tick does nothing but report "Not set up yet" until both the org and the cookie are
    /// non-empty.
    /// </summary>
    public bool IsSetUp => Store.Settings.Org != "" && Store.Cookie != "";
    public (string version, string url)? Update { get; private set; }
    /// <summary>
    /// Deck and pictures of the show now being followed, kept so a later slide change can resend
    /// the deck when the server has lost it.
    /// </summary>
    private List<Slide> lastDeck = [];
    private DeckPictures lastPictures = DeckPictures.None;
    private DateTime watchKeysUntil = DateTime.MinValue;
    /// <summary>
    /// Result of the last finished picture export. A show that starts again with the same title and
    /// an element-wise equal deck reuses madePictures instead of exporting again.
    /// </summary>
    private string picturesTitle = "";
    private List<Slide> picturesDeck = [];
    private DeckPictures madePictures = DeckPictures.None;
    private Task pictureChain = Task.CompletedTask;
    /// <summary>
    /// Picture ids already queued for upload, so a repeated wantImages list does not queue them
    /// twice; they are removed once their batch ends, so later requests can send them again.
    /// </summary>
    private readonly HashSet<string> picturesAsked = [];

    /// <summary>
    /// Skips any leading non-digits, splits on dots and counts unparsable parts as 0, so "v1.10.2"
    /// gives [1, 10, 2].
    /// </summary>
    private static int[] Parts(string v) =>
        new string(v.SkipWhile(c => !char.IsDigit(c)).ToArray()).Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out int n) ? n : 0).ToArray();
    /// <summary>
    /// Compares numerically part by part, with missing parts taken as 0: "1.10" against "1.9" is
    /// newer because 10 &gt; 9, while "1.2" against "1.2.0" is not newer.
    /// </summary>
    public static bool IsNewer(string a, string than) {
        var x = Parts(a); var y = Parts(than);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
            int part = i < x.Length ? x[i] : 0, thanPart = i < y.Length ? y[i] : 0;
            if (part != thanPart) return part > thanPart;
        }
        return false;
    }

    /// <summary>
    /// A null result leaves Update as it was; otherwise Update is cleared when nothing is newer,
    /// and Changed fires only when the value actually changed.
    /// </summary>
    public async Task CheckForUpdate() {
        var newest = await Net.Newest();
        if (newest is null) return;
        var before = Update;
        Update = IsNewer(newest.Value.version, AppInfo.Version) ? newest : null;
        if (Update != before) Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>
    /// Builds a plain-text report for the user to pass on; empty settings and an empty Problem
    /// appear as a dash.
    /// </summary>
    public string ReportDetails() {
        var s = Store.Settings;
        var log = Store.Read("last-error").Trim();
        return string.Join("\n", [
            $"App:       {AppInfo.Name} {AppInfo.Version} (Windows)",
            $"System:    {System.Runtime.InteropServices.RuntimeInformation.OSDescription}, {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}",
            "Server:    " + s.Server,
            "Org:       " + (s.Org == "" ? "—" : s.Org),
            "Room:      " + (s.RoomName == "" ? "—" : s.RoomName),
            "Signed in: " + (Store.Cookie == "" ? "no" : "yes"),
            "Status:    " + Status,
            "Problem:   " + (Problem == "" ? "—" : Problem),
            "",
            "Recent log (last-error):",
            log == "" ? "(empty)" : log
        ]);
    }

    private Task chain = Task.CompletedTask;
    private readonly object chainGate = new();
    /// <summary>
    /// Each job starts only after the previous one has finished. ContinueWith runs whether the
    /// previous job failed or not, so one failure does not stall the queue. Unwrap makes the chain
    /// wait for the whole async job, not just for its start, and the lock keeps two concurrent
    /// callers from dropping a link.
    /// </summary>
    private void Enqueue(Func<Task> job) {
        lock (chainGate) chain = chain.ContinueWith(_ => job()).Unwrap();
    }

    public void ShowWelcome(string notice) {
        Enqueue(async () => {
            var (answer, error) = await Net.Send("welcome", new JsonObject {
                ["roomName"] = Store.Settings.RoomName,
                ["notice"] = notice
            });
            if (error is not null) { Problem = error; Changed?.Invoke(); return; }
            Problem = "";
            // A missing count reads as 0 phones, and a missing language list reads as one
            // language.
            int connected = (int?)answer?["connected"] ?? 0;
            int languages = (answer?["languages"] as JsonArray)?.Count ?? 1;
            Say($"Welcome slide showing, in {languages} language{(languages == 1 ? "" : "s")} — {connected} {(connected == 1 ? "phone" : "phones")} connected");
        });
    }

    /// <summary>
    /// Passing no value for following leaves Following unchanged.
    /// </summary>
    private void Say(string status, bool? following = null) {
        Status = status;
        if (following is not null) Following = following.Value;
        Changed?.Invoke();
    }

    public void Start() {
        var t = new Thread(Loop) { IsBackground = true, Name = "PowerPoint" };
        // PowerPoint is reached through COM, hence the single-threaded apartment for the polling
        // thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }
    /// <summary>
    /// Volatile because it is set from another thread; the loop ends after its current sleep.
    /// </summary>
    private volatile bool stop;
    public void Stop() => stop = true;

    /// <summary>
    /// Clearing showing makes the next Tick treat any running show as new, so the slide and the
    /// deck are sent again.
    /// </summary>
    public void Reset() {
        Net.ForgetToken();
        showing = null;
        Say("Waiting for a PowerPoint show", following: false);
    }

    private void Loop() {
        while (!stop) {
            // A failing tick is logged and polling goes on.
            try { Tick(); } catch (Exception e) { Store.NoteError("powerpoint: " + e.Message); }
            Thread.Sleep(AppInfo.PollMs);
        }
    }

    private Show? showing;
    private PageExport? exporting;
    /// <summary>
    /// keysWere is the focus handle seen while PowerPoint held the keyboard, used when giving it
    /// back. keysGiven counts recoveries during one export, and keysNoted limits the detailed log
    /// to one entry.
    /// </summary>
    private nint keysWere = 0;
    private int keysGiven = 0;
    private bool keysNoted = false;
    /// <summary>
    /// Compared by reference, so each PdfShow object has its finished pictures sent once.
    /// </summary>
    private PdfShow? pdfPicturesSent;

    // Outside PowerPoint the session simply waits; nothing shows until the
    // presenter starts a show or opens a PDF.
    private void Tick() {
        if (!IsSetUp) {
            if (Status != "Not set up yet") Say("Not set up yet", following: false);
            return;
        }
        HereTick();
        // An open PDF takes precedence over PowerPoint.
        if (PdfShow.Current is { } pdf) { TickPdf(pdf); return; }
        object? app = PowerPoint.Running();
        Show? now = null; object? pres = null; object? slide = null;
        if (app is not null) {
            // Any COM failure while reading the show counts as no show playing.
            try { now = PowerPoint.Playing(app, out pres, out slide); } catch { now = null; }
        }
        if (now is null || pres is null || slide is null) {
            if (showing is not null) {
                // Captured before showing is cleared, because the queued job runs later.
                var was = showing;
                Enqueue(async () => await Net.Send("end", new JsonObject { ["app"] = was.App, ["title"] = was.Title }));
                showing = null; exporting = null;
                Say("Waiting for a PowerPoint show", following: false);
            }
            return;
        }
        var show = now;
        // A new show is detected by a changed title or app, not by a restart of the same show.
        if (showing is null || showing.Title != show.Title || showing.App != show.App) {
            showing = show;
            Say($"Following “{show.Title}” — slide {show.Index + 1}", following: true);
            var first = PowerPoint.Read(slide);
            // The two jobs are queued in order, so the first slide's answer is already set when
            // the deck job awaits firstDone.
            var firstDone = new TaskCompletionSource<JsonNode?>();
            Enqueue(async () => firstDone.SetResult(await SendSlide(show, first)));
            var deck = PowerPoint.Deck(pres);
            lastDeck = deck;
            // Cached pictures are reused only if both the title and every slide of the deck match
            // the last finished export.
            bool same = picturesTitle == show.Title && picturesDeck.SequenceEqual(deck);
            var pics = same ? madePictures : DeckPictures.None;
            lastPictures = pics;
            exporting = same ? null : new PageExport { Title = show.Title, Deck = deck };
            Enqueue(async () => {
                var answer = await firstDone.Task;
                await SendDeck(show.Title, deck, pics);
                // In freehand the teleprompter is already there and waiting, so the
                // notes for the opening slide wait for the page image too; sending
                // them at once would only overwrite the prompter.
                if ((string?)answer?["mode"] != "cue") await SendSlide(show, first);
            });
            return;
        } else if (show.Index != showing.Index) {
            showing = show;
            Say($"Following “{show.Title}” — slide {show.Index + 1}", following: true);
            var s = PowerPoint.Read(slide);
            var deck = lastDeck;
            var pics = lastPictures;
            Enqueue(async () => {
                var answer = await SendSlide(show, s);
                // The phone has no file for this show yet — it noted earlier that it
                // opened somewhere it could not reach. Send the deck now, then the slide.
                if ((answer?["known"] as JsonValue)?.GetValueKind() == System.Text.Json.JsonValueKind.False) {
                    await SendDeck(show.Title, deck, pics);
                    await SendSlide(show, s);
                }
            });
        }

        // While small slide pictures are under way, keep an eye on the keyboard. It
        // comes back when each HTML window closes — and it can return while the window
        // is still open, which leaves every key going back into the conversation for
        // the next batch. Keep watching briefly each time, and take the keyboard back
        // the moment it is lost.
        if (DateTime.UtcNow < watchKeysUntil && app is not null) {
            nint shown = PowerPoint.ShowWindow(app);
            var s = PowerPoint.Keys(shown);
            if (PowerPoint.KeysLost(s)) {
                bool gave = PowerPoint.GiveKeysBack(app, shown, keysWere);
                keysGiven++;
                if (!keysNoted) {
                    keysNoted = true;
                    Store.NoteError($"note: after a slide picture for “{show.Title}” the keyboard was lost ({PowerPoint.Describe(s, shown)}); given back: {(gave ? "yes" : "no")}");
                }
            }
        }

        // An export continues only while its own show is still the one being followed.
        if (exporting is { } exp && exp.Title == show.Title) {
            int total;
            // If the COM slide count fails, PowerPoint is busy: the export goes on at a later tick
            // rather than being taken as finished.
            try { total = (int)((dynamic)pres!).Slides.Count; } catch { return; }
            // While slides remain, one ExportSlide call is made and the tick returns, which
            // spreads the export over many polls.
            if (exp.Next <= total) {
                // The HTML dialogs take the keyboard away when they close, and what it
                // runs afterwards has no way to give it back. Note what was holding it
                // before there is anything to put back, fetch a slide, then put it back.
                nint before = PowerPoint.Foreground();
                nint shown = PowerPoint.ShowWindow(app!);
                var state = PowerPoint.Keys(shown);
                // Counters start over at the first slide of each export.
                if (exp.Next == 1) { keysGiven = 0; keysNoted = false; }
                // The focus is recorded only while PowerPoint is in front and still holds the
                // keyboard, so a handle from a lost state is never restored.
                if (!PowerPoint.KeysLost(state) && state.PowerPointInFront) keysWere = state.Focus;
                PowerPoint.ExportSlide(pres!, exp);
                if (PowerPoint.PutBack(app!, before) && !exp.FocusNoted) {
                    exp.FocusNoted = true;
                    Store.NoteError($"making slide pictures for “{exp.Title}” moved the keyboard away from the show; put back");
                }
                watchKeysUntil = DateTime.UtcNow.AddSeconds(3);
                var afterThis = PowerPoint.Keys(shown);
                if (PowerPoint.KeysLost(afterThis)) {
                    bool gave = PowerPoint.GiveKeysBack(app!, shown, keysWere);
                    keysGiven++;
                    if (!keysNoted) {
                        keysNoted = true;
                        Store.NoteError($"note: after a slide picture for “{exp.Title}” the keyboard was lost ({PowerPoint.Describe(afterThis, shown)}); given back at once: {(gave ? "yes" : "no")}");
                    }
                }
                // Logged once per export, when Next reaches 2, comparing the keyboard before and
                // after the first picture.
                if (exp.Next == 2) {
                    Store.NoteError($"note: keyboard before the first slide picture for “{exp.Title}”: {PowerPoint.Describe(state, shown)}; after: {PowerPoint.Describe(afterThis, shown)}");
                }
                return;
            }
            // Reached once Next passes the slide count.
            exporting = null;
            if (app is not null) Store.NoteError($"note: keyboard when the slide pictures for “{exp.Title}” were all made: {PowerPoint.Describe(PowerPoint.Keys(PowerPoint.ShowWindow(app)), PowerPoint.ShowWindow(app))}");
            if (keysGiven > 0) Store.NoteError($"note: keyboard given back to “{exp.Title}” {keysGiven} time{(keysGiven == 1 ? "" : "s")} while its slide pictures were made");
            if (exp.Failed > 0) {
                Store.NoteError($"slide pictures for “{exp.Title}”: {exp.Failed} of {total} not made — {exp.FirstProblem}");
            }
            // With no pages made, the title and deck are still remembered, so the same deck is not
            // exported again, but no deck is sent.
            if (exp.Pages.Count == 0) {
                picturesTitle = exp.Title;
                picturesDeck = exp.Deck;
                madePictures = DeckPictures.None;
                return;
            }
            var pics = new DeckPictures(exp.Pages, exp.Figs);
            picturesTitle = exp.Title;
            picturesDeck = exp.Deck;
            madePictures = pics;
            lastPictures = pics;
            var deck = exp.Deck;
            // Deck and pictures are captured before queuing, so the job sends this export's
            // result.
            Enqueue(async () => await SendDeck(show.Title, deck, pics));
        }
    }

    // A PDF is shown the same way a PowerPoint show is, but there is no show
    // window whose keyboard has to be guarded and no pictures to export.
    private void TickPdf(PdfShow pdf) {
        // Clearing exporting keeps a PowerPoint export from resuming while a PDF is shown.
        exporting = null;
        var show = new Show(pdf.Title, pdf.Index, App: "pdf");
        if (showing is null || showing.Title != show.Title || showing.App != "pdf") {
            showing = show;
            pdfPicturesSent = null;
            Say($"Presenting “{show.Title}” — page {show.Index + 1}", following: true);
            var deck = pdf.Slides;
            // An Index outside Slides throws here, and Loop logs the error.
            var first = deck[show.Index];
            lastDeck = deck;
            var pics = pdf.Made ?? DeckPictures.None;
            // Pictures already present at the start are marked as sent, so the block below does
            // not send them a second time.
            if (pdf.Made is not null) pdfPicturesSent = pdf;
            lastPictures = pics;
            var firstDone = new TaskCompletionSource<JsonNode?>();
            Enqueue(async () => firstDone.SetResult(await SendSlide(show, first)));
            Enqueue(async () => {
                var answer = await firstDone.Task;
                await SendDeck(show.Title, deck, pics, "pdf");
                if ((string?)answer?["mode"] != "cue") await SendSlide(show, first);
            });
        } else if (show.Index != showing.Index) {
            showing = show;
            Say($"Presenting “{show.Title}” — page {show.Index + 1}", following: true);
            var s = pdf.Slides[show.Index];
            var deck = lastDeck;
            var pics = lastPictures;
            Enqueue(async () => {
                var answer = await SendSlide(show, s);
                if ((answer?["known"] as JsonValue)?.GetValueKind() == System.Text.Json.JsonValueKind.False) {
                    await SendDeck(show.Title, deck, pics, "pdf");
                    await SendSlide(show, s);
                }
            });
        }
        // Pictures that finish after the PDF opened are sent with the deck once, when Made first
        // appears for this PdfShow.
        if (pdf.Made is { } made && !ReferenceEquals(pdfPicturesSent, pdf)) {
            pdfPicturesSent = pdf;
            lastPictures = made;
            var deck = pdf.Slides;
            Enqueue(async () => await SendDeck(show.Title, deck, made, "pdf"));
        }
    }

    private static readonly TimeSpan hereEvery = TimeSpan.FromMinutes(5);

    private void HereTick() {
        var s = Store.Settings;
        // Leaving following or nearby mode resets the timer, so the next eligible tick reports at
        // once.
        if (!Following || !s.Nearby) { hereAt = DateTime.MinValue; hereHadPlace = false; return; }
        if (s.Pin is null) Place.Refresh(false);
        // Reports go out at most once every five minutes.
        if (DateTime.UtcNow - hereAt < hereEvery) return;
        hereAt = DateTime.UtcNow;
        // roomName is included only when a room is set.
        var body = s.Room is null ? new JsonObject() : new JsonObject { ["roomName"] = s.RoomName };
        var got = Place.Where;
        if (got is not null) {
            body["where"] = new JsonObject { ["lat"] = got.Lat, ["lon"] = got.Lon, ["acc"] = got.Acc };
            hereHadPlace = true;
        }
        Enqueue(async () => await Net.Send("here", body));
    }
    private volatile bool hereHadPlace;

    // Called when the location is found, so the report goes out now rather
    // than at the next five-minute beat.
    public void PlaceFound() {
        // The timer is reset, and the report goes out on the next tick, when no report has carried
        // a location yet or when a pin is set.
        if (!hereHadPlace || Store.Settings.Pin is not null) hereAt = DateTime.MinValue;
    }
    private DateTime hereAt = DateTime.MinValue;

    /// <summary>
    /// Problem is replaced by this send's error or cleared on success. The answer is returned so
    /// callers can read "mode" and "known", and any pictures it asks for are queued.
    /// </summary>
    private async Task<JsonNode?> SendSlide(Show show, Slide s) {
        var body = s.Json();
        body["app"] = show.App;
        body["title"] = show.Title;
        body["index"] = show.Index;
        var (answer, error) = await Net.Send("slide", body);
        Problem = error ?? "";
        Changed?.Invoke();
        SendPictures(answer, show.Title, show.App);
        return answer;
    }

    /// <summary>
    /// Pages and figure lists are keyed by 1-based slide number, so slide n takes entry n + 1.
    /// </summary>
    private async Task SendDeck(string title, List<Slide> slides, DeckPictures pics, string app = "powerpoint") {
        var arr = new JsonArray();
        for (int n = 0; n < slides.Count; n++) {
            var o = slides[n].Json();
            if (pics.Pages.TryGetValue(n + 1, out string? img)) o["page"] = img;
            if (pics.Figs.TryGetValue(n + 1, out var fs))
                o["images"] = new JsonArray(fs.Select(f => (JsonNode?)f).ToArray());
            arr.Add(o);
        }
        var body = new JsonObject { ["app"] = app, ["title"] = title, ["slides"] = arr };
        var (answer, error) = await Net.Send("deck", body);
        Problem = error ?? "";
        Changed?.Invoke();
        // The deck answer names the pictures the server has no copy of.
        SendPictures(answer, title, app);
    }

    /// <summary>
    /// Does nothing unless the answer carries a wantImages array.
    /// </summary>
    private void SendPictures(JsonNode? answer, string title, string app = "powerpoint") {
        if (answer?["wantImages"] is not JsonArray want) return;
        List<string> fresh;
        lock (picturesAsked) {
            // Null and empty ids are dropped, as are ids already queued.
            fresh = want.Select(x => (string?)x ?? "").Where(x => x != "" && !picturesAsked.Contains(x)).ToList();
            if (fresh.Count == 0) return;
            foreach (string id in fresh) picturesAsked.Add(id);
        }
        // One at a time, in the order they were asked for.
        lock (chainGate) pictureChain = pictureChain.ContinueWith(async _ => {
            foreach (string id in fresh) {
                var src = Pictures.Source(id);
                // Ids with no known source are skipped without a log entry.
                if (src is null) continue;
                byte[] data;
                try {
                    data = await File.ReadAllBytesAsync(src.File);
                } catch (Exception e) {
                    Store.NoteError($"picture {id[..8]} could not be read: {e.Message}");
                    continue;
                }
                var body = new JsonObject {
                    ["app"] = app, ["title"] = title, ["id"] = id, ["type"] = "image/jpeg",
                    ["column"] = src.Column, ["data"] = Convert.ToBase64String(data)
                };
                var (_, error) = await Net.Send("figure", body);
                // An upload error is logged and the remaining pictures are still sent.
                if (error is not null) Store.NoteError("sending a picture: " + error);
            }
            // Once the batch is done its ids are released, so a later wantImages can ask for them
            // again.
            lock (picturesAsked) foreach (string id in fresh) picturesAsked.Remove(id);
        }).Unwrap();
    }
}
