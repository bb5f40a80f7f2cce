using System.Reflection;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Solneno.Tests;

/// <summary>Present…: each kind of deck through PdfShow.Start, as the tray's menu opens it, with
/// the watcher sending it to the talk server stand-in.</summary>
public sealed class PresentTests
{
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solneno-" + Guid.NewGuid().ToString("N"))).FullName;

    static PdfShow Present(string file)
    {
        App.OnUi(() => PdfShow.Start(file)).Wait();
        return PdfShow.Current!;
    }

    static void End() => App.OnUi(() => PdfShow.Current?.End());

    /// <summary>The deck the server holds, once it holds every picture the deck names.</summary>
    static TalkServer.Deck HeldWithPictures(string title, int slides)
    {
        TalkServer.Deck? deck = null;
        App.Until(() => (deck = App.Server.Decks.LastOrDefault(d => d.Title == title && d.Slides.Count == slides
            && d.Slides.All(s => s?["page"] is not null))) is not null
            && deck.Slides.SelectMany(s => s!["images"]?.AsArray().Select(i => (string)i!) ?? []).Prepend((string)deck.Slides[0]!["page"]!)
                .All(App.Server.Pictures.ContainsKey), 60);
        return deck!;
    }

    [Fact]
    public void PdfIsSentWithItsWordsAndPagesAndFollowsTheKeys()
    {
        App.SignIn();
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var words in new[] { "First page words", "Second page words" })
            builder.AddPage(720, 405).AddText(words, 24, new PdfPoint(72, 200), font);
        var file = Path.Combine(Dir, "Two pages.pdf");
        File.WriteAllBytes(file, builder.Build());

        Present(file);
        var deck = HeldWithPictures("Two pages", 2);
        Assert.Equal(("pdf", "First page words", "Second page words"), (deck.App, (string?)deck.Slides[0]!["text"], (string?)deck.Slides[1]!["text"]));
        Assert.All(deck.Slides, s => Assert.Equal("page.image", App.Server.Pictures[(string)s!["page"]!]));

        var form = App.Opened<PresenterForm>();
        App.OnUi(() => typeof(PresenterForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, [new Message(), Keys.Right]));
        App.Until(() => App.Server.Current.TryGetValue(("demo", "r1"), out var now) && (int?)now["index"] == 1 && (string?)now["title"] == "Two pages");

        App.OnUi(form.Close);
        App.Until(() => App.Server.Ended.Contains(("demo", "pdf", "Two pages")));
        App.Until(() => Watcher.Shared.Status == "Waiting for a PowerPoint show");
    }

    /// <summary>Where the ink of a slide begins and ends, across.</summary>
    static (int first, int last) Ink(PdfShow show)
    {
        using var bmp = show.Draw(0, 320, 180).Result!;
        var inked = Enumerable.Range(0, bmp.Width).Where(x => Enumerable.Range(0, bmp.Height).Any(y => bmp.GetPixel(x, y).R > 100)).ToList();
        return (inked.First(), inked.Last());
    }

    [Fact]
    public void TextIsASlideAParagraphAndRightToLeftWritingIsLaidFromTheRight()
    {
        App.SignIn();
        var file = Path.Combine(Dir, "Paragraphs.txt");
        File.WriteAllText(file, "One\r\n\r\nTwo, second\n \t\nThree lines\nstill three\n\n");
        var show = Present(file);
        Assert.Equal(["One", "Two, second", "Three lines\nstill three"], show.Slides.Select(s => s.Text));
        Assert.True(Ink(show).first < 80);

        file = Path.Combine(Dir, "Hebrew.txt");
        File.WriteAllText(file, "שלום");
        show = Present(file);
        var (first, last) = Ink(show);
        Assert.True(first > 160 && last > 240, $"ink from {first} to {last}");
        End();
    }

    [Fact]
    public void PicturesOfAFolderAreSlidesInNumberOrderFromTheOneChosen()
    {
        App.SignIn();
        var folder = Directory.CreateDirectory(Path.Combine(Dir, "Holiday")).FullName;
        var names = new[] { "slide 10", "slide 2", "IMG_0042", "slide 1" };
        for (int n = 0; n < names.Length; n++)
        {
            using var bmp = new Bitmap(96, 64);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(40 * n, 200 - 40 * n, 90));
            bmp.Save(Path.Combine(folder, names[n] + ".png"));
        }

        var show = Present(Path.Combine(folder, "slide 2.png"));
        // A camera's own name gives no words.
        Assert.Equal(["", "slide 1", "slide 2", "slide 10"], show.Slides.Select(s => s.Text));
        Assert.Equal(2, show.Index);

        // Each slide's page picture and its own picture reach the server, each kept by its id.
        var deck = HeldWithPictures("Holiday", 4);
        Assert.All(deck.Slides, s =>
        {
            Assert.Equal("page.image", App.Server.Pictures[(string)s!["page"]!]);
            Assert.Equal("fig.image", App.Server.Pictures[(string)s["images"]!.AsArray().Single()!]);
        });
        End();
    }

    [Fact]
    public void TextWithNoWordsIsNotPresented()
    {
        var file = Path.Combine(Dir, "Empty.txt");
        File.WriteAllText(file, " \n\n \n");
        var e = Assert.Throws<AggregateException>(() => App.OnUi(() => PdfShow.Start(file)).Wait());
        Assert.Equal("it has no text to show", e.InnerException!.Message);
    }

    [Fact]
    public void RightToLeftRunsAreTurnedBackIntoReadingOrder()
    {
        var order = typeof(PdfShow).GetMethod("LogicalOrder", BindingFlags.NonPublic | BindingFlags.Static)!;
        // As a PDF draws it: each run of Hebrew words reversed, whole; the Latin around it as it is.
        Assert.Equal("Title: שלום עולם — end\nabc", order.Invoke(null, ["Title: םלוע םולש — end\nabc"]));
    }
}
