namespace Solneno.Tests;

/// <summary>Nearby: while a deck is presented, the talk server is told where the room is.</summary>
public sealed class NearbyTests
{
    static bool HereIs(double lat, double acc) =>
        App.Server.Places.TryGetValue(("demo", "r1"), out var here)
        && (double?)here["where"]?["lat"] == lat && (double?)here["where"]?["acc"] == acc && (string?)here["roomName"] == "Main hall";

    [Fact]
    public void HereCarriesThePinElseThisPcsPlace()
    {
        Environment.SetEnvironmentVariable("SOLNENO_LOCATION", "51.5007,-0.1246,65");
        try
        {
            App.SignIn();
            Task.Run(Watcher.Shared.Net.RefreshOffer).Wait(); // the org lets people nearby find its talks
            Store.Settings.Pin = null;
            // As "Use this PC's location" does: a fresh fix, not one from before the position was set.
            Place.Refresh(true);
            var file = Path.Combine(Path.GetTempPath(), "Nearby talk.txt");
            File.WriteAllText(file, "Where are we?");
            App.OnUi(() => PdfShow.Start(file)).Wait();
            App.Until(() => HereIs(51.5007, 65));

            // A pin marked on the map is the place from then on, taken as right to within 30 m.
            Store.Settings.Pin = (48.8584, 2.2945);
            Watcher.Shared.PlaceFound();
            App.Until(() => HereIs(48.8584, 30));
        }
        finally
        {
            App.OnUi(() => PdfShow.Current?.End());
            Store.Settings.Pin = null;
            Environment.SetEnvironmentVariable("SOLNENO_LOCATION", null);
        }
    }
}
