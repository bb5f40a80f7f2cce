using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Solneno;

/// Presents a slide deck: a PDF, a text file read as one paragraph per slide, or a folder of pictures.
/// The presenter window shows it slide by slide.
/// In the background a picture of every page is made and kept, together with the pictures each page holds.
internal sealed class PdfShow {
    enum Kind { Pdf, Text, Pictures }

    public static volatile PdfShow? Current;

    public readonly string File;       // the deck itself
    public readonly string Title;      // the file's or the folder's own name
    readonly Kind kind;
    readonly PdfDocument? doc;         // a PDF, rendered page by page
    readonly List<string> paragraphs = [];     // a text file's slides
    readonly List<string> pictureFiles = [];   // a folder's pictures, the slides themselves
    public readonly List<Slide> Slides;
    public int Count => Slides.Count;
    public volatile int Index;
    public volatile DeckPictures? Made;
    readonly SemaphoreSlim drawing = new(1, 1);
    public readonly int StartAt;       // the file's own page, or its first slide
    PresenterForm? form;
    volatile bool ended;

    /// How wide and tall a page picture made in the background may be; how many pixels a PDF image must have each way; how many pictures a page keeps.
    const int PageAcross = 1280, Smallest = 64, Most = 10;
    static readonly Color Ink = Color.FromArgb(250, 235, 215);   // a text slide's own writing — a warm ivory
    /// The picture formats a deck may be made of.
    public static readonly string[] PictureKinds = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff"];

    /// A picture a slide holds is made at most this wide.
    const int PictureAcross = 1024;

    /// Which order names are put in — so “2.png” comes before “10.png”, as anyone asked to go to slide 10 would expect: by number, where there is one, and by letter otherwise.
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int StrCmpLogicalW(string a, string b);
    /// A run of right-to-left writing (Hebrew, Arabic and the other right-to-left blocks), with the spaces between its words, so several words turn back as a whole.
    static readonly Regex RtlRun = new(@"[\u0590-\u08FF\uFB1D-\uFDFF\uFE70-\uFEFF]+(?:[ \t]+[\u0590-\u08FF\uFB1D-\uFDFF\uFE70-\uFEFF]+)*");

    PdfShow(Kind kind, string file, string title, List<Slide> slides, PdfDocument? doc = null, int startAt = 0) {
        this.kind = kind; File = file; Title = title; Slides = slides; this.doc = doc; StartAt = startAt;
    }

    /// Opens a deck for the presenter, ending any deck already open.
    /// A PDF is its pages, with the words each page holds; a picture is every picture in its folder, starting at that one;
    /// any other file is read as text, one slide per paragraph.
    public static async Task Start(string file) {
        Current?.End();
        string ext = Path.GetExtension(file).ToLowerInvariant();
        PdfShow started;
        if (ext == ".pdf") {
            /// Reading the ordinary text out can walk the whole file, so it is read off the window's thread, much as opening it is.
            List<Slide> slides = await Task.Run(() => ReadWords(file));
            StorageFile sf = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(file));
            PdfDocument pdf = await PdfDocument.LoadFromFileAsync(sf);
            if (pdf.PageCount == 0) throw new InvalidOperationException("it has no pages");
            /// PdfPig's reading may give more or fewer pages than the renderer;
            /// either way the deck shows exactly as many slides as its file has pages, each of whatever words open there.
            while (slides.Count < pdf.PageCount) slides.Add(new Slide("", "", false, ""));
            if (slides.Count > pdf.PageCount) slides.RemoveRange((int)pdf.PageCount, slides.Count - (int)pdf.PageCount);
            started = new PdfShow(Kind.Pdf, file, Path.GetFileNameWithoutExtension(file), slides, doc: pdf);
        } else if (PictureKinds.Contains(ext)) {
            /// Every visible picture in the chosen picture's folder, in number order.
            string dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
            List<string> names = [.. Directory.GetFiles(dir)
                .Where(f => PictureKinds.Contains(Path.GetExtension(f).ToLowerInvariant())
                         && !Path.GetFileName(f).StartsWith('.') && (System.IO.File.GetAttributes(f) & FileAttributes.Hidden) == 0)];
            names.Sort(StrCmpLogicalW);
            if (names.Count == 0) throw new InvalidOperationException("its folder has no pictures");
            /// A camera's own name says nothing, so such a slide has no words; any other name is shown, underscores as spaces.
            List<Slide> slides = [.. names.Select(f => { string stem = Path.GetFileNameWithoutExtension(f);
                return new Slide(CameraName(stem) ? "" : stem.Replace('_', ' '), "", false, ""); })];
            int at = Math.Max(0, names.FindIndex(f => string.Equals(f, Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)));
            started = new PdfShow(Kind.Pictures, dir, new DirectoryInfo(dir).Name, slides, startAt: at);
            started.pictureFiles.AddRange(names);
        } else {
            List<string> read = Paragraphs(file);
            if (read.Count == 0) throw new InvalidOperationException("it has no text to show");
            started = new PdfShow(Kind.Text, file, Path.GetFileNameWithoutExtension(file), [.. read.Select(p => new Slide(p, "", false, ""))]);
            started.paragraphs.AddRange(read);
        }
        started.Index = started.StartAt;   // opens at the slide that was chosen
        Current = started;
        started.form = new PresenterForm(started);
        started.form.Show();
        _ = Task.Run(started.MakePictures);      // in the background — the presenter runs while they come
    }

    /// A raw camera name: "IMG_1234", "DSCN0042", "Screenshot 2026-08-16" and the like,
    /// or a name with no word of three letters in it, which says nothing but the file's arithmetic.
    /// A name such as "page_001" holds a plain word, so it is shown as its own words instead.
    static bool CameraName(string stem)
        => Regex.IsMatch(stem, @"^(IMG|DSC|DSCN|DSCF|PXL|MVIMG|GOPR|DJI|P|Photo|Image|Screenshot|Screen Shot)[ _-]?[0-9]", RegexOptions.IgnoreCase)
        || !Regex.IsMatch(stem, @"[A-Za-z]{3}");               // and no word of three letters run together left in it

    /// A text file's slides: its paragraphs, each a slide apiece — a break between paragraphs is a blank line, as anyone's own text would have.
    static List<string> Paragraphs(string file) {
        string raw = System.IO.File.ReadAllText(file);   /// a file that won't read says why, not that it has no text
        if (raw.Contains('�')) raw = System.IO.File.ReadAllText(file, System.Text.Encoding.Latin1);   /// not UTF-8 — the text's own bytes, as the file saved them
        string[] whole = Regex.Split(raw.Replace("\r\n", "\n").Replace('\r', '\n'), "\\n[ \\t]*\\n");
        return [.. whole.Select(p => p.Trim()).Where(p => p != "")];
    }

    /// What the PDF says, page by page — in content order where PdfPig gives it, else its plain text;
    /// a page that will not read gives no words.
    static List<Slide> ReadWords(string file) {
        List<Slide> slides = [];
        using var doc = UglyToad.PdfPig.PdfDocument.Open(file);
        for (int n = 1; n <= doc.NumberOfPages; n++) {
            string text = "";
            try {
                UglyToad.PdfPig.Content.Page page = doc.GetPage(n);
                try { text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page); }
                catch { text = page.Text; }      /// PdfPig's own plain text as the fallback
            } catch { /* a page it could not read at all — shown without words, as its own page still is */ }
            slides.Add(new Slide(LogicalOrder(text.Replace("\r\n", "\n")).Trim(), "", false, ""));
        }
        return slides;
    }

    /// A PDF stores right-to-left writing in the order it is drawn; each such run is turned back into reading order,
    /// line by line, and all else is left as it is.
    static string LogicalOrder(string text) => string.Join("\n", text.Split('\n').Select(line => RtlRun.Replace(line, m => {
        char[] a = m.Value.ToCharArray();
        Array.Reverse(a);
        return new string(a);
    })));

    /// One slide drawn to fit within w by h, or none where it cannot be drawn.
    public async Task<Bitmap?> Draw(int i, int w, int h) {
        if (ended || i < 0 || i >= Count) return null;
        await drawing.WaitAsync();           // the picture being made and the one being drawn are the same pages — ran together, they fail one another
        try {
            if (ended) return null;          // the form closed while they waited their turn
            return kind switch {
                Kind.Pdf => await DrawPdf(i, w, h),
                Kind.Text => await Task.Run(() => DrawText(paragraphs[i], w, h)),   /// laying out text is too slow for the window's own thread
                _ => await Task.Run(() => DrawPicture(pictureFiles[i], w, h)),
            };
        } catch (Exception ex) { Store.NoteError($"Present: page {i + 1} of “{Title}” would not draw: {ex.Message}"); return null; }
        finally { drawing.Release(); }
    }

    async Task<Bitmap?> DrawPdf(int i, int w, int h) {
        using PdfPage page = doc!.GetPage((uint)i);
        double pw = page.Size.Width, ph = page.Size.Height;       // the page's own size
        if (pw <= 0 || ph <= 0) return null;
        double s = Math.Min(w / pw, h / ph);
        var opts = new PdfPageRenderOptions {
            DestinationWidth = (uint)Math.Max(1, Math.Round(pw * s)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(ph * s)),
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),     // a page that paints no background of its own would otherwise come out clear
        };
        using InMemoryRandomAccessStream stream = new();
        await page.RenderToStreamAsync(stream, opts);
        stream.Seek(0);
        using MemoryStream ms = new();
        using (Stream read = stream.AsStreamForRead()) await read.CopyToAsync(ms);
        ms.Position = 0;
        using Image img = Image.FromStream(ms);
        return new Bitmap(img);
    }

    static Bitmap DrawText(string text, int w, int h) {
        double s = Math.Min(w / 16.0, h / 9.0);
        int bw = Math.Max(16, (int)(16 * s)), bh = Math.Max(9, (int)(9 * s));   /// 16:9, within w by h
        Bitmap bmp = new(bw, bh);
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        float pad = bh * 0.08f;
        SizeF room = new(bw - 2 * pad, bh - 2 * pad);
        using StringFormat format = new(StringFormat.GenericTypographic);   /// exact wrapping — and hanging punctuation then carried past the edge
        format.FormatFlags &= ~StringFormatFlags.NoWrap;                    /// lines wrap at the room's width
        if (RtlRun.IsMatch(text)) format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;    /// right-to-left writing lays the slide out from its right
        float Height(float size) {           /// the text's height, wrapped to the width, at this size — GDI+'s own layout, so the same test the screen's own drawing would meet
            using Font font = new("Segoe UI", size, GraphicsUnit.Pixel);
            return g.MeasureString(text, font, new SizeF(room.Width, float.MaxValue), format).Height;
        }
        float lo = Math.Max(6, bh / 60f), hi = bh / 4f;
        while (hi - lo > 1)                  /// the largest size whose wrapped text still fits the room
        { float t = (lo + hi) / 2; if (Height(t) <= room.Height) lo = t; else hi = t; }
        using Font f = new("Segoe UI", lo, GraphicsUnit.Pixel);
        float laidHeight = Math.Min(room.Height, Height(lo));
        using SolidBrush ink = new(Ink);
        g.DrawString(text, f, ink, new RectangleF(pad, (bh - laidHeight) / 2, room.Width, laidHeight + 2), format);
        return bmp;
    }

    /// An image as the screen shows it: a camera's own square or tall layout as it was taken, not read as width.
    static Image Load(string file) {
        Image img = Image.FromStream(new MemoryStream(System.IO.File.ReadAllBytes(file)));    /// from bytes taken at once — a FileStream left open would keep the file locked
        try {
            if (img.PropertyIdList.Contains(0x0112)) {   /// a camera's own note of how it is held — which way to read it
                int o = img.GetPropertyItem(0x0112)?.Value is { Length: > 0 } b ? b[0] : 1;
                RotateFlipType flip = o switch {
                    2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone, 4 => RotateFlipType.Rotate180FlipX,
                    5 => RotateFlipType.Rotate90FlipX,   6 => RotateFlipType.Rotate90FlipNone,  7 => RotateFlipType.Rotate270FlipX,
                    8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone };
                if (flip != RotateFlipType.RotateNoneFlipNone) img.RotateFlip(flip);
            }
        } catch { /* a picture with nothing noted of how it is held said nothing of it */ }
        return img;
    }

    /// One picture, scaled to fit within w by h, turned the way the camera was held.
    static Bitmap DrawPicture(string file, int w, int h) {
        using Image img = Load(file);
        double s = Math.Min((double)w / img.Width, (double)h / img.Height);
        int bw = Math.Max(1, (int)Math.Round(img.Width * s)), bh = Math.Max(1, (int)Math.Round(img.Height * s));
        Bitmap bmp = new(bw, bh);
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, new Rectangle(0, 0, bw, bh));
        return bmp;
    }

    /// In the background: a picture of every page, and the pictures each page holds —
    /// a folder's own pictures, or the images a PDF carries, up to Most a page.
    async Task MakePictures() {
        Dictionary<int, string> pages = [];
        Dictionary<int, List<string>> figs = [];
        try {
            /// Every page, whatever the deck is.
            for (int k = 0; k < Count && !ended; k++) using (Bitmap? bmp = await Draw(k, PageAcross, PageAcross)) {
                /// A page that would not draw is left out.
                if (bmp is not null) pages[k + 1] = Pictures.Keep(Pictures.Jpeg(bmp, PageAcross), "page.image");
            }
            if (ended) return;
            if (kind == Kind.Pictures) {
                /// A folder's pictures are its slides themselves — one apiece, the page above
                for (int k = 0; k < pictureFiles.Count && !ended; k++) try { using Image img = Load(pictureFiles[k]); figs[k + 1] = [Pictures.Keep(Pictures.Jpeg(img, PictureAcross), "fig.image")]; } catch { /* this one would not read as a picture — the others still give the slide its own */ }
            } else if (kind == Kind.Pdf && doc is not null) {
                /// A PDF's own images, read straight from the file with PdfPig.
                using UglyToad.PdfPig.PdfDocument f = UglyToad.PdfPig.PdfDocument.Open(File);
                for (int i = 1; i <= Math.Min(f.NumberOfPages, Count) && !ended; i++) {
                    List<string> slot = [];
                    try {
                        foreach (UglyToad.PdfPig.Content.IPdfImage im in f.GetPage(i).GetImages()) {
                            if (slot.Count >= Most) break;
                            byte[]? png = PictureOf(im);
                            if (png is not null) {
                                string key = Pictures.Keep(png, "fig.image");
                                if (!slot.Contains(key)) slot.Add(key);   /// the same artwork met more than once on a page is one picture, shown once
                            }
                        }
                    } catch { /* this page would not read as separate images — the others still give their own */ }
                    if (slot.Count > 0) figs[i] = slot;
                }
            }
        } catch (Exception ex) { Store.NoteError($"Present: pictures of “{Title}”: {ex.Message}"); }
        if (!ended && pages.Count > 0) Made = new DeckPictures(pages, figs);
    }

    /// An image a PDF carries, returned as a JPEG, or none where it would not come out;
    /// PdfPig's own PNG rendering, where it gives one, else the image's own bytes where they already are a JPEG.
    static byte[]? PictureOf(UglyToad.PdfPig.Content.IPdfImage image) {
        try {
            if (image.IsImageMask || image.WidthInSamples < Smallest || image.HeightInSamples < Smallest) return null;   /// not a picture as such — a stencil of letters, or a dot
            if (!image.TryGetPng(out byte[]? png)) {
                byte[] raw = image.RawBytes.ToArray();
                if (raw.Length > 2 && raw[0] == 0xFF && raw[1] == 0xD8) png = raw;    /// a DCT-encoded image is already a JPEG of its own
            }
            if (png is null) return null;
            using MemoryStream ms = new(png);
            using Image img = Image.FromStream(ms);
            return Pictures.Jpeg(img, PictureAcross);
        } catch { return null; }
    }

    public void End() {
        if (ended) return;
        ended = true;
        if (Current == this) Current = null;
        if (form is { IsDisposed: false }) form.Close();
    }
}
