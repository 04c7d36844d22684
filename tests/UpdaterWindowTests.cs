/*
 * Opens the updater window over a single card and checks its title, its icon, the labels of its
 * Next, Cancel and Back buttons, and its serial number and status column headers.
 */
using System.Windows.Forms;
using Sv2Updater;
using Xunit;

namespace Tests
{
    public class UpdaterWindowTests
    {
        [Fact]
        public void WindowOpensWithTitleColumnsAndButtons()
        {
            FirmwareUpdaterUI window = new Cards(Cards.Card(1)).OpenWindow(1);

            Assert.Equal("PCIe Device Updater", window.Text);
            Assert.NotNull(window.Icon);
            Assert.Equal("Next >", Cards.Find<Button>(window, "buttonUpdate").Text);
            Assert.Equal("Cancel", Cards.Find<Button>(window, "buttonAbort").Text);
            Assert.Equal("< Back", Cards.Find<Button>(window, "buttonBack").Text);
            Assert.Equal("Serial number", Cards.Find<Label>(window, "labelSerialNumberColumn").Text);
            Assert.Equal("Status", Cards.Find<Label>(window, "labelStatusColumn").Text);
            Cards.Dispose(window);
        }
    }
}
