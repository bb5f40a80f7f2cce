namespace Solneno;

/// <summary>Design sizes are in 96-DPI units. Mono's WinForms has no LogicalToDeviceUnits, so they
/// are scaled by the screen's own DPI, read once.</summary>
internal static class Dpi
{
    static readonly float factor = ReadFactor();

    static float ReadFactor() { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX / 96; }

    public static int Scale(int v) => (int)Math.Round(v * factor);
}
