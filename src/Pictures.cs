using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace Solneno;

/// <summary>The pictures of one deck, by slide number from 1: each slide's page picture, and the
/// pictures the slide holds.</summary>
internal sealed record DeckPictures(Dictionary<int, string> Pages, Dictionary<int, List<string>> Figs)
{
    public static readonly DeckPictures None = new([], []);
}

/// <summary>One deck's pictures while they are made, a slide a tick.</summary>
internal sealed class PageExport
{
    public string Title { get; init; } = "";
    public List<Slide> Deck { get; init; } = [];
    public int Next { get; set; } = 1;
    public Dictionary<int, string> Pages { get; } = [];
    public Dictionary<int, List<string>> Figs { get; } = [];
    public int Failed { get; set; }
    public string FirstProblem { get; set; } = "";
    public bool FocusNoted { get; set; }
}

/// <summary>Slide pictures, kept as files, each under an id made from its own bytes — so the same
/// picture always has the same id, and the server is sent it only when it has no copy.</summary>
internal static class Pictures
{
    public sealed record Kept(string File, string Column);

    public static readonly string Folder = Path.Combine(Store.Dir, "pictures");
    static readonly ConcurrentDictionary<string, Kept> kept = new();

    /// <summary>The image, or the part of it given, as a JPEG at most across pixels wide.</summary>
    public static byte[] Jpeg(Image image, int across, Rectangle? part = null)
    {
        var from = part ?? new Rectangle(0, 0, image.Width, image.Height);
        double s = Math.Min(1, (double)across / from.Width);
        int w = Math.Max(1, (int)Math.Round(from.Width * s)), h = Math.Max(1, (int)Math.Round(from.Height * s));
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White); // a JPEG has no clear parts; white is what a page shows through them
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, new Rectangle(0, 0, w, h), from, GraphicsUnit.Pixel);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    /// <summary>Keeps the bytes in Folder, for the server's column, and gives their id.</summary>
    public static string Keep(byte[] bytes, string column)
    {
        using var sha = SHA256.Create();
        var id = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        var file = Path.Combine(Folder, id + ".jpg");
        Directory.CreateDirectory(Folder);
        if (!File.Exists(file)) File.WriteAllBytes(file, bytes);
        kept[id] = new Kept(file, column);
        return id;
    }

    /// <summary>The kept file and its column, or null for an id never kept.</summary>
    public static Kept? Source(string id) => kept.TryGetValue(id, out var k) ? k : null;
}
