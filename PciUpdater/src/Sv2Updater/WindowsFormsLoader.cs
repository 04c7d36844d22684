/*
 * Shows the firmware updater window and runs its message loop until it closes, keeping it off the
 * taskbar when any argument starts with "/s".
 */
using System;
using System.Resources;
using System.Windows.Forms;

namespace Sv2Updater
{
    public static class WindowsFormsLoader
    {
        public static void Load(string[] commandLine)
        {
            Application.EnableVisualStyles();
            // Must run before any control is created, which is why it precedes constructing the
            // window.
            Application.SetCompatibleTextRenderingDefault(false);

            FirmwareUpdaterUI window = new FirmwareUpdaterUI();

            foreach (string str in commandLine)
            {
                // This is a prefix match, so "/silent" also counts.
                if (str.StartsWith("/s"))
                {
                    window.ShowInTaskbar = false;
                    break;
                }
            }

            Application.Run(window);
        }
    }
}
