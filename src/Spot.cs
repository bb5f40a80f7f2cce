namespace Solneno;

// A place: latitude, longitude, and metres within which it is right.
internal sealed record Spot(double Lat, double Lon, double Acc);
