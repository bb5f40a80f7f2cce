/*
 * Starts the tray program once per session: a second copy quits silently, and if the older program
 * holds its mutex the user is told to quit it first.
 */
using System.Windows.Forms;

namespace Solneno;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The using keeps this mutex owned until Main returns, which is after the message loop
        // ends, so a second copy started meanwhile sees first as false.
        using var single = new Mutex(true, @"Local\Solneno", out var first);
        if (!first) return;

        // The older program must not drive the same screens at the same time.
        using var old = new Mutex(true, @"Local\contexts.live-Slides", out var oldAbsent);
        if (!oldAbsent)
        {
            MessageBox.Show(AppInfo.OldName + " is running. Quit it (from its icon by the clock) and start "
                + AppInfo.Name + " again.",
                AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // These settings must come before any window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Tray());
    }
}
