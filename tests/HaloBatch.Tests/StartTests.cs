/*
 * Starts the app, then checks the main window's visible top menus in order and its startup log
 * line.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace HaloBatch.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowStartsOnShippedSettingsWithItsMenus()
        {
            App.Start();
            // Only items with Available set count, so hidden menu items are left out.
            string[] menus = App.UI(() => App.Main.Controls.OfType<MenuStrip>().First().Items.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text).ToArray());
            Assert.Equal(new[] { "File", "Devices", "Actions", "View", "CHECK" }, menus);
            Assert.Contains("MainWindow done", App.Log());
        }
    }
}
