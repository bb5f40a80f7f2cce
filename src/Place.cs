using System.ComponentModel;
using System.Threading;
using Windows.Devices.Geolocation;

namespace Solneno;

// Whether the computer can tell us where it is. Everything here is best effort: a PC with no way to know where it is just does not have the fix,
// it is not an error, and it is then not asked again for a few minutes. The user's own pin is kept ahead of it — that is always the place.

internal static class Place
{
    // Where the consent prompt is raised; when set, the ask is posted there.
    public static SynchronizationContext? Ui;

    // The last reading, in the same shape as a pin: latitude, longitude, and metres within which it is right; null when none is known.
    public static Spot? Found { get; private set; }

    static DateTime askedAt = DateTime.MinValue;
    static bool asking;

    // Told when an ask has finished, whether or not it found a place.
    public static event Action? Changed;

    // The user's explicit choice has priority; with none, the fresh reading, and none at all when neither exists.
    public static Spot? Where => Store.Settings.Pin is (double lat, double lon)
        ? new Spot(lat, lon, 30) // a picked place is taken as right to within 30 metres
        : Found;

    // Shows its reason when nothing has been found yet and Windows has refused or failed.
    public static string Note { get; private set; } = "";

    public static void Refresh(bool now = false)
    {
        // At most one ask at a time, and not again within four minutes unless asked now.
        lock (typeof(Place))
            if (asking || !now && DateTime.UtcNow - askedAt < TimeSpan.FromSeconds(240))
                return;
            else
                (asking, askedAt) = (true, DateTime.UtcNow);

        // A discarded task is safe here, because Ask catches its own exceptions and always clears
        // asking.
        void Go(object? _) => _ = Ask(); // the consent prompt is a window; raise it on the UI thread
        if (Ui is not null) Ui.Post(Go, null);
        else Go(null);
    }

    static async Task Ask()
    {
        try
        {
            var status = await Geolocator.RequestAccessAsync();
            if (status != GeolocationAccessStatus.Allowed)
            {
                // The reason is shown only while there has never been a reading, so an earlier fix
                // stays in use without a warning.
                if (Found is null) Note =
                    "Solneno may not use this PC's location — mark the room on the map, or turn on Location, and “Let desktop apps access your location”, in Windows Settings ▸ Privacy & security ▸ Location";
                return;
            }
            // A cached position up to one minute old is accepted. The request gives up after 30
            // seconds and throws, which lands in the catch below.
            var geo = await (new Geolocator { DesiredAccuracyInMeters = 100u })
                .GetGeopositionAsync(TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(30));
            var fix = geo.Coordinate;
            // Accuracy is never below 10 metres, so the ring is always drawn with some size.
            Found = new Spot(fix.Point.Position.Latitude, fix.Point.Position.Longitude,
                             Math.Max(fix.Accuracy, 10));
            Note = "";
            Watcher.Shared.PlaceFound();
        }
        catch (Exception ex)
        {
            Store.NoteError("location: " + ex.Message);
            if (Found is null) Note = "This PC's location could not be found — mark the room on the map (Wi-Fi helps Windows find it)";
        }
        finally
        {
            // Only the busy flag is cleared here; askedAt keeps its value. Changed is raised after
            // the lock is released.
            lock (typeof(Place)) asking = false;
            Changed?.Invoke();
        }
    }
}

// A map to pick a place on: drag to move it, the wheel or the buttons to zoom, a click to set the pin. A found place is drawn with its accuracy ring.
internal sealed class PinMap : Control
{
    static readonly HttpClient tiles = MakeClient();

    // Only the first failed tile is noted.
    static bool tileNoted;
    static HttpClient MakeClient()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(15) }; // a tile that cannot be had must not hold up the repaints behind it
        h.DefaultRequestHeaders.UserAgent.ParseAdd($"{AppInfo.Name}/{AppInfo.Version} (+https://solneno.example/)");
        return h;
    }

    public event Action<double, double>? Picked;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    // the user's own pick
    public (double lat, double lon)? Pin
    {
        get => pin;
        set { pin = value; Invalidate(); }
    }
    (double lat, double lon)? pin;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Spot? Found
    {
        get => found;
        set { found = value; Invalidate(); }
    }
    Spot? found;
    bool centred;
    Point down;
    bool dragging;
    double downCx, downCy;

    int zoom = 2;
    double cx = 256, cy = 256; // the centre of view, in world pixels at the current zoom
    readonly Button plus = new() { Text = "+" }, minus = new() { Text = "−" };

    public PinMap()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(230, 230, 225);
        Cursor = Cursors.Hand;
        foreach (var b in new[] { plus, minus })
        {
            b.Size = new Size(26, 26); b.FlatStyle = FlatStyle.Flat; b.TabStop = false;
            Controls.Add(b);
        }
        plus.Click += (_, _) => Zoom(+1, Width / 2, Height / 2);
        minus.Click += (_, _) => Zoom(-1, Width / 2, Height / 2);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var s = Dpi.Scale(26); var m = Dpi.Scale(6);
        plus.SetBounds(m, m, s, s);
        minus.SetBounds(m, m + s + 2, s, s); // the zoom buttons, at the top-left of the map
    }

    // Web-mercator, as the map tiles are.
    static double WorldSize(int z) => 256.0 * (1 << z);
    static (double x, double y) ToWorld(double lat, double lon, int z)
    {
        // Latitude is held to ±85°, because tan and sec grow without bound towards the poles and
        // the projection would give y values far outside the world.
        double s = WorldSize(z), f = Math.Clamp(lat, -85.0, 85.0) * Math.PI / 180;
        return ((lon + 180) / 360 * s, (1 - Math.Log(Math.Tan(f) + 1 / Math.Cos(f)) / Math.PI) / 2 * s);
    }
    static (double lat, double lon) FromWorld(double x, double y, int z)
    {
        // This is the inverse of ToWorld: x maps straight back to longitude, and y goes through
        // the inverse Gudermannian.
        double s = WorldSize(z), mx = x / s * 360 - 180, ny = Math.PI * (1 - 2 * y / s);
        return (Math.Atan(Math.Sinh(ny)) * 180 / Math.PI, mx);
    }

    // Centre the map on a place, zooming in the first time; nothing when it is already in view.
    public void Show(double lat, double lon)
    {
        var (x, y) = ToWorld(lat, lon, zoom);
        // A place within 10 pixels of an edge counts as out of view, so it is brought to the
        // centre.
        bool onMap = Math.Abs(x - cx) < Width / 2.0 - 10 && Math.Abs(y - cy) < Height / 2.0 - 10;
        if (centred && onMap) return;          // already in view — paint nothing
        if (!centred) zoom = 16;               // first time only
        (cx, cy) = ToWorld(lat, lon, zoom);
        centred = true;
        Invalidate();
    }

    void Zoom(int by, int px, int py)
    {
        // Zoom stays between 2 and 19. At either limit the call does nothing and does not repaint.
        int z = Math.Clamp(zoom + by, 2, 19);
        if (z == zoom) return;
        // The point under the cursor is found at the old zoom and then placed under the same pixel
        // at the new zoom. This makes the zoom stay anchored where the wheel or button points.
        var (lat, lon) = FromWorld(cx - Width / 2.0 + px, cy - Height / 2.0 + py, zoom);
        var (x, y) = ToWorld(lat, lon, z);
        zoom = z;
        cx = x + Width / 2.0 - px; cy = y + Height / 2.0 - py;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e) => Zoom(e.Delta > 0 ? +1 : -1, e.X, e.Y);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        down = e.Location; dragging = false; downCx = cx; downCy = cy; Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!Capture || e.Button != MouseButtons.Left) return;
        // A move of under 5 pixels, counted as |dx| + |dy| from the press, still counts as a
        // click, so a slightly shaky click can still set a pin.
        if (!dragging && (Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y)) < 5) return; // a click, not a move
        dragging = true;
        // The view centre moves opposite to the mouse, measured from where the drag began, so the
        // map follows the pointer.
        cx = downCx - (e.X - down.X); cy = downCy - (e.Y - down.Y);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        Capture = false;
        if (dragging) { dragging = false; return; } // dragging moves the map; it sets no pin
        var (lat, lon) = FromWorld(cx - Width / 2.0 + e.X, cy - Height / 2.0 + e.Y, zoom);
        // Marking the map as centred stops a later Show from jumping to zoom 16 away from where
        // the user just clicked.
        pin = (lat, lon); centred = true; Invalidate();
        Picked?.Invoke(lat, lon);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        int n = 1 << zoom;
        double left = cx - Width / 2.0, top = cy - Height / 2.0;

        PointF At(double lat, double lon)
        {
            var (x, y) = ToWorld(lat, lon, zoom);
            return new PointF((float)(x - left), (float)(y - top));
        }

        // This walks every 256-pixel tile row that overlaps the view, and the inner loop does the
        // same for columns. Both may start at a negative index.
        for (int ty = (int)Math.Floor(top / 256.0); ty * 256 < top + Height; ty++)
        {
            if (ty < 0 || ty >= n) continue;
            for (int tx = (int)Math.Floor(left / 256.0); tx * 256 < left + Width; tx++)
            {
                // The map wraps sideways, so a column off either edge reuses a real one. For
                // example, with n = 4, tx = -1 becomes 3. Rows above or below the world were
                // skipped just above.
                var img = Tile(zoom, ((tx % n) + n) % n, ty);
                if (img is not null)
                    g.DrawImage(img, (float)(tx * 256 - left), (float)(ty * 256 - top), 256, 256);
            }
        }

        // The found place, then the pin on top, so it is always findable.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // the found place is drawn only while no pin is set
        if (pin is null && found is Spot fix)
        {
            // The place and a ring for its accuracy, from the metres per pixel at its latitude and the current zoom.
            var p = At(fix.Lat, fix.Lon);
            // At zoom 0, one pixel at the equator covers 156543.03392 metres, and this shrinks by
            // the cosine of the latitude and by n. At zoom 16 on the equator that is about 2.39 m
            // per pixel, so a 100 m accuracy gives a ring of about 42 pixels.
            double metres = 156543.03392 * Math.Cos(fix.Lat * Math.PI / 180) / n;
            // The radius is capped at 2000 pixels, which keeps a very coarse fix at a high zoom
            // from asking for a huge ellipse.
            float r = (float)Math.Min(fix.Acc / metres, 2000);
            using (var ring = new SolidBrush(Color.FromArgb(50, 30, 110, 230))) g.FillEllipse(ring, p.X - r, p.Y - r, 2 * r, 2 * r);
            using (var dot = new SolidBrush(Color.FromArgb(30, 110, 230))) g.FillEllipse(dot, p.X - 6, p.Y - 6, 12, 12);
            // The white outline keeps the dot visible on blue tiles.
            using (var edge = new Pen(Color.White, 2)) g.DrawEllipse(edge, p.X - 6, p.Y - 6, 12, 12);
        }

        if (pin is (double plat, double plon))
        {
            var p = At(plat, plon);
            using var red = new SolidBrush(Color.FromArgb(215, 40, 40));
            g.FillEllipse(red, p.X - 8, p.Y - 22, 16, 16);
            g.FillPolygon(red, [new PointF(p.X - 6, p.Y - 11), new PointF(p.X + 6, p.Y - 11), new PointF(p.X, p.Y)]);
            g.FillEllipse(Brushes.White, p.X - 3, p.Y - 17, 6, 6);
        }

        // The map data's attribution, in the lower-right corner.
        using var font = new Font(Font.FontFamily, 7.5f);
        var s = g.MeasureString("© OpenStreetMap contributors", font);
        var box = new RectangleF(Width - s.Width - 4, Height - s.Height - 2, s.Width + 4, s.Height + 2);
        using var bg = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
        g.FillRectangle(bg, box);
        g.DrawString("© OpenStreetMap contributors", font, Brushes.Black, box.X + 2, box.Y + 1);
    }

    // Loaded behind the repaint, which then picks it up from the cache; never on the paint thread, and not twice at once.
    static readonly Dictionary<string, Image?> cache = [];

    Image? Tile(int z, int x, int y)
    {
        string key = $"{z}/{x}/{y}";
        // Putting a null under the key claims it, so later repaints return null and do not start a
        // second download of the same tile while this one runs.
        lock (cache) { if (cache.TryGetValue(key, out var img)) return img; cache[key] = null; /* claimed */ }
        _ = Task.Run(async () =>
        {
            Image? got = null;
            try
            {
                byte[] png = await tiles.GetByteArrayAsync("https://tile.openstreetmap.org/" + key + ".png");
                got = Image.FromStream(new MemoryStream(png));
            }
            catch (Exception e)
            {
                // The flag is set without a lock, so two tiles that fail at the same moment may
                // both be noted.
                if (!tileNoted) { tileNoted = true; Store.NoteError("map tile " + key + ": " + e.Message); }
            }
            lock (cache)
            {
                // Removing the claim on failure lets the next repaint that needs this tile try
                // again; only a decoded image is kept.
                if (got is not null) cache[key] = got; else cache.Remove(key); // an absent tile retried, not remembered, as a HTTP error isn't a picture
            }
            if (got is not null && IsHandleCreated && !IsDisposed)
            {
                // The repaint has to be posted to the UI thread. The handle can still be destroyed
                // between the check and the call, so an exception here is ignored.
                try { BeginInvoke((Action)Invalidate); } catch { }
            }
        });
        return null;
    }
}
