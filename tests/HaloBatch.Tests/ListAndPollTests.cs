/*
 * Covers start-up, device lists, saved state, row selection, per-row poll status and the remaining
 * File and Devices menu items. One test starts a separate app with its own ini to check log
 * rotation and window placement; the others use the shared app. They load rows with
 * Form1.LoadDeviceList and then check the grid, G.halos or the menus. Opt and Tick make their
 * changes on the UI thread, then wait for the app to show them. Dispose clears the devices again,
 * so the next test starts empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// Starting, device lists, saved state, selection, polling status and the File
    /// menu's other items, against device stand-ins on 127.0.0.70 - 127.0.0.79.
    /// </summary>
    public class ListAndPollTests : IDisposable
    {
        public ListAndPollTests()
        {
            App.Start();
            App.ClearDevices();
        }

        public void Dispose()
        {
            App.ClearDevices();
            // The short sleep gives the timer one tick to hide the status menus of removed rows
            // before the next test looks at the menu bar.
            Thread.Sleep(500);      // the next tick hides the status menus of the rows gone
        }

        static void Opt(string key, string value)
        {
            App.UI(() =>
            {
                if (value == null)
                    G.ini.RemoveKey("opts", key);
                else
                    G.ini.WriteStr("opts", key, value);
                // The menus are rebuilt right after the write, so items that depend on the option
                // show or hide at once.
                App.Main.LoadMenus();
            });
        }

        static void Tick(string address, string value)
        {
            App.UI(() =>
            {
                int id = G.halos.Find(h => h.IPAddress == address).RowId;
                // The grid row is matched to the device through its Tag, which holds the RowId.
                // Cell 0 is the selection column.
                G.grid.grd.Rows.Cast<DataGridViewRow>().First(r => (int)r.Tag == id).Cells[0].Value = value;
            });
            // Waits until the device's Selected flag follows the cell: "T" means selected,
            // anything else means not.
            Assert.True(App.WaitFor(() => App.UI(() => G.halos.Find(h => h.IPAddress == address).Selected == (value == "T"))));
        }

        static string[] Rows()
        {
            // Addresses are sorted so that tests can compare them with fixed arrays whatever the
            // load order.
            return App.UI(() => G.halos.Select(h => h.IPAddress).OrderBy(a => a).ToArray());
        }

        [Fact]
        public void SeparateStartTakesIniArgumentCopiesToHdminiRotatesLogPlacesWindowAndLoadsListsWhosePollDownloadsEventLogs()
        {
            string dir = Path.Combine(App.Work, "start7");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "log"));
            App.Device("--ip 127.0.0.70");
            App.Device("--ip 127.0.0.71");
            string ini = Path.Combine(dir, "x.ini");
            File.WriteAllText(ini, "[opts]\r\nrefresh=2\r\nhdmlog=" + dir + "/log\r\ndownloads=" + dir + "/dl\r\nhdmini=" + dir + "/cfg\r\n"
                + "mwtop=100\r\nmwleft=5000\r\nmwwidth=50\r\nmwheight=480\r\neventlogpoll=1\r\nautoload=" + App.Hlo(Path.Combine(dir, "b.hlo"), "127.0.0.71") + "\r\n");
            string log = Path.Combine(dir, "log", "HaloDevMan.log");
            foreach (string n in new[] { "", ".1", ".2", ".3", ".4", ".5" })
                File.WriteAllText(log + n, "old" + n);
            var p = Process.Start(new ProcessStartInfo("mono", Path.Combine(App.Dir, "HaloBatch.exe") + " " + ini + " " + App.Hlo(Path.Combine(dir, "a.hlo"), "127.0.0.70"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            p.OutputDataReceived += (s, e) => { };
            // The output is drained so that the separate app cannot block on a full pipe.
            p.BeginOutputReadLine();
            // {0} is filled with 46 and 47, one per device, and the date part is today's.
            string csv = Path.Combine(dir, "dl", "B827EB0000{0}_evt" + DateTime.Now.ToString("yyyyMMdd") + ".csv");
            try
            {
                Assert.True(App.WaitFor(() => File.Exists(string.Format(csv, 46)) && File.Exists(string.Format(csv, 47)), 40000), "no event logs downloaded");
            }
            finally
            {
                // The separate app is killed in finally so it never outlives the test.
                p.Kill();
                p.WaitForExit(5000);
            }
            // Each log moved up one place: .1 now holds "old", .5 holds "old.4", and the old .5 is
            // gone.
            Assert.Equal(new[] { "old", "old.1", "old.2", "old.3", "old.4" }, new[] { 1, 2, 3, 4, 5 }.Select(i => File.ReadAllText(log + "." + i)));
            string text = File.ReadAllText(log);
            Assert.Contains("Using " + dir + "/cfg\\HaloDevMan.ini", text);
            // The window was moved to left 1080, top 100, width 200, height 480.
            Assert.Contains("f 1080,100 200,480", text);
            var copy = new Ini(Path.Combine(dir, "cfg", "HaloDevMan.ini"));
            Assert.Equal(new[] { "1080", "100", "200" }, new[] { "mwleft", "mwtop", "mwwidth" }.Select(k => copy.ReadStr("opts", k)));
            // The corrected position goes only to the hdmini copy. The ini given on the command
            // line still says 5000.
            Assert.Equal("5000", new Ini(ini).ReadStr("opts", "mwleft"));
            Assert.Contains("power on", File.ReadAllText(string.Format(csv, 46)));
            Assert.Contains("power on", File.ReadAllText(string.Format(csv, 47)));
        }

        [Fact]
        public void SaveDeviceListThenLoadDeviceListBringsTheRowsBackAndOtherFilesAddNone()
        {
            App.Device("--ip 127.0.0.72");
            string hlo = App.Hlo("first7.hlo", "127.0.0.72", "127.0.0.78");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.Status("127.0.0.72", "connected"));
            string saved = Path.Combine(App.Work, "saved7.hlo");
            File.Delete(saved);
            try
            {
                App.Click("File", "Save Device List");
                App.AnswerFile("Save Halo Device List", saved);
                Assert.True(App.WaitFor(() => File.Exists(saved) && File.ReadAllLines(saved).Length == 2));
                App.Click("Devices", "Clear All Devices");
                Assert.True(App.WaitFor(() => Rows().Length == 0));
                App.Click("File", "Load Device List");
                App.Answer("Load Halo Device List", null);
                App.Click("File", "Load Device List");
                App.AnswerFile("Load Halo Device List", saved);
                Assert.True(App.Status("127.0.0.72", "connected"));
                // Only the second load, the one given a file, restores both rows. The cancelled
                // load added nothing.
                Assert.Equal(new[] { "127.0.0.72", "127.0.0.78" }, Rows());

                string empty = Path.Combine(App.Work, "empty7.hlo"), foreign = Path.Combine(App.Work, "foreign7.hlo");
                File.WriteAllText(empty, "");
                File.WriteAllText(foreign, "127.0.0.73:80\r\n[opts]\r\n");
                // An empty file and a file with an [opts] section are not taken as device lists,
                // so the row count stays 2.
                App.UI(() => { Form1.LoadDeviceList(empty); Form1.LoadDeviceList(foreign); });
                Assert.Equal(2, Rows().Length);
            }
            finally
            {
                // The devicelist option is removed in finally, so later tests start without it.
                Opt("devicelist", null);
            }
        }

        [Fact]
        public void Halo4UserSavedWithDevicesAndUsersComesBackWithLoadSavedState()
        {
            App.Device("--ip 127.0.0.73 --halo4 --user h4 --pass p4");
            string hlo = App.Hlo("h4.hlo", "127.0.0.73");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.Status("127.0.0.73", "Requires logon"));
            App.Click("Devices", "Add User/Pwd");
            App.Answer("Add User/Pwd", "h4", "p4");
            Assert.True(App.Status("127.0.0.73", "connected"));
            Assert.True(App.Row("127.0.0.73").IsHalo4);
            // filemenu 7 shows the File items clicked below. It is reset in finally.
            Opt("filemenu", "7");
            Func<bool> h4 = () => App.UI(() => G.Users.Exists(u => u.user == "h4" && u.pass == "p4"));
            try
            {
                App.Click("File", "Save Users/Pwds");
                App.Click("File", "Save Devices w/Logon");
                // Waits until both sections are written: more than 2 users and exactly 1 device.
                Assert.True(App.WaitFor(() => App.UI(() => G.ini.ReadInt("users", "count") > 2 && G.ini.ReadInt("devices", "count") == 1)));
                App.UI(() => G.Users.RemoveAll(u => u.user == "h4"));
                App.Click("File", "Load Saved State");
                // Load Saved State brings back h4 from the [users] section.
                Assert.True(App.WaitFor(h4));

                // Without the user listed, the device's own saved logon is the one that works.
                App.UI(() =>
                {
                    G.Users.RemoveAll(u => u.user == "h4");
                    G.ini.RemoveSection("users");
                });
                App.Click("Devices", "Clear All Devices");
                App.Click("File", "Load Saved State");
                // With the [users] section gone, the device's own saved logon still connects, and
                // h4 is not added back to the users.
                Assert.True(App.Status("127.0.0.73", "connected"));
                Assert.False(h4());
            }
            finally
            {
                App.UI(() =>
                {
                    G.Users.RemoveAll(u => u.user == "h4");
                    G.ini.RemoveSection("devices");
                    G.ini.RemoveSection("users");
                });
                Opt("filemenu", null);
            }
        }

        [Fact]
        public void KeepRemoveAndClearActOnTheSelColumn()
        {
            string hlo = App.Hlo("sel7.hlo", "127.0.0.74", "127.0.0.75", "127.0.0.76");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.WaitFor(() => App.UI(() => G.grid.grd.Rows.Count == 3)));
            // Unticking .75 and then Keep leaves the two ticked rows.
            Tick("127.0.0.75", "F");
            App.Click("Devices", "Keep Selected Device(s)");
            Assert.True(App.WaitFor(() => Rows().SequenceEqual(new[] { "127.0.0.74", "127.0.0.76" })));
            Tick("127.0.0.76", "F");
            // Unticking .76 and then Remove drops the still-ticked .74, leaving only .76. The grid
            // must also have only one row left.
            App.Click("Devices", "Remove Selected Device(s)");
            Assert.True(App.WaitFor(() => Rows().SequenceEqual(new[] { "127.0.0.76" })));
            Assert.Equal(1, App.UI(() => G.grid.grd.Rows.Count));
            App.Click("Devices", "Clear All Devices");
            Assert.True(App.WaitFor(() => App.UI(() => G.halos.Count == 0 && G.grid.grd.Rows.Count == 0)));
        }

        [Fact]
        public void PollingShowsEachDevicesStateAndItsMenu()
        {
            App.Device("--ip 127.0.0.74 --firsttime");
            App.Device("--ip 127.0.0.75 --eula");
            App.Device("--ip 127.0.0.76 --upgrade");
            App.Device("--ip 127.0.0.77 --user u77");
            App.Device("--ip 127.0.0.79");
            // u77 is added for this device before the list loads, so its row shows the
            // change-password state instead of a logon request.
            App.UI(() => LogOn.AddHDMUser("u77", "B827EB00004D"));
            try
            {
                string hlo = App.Hlo("status7.hlo", "127.0.0.74", "127.0.0.75", "127.0.0.76", "127.0.0.77", "127.0.0.78", "127.0.0.79");
                App.UI(() => Form1.LoadDeviceList(hlo));
                Assert.True(App.Status("127.0.0.74", "Requires first-time setup"));
                Assert.True(App.Status("127.0.0.75", "Requires EULA information"));
                Assert.True(App.Status("127.0.0.76", "Requires upgrade options"));
                Assert.True(App.Status("127.0.0.77", "Change password"));
                Assert.True(App.Status("127.0.0.78", "Connection refused"));
                Assert.True(App.Status("127.0.0.79", "connected"));
                Func<string> shown = () => string.Join("|", App.UI(() => App.Main.Controls.OfType<MenuStrip>().First().Items.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text).ToArray()));
                string want = "File|Devices|Actions|View|EULA information|First-Time Setup|Upgrade Options|CHECK";
                // If the wait times out, ?? shows the menu text actually present in the failure
                // message.
                Assert.Equal(want, App.WaitFor(() => shown() == want ? want : null) ?? shown());
            }
            finally
            {
                App.UI(() => G.Users.RemoveAll(u => u.user == "u77"));
            }
        }

        [Fact]
        public void ViewDownloadsOpensTheDownloadsFolder()
        {
            string bin = Path.Combine(App.Work, "bin7"), args = Path.Combine(bin, "args");
            Directory.CreateDirectory(bin);
            File.Delete(args);
            // A shell script named explorer.exe, placed first on PATH, writes its arguments to
            // args so that the call can be checked.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" > " + args + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                App.Click("File", "View Downloads");
                Assert.True(App.WaitFor(() => File.Exists(args)));
                // The folder is passed with the /e, prefix.
                Assert.Equal("/e," + G.downloads_folder, App.WaitFor(() => File.ReadAllText(args).Trim()));
            }
            finally
            {
                // PATH is restored in finally, so later process starts find the real programs.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ExitWithEulaPendingHoldsTheFirstCloseAndAsksOnTheSecond()
        {
            string hlo = App.Hlo("eula7.hlo", "127.0.0.78");
            App.UI(() => Form1.LoadDeviceList(hlo));
            // Any EulaInfo that is not null marks the row as waiting for EULA information.
            App.Row("127.0.0.78").EulaInfo = new string[10];
            MethodInfo closing = typeof(Form1).GetMethod("Form1_FormClosing", BindingFlags.NonPublic | BindingFlags.Instance);
            // The handler is called as the close would call it, so the shared window stays open.
            Func<bool, string[], bool> close = (box, answer) =>
            {
                var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
                // The handler runs on the UI thread through BeginInvoke, which leaves the test
                // thread free to answer the box it shows. EndInvoke then waits for the handler to
                // finish.
                var r = App.Main.BeginInvoke(new Action(() => closing.Invoke(App.Main, new object[] { App.Main, e })));
                if (box)
                    App.Answer("Waiting for Halo(s) to update", answer);
                App.Main.EndInvoke(r);
                return e.Cancel;
            };
            // The first close is held (Cancel is true), and so is a close whose box is answered
            // with null. The next close answered with no fields goes through.
            Assert.True(close(true, new string[0]));
            Assert.True(close(true, null));
            Assert.False(close(true, new string[0]));
            App.Row("127.0.0.78").EulaInfo = null;
            // With EulaInfo cleared, no box is shown and the close is not cancelled.
            Assert.False(close(false, null));
        }
    }
}
