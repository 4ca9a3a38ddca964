using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// Signed [actions] and [cmenu] lines: requests, prompts, built-ins, sequencing and confirmation
    /// rules, run from the Actions menu and the row menu against device stand-ins on 127.0.0.30 - 39.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// C is the address Setup expects to report "Requires logon" rather than "connected". Cfg
        /// is the PUT prefix the action lines use: method, path and body are split by ~, so Cfg +
        /// "{...}" sends that JSON to the config path.
        /// </summary>
        const string A = "127.0.0.30", B = "127.0.0.31", C = "127.0.0.32", Cfg = "PUT~/api/config/gstate/config~";

        public ActionTests()
        {
            App.Start();
            App.ClearDevices();
        }

        // Signs the lines (' stands for ") and loads the stand-ins ("address [options]") as a list.
        static void Setup(string lines, params string[] devs)
        {
            // Action bodies are written with ' so they need no escaping in C#; {'a':'b'} is signed
            // as {"a":"b"}.
            App.Sign(lines.Replace('\'', '"'));
            string[] ips = devs.Select(a => a.Split(' ')[0]).ToArray();
            foreach (string a in devs)
                App.Device("--ip " + a);
            string hlo = App.Hlo("actions.hlo", ips);
            App.UI(() => Form1.LoadDeviceList(hlo));
            // The test does not go on until every device shows its expected status, so no action
            // is fired at a device that is not connected yet.
            foreach (string ip in ips)
                Assert.True(App.Status(ip, ip == C ? "Requires logon" : "connected"), ip);
        }

        static string St(string ip)
        {
            // A WebException, for example while the device is restarting, reads as an empty state,
            // so the polling helpers keep waiting instead of failing.
            try { return App.State(ip); } catch (WebException) { return ""; }
        }

        /// <summary>
        /// The state is fetched once per poll and bound to s, so all texts must appear in the same
        /// read to count.
        /// </summary>
        static bool Has(string ip, params string[] texts) => App.WaitFor(() => St(ip) is var s && texts.All(s.Contains));

        // Waits for a start time other than old.
        static string Booted(string ip, string old) => App.WaitFor(() => Regex.Match(St(ip), "\"starttime\":(\\d+)").Groups[1].Value is var t && t != old && t != "" ? t : null, 20000);

        static void Act(string name) => App.Click("Actions", name);

        /// <summary>
        /// Passing null as the only value makes values itself a null array; the tests use this
        /// where the prompt is cancelled.
        /// </summary>
        static void Ask(string name, string title, params string[] values)
        {
            Act(name);
            App.Answer(title, values);
        }

        static void Reply(string name, string title, DialogResult r = DialogResult.OK)
        {
            Act(name);
            Press(title, r);
        }

        static Form Dialog(string title)
        {
            // Only visible forms other than the main one count, and the title must match exactly.
            // The form list is read on the UI thread.
            Form f = App.WaitFor(() => App.UI(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != App.Main && x.Visible && x.Text == title)), 20000);
            Assert.True(f != null, "no dialog " + title);
            return f;
        }

        // Closes the dialog (e.g. a message box) titled exactly title with the answer r.
        static void Press(string title, DialogResult r = DialogResult.OK)
        {
            Form f = Dialog(title);
            // Setting DialogResult on a form shown modally closes it, and ShowDialog returns that
            // value.
            App.UI(() => f.DialogResult = r);
        }

        // Chooses the entry shown as item in the list dialog titled title.
        static void Pick(string title, string item)
        {
            Form f = Dialog(title);
            App.UI(() =>
            {
                var c = f.Controls.OfType<System.Windows.Forms.ComboBox>().First();
                // The entry is matched by its displayed text through GetItemText, not by the
                // object in the list.
                c.SelectedItem = c.Items.Cast<object>().First(i => c.GetItemText(i) == item);
                f.DialogResult = DialogResult.OK;
            });
        }

        static DataGridViewRow Row(string ip) => G.grid.grd.Rows.Cast<DataGridViewRow>().First(r => (int)r.Tag == G.halos.Find(h => h.IPAddress == ip).RowId);

        /// <summary>
        /// Both the check cell ("T"/"F") and the device's Selected flag are set, so the grid and
        /// the selection the actions read stay in step.
        /// </summary>
        static void Select(string ip, bool on) => App.UI(() => { Row(ip).Cells[0].Value = on ? "T" : "F"; G.halos.Find(h => h.IPAddress == ip).Selected = on; });

        // Runs the action name and answers its file dialog with path (null cancels), until it closes.
        static void PickFile(string name, string title, string path)
        {
            Act(name);
            if (path == null)
                Press(title, DialogResult.Cancel);
            else
                App.AnswerFile(title, path);
            // Waiting until the dialog is gone keeps a following PickFile with the same title from
            // answering the old dialog.
            App.WaitFor(() => App.UI(() => !Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == title)));
        }

        // Right-clicks the row of ip (the grid's mouse-down handler notes where) and chooses item.
        static IAsyncResult RowMenu(string ip, string item)
        {
            // BeginInvoke is used, not App.UI, because the click may open a modal prompt that
            // blocks the UI thread until the test thread answers it. The returned IAsyncResult
            // lets a test wait for the click to finish, as in the Logon case.
            return App.Main.BeginInvoke(new Action(() =>
            {
                var c = G.grid.grd.GetRowDisplayRectangle(Row(ip).Index, false);
                // The point lies two pixels inside the row's display rectangle, so the private
                // handler sees a right button press on that row. This call must come before
                // PerformClick, which runs the row's context menu item.
                typeof(Form1).GetMethod("Grd_MouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(App.Main, new object[] { G.grid.grd, new MouseEventArgs(MouseButtons.Right, 1, c.X + 2, c.Y + 2, 0) });
                Row(ip).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
            }));
        }

        // Whether the Actions menu, as it opens, offers the item name.
        static bool Offered(string name)
        {
            return App.UI(() =>
            {
                var m = App.Main.Controls.OfType<MenuStrip>().First().Items.Cast<ToolStripMenuItem>().First(i => i.Text == "Actions");
                m.ShowDropDown();
                // An item counts only if its text matches and it is enabled when the drop-down is
                // shown; HideDropDown closes the menu again.
                bool on = m.DropDownItems.Cast<ToolStripItem>().Any(i => i.Text == name && i.Enabled);
                m.HideDropDown();
                return on;
            });
        }

        static string Work(string name, string text)
        {
            // Writes text to a file under App.Work and returns the full path, which tests use as a
            // body file, an upload or a macdata file.
            string f = Path.Combine(App.Work, name);
            File.WriteAllText(f, text);
            return f;
        }

        [Fact]
        public void GetSavesToDownloadsAllCsvsFetchesEachLogAndCmdRunsTheFirstProgramFound()
        {
            // The log file name is A + "-evt" + today's date in yyyyMMdd + ".csv", matching
            // %IP%-%ALLCSVS%. All three targets are deleted first, so leftovers from an earlier
            // run cannot satisfy the checks.
            string dl = G.downloads_folder + "/", csv = A + "-evt" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
            foreach (string f in new[] { "ver-" + A, csv, "cmd-" + A })
                File.Delete(dl + f);
            // Lost saves into a folder that does not exist and Bad runs only a missing program.
            // Touch lists nosuchprog;touch, and since cmd-A appears, touch runs after nosuchprog
            // is not found.
            Setup("[actions]\nSave=GET~/api/config/gstate/versions~%DOWNLOADS%/ver-%IP%\nLogs=GET~/api/datalogs/%ALLCSVS%~%DOWNLOADS%/%IP%-%ALLCSVS%\nLost=GET~/api/config/gstate~/no/dir/v\n"
                + "Touch=CMD~nosuchprog;touch~%DOWNLOADS%/cmd-%IP%\nBad=CMD~nosuchprog~%IP%\n", A);
            foreach (string a in new[] { "Save", "Logs", "Lost", "Touch", "Bad" })
                Act(a);
            Assert.True(App.WaitFor(() => File.Exists(dl + "ver-" + A) && File.ReadAllText(dl + "ver-" + A).Contains("\"ser\":\"SB")));
            Assert.True(App.WaitFor(() => File.Exists(dl + csv) && File.ReadAllText(dl + csv).Contains(",boot,power on")));
            Assert.True(App.WaitFor(() => File.Exists(dl + "cmd-" + A)));
            // The failures show up in the log: a GET line for A, and the missing program with A as
            // its argument followed by CMD:.
            Assert.True(App.WaitFor(() => App.Log().Contains(A + " GET:") && Regex.IsMatch(App.Log(), A + " nosuchprog " + A + "\\s+CMD:")));
        }

        [Fact]
        public void PutPostDeleteSendJsonOrAFileToSelectedDevicesOnly()
        {
            string json = Work("part.json", "{\"site\":\"North\"}"), bin = Work("part.bin", "1234567");
            // A body of @ + path sends the file's text. @# posts the file's bytes, so the
            // seven-byte part.bin gives "upk":{"size":7. Lost points at a file that does not exist
            // and is expected to log "A @:".
            Setup("[actions]\nPut=" + Cfg + "{'devicename':'P-%IP%'}\nDel=DELETE~/api/config/gstate/config/country\nFile=" + Cfg + "@" + json
                + "\nBin=POST~/api/upk/wp/7~@#" + bin + "\nLost=" + Cfg + "@" + json + ".none\n", A, B);
            Select(B, false);
            foreach (string a in new[] { "Put", "Del", "File", "Bin", "Lost" })
                Act(a);
            Assert.True(Has(A, "\"devicename\":\"P-127.0.0.30\"", "\"site\":\"North\"", "\"upk\":{\"size\":7,"));
            Assert.True(App.WaitFor(() => !St(A).Contains("\"country\"")));
            Assert.True(App.WaitFor(() => App.Log().Contains(A + " @:")));
            Assert.DoesNotMatch("P-127|North|upk", St(B));
            Assert.Contains("\"country\"", St(B));
        }

        [Fact]
        public void RebootUseDhcpRebootAfterRestartAndSetClocksSetsPcTime()
        {
            Setup("[actions]\nReboot=REBOOT\nDhcp=UseDHCP\nCountry=" + Cfg + "{'country':'CA'}%REBOOTAFTER%%RECONNECTAFTER%\nClocks=SETCLOCKS\n", A);
            // Booted(A, null) returns the first non-empty start time; every later call must see a
            // different one, which shows the device restarted.
            string t = Booted(A, null), api = "http://" + A + "/api/device/";
            foreach (string a in new[] { "Reboot", "Dhcp", "Country" })
            {
                Act(a);
                Assert.NotNull(t = Booted(A, t));
                // After each restart the device must come back to "connected" before the next
                // action is fired.
                Assert.True(App.Status(A, "connected"), a);
            }
            Assert.True(Has(A, "\"net\":{\"static\":false}", "\"country\":\"CA\""));
            var wc = new WebClient();
            wc.DownloadString(api + "settimeinfo?dt=2001-01-01%2000:00:00");
            Assert.Contains("Network time on: no", wc.DownloadString(api + "gettimeinfo"));
            Act("Clocks");
            Assert.True(App.WaitFor(() => wc.DownloadString(api + "gettimeinfo").Contains("Network time on: yes")));
        }

        [Fact]
        public void NewMacSerialComeFromMacdataFolderAndLabelAddsToUnitsCsv()
        {
            // a local time zone where it is now 15:xx, so the label's 24-hour HH shows
            int k = ((15 - DateTime.UtcNow.Hour + 36) % 24) - 12;
            // TZ is saved so the finally block can restore it.
            string tz = Environment.GetEnvironmentVariable("TZ");
            // Example: at UTC hour 9, (15 - 9 + 36) % 24 - 12 = 6, giving Etc/GMT-6. Etc zones
            // invert the sign, so that is UTC+6 and local time is 15:xx. The +36 keeps the left
            // operand of % positive, and k stays between -12 and 11.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (k > 0 ? "-" + k : k < 0 ? "+" + -k : ""));
            // Clearing the cached data makes the local zone be read again, so DateTime.Now follows
            // the new TZ.
            TimeZoneInfo.ClearCachedData();
            // ser follows serialtemplate SNYYYYMMDD-SEQ with nextser 007; the older record in
            // macrecord holds the same date with -006.
            string md = Path.Combine(App.Work, "macdata"), ser = "SN" + DateTime.Now.ToString("yyyyMMdd") + "-007";
            Directory.CreateDirectory(md);
            File.Delete(Path.Combine(md, "units.csv"));
            // Each entry is file=content, split at '='. locker and macrecord2 start empty, nextmac
            // holds 50C2000010 and nextser holds 007.
            foreach (var f in new[] { "locker=", "macrecord=b8-27-eb-00-00-99,50C200000F," + ser.Replace("007", "006") + "\n", "nextmac=50C2000010\n", "nextser=007\n", "macrecord2=" })
                Work("macdata/" + f.Split('=')[0], f.Split('=')[1]);
            Setup("[actions]\nNew=PUT~/api/config/gstate/versions~{'ser':'%NEWSER%','newmac':'%NEWMAC%'}\nLabel=LABEL\n", A);
            // Pairs of option name and value. The patterns take the trailing sequence digits and
            // the eight-digit date from a serial, and units.csv is pointed into the test folder.
            string[] opts = { "macdatafolder", md, "seqnumpat", "-(\\d+)$", "seqdatepat", "^SN(\\d{8})-", "serialtemplate", "SNYYYYMMDD-SEQ",
                "labeltemplate", "MAC,SERIAL,HH", "labelheader", "mac,serial,hour", "units.csv", md + "/units.csv" };
            for (int i = 0; i < opts.Length; i += 2)
                G.ini.WriteStr("opts", opts[i], opts[i + 1]);
            // the folder's integrity check runs as at the program's start
            typeof(HaloClient).GetField("last_check_integ", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0.0);
            Func<string, string> read = f => File.ReadAllText(Path.Combine(md, f));
            try
            {
                // The device's serial is deleted first, so the first New must assign one; the test
                // waits until the row shows it empty.
                new WebClient().UploadString("http://" + A + "/api/config/gstate/versions/ser", "DELETE", "");
                Assert.True(App.WaitFor(() => App.Row(A).find("versions.ser") == ""));
                Act("New");
                Assert.True(Has(A, "\"ser\":\"" + ser + "\"") && Has(A, "\"newmac\":\"50C2000010\""));
                // One New uses up MAC 50C2000010 and sequence 007: nextmac becomes 50C2000011,
                // nextser becomes 008, and macrecord2 gains the device's MAC, the new MAC and the
                // serial.
                Assert.Equal("50C2000011\n008\nB827EB00001E,50C2000010," + ser + "\n", read("nextmac") + read("nextser") + read("macrecord2"));
                Assert.True(App.WaitFor(() => App.Row(A).find("versions.ser") == ser));
                Act("New");     // a device with a serial keeps it
                Act("Label");
                // The label line holds the MAC with dashes, the serial and the local hour HH,
                // which the TZ change above makes 15. Lines end in \r\n, and the header comes from
                // labelheader.
                Assert.True(App.WaitFor(() => File.Exists(Path.Combine(md, "units.csv")) && read("units.csv") == "mac,serial,hour\r\nB8-27-EB-00-00-1E," + ser + "," + DateTime.Now.ToString("HH") + "\r\n"));
                // nextmac is unchanged after the second New and the label, so neither used a MAC.
                Assert.Equal("50C2000011\n", read("nextmac"));
            }
            finally
            {
                // Options, MacdataFolder and TZ are restored even if an assertion fails, since
                // later tests share them.
                for (int i = 0; i < opts.Length; i += 2)
                    G.ini.RemoveKey("opts", opts[i]);
                HaloClient.MacdataFolder = null;
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void StringPromptsFillTheRequestAndCancelSendsNothing()
        {
            Setup("[actions]\nName=" + Cfg + "{'devicename':'%STRING:Device name%','alias':'%REPTSTR%'}\nMac=" + Cfg + "{'lomac':'%STRING:Mac|LOMAC%'}\nNote="
                + Cfg + "{'note':'%STRING::Note%'}\nSite=" + Cfg + "{'site':'%STRING:__Site%'}\n", A);
            Ask("Name", "Enter", null);
            Ask("Mac", "Enter", "AA-BB-CC-DD-EE-FF");
            Assert.True(Has(A, "\"lomac\":\"aabbccddeeff\""));
            Assert.DoesNotContain("alias", St(A));
            // A literal % and embedded quotes in answers arrive intact; the quotes are escaped in
            // the JSON.
            Ask("Name", "Enter", "Lab 5%");
            Ask("Note", "Enter", "say \"hi\"");
            Ask("Site", "Enter", "");
            Assert.True(Has(A, "\"devicename\":\"Lab 5%\"", "\"alias\":\"Lab 5%\"", "\"note\":\"say \\\"hi\\\"\"", "\"site_disa9872367\":\"\""));
        }

        [Fact]
        public void NumberBitsEmailAndEulaPromptsFormatTheirAnswers()
        {
            // INTEGER:1:10 bounds the answer. ASCEND numbers the devices from the answer, so 7
            // gives Unit7 on one device and Unit8 on the other. The expected bits value of 5 is
            // the 4 given after Pick plus the checked One's 1. YESNO accepted gives true.
            Setup("[actions]\nVol=" + Cfg + "{'vol':%INTEGER:1:10%}\nUnit=" + Cfg + "{'devicename':'Unit%ASCEND%'}\nOpts=" + Cfg + "{'bits':%BITS:Options,Pick,4,One,1,Two,2%,'on':%BITS:YESNO:Sure,Enable?,1,On,1%}\nMail="
                + Cfg + "{'mails':%EMAILS:Emails%}\nEula=PUT~/api/config/gstate/eula~{'d':['%EULANAME%','%EULAORG%','%EULAEMAIL%','%EULAPHONE%',%NUMTIME%]}\n", A, B);
            Ask("Vol", "Number", "11");
            Press("");      // not between 1 and 10
            Ask("Vol", "Number", "7");
            // A non-number answer leaves no Unit name; only the run answered with 7 sets Unit7 and
            // Unit8.
            Ask("Unit", "Number", "x");
            Ask("Unit", "Number", "7");
            Ask("Opts", "Sure");
            Form f = Dialog("Options");
            App.UI(() => f.Controls.OfType<CheckBox>().First().Checked = true);
            App.Answer("Options");
            Ask("Mail", "Enter", "a@x.org, b@y.org");
            Ask("Eula", "EULA", "Ann Tester", "Test Org", "ann@example.com", "555 0100");
            Assert.True(Has(A, "\"vol\":7", "\"bits\":5,\"on\":true", "\"mails\":[\"a@x.org\",\"b@y.org\"]") && Has(B, "\"d\":[\"Ann Tester\",\"Test Org\",\"ann@example.com\",\"555 0100\",1"));
            Assert.True(App.WaitFor(() => St(A) + St(B) is var s && s.Contains("\"Unit7\"") && s.Contains("\"Unit8\"")));
            Assert.DoesNotContain("\"vol\":11", St(A));
        }

        [Fact]
        public void CountryAndTimezonePicksAreSentAndRemembered()
        {
            Setup("[actions]\nZone=" + Cfg + "{'tz':'%TIMEZONE%','h4tz':'%H4TIMEZONE%','country':'%COUNTRYCODE%'}\n", A);
            // A remembered zone is preset so the second Timezone dialog can be accepted as
            // offered.
            G.ini.WriteStr("opts", "h4tz", "(UTC) Coordinated Universal Time");
            try
            {
                // Cancelling the first prompt must send nothing before the second run.
                Ask("Zone", "Timezone", null);
                Act("Zone");
                Pick("Timezone", "Tokyo");
                App.Answer("Timezone");     // the remembered HALO 4 zone
                Pick("Select Country", "Canada");
                Assert.True(Has(A, "\"tz\":\"Asia/Tokyo\",\"h4tz\":\"(UTC) Coordinated Universal Time\"", "\"country\":\"CA\""));
                // The chosen zone and country are saved under opts tz and countrycode.
                Assert.Equal("Asia/Tokyo CA", G.ini.ReadStr("opts", "tz") + " " + G.ini.ReadStr("opts", "countrycode"));
            }
            finally
            {
                foreach (string k in new[] { "tz", "h4tz", "countrycode" })
                    G.ini.RemoveKey("opts", k);
            }
        }

        [Fact]
        public void UserPromptsFillUserFieldsAndAddTheirLogons()
        {
            Setup("[actions]\nMisc=" + Cfg + "{'mu':'%MISCUSER_Radio user%','mp':'%PSWD%'}\nChange=" + Cfg + "{'cu':'%CHANGEUSER%','cp':'%PSWD%','cr':'%ROLE%'}\nRemove="
                + Cfg + "{'ru':'%REMOVEUSER%'}\nWifi=GET~LOG/api/config/gstate/mac?ssid=%SSIDPASS%&key=%PSWD%\nWifiPut=" + Cfg + "{'ssid':'%SSIDPASS%','key':'%PSWD%'}\nAdd=POST~/api/device/users~{'username':'%ADDUSER%','password':'%PSWD%'}\n", A);
            try
            {
                Ask("Misc", "Radio user", "", "");
                Ask("Change", "Change User", "chg", "pw2", "viewer");
                Ask("Remove", "Remove User", "old");
                Assert.True(Has(A, "\"mu_defeat1234\":\"\",\"mp_defeat1234\":\"\"", "\"cu\":\"chg\",\"cp\":\"pw2\",\"cr\":\"viewer\"", "\"ru\":\"old\""));
                // RemoveAll returns how many entries it removed, so exactly one logon named chg
                // must have been added by Change.
                Assert.Equal(1, App.UI(() => G.Users.RemoveAll(u => u.user == "chg")));
                Ask("Wifi", "SSID", "Net~1", "k~y");
                // Tildes inside answers survive, although ~ separates the fields of an action
                // line.
                Assert.True(App.WaitFor(() => App.Log().Contains("/api/config/gstate/mac?ssid=Net~1&key=k~y")));
                Ask("WifiPut", "SSID", "Net~2", "k~y2");
                Assert.True(Has(A, "\"ssid\":\"Net~2\",\"key\":\"k~y2\""));
                // Cancelling Add sends nothing. The second Add must leave the row logged on as
                // ops, with up to 30000 allowed for the wait.
                Ask("Add", "Add New User", null);
                Ask("Add", "Add New User", "ops", "ops-pw");
                Assert.True(App.WaitFor(() => App.UI(() => App.Row(A).Username == "ops" && App.Row(A).ErrMsg == "connected"), 30000));
            }
            finally
            {
                App.UI(() => G.Users.RemoveAll(u => u.user == "ops" || u.user == "chg"));
            }
        }

        [Fact]
        public void UploadConfigAndFilePromptsSendThePickedFile()
        {
            Setup("[actions]\nConfig=UploadConfig\nBlob=POST~/api/upk/wp/9~@#%AFILE:Pick Blob|blobdir|.bin|Blob Files|*.bin%\n", A);
            int from = App.Log().Length;
            // The .txt file is not uploaded: only the .json and .testing picks log UploadConfig.
            // The .testing file lands under "SelfTest".
            PickFile("Config", "Upload Config", Work("up.txt", "{}"));
            PickFile("Config", "Upload Config", Work("up.json", "{\"uploaded\":\"yes\"}"));
            Assert.True(Has(A, "\"uploaded\":\"yes\""));
            PickFile("Config", "Upload Config", Work("up.testing", "{\"step\":1}"));
            Assert.True(Has(A, "\"SelfTest\":{\"step\":1}"));
            PickFile("Blob", "Pick Blob", null);
            PickFile("Blob", "Pick Blob", Work("blob.bin", "123456789"));
            Assert.True(Has(A, "\"upk\":{\"size\":9,"));
            Assert.Equal(2, Regex.Matches(App.Log().Substring(from), A + " UploadConfig ").Count);     // not the .txt
            // The blobdir key named in AFILE keeps the last picked file's path.
            Assert.Equal(Path.Combine(App.Work, "blob.bin"), G.ini.ReadStr("opts", "blobdir"));
        }

        [Fact]
        public void NewIpAddrGivesEachSelectedDeviceTheNextAddress()
        {
            Setup("[actions]\nReaddress=POST~/api/device/net?static=true&ip_address=%NEWIPADDR%/16\n", A, B);
            int from = App.Log().Length;
            Ask("Readdress", "New IP Address", "10.1.2.300");
            Ask("Readdress", "New IP Address", "10.1.2.254");
            // Devices get consecutive addresses in list order: .254 for A, then .255 for B.
            Assert.True(Has(A, "\"ip_address\":\"10.1.2.254/16\"") && Has(B, "\"ip_address\":\"10.1.2.255/16\""));
            Assert.Single(Regex.Matches(App.Log().Substring(from), "New IP address " + A + " -> "));
        }

        [Fact]
        public void ColorEachLedShowAndFindBoxesDriveTheLeds()
        {
            // One line per device: A gets colour FF (255) with pattern 2, and B gets FF00 with
            // pattern 3.
            string csv = Work("leds.csv", "0,FF 2,FF00 3\n");
            Setup("[actions]\nColors=COLOREACH\nShow=LEDSHOW\nBoxes=FINDBOXES\n", A, B);
            // Short delay settings keep FINDBOXES quick. They are removed in the finally block.
            G.ini.WriteStr("opts", "boxdelay", "300");
            G.ini.WriteStr("opts", "boxend", "0");
            try
            {
                Act("Colors");
                // COLOREACH gives each device its own colour: 16711680 is 0xFF0000 for A and 65280
                // is 0xFF00 for B.
                Assert.True(Has(A, "\"ledclr\":16711680") && Has(B, "\"ledclr\":65280"));
                PickFile("Show", "LED Sequence", csv);
                Assert.True(Has(A, "\"ledclr\":255", "\"ledpat\":2") && Has(B, "\"ledpat\":3"));
                Reply("Boxes", "");      // each box holds one device, fewer than opts boxmax (6)
                // BoxNumber and BoxSlot for A then B: A is box 1, slot 1, and B is box 2, slot 1.
                Assert.Equal("1 1 2 1", App.UI(() => string.Join(" ", new[] { App.Row(A), App.Row(B) }.SelectMany(h => new[] { h.BoxNumber, h.BoxSlot }))));
                // The test then waits until FindingBoxes is back to -1.
                Assert.True(App.WaitFor(() => App.Main.FindingBoxes == -1));
            }
            finally
            {
                G.ini.RemoveKey("opts", "boxdelay");
                G.ini.RemoveKey("opts", "boxend");
            }
        }

        [Fact]
        public void IniLineEditsTheSettingsWithNoDeviceSelected()
        {
            // No Setup is called, so the ini line must run with no device loaded or selected.
            App.Sign("[actions]\nSet=ini~opts~acttest~on\n");
            Act("Set");
            Assert.True(App.WaitFor(() => G.ini.ReadStr("opts", "acttest") == "on"));
            G.ini.RemoveKey("opts", "acttest");
        }

        [Fact]
        public void CompareChecksTheScannedLabelOfOneDevice()
        {
            string check = Path.Combine(App.Work, "Check.txt");
            File.Delete(check);
            Setup("[actions]\nCheck=%COMPARE:versions.ser:Scan:Scan the label:SER=(\\w+):Label does not match\n", A, B);
            // With both devices selected, COMPARE refuses and shows a message box with an empty
            // title.
            Reply("Check", "");      // too many selected
            Select(B, false);
            Ask("Check", "Scan", "SER=WRONG");
            // Retry on the mismatch error asks for the scan again, within the same run.
            Press("ERROR", DialogResult.Retry);
            App.Answer("Scan", "SER=SBEB00001E");
            // Check.txt records both attempts: the device's versions.ser in the first brackets,
            // and the scanned text in the second.
            Assert.True(App.WaitFor(() => File.Exists(check) && File.ReadAllText(check) == "Error: [SBEB00001E] [SER=WRONG]\n   OK: [SBEB00001E] [SER=SBEB00001E]\n"));
        }

        [Fact]
        public void RowMenuRunsItsActionOnTheClickedRowOnly()
        {
            Setup("[cmenu]\nRename=DeviceName\nLogon=SingleLogon\n[actions]\nHere=.." + Cfg + "{'site':'%IP%'}\nWide=..." + Cfg + "{'wide':'%IP%'}\n",
                A, B, C + " --user tech2 --pass pw2");
            // The first rename is cancelled. The second answer "Front Desk" is offered back as
            // Front_Desk, and accepting it sends that name.
            RowMenu(B, "Rename");
            App.Answer("Device Name", null);
            RowMenu(B, "Rename");
            App.Answer("Device Name", "Front Desk");
            App.Answer("Device Name");      // offers the adjusted name Front_Desk
            RowMenu(B, "Here");
            RowMenu(B, "Wide");
            Assert.True(Has(B, "\"devicename\":\"Front_Desk\"", "\"site\":\"127.0.0.31\"", "\"wide\":\"127.0.0.31\""));
            // A was selected too, yet the row menu changed only the clicked row B.
            Assert.DoesNotMatch("Front|site|wide", St(A));
            IAsyncResult cancelled = RowMenu(C, "Logon");
            App.Answer("Single Logon User", null);
            // Control.EndInvoke rethrows an exception raised by the invoked delegate, so this
            // returns only if the cancelled logon ended normally.
            App.Main.EndInvoke(cancelled);      // the click ends without a fault
            RowMenu(C, "Logon");
            App.Answer("Single Logon User", "tech2", "pw2");
            Assert.True(App.Status(C, "connected"));
        }

        [Fact]
        public void LayoutLinesBuildSubmenusSeparatorsAndRowMenuOnlyEntries()
        {
            Setup("[actions]\n*Setup\nName=" + Cfg + "{'name':'%IP%'}\n-\nNOCLOSE\n*Deep\nDeep=" + Cfg + "{'deep':'%IP%'}\n*\n*\n"
                + "$$Ctx " + Cfg + "{'ctx':'%IP%'}\n$$$Both Menu " + Cfg + "{'both':'%IP%'}\nTop=" + Cfg + "{'top':'%IP%'}\n", A, B);
            // show is assigned null first so the lambda can call itself for nested drop-downs. A
            // separator prints as - and submenu items are listed in parentheses.
            Func<ToolStripItem, string> show = null;
            show = i => (i is ToolStripSeparator ? "-" : i.Text)
                + ((i as ToolStripMenuItem)?.HasDropDownItems == true ? "(" + string.Join(",", ((ToolStripMenuItem)i).DropDownItems.Cast<ToolStripItem>().Select(show)) + ")" : "");
            Assert.Equal("Setup(Name,-,Deep(Deep)),Menu,Top", App.UI(() => string.Join(",", App.Main.Controls.OfType<MenuStrip>().First().Items.Cast<ToolStripMenuItem>()
                .First(i => i.Text == "Actions").DropDownItems.Cast<ToolStripItem>().Select(show))));
            RowMenu(B, "Ctx");
            RowMenu(B, "Both");
            Assert.True(Has(B, "\"ctx\":\"127.0.0.31\"", "\"both\":\"127.0.0.31\""));
            Assert.DoesNotMatch("ctx|both", St(A));
        }

        [Fact]
        public void ConfirmationPrefixesAskRefuseOrNarrowTheSelection()
        {
            string[] k = { "Conf=$CONF$", "Many=...", "One=.!", "Usual=..", "H4=$H4$", "H23=$H23$", "Plain=$NOCONF$", "All=$ALLOWNONE$%SELECTALL%", "!Secret=" };
            // B is started with --halo4, which the $H4$ and $H23$ lines check for.
            Setup("[actions]\n" + string.Join("", k.Select(x => x + Cfg + "{'" + x.Split('=')[0] + "':'%IP%'}\n")), A, B + " --halo4");
            Reply("Conf", "Conf", DialogResult.No);
            Reply("Many", "Many", DialogResult.Yes);
            Reply("Usual", "Usual", DialogResult.No);
            // With two devices selected, .! is not offered, while $H23$ is.
            Assert.Equal("False True", Offered("One") + " " + Offered("H23"));    // .! wants one device
            Select(B, false);
            Act("One");
            Assert.True(Has(A, "\"One\":\"127.0.0.30\""));
            Select(B, true);
            Reply("H4", "", DialogResult.Yes);    // deselect the others
            Assert.True(Has(B, "\"H4\":\"127.0.0.31\"") && Has(A, "\"Many\":\"127.0.0.30\"") && Has(B, "\"Many\":\"127.0.0.31\""));
            Assert.False(App.Row(A).Selected);
            Assert.False(Offered("H23"));     // only a HALO 4 is selected
            Select(B, false);
            Reply("Plain", "");      // none selected
            // $ALLOWNONE$ lets All start with nothing selected, and %SELECTALL% then selects both
            // devices.
            Act("All");
            Assert.True(Has(A, "\"All\":\"127.0.0.30\"") && Has(B, "\"All\":\"127.0.0.31\""));
            Assert.DoesNotMatch("\"(Conf|Usual|H23|Plain)\"", St(A) + St(B));
            Assert.DoesNotContain("\"H4\"", St(A));
            Assert.DoesNotContain("\"One\"", St(B));

            Assert.False(Offered("Secret"));
            try
            {
                // typing SPECIAL in the table shows the ! lines
                App.UI(() => { foreach (char c in "SPECIAL") typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(G.grid.grd, new object[] { new KeyEventArgs((Keys)c) }); });
                Assert.True(Offered("Secret"));
            }
            finally
            {
                // permitsp is cleared and the menus are rebuilt, so later tests do not see the !
                // lines.
                Form1.permitsp = false;
                App.UI(() => App.Main.LoadMenus());
            }
        }

        [Fact]
        public void SequencesRunInOrderWithDelaysAndStopAtACancel()
        {
            Setup("[actions]\nChain=@@@" + Cfg + "{'q1':'%IP%'}@@@" + Cfg + "{'q2':'%STRING:Second%'}@@@" + Cfg + "{'q3':1}\nSlow=@@@%SHOWROW%" + Cfg
                + "{'d1':1}%DELAYAFTER:1000%@@@DELAY:1000@@@&&" + Cfg + "{'d2':1}@@@WAITBUSY:++" + Cfg + "{'d3':1}\nVary=PUT~/api/config/gstate/config/vary~{'%VARY:x,y\\cz,LOOP:1%':1}\n", A);
            int from = App.Log().Length;
            Ask("Chain", "Enter", null);
            Assert.True(Has(A, "\"q1\":\"127.0.0.30\""));
            Assert.DoesNotContain("q3", St(A));
            Ask("Chain", "Enter", "two");
            Assert.True(Has(A, "\"q2\":\"two\"", "\"q3\":1"));
            var sw = Stopwatch.StartNew();
            Act("Slow");
            Assert.True(Has(A, "\"d1\":1"));
            // d2 is not there yet right after d1, because the delays come between them.
            Assert.DoesNotContain("\"d2\"", St(A));
            Assert.True(Has(A, "\"d2\":1", "\"d3\":1"));
            Assert.True(sw.ElapsedMilliseconds >= 1900, "delays " + sw.ElapsedMilliseconds);
            Act("Vary");
            Assert.True(Has(A, "\"x\":1", "\"y,z\":1"));
            Assert.Contains("DoClientAction done " + Cfg + "{\"d2\":1}", App.Log().Substring(from));
            // The test waits for four PUTs to the vary path, made for the two values.
            Assert.True(App.WaitFor(() => Regex.Matches(App.Log().Substring(from), A + " PUT /api/config/gstate/config/vary").Count == 4));
        }

        [Fact]
        public void SelectionStepsChooseTheRowsAnActionReaches()
        {
            Setup("[actions]\nNext=%NEXT%" + Cfg + "{'next':'%IP%'}\nNone=%DESELECTALL%\nSave=%OPENDL%GET~/api/config/gstate/mac~%DOWNLOADS%/mac-%IP%\n", A, B);
            Select(B, false);
            // With only A selected, NEXT moves the selection to B and runs there. The second NEXT
            // goes back to A and leaves B unselected.
            Act("Next");
            Assert.True(Has(B, "\"next\":\"127.0.0.31\""));
            Assert.False(App.Row(A).Selected);
            Act("Next");
            Assert.True(Has(A, "\"next\":\"127.0.0.30\""));
            Assert.False(App.Row(B).Selected);
            // Yes on the question %OPENDL% raises opens the downloads folder, and the explorer.exe
            // line in the log shows it.
            Reply("Save", "", DialogResult.Yes);    // open the downloads folder
            Assert.True(App.WaitFor(() => File.Exists(Path.Combine(G.downloads_folder, "mac-" + A))));
            Assert.True(App.WaitFor(() => App.Log().Contains("explorer.exe /e,\"" + G.downloads_folder + "\"")));
            Act("None");
            // %DESELECTALL% must leave every device unselected.
            Assert.True(App.WaitFor(() => App.UI(() => G.halos.All(h => !h.Selected))));
        }
    }
}
