namespace Solneno.Tests;

public sealed class PictureTests
{
    [Fact]
    public void AnIdIsMadeFromTheBytesAndOnlyAKeptIdHasASource()
    {
        var id = Pictures.Keep([1, 2, 3], "fig.image");
        Assert.Equal(id, Pictures.Keep([1, 2, 3], "fig.image"));
        Assert.NotEqual(id, Pictures.Keep([1, 2, 4], "fig.image"));
        var kept = Pictures.Source(id)!;
        Assert.Equal("fig.image", kept.Column);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(kept.File));
        Assert.Null(Pictures.Source(new string('0', 64)));
    }

    [Fact]
    public void APartIsCutAndMadeNoWiderThanAsked()
    {
        using var page = new Bitmap(200, 100);
        using (var g = Graphics.FromImage(page))
        {
            g.Clear(Color.Red);
            g.FillRectangle(Brushes.Blue, 100, 0, 100, 100);
        }
        using var cut = (Bitmap)Image.FromStream(new MemoryStream(Pictures.Jpeg(page, 40, new Rectangle(100, 0, 100, 50))));
        Assert.Equal((40, 20), (cut.Width, cut.Height));
        var middle = cut.GetPixel(20, 10);
        Assert.True(middle.B > 200 && middle.R < 60, middle.ToString());
    }
}
