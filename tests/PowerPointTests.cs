/* A stand-in for the part of PowerPoint's object model that PowerPoint.cs reads, since PowerPoint
   itself can't be had here. ExpandoObjects are public to the binder in the Solneno assembly; a
   member holding a Func can be called like a COM method (.Item(1), .Cell(i, j)), and a missing
   member throws the way an unreadable object does. Booleans are Office's ints: -1 true, 0 false. */
using System.Dynamic;

namespace Solneno.Tests;

public sealed class PowerPointTests
{
    static dynamic Obj(params (string Name, object? Value)[] members)
    {
        IDictionary<string, object?> o = new ExpandoObject();
        foreach (var (name, value) in members) o[name] = value;
        return o;
    }

    static dynamic List(params object[] items) =>
        Obj(("Count", items.Length), ("Item", (Func<int, object>)(i => items[i - 1])));

    static dynamic Frame(string text) => Obj(("HasText", text == "" ? 0 : -1), ("TextRange", Obj(("Text", text))));

    // Type 14 is a placeholder (1 = title, 2 = body); 17 is a plain text box.
    static dynamic Text(string text, int placeholder = 0) => Obj(
        ("Type", placeholder == 0 ? 17 : 14), ("PlaceholderFormat", Obj(("Type", placeholder))),
        ("HasTextFrame", -1), ("TextFrame", Frame(text)), ("HasTable", 0), ("AlternativeText", ""));

    static dynamic Picture(string alt) =>
        Obj(("Type", 13), ("HasTextFrame", 0), ("HasTable", 0), ("AlternativeText", alt));

    static dynamic Table(params string[][] rows)
    {
        Func<int, int, object> cell = (i, j) => Obj(("Shape", Obj(("TextFrame", Frame(rows[i - 1][j - 1])))));
        var table = Obj(("Rows", Obj(("Count", rows.Length))), ("Columns", Obj(("Count", rows[0].Length))), ("Cell", cell));
        return Obj(("Type", 19), ("HasTextFrame", 0), ("HasTable", -1), ("AlternativeText", "unused"), ("Table", table));
    }

    static dynamic Group(params object[] items) => Obj(("Type", 6), ("GroupItems", List(items)));

    // The notes page's first placeholder is the slide picture; the notes are in the second.
    static dynamic Page(int index, string notes, bool hidden, params object[] shapes)
    {
        var placeholders = List(Obj(("HasTextFrame", -1), ("TextFrame", Frame("slide picture"))),
                                Obj(("HasTextFrame", -1), ("TextFrame", Frame(notes))));
        return Obj(("SlideIndex", index), ("Shapes", List(shapes)),
                   ("NotesPage", Obj(("Shapes", Obj(("Placeholders", placeholders))))),
                   ("SlideShowTransition", Obj(("Hidden", hidden ? -1 : 0))));
    }

    static dynamic Presentation(params object[] slides) => Obj(("Name", "Talk.pptx"), ("Slides", List(slides)));

    static dynamic App(params object[] windows) => Obj(("SlideShowWindows", List(windows)));

    [Fact]
    public void PlayingGivesTheShowAndDeckGivesEverySlide()
    {
        var pres = Presentation(
            Page(1, "welcome", false, Text("Hello", 3)),
            Page(2, "", true, Text("Skipped", 1), Text("aside")),
            Page(3, "say why", false, Text("Why", 1), Picture("A cat")));
        var app = App(Obj(("View", Obj(("Slide", pres.Slides.Item(3)))), ("Presentation", pres)));

        Show? show = PowerPoint.Playing(app, out dynamic? gotPres, out dynamic? _);

        // SlideIndex is 1-based; the Show's index is 0-based.
        Assert.Equal(new Show("Talk.pptx", 2, "powerpoint"), show);
        Assert.Equal(new[] {
            new Slide("Hello", "welcome", false, ""),
            new Slide("Skipped\naside", "", true, ""),
            new Slide("Why", "say why", false, "A cat") }, (List<Slide>)PowerPoint.Deck(gotPres!));
    }

    [Fact]
    public void TitlesComeFirstWhateverTheirOrder()
    {
        var slide = Page(1, "", false, Text("first box"), Text("body", 2), Text("Title", 1));

        Assert.Equal("Title\nfirst box\nbody", PowerPoint.Read(slide).Text);
    }

    [Fact]
    public void TableRowsAreLinesWithoutEmptyCells()
    {
        // Cells are trimmed, so a blank cell counts as empty; the table's alt text is never used.
        var slide = Page(1, "", false, Table(new[] { "a", " ", "c " }, new[] { "", " ", "" }, new[] { "", "d", "e" }));

        Slide read = PowerPoint.Read(slide);

        Assert.Equal(("a  c\nd  e", ""), (read.Text, read.Fig));
    }

    [Fact]
    public void GroupMembersAreRead()
    {
        var slide = Page(1, "", false, Group(Text("inside"), Group(Picture("nested chart"))));

        Slide read = PowerPoint.Read(slide);

        Assert.Equal(("inside", "nested chart"), (read.Text, read.Fig));
    }

    [Fact]
    public void AShapeWithNoTextGivesItsAltTextAsFigure()
    {
        var slide = Page(1, "", false, Text(""), Picture(" Sales\rby\nyear "));

        Slide read = PowerPoint.Read(slide);

        Assert.Equal(("", "Sales by year"), (read.Text, read.Fig));
    }

    [Fact]
    public void NotesComeFromTheSecondPlaceholder() =>
        Assert.Equal("the notes", PowerPoint.Read(Page(1, "the notes", false)).Notes);

    [Fact]
    public void AnUnreadableSlideStaysEmptyAndTheRestAreRead()
    {
        // A slide with no Shapes throws when read, like one PowerPoint can't give.
        var pres = Presentation(Page(1, "", false, Text("one")), Obj(), Page(3, "", false, Text("three")));

        Assert.Equal(new[] {
            new Slide("one", "", false, ""),
            new Slide("", "", false, ""),
            new Slide("three", "", false, "") }, (List<Slide>)PowerPoint.Deck(pres));
    }

    [Fact]
    public void NoShowWindowGivesNull()
    {
        Assert.Null(PowerPoint.Playing(App(), out dynamic? pres, out dynamic? window));
        Assert.Null(pres);
        Assert.Null(window);
    }
}
