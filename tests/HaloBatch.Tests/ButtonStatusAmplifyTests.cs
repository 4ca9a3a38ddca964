/*
 * Drives the running main window through the App helpers to check three things: custom buttons
 * signed into the settings, the setup status buttons, and the Amplify window. Each test signs
 * settings with App.Sign, starts devices with App.Device and loads them through List. It then
 * clicks and polls control state, always on the UI thread through App.UI and App.WaitFor. The
 * constructor starts the app, clears devices and rewrites the config file that the buttons upload.
 * Dispose closes any open Amplify window and reloads the base settings and menus, so the next test
 * starts from the unsigned configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// The [buttons] bar (custom buttons that run menu items and steps), the status buttons that
    /// appear for devices that ask for setup, and the Amplify window, run against device
    /// stand-ins on 127.0.0.40 - 127.0.0.49.
    /// </summary>
    public class ButtonStatusAmplifyTests : IDisposable
    {
        /// <summary>
        /// Settings file that Dispose reloads; SignAmpx also writes opts openampx into it for the
        /// length of one signing run.
        /// </summary>
        static readonly string Base = Path.Combine(App.Work, "HaloDevMan.ini");
        /// <summary>
        /// Config file that a button's Upload Config step sends. Finding devicename FromFile on a
        /// device afterwards proves the upload ran.
        /// </summary>
        static readonly string Cfg = Path.Combine(App.Work, "button.json");

        public ButtonStatusAmplifyTests()
        {
            App.Start();
            App.ClearDevices();
            // Rewritten before every test, so an upload assertion never depends on what an earlier
            // test left in the file.
            File.WriteAllText(Cfg, "{\"devicename\":\"FromFile\"}");
        }

        public void Dispose()
        {
            // Closing the Amplify window here means each test opens a fresh one. Rebuilding the
            // menus from Base drops the [buttons], [actions] and [ampx*] entries a test signed.
            App.UI(() =>
            {
                if (Amplify.ampx != null)
                    Amplify.ampx.Close();
                G.ini = new Ini(Base);
                App.Main.LoadMenus();
            });
        }

        /// <summary>
        /// Texts that mark a menu-bar item as a status button; Bar(false) keeps only the visible
        /// ones, in bar order.
        /// </summary>
        static readonly string[] StatusButtons = { "EULA information", "First-Time Setup", "Upgrade Options", "HALO-4 First-Time Setup" };

        // The texts of the main window's custom buttons, or of the status buttons shown.
        static string Bar(bool custom = true)
        {
            // Custom buttons are found by Tag "custom" whether visible or not; status buttons by
            // text and visibility. Texts are joined with "|". For example, while Go runs the bar
            // reads "CANCEL|*Go*|---": the running button is wrapped in asterisks and the others
            // are replaced by "---".
            return App.UI(() => string.Join("|", App.Main.Controls.OfType<MenuStrip>().First().Items.Cast<ToolStripItem>()
                .Where(i => custom ? (string)i.Tag == "custom" : StatusButtons.Contains(i.Text) && i.Visible).Select(i => i.Text)));
        }

        static bool BarIs(string texts, int ms = 15000)
        {
            // Returns false on timeout rather than throwing, so callers wrap it in Assert.True.
            return App.WaitFor(() => Bar() == texts, ms);
        }

        static string Name(string address)
        {
            // Indexing config and then devicename throws if the state JSON lacks either key.
            return (string)Newtonsoft.Json.Linq.JObject.Parse(App.State(address))["config"]["devicename"];
        }

        // The stand-in's state, read with the logon it asks for once set up.
        static string State(string address, string user, string pass)
        {
            // After first-time setup the device asks for the logon entered in the setup dialogs,
            // so this read passes those credentials instead of using App.State.
            using (var c = new WebClient { Credentials = new NetworkCredential(user, pass) })
                return c.DownloadString("http://" + address + "/api/config/gstate");
        }

        static void List(params string[] addresses)
        {
            // Builds a device-list file named bsa.hlo from the addresses and loads it into the
            // main table on the UI thread.
            string hlo = App.Hlo("bsa.hlo", addresses);
            App.UI(() => Form1.LoadDeviceList(hlo));
        }

        static void SelectAll()
        {
            // "T" in the first column marks a row selected. The pause lets the app act on the cell
            // changes before the next click.
            App.UI(() => { foreach (DataGridViewRow r in G.grid.grd.Rows) r.Cells[0].Value = "T"; });
            Thread.Sleep(1000);
        }

        // Picks, in the open dialog whose title contains title, the list entry or option whose
        // text contains text, then presses OK.
        static void Choose(string title, string text)
        {
            // Waits up to 20 s for a visible form, other than the main window, whose title
            // contains title.
            Form dlg = App.WaitFor(() => App.UI(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != App.Main && f.Visible && f.Text.Contains(title))), 20000);
            Assert.True(dlg != null, "no dialog " + title);
            App.UI(() =>
            {
                foreach (Control c in dlg.Controls)
                {
                    var cb = c as System.Windows.Forms.ComboBox;
                    if (cb != null)
                        cb.SelectedIndex = cb.Items.Cast<object>().Select(cb.GetItemText).ToList().FindIndex(t => t.Contains(text));
                    if (c is RadioButton && c.Text == text)
                        ((RadioButton)c).Checked = true;
                }
                // Setting DialogResult on the open modal dialog closes it as if OK had been
                // pressed.
                dlg.DialogResult = DialogResult.OK;
            });
        }

        [Fact]
        public void ButtonRunsAMenuItemWithItsFileThenScansAndCountsAndCancelStopsTheNext()
        {
            // In [buttons], each line is a button: its text comes first, then the steps it runs,
            // split by ';'. Go uploads Cfg, waits, scans a one-address range, pauses 1 s and
            // counts. Slow pauses 3 s before uploading never.json.
            App.Sign("[actions]\nUpload Config=$NOCONF$UploadConfig\n[buttons]\nCANCEL\n"
                + "Go;Upload Config=" + Cfg + ";WAIT;IPSCAN:127.0.0.41:127.0.0.41;SECS:1;GETCOUNT\n"
                + "Slow;SECS:3;Upload Config=" + Path.Combine(App.Work, "never.json") + "\n");
            File.WriteAllText(Path.Combine(App.Work, "never.json"), "{\"devicename\":\"Never\"}");
            App.Device("--ip 127.0.0.40");
            App.Device("--ip 127.0.0.41");
            List("127.0.0.40");
            Assert.True(App.Status("127.0.0.40", "connected"));
            // Reset so the count of 2 comes only from the listed device plus the one the scan
            // adds.
            Form1.HaloCount = 0;
            App.Click("Go");
            // While Go runs, the other custom button is shown as "---"; CANCEL stays available.
            Assert.True(BarIs("CANCEL|*Go*|---"));
            Assert.True(BarIs("CANCEL|Go|Slow"));
            Assert.Equal("FromFile", Name("127.0.0.40"));
            Assert.NotNull(App.Row("127.0.0.41"));
            Assert.Equal(2, Form1.HaloCount);

            // Slow's 3 s pause gives CANCEL time to stop it before its upload step.
            App.Click("Slow");
            Assert.True(BarIs("CANCEL|---|*Slow*"));
            App.Click("CANCEL");
            Assert.True(BarIs("CANCEL|Go|Slow", 1000));
            // Waits past Slow's 3 s pause. An unchanged name then shows the never.json upload did
            // not run after CANCEL.
            Thread.Sleep(4000);
            Assert.Equal("FromFile", Name("127.0.0.40"));
        }

        [Fact]
        public void WaitRebootHoldsTheNextStepUntilTheDeviceIsBackUp()
        {
            App.Sign("[actions]\nReboot=$NOCONF$REBOOT\nUpload Config=$NOCONF$UploadConfig\n[buttons]\nBoot;PREREBOOT;Reboot;WAITREBOOT;Upload Config=" + Cfg + "\n");
            App.Device("--ip 127.0.0.47");
            List("127.0.0.47");
            Assert.True(App.Status("127.0.0.47", "connected"));
            // Start time before the reboot. A changed value at the end shows the device really
            // restarted.
            string boot = App.UI(() => App.Row("127.0.0.47").find("workers.starttime"));
            App.Click("Boot");
            Assert.True(BarIs("*Boot*"));
            // Up to 30 s for the reboot, the wait for the device to come back, and the upload.
            Assert.True(BarIs("Boot", 30000));
            // had it run while the device was still starting, the upload would have been refused
            Assert.Equal("FromFile", Name("127.0.0.47"));
            Assert.NotEqual(boot, App.UI(() => App.Row("127.0.0.47").find("workers.starttime")));
        }

        [Fact]
        public void Ipv6ScanCountWaitsUntilTheCountedDevicesAreBack()
        {
            // Count records the listed device with GETCOUNT, removes it, then holds at
            // IPV6SCANCOUNT. SECS:3 and the upload run only after that wait ends.
            App.Sign("[actions]\nRemove=$NOCONF$RemoveDevice\nUpload Config=$NOCONF$UploadConfig\n[buttons]\nCount;GETCOUNT;Remove;IPV6SCANCOUNT;SECS:3;Upload Config=" + Cfg + "\n");
            App.Device("--ip 127.0.0.48");
            List("127.0.0.48");
            Assert.True(App.Status("127.0.0.48", "connected"));
            // Remove drops the counted device; the IPv6 ping finds nothing here, so the button
            // waits until the device is listed again
            App.Click("Count");
            Assert.True(App.WaitFor(() => App.UI(() => G.halos.Count == 0)));
            // After 8 s the bar still shows the button running, so it has not passed the
            // scan-count step. The log line is expected to carry the counts 1 and 0.
            Thread.Sleep(8000);
            Assert.Equal("*Count*", Bar());
            Assert.Contains("IPV6SCANCOUNT 1 0", App.Log());
            // Listing the device again releases the wait; the pause and upload then finish within
            // 30 s.
            List("127.0.0.48");
            Assert.True(BarIs("Count", 30000));
            Assert.Equal("FromFile", Name("127.0.0.48"));
        }

        [Fact]
        public void ButtonEndsAtABadDelayOrAnItemNotInTheMenus()
        {
            // ASKIFALLNEW runs first with AllAreNew set. SECS:x has no number, so the button ends
            // there and the Nothing step never runs. Lost names an item that is not in any menu.
            App.Sign("[buttons]\nBad;ASKIFALLNEW;SECS:x;Nothing\nLost;No Such Item\n");
            HaloClient.AllAreNew = 1;
            // Only log text after this offset is searched, so entries from earlier tests cannot
            // satisfy the checks.
            int from = App.Log().Length;
            App.Click("Bad");
            Assert.True(App.WaitFor(() => App.Log().Substring(from).Contains("PollCustButs bad dly 0")));
            Assert.Equal("Bad|Lost", Bar());
            Assert.Equal(0, HaloClient.AllAreNew);
            Thread.Sleep(1000);
            Assert.DoesNotContain("[Nothing]", App.Log().Substring(from));

            // the button ends and says what it could not find
            App.Click("Lost");
            App.Answer("");
            Assert.True(App.WaitFor(() => App.Log().Substring(from).Contains("PollCustButs [No Such Item] not found")));
            Assert.Equal("Bad|Lost", Bar());
        }

        [Fact]
        public void EulaAndUpgradeButtonsShowForTheDevicesThatAskAndTheirAnswersSetThemUp()
        {
            App.Device("--ip 127.0.0.42 --eula");
            App.Device("--ip 127.0.0.44 --upgrade");
            App.Device("--ip 127.0.0.49");
            List("127.0.0.42", "127.0.0.44", "127.0.0.49");
            Assert.True(App.Status("127.0.0.42", "Requires EULA information") && App.Status("127.0.0.44", "Requires upgrade options") && App.Status("127.0.0.49", "connected"));
            // Only buttons for states that some device reports appear; First-Time Setup is absent
            // because no listed device asks for it.
            Assert.True(App.WaitFor(() => Bar(false) == "EULA information|Upgrade Options"));

            App.Click("EULA information");
            // A null answer is used as a cancel here; the empty d list shows nothing was sent.
            App.Answer("EULA - EULA Acceptance", null);
            Assert.Contains("\"d\":[]", App.State("127.0.0.42"));
            App.Click("EULA information");
            App.Answer("EULA - EULA Acceptance", "Ann Tester", "Test Org", "ann@example.com", "555 0100");
            Assert.True(App.Status("127.0.0.42", "connected"));
            // The d list holds the four entered values first, in the order they were typed.
            Assert.Contains("\"d\":[\"Ann Tester\",\"Test Org\",\"ann@example.com\",\"555 0100\",", App.State("127.0.0.42"));
            // only the asking device was kept selected and set
            Assert.Contains("\"d\":[]", App.State("127.0.0.44"));
            Assert.Contains("\"d\":[\"Stand In\"", App.State("127.0.0.49"));
            Assert.False(App.Row("127.0.0.49").Selected);

            // The EULA run left only the asking device selected, so all rows are selected again
            // before Upgrade Options.
            SelectAll();
            App.Click("Upgrade Options");
            App.Answer("Upgrade - EULA Acceptance", "Bob Tester", "Test Org", "bob@example.com", "555 0101");
            // After the EULA prompt, the option containing this text is picked; the device then
            // reports the CLOSEST preset applied.
            Choose("Upgrade Options", "Apply new event preset");
            Assert.True(App.Status("127.0.0.44", "connected"));
            string st = App.State("127.0.0.44");
            Assert.Contains("\"applied\":\"CLOSEST\"", st);
            Assert.Contains("\"d\":[\"Bob Tester\"", st);
            // Once no device asks for setup, every status button is hidden.
            Assert.True(App.WaitFor(() => Bar(false) == ""));
        }

        [Fact]
        public void FirstTimeSetupButtonsGiveTheDeviceItsLogonNameZoneCountryAndEula()
        {
            App.Device("--ip 127.0.0.43 --firsttime");
            App.Device("--ip 127.0.0.45 --halo4 --firsttime");
            List("127.0.0.43", "127.0.0.45");
            Assert.True(App.Status("127.0.0.43", "Requires first-time setup") && App.Status("127.0.0.45", "HALO-4 First-Time Setup"));
            Assert.True(App.WaitFor(() => Bar(false) == "First-Time Setup|HALO-4 First-Time Setup"));
            // The finally block removes the logons and opts keys the setup adds to the shared
            // settings, even when an assertion fails.
            try
            {
                App.Click("First-Time Setup");
                App.Answer("Setup - Change User", "setup1", "pw1");
                App.Answer("Setup - Device Name", "Lobby");
                Choose("Setup - Timezone", "Chicago");
                Choose("Setup - Select Country", "Canada");
                App.Answer("Setup - EULA Acceptance", "Cy Tester", "Test Org", "cy@example.com", "555 0102");
                // Acknowledges the reboot notice; the device is then given 40 s to come back
                // connected.
                App.Answer("");     // "Halo(s) will be rebooted"
                Assert.True(App.Status("127.0.0.43", "connected", 40000));
                string st = State("127.0.0.43", "setup1", "pw1");
                Assert.Contains("\"devicename\":\"Lobby\",\"country\":\"CA\"", st);
                Assert.Contains("\"d\":[\"Cy Tester\"", st);
                // The chosen time zone is also stored in the settings under opts tz.
                Assert.Equal("America/Chicago", G.ini.ReadStr("opts", "tz"));

                SelectAll();
                App.Click("HALO-4 First-Time Setup");
                App.Answer("Enter User & Password", "h4admin", "h4pw");
                Assert.True(App.Status("127.0.0.45", "connected"));
                Assert.Contains("\"name\":\"HALO-4\"", State("127.0.0.45", "h4admin", "h4pw"));
                Assert.True(App.WaitFor(() => Bar(false) == ""));
            }
            finally
            {
                App.UI(() =>
                {
                    G.Users.RemoveAll(u => u.user == "setup1" || u.user == "h4admin");
                    G.ini.RemoveKey("opts", "tz");
                    G.ini.RemoveKey("opts", "countrycode");
                });
            }
        }

        /// <summary>
        /// [ampxcols] entries ending in =1 are shown when the window opens; "*Live" opens a View
        /// submenu and "*" closes it. %AMPXMAC% becomes the current row's MAC and %STRING:Volume%
        /// prompts for a value. "-" puts a separator in the row context menu before Identify.
        /// </summary>
        const string AmpxSections = "[actions]\nAmplify=$ALLOWNONE$SHOWAMPLIFY\n"
            + "[ampxcols]\nName=DEV.name=1\nZone=DEV.zone=1\n*Live\nVolume=DATA.volume=1\nUp=<ELASEC>DATA.uptime\n*\nTemp=<FMT>,{0} C,SDATA.temp=1\n"
            + "[ampxacts]\nVolume=$NOCONF$PUT~/api/config/gstate/config/ampxset~{\"mac\":\"%AMPXMAC%\",\"volume\":%STRING:Volume%}\n"
            + "[ampxcacts]\n-\nIdentify=PUT~/api/config/gstate/config/ampxid~\"%AMPXMAC%\"\n";

        // Signs the Amplify sections: the signing run reads them only when it opens the window at
        // its start (opts openampx).
        static void SignAmpx()
        {
            // Written straight to the Base file so the signing run sees it when it starts.
            var ini = new Ini(Base);
            ini.WriteStr("opts", "openampx", "1");
            try
            {
                App.Sign(AmpxSections);
            }
            finally
            {
                // Removed even if signing fails, so later signing runs do not open the window at
                // start.
                ini.RemoveKey("opts", "openampx");
            }
            App.Device("--ip 127.0.0.46");
            List("127.0.0.46");
            Assert.True(App.Status("127.0.0.46", "connected"));
        }

        static string Grid()
        {
            // Header texts are joined by "|", then each row's cell values go on its own line. An
            // empty grid leaves a trailing newline, for example "Name|Volume|Up|Temp\n".
            var g = App.UI(() => Amplify.ampx.Controls.OfType<DataGridView>().First());
            return App.UI(() => string.Join("|", g.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)) + "\n"
                + string.Join("\n", g.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)))));
        }

        static ToolStripMenuItem AmpMenu(params string[] path)
        {
            return App.UI(() =>
            {
                // Walks the path one level at a time, searching only the current item's drop-down;
                // First throws if a name is missing.
                var items = Amplify.ampx.Controls.OfType<MenuStrip>().First().Items;
                ToolStripMenuItem item = null;
                foreach (string p in path)
                {
                    item = items.OfType<ToolStripMenuItem>().First(i => i.Text == p);
                    items = item.DropDownItems;
                }
                return item;
            });
        }

        static void Run(ToolStripItem item)
        {
            // BeginInvoke returns at once, so a modal prompt opened by the click does not block
            // the test thread, which then answers it with App.Answer.
            App.Main.BeginInvoke(new Action(() => item.PerformClick()));
        }

        [Fact]
        public void AmplifyShowsEachAmpOfTheDevicesRunsItsActionsOnOneAndKeepsItsPlace()
        {
            SignAmpx();
            App.Click("Actions", "Amplify");
            // One device yields two amp rows. Up is hidden because its column lacks =1.
            Assert.True(App.WaitFor(() => Grid() == "Name|Zone|Volume|Temp\nHalo-00002E-amp1|1|45|31.5 C\nHalo-00002E-amp2|2|50|31.5 C"), Grid());

            var g = App.UI(() => Amplify.ampx.Controls.OfType<DataGridView>().First());
            // The second row is made current, so %AMPXMAC% in the Volume action becomes that amp's
            // MAC, as the ampxset check shows.
            App.UI(() => g.CurrentCell = g.Rows[1].Cells[0]);
            Run(AmpMenu("Actions", "Volume"));
            App.Answer("Enter", "33");
            Assert.True(App.WaitFor(() => App.State("127.0.0.46").Contains("\"ampxset\":{\"mac\":\"B827EB0000A2\",\"volume\":33}")));
            App.UI(() => g.CurrentCell = g.Rows[0].Cells[0]);
            Run(App.UI(() => g.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Identify")));
            Assert.True(App.WaitFor(() => App.State("127.0.0.46").Contains("\"ampxid\":\"B827EB0000A1\"")));

            // Closing stores the bounds under the opts aw* keys and clears Amplify.ampx; reopening
            // restores exactly 300,200,500,300.
            App.UI(() => { Amplify.ampx.SetBounds(300, 200, 500, 300); Amplify.ampx.Close(); });
            Assert.Null(Amplify.ampx);
            Assert.Equal("300,200,500,300", string.Join(",", new[] { "awleft", "awtop", "awwidth", "awheight" }.Select(k => G.ini.ReadStr("opts", k))));
            App.Click("Actions", "Amplify");
            Assert.True(App.WaitFor(() => App.UI(() => Amplify.isVisible())));
            Assert.Equal(new System.Drawing.Rectangle(300, 200, 500, 300), App.UI(() => Amplify.ampx.Bounds));
        }

        [Fact]
        public void AmplifyColumnsFollowTheViewMenuRowsFollowTheSelectionAndPlaceStaysOnScreen()
        {
            SignAmpx();
            App.UI(() =>
            {
                // Bounds that are off screen. Expected result: left -300 becomes 0, width 100 is
                // raised to 200, and top 5000 becomes 1024 - 250 = 774, so the 250-high window
                // ends at 1024.
                G.ini.WriteStr("opts", "awleft", "-300");
                G.ini.WriteStr("opts", "awtop", "5000");
                G.ini.WriteStr("opts", "awwidth", "100");
                G.ini.WriteStr("opts", "awheight", "250");
            });
            App.Click("Actions", "Amplify");
            Assert.True(App.WaitFor(() => Grid().Split('\n').Length == 3));
            Assert.Equal(new System.Drawing.Rectangle(0, 1024 - 250, 200, 250), App.UI(() => Amplify.ampx.Bounds));

            // Turns Up on and Zone off. Up shows elapsed time as 00:00:ss, so the match allows any
            // two seconds digits.
            App.UI(() => AmpMenu("View", "Live", "Up").PerformClick());
            App.UI(() => AmpMenu("View", "Zone").PerformClick());
            Assert.True(App.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(Grid(),
                "^Name\\|Volume\\|Up\\|Temp\nHalo-00002E-amp1\\|45\\|00:00:\\d\\d\\|31.5 C\nHalo-00002E-amp2\\|50\\|00:00:\\d\\d\\|31.5 C$")), Grid());

            // a %STRING prompt cancelled sends nothing
            var g = App.UI(() => Amplify.ampx.Controls.OfType<DataGridView>().First());
            App.UI(() => g.CurrentCell = g.Rows[0].Cells[0]);
            Run(AmpMenu("Actions", "Volume"));
            App.Answer("Enter", null);

            // Unselecting the only device's row empties the Amplify grid down to its header.
            App.UI(() => G.grid.grd.Rows[0].Cells[0].Value = "F");
            Assert.True(App.WaitFor(() => Grid() == "Name|Volume|Up|Temp\n"));
            Assert.DoesNotContain("ampxset", App.State("127.0.0.46"));
        }
    }
}
