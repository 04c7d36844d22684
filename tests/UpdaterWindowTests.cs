using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sv2Updater;
using Xunit;

namespace Tests
{
    public class UpdaterWindowTests
    {
        /// <summary>
        /// Creates the updater's window as Program.Main does, reading its package from the folder.
        /// </summary>
        internal static FirmwareUpdaterUI CreateWindow(string packageFolder)
        {
            var window = new FirmwareUpdaterUI();
            typeof(FirmwareUpdaterUI).GetField("sourceFolder", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(window, Path.Combine(packageFolder, "PciUpdater.exe"));
            return window;
        }

        internal static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void WindowOpensWithTitleColumnsAndButtons()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            FirmwareUpdaterUI window = CreateWindow(folder);
            window.Show();
            Application.DoEvents();

            Assert.Equal("PCIe Device Updater", window.Text);
            Assert.NotNull(window.Icon);
            Assert.Equal("Next >", Find<Button>(window, "buttonUpdate").Text);
            Assert.Equal("Cancel", Find<Button>(window, "buttonAbort").Text);
            Assert.Equal("< Back", Find<Button>(window, "buttonBack").Text);
            Assert.Equal("Serial number", Find<Label>(window, "labelSerialNumberColumn").Text);
            Assert.Equal("Status", Find<Label>(window, "labelStatusColumn").Text);
            window.Hide();
        }
    }
}
