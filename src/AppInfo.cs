/*
 * Constants shared by the program: its names and version shown to users, two service paths and a
 * polling interval.
 */
namespace Solneno;

internal static class AppInfo
{
    public const string Version = "W.0.20";
    public const string Name = "Solneno";
    public const string Product = "Solneno";
    public const string OldName = "Lumen Slides";
    public const string CxPath = "/svc/cx";
    public const string AuthPath = "/svc/auth";
    public const int PollMs = 250;
}
