// Stand-in for the Windows location device (Windows.Devices.Geolocation), which can't be had off
// Windows: only the members Place calls. The position is the one set for the run in
// SOLNENO_LOCATION, as "lat,lon,accuracy in metres"; with none set, access is denied.
using System.Globalization;

namespace Windows.Devices.Geolocation;

internal enum GeolocationAccessStatus { Unspecified, Allowed, Denied }

internal sealed class Geolocator
{
    public uint? DesiredAccuracyInMeters { get; set; }

    static string? Given => Environment.GetEnvironmentVariable("SOLNENO_LOCATION");

    public static Task<GeolocationAccessStatus> RequestAccessAsync() =>
        Task.FromResult(string.IsNullOrWhiteSpace(Given) ? GeolocationAccessStatus.Denied : GeolocationAccessStatus.Allowed);

    public Task<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
    {
        var p = (Given ?? "").Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return Task.FromResult(new Geoposition(new Geocoordinate(new Geopoint(new BasicGeoposition(p[0], p[1])), p[2])));
    }
}

internal sealed record Geoposition(Geocoordinate Coordinate);
internal sealed record Geocoordinate(Geopoint Point, double Accuracy);
internal sealed record Geopoint(BasicGeoposition Position);
internal readonly record struct BasicGeoposition(double Latitude, double Longitude);
