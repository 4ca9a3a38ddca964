/*
 * Checks the main table's columns built from a signed [cust] section and how each source and
 * format renders a value. It also covers the View menu, saved views, the Sel column, the RELOAD
 * and SPECIAL keystroke commands, and CHECK over [valid] rules. Rows come from live devices loaded
 * through a device-list file, or from Fake clients whose StateObj is set directly; a Fake has no
 * address, so the poll leaves its state alone. User input is imitated by invoking controls'
 * protected event methods through reflection, and all control access goes through App.UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// The table's columns from the signed [cust] section and their formats, the View menu and
    /// saved views, the Sel column, the RELOAD / SPECIAL keys and CHECK over [valid]; live device
    /// stand-ins on 127.0.0.50 - 127.0.0.59, or rows whose state is set as the poll sets it.
    /// </summary>
    public class ColumnTests : IDisposable
    {
        public ColumnTests()
        {
            App.Start();
            App.ClearDevices();
        }

        // Back to the running settings without the sections signed here, as other tests expect.
        public void Dispose()
        {
            App.ClearDevices();
            App.UI(() =>
            {
                Form1.permitsp = false;
                G.ini = new Ini(Path.Combine(App.Work, "HaloDevMan.ini"));
                App.Main.LoadMenus();
            });
        }

        /// <summary>
        /// Used both for the controls' protected On... methods and for the message box's private
        /// msgbox_text field.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        // A row with no address (the poll leaves it alone) and the state the poll would have read.
        static HaloClient Fake(string mac, string json, bool add = true)
        {
            return App.UI(() =>
            {
                // mymac is what CHECK lists for a failing row. With add false the client stays out
                // of G.halos and is only passed to GetData.
                var h = new HaloClient { mymac = mac, StateObj = HaloClient.JSONParse(json) };
                if (add)
                    G.halos.Add(h);
                return h;
            });
        }

        // The cell of the row's column (on the UI thread), null until the row is in the table.
        static DataGridViewCell Cell(HaloClient ha, string title)
        {
            // FindCol gives a negative index for a column that is not shown; the col >= 0 filter
            // then yields null instead of indexing. Rows are matched by Tag equal to RowId.
            int col = G.grid.FindCol(title);
            return G.grid.grd.Rows.Cast<DataGridViewRow>().Where(r => (int)r.Tag == ha.RowId && col >= 0).Select(r => r.Cells[col]).FirstOrDefault();
        }

        static bool Shows(HaloClient ha, string title, string text)
        {
            // A missing cell makes the null-conditional yield null, so the wait continues until
            // the row and column appear.
            return App.WaitFor(() => App.UI(() => (string)Cell(ha, title)?.Value == text), 10000);
        }

        static string Columns()
        {
            return App.UI(() => string.Join("|", G.grid.grd.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)));
        }

        static ToolStripMenuItem Menu(string name)
        {
            return App.UI(() => App.Main.Controls.OfType<MenuStrip>().First().Items.OfType<ToolStripMenuItem>().First(i => i.Text == name));
        }

        // The View menu as text: checked items end in '+', a submenu lists its items in ().
        static string ViewMenu()
        {
            Func<ToolStripItem, string> show = null;
            // Declared null first so the lambda can call itself for submenus. A separator has
            // empty text, so it shows as an empty entry, as in "IP+|Group(Name+,Country)||Status".
            show = i => i.Text + (((i as ToolStripMenuItem)?.Checked ?? false) ? "+" : "")
                + ((i as ToolStripMenuItem)?.HasDropDownItems == true ? "(" + string.Join(",", ((ToolStripMenuItem)i).DropDownItems.Cast<ToolStripItem>().Select(show)) + ")" : "");
            return App.UI(() => string.Join("|", Menu("View").DropDownItems.Cast<ToolStripItem>().Select(show)));
        }

        // Raises a control's own event as the user's input does, through its protected On... method.
        static void Raise(object target, Type type, string method, object args)
        {
            // The method is looked up by the exact runtime type of args, so it must match the
            // declared parameter type, such as KeyEventArgs.
            App.UI(() => type.GetMethod(method, Hidden, null, new[] { args.GetType() }, null).Invoke(target, new[] { args }));
        }

        static void Type(string keys)
        {
            foreach (char c in keys)
                Raise(G.grid.grd, typeof(DataGridView), "OnKeyDown", new KeyEventArgs((Keys)c));
        }

        // Runs CHECK and answers its message boxes with OK (the first with Cancel when asked);
        // each box read as "caption|text".
        static List<string> Check(bool cancel = false)
        {
            var boxes = new List<string>();
            App.Click("CHECK");
            Form last = null;
            while (true)
            {
                // Waits for a visible form that is neither the main window nor the box just
                // answered. After the first box is cancelled, only 2 s are allowed, since no
                // further box is expected.
                Form f = App.WaitFor(() => App.UI(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != App.Main && x != last && x.Visible)), cancel && last != null ? 2000 : 15000);
                if (f == null)
                    return boxes;
                // The box's text is read from its private msgbox_text field.
                boxes.Add(App.UI(() => f.Text + "|" + f.GetType().GetField("msgbox_text", Hidden).GetValue(f)));
                App.UI(() => f.DialogResult = cancel ? DialogResult.Cancel : DialogResult.OK);
                // The summary box has an empty caption and ends the run, so the loop stops there.
                if (f.Text == "")
                    return boxes;
                last = f;
            }
        }

        [Fact]
        public void CustColumnsShowEachSourceOfALiveDevice()
        {
            // Lines carry title=source, and =1 shows the column at first. The "no equals sign"
            // line and Off, which lacks =1, are expected to be missing from the columns. A
            // :/path;regex source takes the captured group from that request. Missing requests a
            // path that gives no value and shows as empty.
            App.Sign("[cust]\nIP=$IP=1\nStatus=$STATUS=1\nCountry=$COUNTRY=1\nNTP=$NTPMODE=1\nName=config.devicename=1\n"
                + "Zone=:/api/device/gettimeinfo;Time zone: ([^\\\\]*)=1\nMissing=:/api/nothing=1\nno equals sign\nOff=$USER\n<COLOR>Lux=latest.luxsensor.data.displux=1\nGrp=$GRPEMAIL=1\n");
            App.Device("--ip 127.0.0.50 --name Alpha");
            App.Device("--ip 127.0.0.53");
            App.Device("--ip 127.0.0.54");
            // The third device is given a different smtp server before loading, so it gets its own
            // group letter.
            Put("127.0.0.54", "{\"smtp\":{\"server\":\"mail.b\"}}");
            App.UI(() => Form1.LoadDeviceList(App.Hlo("cols.hlo", "127.0.0.50", "127.0.0.53", "127.0.0.54")));
            HaloClient ha = App.Row("127.0.0.50");
            Assert.Equal("Sel|IP|Status|Country|NTP|Name|Zone|Missing|Lux|Grp", Columns());
            Assert.True(Shows(ha, "Status", "connected"));
            Assert.True(Shows(ha, "Zone", "Etc/UTC"));
            Assert.True(Shows(ha, "NTP", "pool.example"));
            Assert.True(Shows(ha, "Lux", "3"));
            // group letters after a poll round: the same smtp settings share a letter
            Assert.True(Shows(ha, "Grp", "A") && Shows(App.Row("127.0.0.53"), "Grp", "A") && Shows(App.Row("127.0.0.54"), "Grp", "B"));
            // Once the second device's smtp matches the third, it moves to that device's letter B.
            Put("127.0.0.53", "{\"smtp\":{\"server\":\"mail.b\"}}");
            Assert.True(Shows(App.Row("127.0.0.53"), "Grp", "B"));
            var want = new[] { "127.0.0.50", "United States of America", "Alpha", "" };
            Assert.Equal(want, App.UI(() => new[] { "IP", "Country", "Name", "Missing" }.Select(t => (string)Cell(ha, t).Value).ToArray()));
            // The <COLOR> column turns the value 3 into the back colour named ff000003, with white
            // text.
            Assert.Equal("ff000003/ffffffff", App.UI(() => Cell(ha, "Lux").Style.BackColor.Name + "/" + Cell(ha, "Lux").Style.ForeColor.Name));
        }

        /// <summary>
        /// Each [cust] line is either a bare source or a &lt;FORMAT&gt;-prefixed one; none has =1,
        /// and the test reads values through GetData rather than from the grid.
        /// </summary>
        const string Formats = "[cust]\nStatus=$STATUS\nHTTPS=$HTTPS\nCountry=$COUNTRY\n"
            + "<bit2>B2=config.flags\n<bit1>B1=config.flags\n<mask6>M6=config.flags\n<TS>T=config.stamp\n<TS2>T2=config.stamp\n"
            + "<NNL>Note=config.note\n<COLOR>Paint=config.rgb\n<RBOOL>Off=config.on\n<EMAILS>Mail=config.emails\n";

        [Fact]
        public void FormatsAndSourcesFollowTheirRules()
        {
            App.Sign(Formats);
            // flags 13 is binary 1101: bit2 gives 1, bit1 gives "_", and mask6 gives 13 & 6 = 4.
            // stamp 1599.9 is read as 1599 ms. rgb 8421504 is hex 808080.
            HaloClient full = Fake("B827EB000037", "{\"config\":{\"country\":\"GB\",\"flags\":13,\"stamp\":1599.9,"
                + "\"note\":\"one\\r\\n  two\",\"rgb\":8421504,\"on\":true,\"emails\":[\"a@x\",\"b@y\"]}}", false);
            HaloClient bare = Fake("", "{\"config\":{\"country\":\"ZZ\",\"rgb\":\"red\"}}", false);
            App.UI(() =>
            {
                // OR-ing portIsHTTPS into the port marks the client as HTTPS, which the HTTPS
                // column shows as Y.
                full.port = HaloClient.portIsHTTPS | 443;
                // A 60-character error is cut to 50 plus "...". An error carrying a ::COLOR marker
                // is kept whole.
                full.ErrMsg = new string('x', 60);
                bare.ErrMsg = new string('y', 60) + "::COLOR:ROW:Red";
            });
            // Builds the expected timestamp in the test machine's own time zone, matching the T
            // and T2 formats.
            Func<long, string, string> local = (ms, f) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString(f);
            var cases = new[]
            {
                new[] { "Status", new string('x', 50) + "...", new string('y', 60) + "::COLOR:ROW:Red" },
                new[] { "HTTPS", "Y", "N" },
                new[] { "Country", "United Kingdom of Great Britain and Northern Ireland", "" },
                new[] { "B2", "1", "_" },
                new[] { "B1", "_", "_" },
                new[] { "M6", "4", "0" },
                new[] { "T", local(1599, "dd HH:mm:ss.f"), "" },
                new[] { "T2", local(1599, "MM/dd HH:mm:ss.f"), "" },
                new[] { "Note", "onetwo", "" },
                new[] { "Paint", "808080::BCK::8421504", "0::BCK::FFFFFF::CLR::red" },
                new[] { "Off", "False", "True" },
                new[] { "Mail", "a@x,b@y", "" },
            };
            foreach (var c in cases)
            {
                AColumn col = App.UI(() => G.AllColumns.Single(a => a.title == c[0]));
                Assert.Equal(c[0] + "=" + c[1], c[0] + "=" + App.UI(() => col.GetData(full)));
                Assert.Equal(c[0] + "=" + c[2], c[0] + "=" + App.UI(() => col.GetData(bare)));
            }
        }

        [Fact]
        public void ColourMarkersSetAndClearCellAndRowStyles()
        {
            App.Sign("[cust]\nPaint=config.paint=1\n");
            HaloClient ha = Fake("B827EB000038", "{}");
            DataGridViewCell cell = App.WaitFor(() => App.UI(() => Cell(ha, "Paint")));
            Action<string, string> show = (marked, text) =>
            {
                App.UI(() => ha.StateObj = HaloClient.JSONParse("{\"config\":{\"paint\":\"" + marked + "\"}}"));
                Assert.True(Shows(ha, "Paint", text), marked);
            };
            Func<string> style = () => App.UI(() => cell.Style.BackColor.Name + "/" + cell.Style.ForeColor.Name + "/" + cell.OwningRow.DefaultCellStyle.ForeColor.Name
                + "/" + (cell.OwningRow.DefaultCellStyle.Font?.Bold ?? false));
            // Each marked value shows only its leading text. BCK/CLR give hex back and fore
            // colours; COLOR gives named fore and back colours. An unknown name gives Red on
            // White. ROW colours the whole row's text, and ROWBOLD makes the row bold. Color.Empty
            // names as "0".
            show("FF0000::BCK::00FF00::CLR::hot", "hot");
            Assert.Equal("ffff0000/ff00ff00/0/False", style());
            show("plain", "plain");
            Assert.Equal("0/0/0/False", style());
            show("warn::COLOR:White:Navy", "warn");
            Assert.Equal("Navy/White/0/False", style());
            show("bad::COLOR:Nocolor:Navy", "bad");
            Assert.Equal("Red/White/0/False", style());
            show("row::COLOR:ROW:RoyalBlue", "row");
            Assert.Equal("0/0/RoyalBlue/False", style());
            show("bold::COLOR:ROWBOLD", "bold");
            Assert.Equal("0/0/0/True", style());
            // A plain value again clears the row styles left by ROW and ROWBOLD.
            show("plain", "plain");
            Assert.Equal("0/0/0/False", style());
        }

        [Fact]
        public void ViewMenuShowsSubmenusSeparatorsAndTogglesColumns()
        {
            // "*Group" opens a View submenu and "*" closes it; "-=-" adds a separator. Only
            // entries ending in =1 start checked.
            App.Sign("[cust]\nIP=$IP=1\n*Group\nName=config.devicename=1\nCountry=$COUNTRY\n*\n-=-\nStatus=$STATUS\n");
            Assert.Equal("IP+|Group(Name+,Country)||Status", ViewMenu());
            // The submenu item is told apart by a back colour of 204,204,255.
            Assert.Equal(Color.FromArgb(204, 204, 255), App.UI(() => Menu("View").DropDownItems[1].BackColor));
            App.Click("View", "Status");
            App.Click("View", "Group", "Country");
            Assert.True(App.WaitFor(() => Columns() == "Sel|IP|Name|Country|Status"));
            Assert.Equal("IP+|Group+(Name+,Country+)||Status+", ViewMenu());
            ToolStripItem group = App.UI(() => Menu("View").DropDownItems[1]);
            // Double-clicking the submenu item hides all its columns when all are shown. Once they
            // are all hidden, a second double-click shows them all again.
            Raise(group, typeof(ToolStripItem), "OnDoubleClick", EventArgs.Empty);
            Assert.Equal("Sel|IP|Status", Columns());
            Assert.Equal("IP+|Group(Name,Country)||Status+", ViewMenu());
            App.Click("View", "IP");
            Assert.True(App.WaitFor(() => Columns() == "Sel|Status"));
            Raise(group, typeof(ToolStripItem), "OnDoubleClick", EventArgs.Empty);
            Assert.Equal("Sel|Name|Country|Status", Columns());
        }

        [Fact]
        public void SaveViewThenLoadViewBringsTheColumnsBack()
        {
            App.Sign("[cust]\nIP=$IP=1\n*Group\nName=config.devicename=1\nCountry=$COUNTRY\n*\nStatus=$STATUS\n");
            string col = Path.Combine(App.Work, "view.col");
            File.Delete(col);
            App.Click("View", "Group", "Country");
            App.Click("File", "Save View");
            App.AnswerFile("Save Viewed Columns", col);
            // A saved view holds the shown column titles, each followed by ';'.
            Assert.Equal("IP;Name;Country;", App.WaitFor(() => File.Exists(col) ? File.ReadAllText(col).Trim() : null));
            App.Click("View", "IP");
            App.Click("View", "Status");
            Assert.True(App.WaitFor(() => Columns() == "Sel|Name|Country|Status"));
            App.Click("File", "Load View");
            // Cancelling the load dialog leaves the columns as they are.
            App.Answer("Load Viewed Columns", null);
            App.Click("File", "Load View");
            App.AnswerFile("Load Viewed Columns", col);
            Assert.True(App.WaitFor(() => Columns() == "Sel|IP|Name|Country"));
            Assert.Equal("IP+|Group+(Name+,Country+)|Status", ViewMenu());
        }

        [Fact]
        public void SelHeaderDoubleClickFlipsAllAndAChangeReachesTheOtherSelectedSelCells()
        {
            // Fake rows start selected, so the Sel column reads TTT.
            var rows = new[] { Fake("B827EB000039", "{}"), Fake("B827EB00003A", "{}"), Fake("B827EB00003B", "{}") };
            Func<string> sel = () => App.UI(() => string.Concat(rows.Select(h => h.Selected ? "T" : "F")));
            Assert.Equal("TTT", App.WaitFor(() => App.UI(() => G.grid.grd.Rows.Count == 3) ? sel() : null));
            // Row -1 with column 0 targets the Sel column's header; each double-click flips every
            // row.
            var header = new DataGridViewCellMouseEventArgs(0, -1, 1, 1, new MouseEventArgs(MouseButtons.Left, 2, 1, 1, 0));
            Raise(G.grid.grd, typeof(DataGridView), "OnColumnHeaderMouseDoubleClick", header);
            Assert.Equal("FFF", App.WaitFor(() => sel() == "FFF" ? sel() : null));
            Raise(G.grid.grd, typeof(DataGridView), "OnColumnHeaderMouseDoubleClick", header);
            Assert.Equal("TTT", App.WaitFor(() => sel() == "TTT" ? sel() : null));
            App.UI(() =>
            {
                DataGridView g = G.grid.grd;
                g.ClearSelection();
                g.Rows[0].Cells[0].Selected = true;
                g.Rows[2].Cells[0].Selected = true;
                // With the Sel cells of rows 0 and 2 both selected, setting row 0 to F also
                // reaches row 2; row 1 keeps T.
                g.Rows[0].Cells[0].Value = "F";
            });
            Assert.Equal("FTF", App.WaitFor(() => sel() == "FTF" ? sel() : null));
        }

        [Fact]
        public void ReloadKeyRereadsTheSettingsKeepingTheViewAndSpecialShowsTheBangEntries()
        {
            // Entries starting with "!" stay out of the menus until SPECIAL is typed.
            App.Sign("[cust]\nIP=$IP=1\nStatus=$STATUS\n!Secret=$USER\n[actions]\nPlain=$NOCONF$x\n!Hidden=$NOCONF$y\n");
            App.Click("View", "IP");
            App.Click("View", "Status");
            Assert.True(App.WaitFor(() => Columns() == "Sel|Status"));
            App.UI(() => G.ini.WriteStr("opts", "menucolor", "0x102030"));
            // One wrong letter runs nothing, and the view is unchanged.
            Type("RELOAX");
            Assert.Equal("IP|Status+", ViewMenu());
            Type("RELOAD");
            // RELOAD rereads the settings, so the menu bar takes the new menucolor while the
            // hidden IP column stays hidden.
            Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30), App.UI(() => Menu("View").Owner.BackColor));
            Assert.Equal("IP|Status+", ViewMenu());
            Assert.Equal("Sel|Status", Columns());
            Assert.Equal("Plain", App.UI(() => string.Join("|", Menu("Actions").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text))));
            Type("SPECIAL");
            Assert.Equal("Plain|Hidden", App.UI(() => string.Join("|", Menu("Actions").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text))));
            Assert.Equal("IP+|Status|Secret", ViewMenu());
        }

        static void Put(string ip, string json)
        {
            // PUTs the JSON into the device's config over HTTP.
            using (var c = new System.Net.WebClient())
                c.UploadString("http://" + ip + "/api/config/gstate/config", "PUT", json);
        }

        [Fact]
        public void CheckOverTheShippedRulesPassesMatchingDevicesAndReportsTheOthers()
        {
            App.Device("--ip 127.0.0.51 --name Alpha");
            App.Device("--ip 127.0.0.52 --name Beta");
            App.UI(() => Form1.LoadDeviceList(App.Hlo("check.hlo", "127.0.0.51", "127.0.0.52")));
            Assert.True(App.Status("127.0.0.51", "connected") && App.Status("127.0.0.52", "connected"));
            // Waits until every device's name has been polled, so the first CHECK sees complete
            // state.
            Assert.True(App.WaitFor(() => App.UI(() => G.halos.All(h => h.find("config.devicename") != ""))));
            Assert.Equal(new[] { "|No errors were found." }, Check());
            // Blanking one name and changing one country makes two rules fail.
            Put("127.0.0.52", "{\"devicename\":\"\",\"country\":\"CA\"}");
            Assert.True(App.WaitFor(() => App.UI(() => App.Row("127.0.0.52").find("config.country") == "CA")));
            Assert.Equal(new[] { "Problem|B827EB000034 \r\nSome devices have no name", "Problem|The devices' countries differ", "|Errors were found." }, Check());
            // Cancel on the first box ends the run before any further box opens.
            Assert.Equal(new[] { "Problem|B827EB000034 \r\nSome devices have no name" }, Check(true));
        }

        [Fact]
        public void CheckRuleKindsReportOnlyTheSelectedDevicesThatFail()
        {
            string shipped = File.ReadAllText(Path.Combine(App.Work, "HaloDevMan.ini"));
            string path = Path.Combine(App.Work, "valid.ini");
            Action<string[]> rules = r =>
            {
                // Replaces the shipped [valid] section, up to the next '[', with the given rules,
                // writes valid.ini and loads it.
                File.WriteAllText(path, Regex.Replace(shipped, @"\[valid\][^\[]*", "[valid]\r\n" + string.Join("\r\n", r) + "\r\n"));
                App.UI(() => { G.ini = new Ini(path); App.Main.LoadMenus(); });
            };
            rules(new[] {
                "null/config.devicename/m1", "null/config.gone/-", "notnull/config.devicename/m2", "notnull/config.model/-",
                "shownulldif/config.devicename/m3", "shownulldif/config.model/-", "near/latest.lux/15/m4", "near/latest.lux/30/-",
                "range/config.vol/0/100/m5", "rangenn/config.vol/0/100/m6", "rangenn/config.vol/0/300/-", "range/config.on config.vol/0/100/m7",
                "same/config.country/m8", "same/config.model/-", "dif/config.serial/m9", "dif/latest.lux/-",
                "showsame/config.serial/m10", "showsame/latest.lux/-", "showdif/config.country/m11", "showdif/config.model/-",
                "range/config.vol/low/high/-", "bogus/config.model/-" });
            Fake("B827EB0000A1", "{\"config\":{\"devicename\":\"A\",\"country\":\"US\",\"serial\":\"S1\",\"vol\":10,\"on\":1,\"model\":\"H\"},\"latest\":{\"lux\":5}}");
            Fake("B827EB0000A2", "{\"config\":{\"devicename\":\"B\",\"country\":\"US\",\"serial\":\"S1\",\"vol\":200,\"on\":0,\"model\":\"H\"},\"latest\":{\"lux\":7}}");
            Fake("B827EB0000A3", "{\"config\":{\"country\":\"CA\",\"serial\":\"S3\",\"on\":1,\"model\":\"H\"},\"latest\":{\"lux\":40}}");
            Fake("B827EB0000A4", "{\"config\":{\"country\":\"FR\",\"serial\":\"S3\",\"vol\":-5,\"on\":1},\"latest\":{\"lux\":900}}");
            Assert.True(App.WaitFor(() => App.UI(() => G.grid.grd.Rows.Count == 4)));
            // The fourth row is unselected, so its failures must not appear in any report.
            App.UI(() => G.grid.grd.Rows[3].Cells[0].Value = "F");
            Assert.True(App.WaitFor(() => App.UI(() => !G.halos[3].Selected)));
            // Rules ending in "-" pass and raise no box. The range over "config.on config.vol"
            // skips the second row, whose on is 0, and reports the third, whose on is 1 and vol is
            // missing. rangenn lets a missing value pass. Unreadable bounds are reported as "What
            // is", and the unknown kind "bogus" gives no box.
            Assert.Equal(new[]
            {
                "Problem|B827EB0000A1 B827EB0000A2 \r\nm1", "Problem|B827EB0000A3 \r\nm2", "Problem|B827EB0000A3  without\r\nm3", "Problem|B827EB0000A3 \r\nm4",
                "Problem|B827EB0000A2 B827EB0000A3 \r\nm5", "Problem|B827EB0000A2 \r\nm6", "Problem|B827EB0000A3 \r\nm7",
                "Problem|m8", "Problem|m9", "Problem|B827EB0000A1 B827EB0000A2 \r\nm10", "Problem|B827EB0000A3 \r\nm11",
                "Problem|What is range/config.vol/low/high/-", "|Errors were found."
            }, Check());
            rules(new[] { "shownulldif/config.devicename/m3" });
            Assert.Equal(new[] { "Problem|B827EB0000A3  without\r\nm3", "|Errors were found." }, Check());
        }
    }
}
