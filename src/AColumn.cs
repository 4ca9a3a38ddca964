/*
 * Builds the device table's columns from the [cust] lines of the ini file and turns each device's
 * raw values into display text. Init reads each line and skips or handles comments, gated lines,
 * submenus and separators. For every other line it picks a getter, either a fixed property for a
 * $NAME source or a query or lookup otherwise. The AColumn constructor removes any leading <tag>
 * from the title and wraps the getter with the matching formatter, such as time, bit, mask, colour
 * or email cleanup. It then registers the column in G.AllColumns and may turn it on or add a menu
 * item.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HaloBatch
{
    public class AColumn
    {
        /// <summary>
        /// UTC epoch used by both time formatters to turn millisecond counts into dates.
        /// </summary>
        static DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string title;
        /// <summary>
        /// Produces the cell text for one device; after construction it already includes any
        /// formatter chosen by the title tag.
        /// </summary>
        public Func<HaloClient, string> GetData;
        public int index;

        /// <summary>
        /// Keeps only the text before the first '.', parses it as milliseconds since the epoch and
        /// shows it as local day and time to tenths; "1000.5" becomes 1000 ms, which is "01
        /// 00:00:01.0" in a UTC zone.
        /// </summary>
        public string toTimeString(string arg)
        {
            long unix = 0;
            long.TryParse(arg.Split(new char[] { '.' })[0], out unix); // ticks is in millisecond

            // Text that doesn't parse, and a true zero, both leave unix at 0 and give an empty
            // cell.
            if (unix == 0) return "";

            DateTime OrigTime = unixStart.AddMilliseconds(unix);
            OrigTime = OrigTime.ToLocalTime();
            return OrigTime.ToString("dd HH:mm:ss.f");    // output in format, fractions of second
        }
        /// <summary>
        /// Same conversion as toTimeString, but the output also includes the month; it is static,
        /// so it needs no column instance.
        /// </summary>
        public static string toTimeString2(string arg)
        {
            long unix = 0;
            long.TryParse(arg.Split(new char[] { '.' })[0], out unix); // ticks is in millisecond

            if (unix == 0) return "";

            DateTime OrigTime = unixStart.AddMilliseconds(unix);
            OrigTime = OrigTime.ToLocalTime();
            return OrigTime.ToString("MM/dd HH:mm:ss.f");    // output in format, fractions of second
        }

        // turn a number into ::BCK:: background color format.
        public string AddColor(string arg)
        {
            // Text that doesn't parse becomes 0, which is black.
            int val = 0;
            Int32.TryParse(arg, out val);
            // The suffix keeps the original text, not the masked value, so the cell still shows
            // the raw number.
            string postfix = arg;
            val &= 0xFFFFFF;
            // if little red and little green, make it white text, otherwise keep black.
            if ((val & 0xFF0000) < 0x800000 && (val & 0xFF00) < 0x8000)
                postfix = "FFFFFF::CLR::" + postfix;
            return Ini.Hex2Str((ulong)val) + "::BCK::" + postfix;
        }

        // remove new line characters from a string
        public string RemoveNL(string arg)
        {
            // Each run of CR/LF and any spaces right after it are dropped, so "a\r\n  b" becomes
            // "ab".
            return Regex.Replace(arg, @"[\r\n]+ *", "");
        }

        /// <summary>
        /// ANDs the parsed number with mask and prints the result; for example "13" with mask 6
        /// gives "4", and text that doesn't parse gives "0".
        /// </summary>
        public string Mask(string arg, long mask)
        {
            long i = 0;
            long.TryParse(arg, out i);
            i &= mask;
            return i.ToString();
        }
        /// <summary>
        /// Shows "1" when any masked bit is set and "_" otherwise; for example, a &lt;bit3&gt;
        /// column gets mask 8, so "12" shows "1" and "4" shows "_".
        /// </summary>
        public string Bit(string arg, long mask)
        {
            long i = 0;
            long.TryParse(arg, out i);
            i &= mask;
            if (i == 0)
                return "_";
            else
                return "1";
        }

        // remove unwanted stuff from reading email addresses
        public string Emails(string arg)
        {
            // Strips brackets and double quotes from a JSON-style list, so ["a@x","b@y"] becomes
            // a@x,b@y.
            return RemoveNL(arg.Replace("[","").Replace("]","").Replace("\"",""));
        }

        // Determine if we are using halo NTP server, or something else
        public static string NtpMode(HaloClient ha)
        {
            // Both lookups use the same path with different patterns after ';'. A non-blank NTP
            // source wins; otherwise the on/off result from the first pattern is returned.
            string a = ha.Query("/api/device/gettimeinfo;(?:Network time on: |NTP service: )([a-z]*)");
            string b = ha.Query("/api/device/gettimeinfo;NTP source: ([^\\\\]*)");
            if (!string.IsNullOrWhiteSpace(b))
                return b;
            return a; 
        }

        // Supported opt flags
        //   Default - Add to menu, off, add to table
        //   1 - Turn on column
        //   2 - Don't add to menu

        public AColumn(string title, Func<HaloClient, string> GetData, int opts)
        {
            // A "-" title only adds a separator to the menu and returns before the column is
            // registered, leaving its fields unset.
            if (title == "-")
            {
                G.mainwindow.AddColMenu(title, false);
                return;
            }
            if (title.StartsWith("<bit"))    // <bitNUM>Title
            {
                var m = Regex.Match(title, @"^<bit(\d+)>(.*)$").Groups;
                this.title = m[2].Value;
                int mask = 0;
                Int32.TryParse(m[1].Value, out mask);
                // The lambdas call the parameter GetData, which hides the field, so each wrapper
                // formats the raw source value.
                this.GetData = (HaloClient ha) => Bit(GetData(ha), 1L << mask);
            }
            else if (title.StartsWith("<mask"))
            {
                var m = Regex.Match(title, @"^<mask(\d+)>(.*)$").Groups;
                this.title = m[2].Value;
                long mask = 0;
                long.TryParse(m[1].Value, out mask);
                this.GetData = (HaloClient ha) => Mask(GetData(ha), mask);
            }
            else if (title.StartsWith("<EMAILS>"))
            {
                // Each Substring length equals the tag length, so only the tag is removed from the
                // title.
                this.title = title.Substring(8);
                this.GetData = (HaloClient ha) => Emails(GetData(ha));
            }
            else if (title.StartsWith("<TS>"))
            {
                this.title = title.Substring(4);
                this.GetData = (HaloClient ha) => toTimeString(GetData(ha));
            }
            else if (title.StartsWith("<TS2>"))
            {
                this.title = title.Substring(5);
                this.GetData = (HaloClient ha) => toTimeString2(GetData(ha));
            }
            else if (title.StartsWith("<NNL>"))
            {
                this.title = title.Substring(5);
                this.GetData = (HaloClient ha) => RemoveNL(GetData(ha));
            }
            else if (title.StartsWith("<COLOR>"))
            {
                this.title = title.Substring(7);
                this.GetData = (HaloClient ha) => AddColor(GetData(ha));
            }
            else if (title.StartsWith("<RBOOL>"))
            {
                this.title = title.Substring(7);
                // Only the exact text "True" becomes "False"; anything else, including an empty
                // value, shows "True".
                this.GetData = (HaloClient ha) => GetData(ha) == "True" ? "False" : "True";
            }
            else
            {
                this.title = title;
                this.GetData = GetData;
            }

            // Each column built past the "-" case is registered, even when it is off and has no
            // menu item.
            G.AllColumns.Add(this);     // always add to all columns

            if ((opts & 1) != 0)        // This shouldn't change column order, create them in order is important
                G.SelectCol(this.title);       // externally turn this column on

            // Bit 1 sets the menu item's initial check state to match the selection made above.
            if ((opts & 2) == 0)
                G.mainwindow.AddColMenu(this.title, (opts & 1) != 0);  // put a menu item for this column on
        }

        // add columns defined in halodevman.ini [cust] section
        public static void Init()
        {
            G.Log("Columns.Init");
            G.mainwindow.EndColSubmenu(true);
            // Build the column menus
            foreach (var menuStr in G.ini.ReadLines("cust", true))
            {
                // Lines starting with ';' are comments.
                if (menuStr.StartsWith(";"))
                    continue;
                string data = menuStr;
                if (data.StartsWith("!"))
                {
                    // Lines starting with '!' are used only when Form1.permitsp is set; the '!' is
                    // then removed and the line is handled as usual.
                    if (!Form1.permitsp)
                        continue;
                    data = data.Substring(1);
                }
                // handle creation of a new submenu
                if (data.StartsWith("*"))
                {
                    // A lone "*" closes the current submenu; any other "*" line opens a submenu
                    // whose name is the text with every '*' removed.
                    if (data == "*")
                        G.mainwindow.EndColSubmenu(true);
                    else
                        G.mainwindow.AddColSubmenu(data.Replace("*", ""));
                    continue;
                }
                // Expected form is Title=Source or Title=Source=1; a line without '=' is skipped.
                string[] parts = data.Split(new char[] { '=' });
                if (parts.Length < 2)
                    continue;
             
                if (parts[0] == "-")     // a separator line
                {
                    G.mainwindow.AddColMenu(parts[0], false);
                    continue;
                }

                // Only a third field of exactly "1" sets option 1, so ini columns can never set
                // option 2 and always get a menu item.
                int lopts = (parts.Length > 2 && parts[2] == "1") ? 1 : 0;

                switch (parts[1])
                {
                    case "$HOSTNAME":
                        new AColumn(parts[0], (HaloClient ha) => ha.HostName, lopts);
                        break;
                    case "$MAC":
                        new AColumn(parts[0], (HaloClient ha) => ha.mac, lopts);
                        break;
                    case "$MYMAC":
                        new AColumn(parts[0], (HaloClient ha) => ha.mymac, lopts);
                        break;
                    case "$IP":
                        new AColumn(parts[0], (HaloClient ha) => ha.IPAddress, lopts);
                        break;
                    case "$PORT":
                        // The low 16 bits of port hold the port number. Higher bits carry flags,
                        // such as HaloClient.portIsHTTPS, which is read as HTTPS below.
                        new AColumn(parts[0], (HaloClient ha) => ha.port > 0 ? (ha.port & 65535).ToString() : "", lopts);
                        break;
                    case "$BOX":
                        new AColumn(parts[0], (HaloClient ha) => ha.BoxNumber.ToString(), lopts);
                        break;
                    case "$SLOT":
                        new AColumn(parts[0], (HaloClient ha) => ha.BoxSlot.ToString(), lopts);
                        break;
                    case "$ROW":
                        new AColumn(parts[0], (HaloClient ha) => ha.HaloNum.ToString(), lopts);
                        break;
                    case "$HTTPS":
                        new AColumn(parts[0], (HaloClient ha) => ((ha.port & HaloClient.portIsHTTPS) != 0) ? "Y" : "N", lopts);
                        break;
                    case "$USER":
                        new AColumn(parts[0], (HaloClient ha) => ha.Username, lopts);
                        break;
                    case "$PASS":
                        new AColumn(parts[0], (HaloClient ha) => ha.Password, lopts);
                        break;
                    case "$MACPASS":
                        new AColumn(parts[0], (HaloClient ha) => HaloClient.MAC_Pass(ha.mac), lopts);
                        break;
                    case "$SELECTED":
                        new AColumn(parts[0], (HaloClient ha) => ha.Selected ? "Yes" : "No", lopts);
                        break;
                    case "$STATUS":
                        // Status text longer than 50 characters is cut to 50 plus "...", unless it
                        // carries a colour marker.
                        new AColumn(parts[0], (HaloClient ha) => ha.ErrMsg.Length > 50 && !ha.ErrMsg.Contains("::COLOR:") ? ha.ErrMsg.Substring(0, 50) + "..." : ha.ErrMsg, lopts);
                        break;
                    case "$REBOOTED":
                        new AColumn(parts[0], (HaloClient ha) => ha.Rebooted(false) ? "Done" : "Rebooting", lopts);
                        break;
                    case "$DISPNAME":
                        new AColumn(parts[0], (HaloClient ha) => ha.DisplayName, lopts);
                        break;
                    case "$SERVICES":
                        new AColumn(parts[0], (HaloClient ha) => ha.Services, lopts);
                        break;
                    case "$ID":
                        new AColumn(parts[0], (HaloClient ha) => ha.Id, lopts);
                        break;
                    case "$UPKVERS":
                        new AColumn(parts[0], (HaloClient ha) => ha.UPKVers, lopts);
                        break;
                    case "$REQBUSY":
                        new AColumn(parts[0], (HaloClient ha) => ha.ReqBusy.ToString(), lopts);
                        break;
                    case "$UPKCOUNT":
                        // These three read static HaloClient counters, so every row shows the same
                        // value.
                        new AColumn(parts[0], (HaloClient ha) => HaloClient.UPK_Count.ToString(), lopts);
                        break;
                    case "$RBTCOUNT":
                        new AColumn(parts[0], (HaloClient ha) => HaloClient.UPK_SyncBootCnt.ToString(), lopts);
                        break;
                    case "$REQPEND":
                        new AColumn(parts[0], (HaloClient ha) => HaloClient.req_pending.ToString(), lopts);
                        break;
                    case "$BUSYSTATE":
                        new AColumn(parts[0], (HaloClient ha) => ha.BusyState.ToString(), lopts);
                        break;
                    case "$GRPEMAIL":
                        new AColumn(parts[0], (HaloClient ha) => ha.grouping.email.ToString(), lopts);
                        break;
                    case "$COUNTRY":
                        new AColumn(parts[0], (HaloClient ha) => ComboBox.CCtoCountry(ha.find("config.country")), lopts);
                        break;
                    case "$HALO4":
                        new AColumn(parts[0], (HaloClient ha) => ha.IsHalo4.ToString(), lopts);
                        break;
                    case "$NTPMODE":
                        new AColumn(parts[0], (HaloClient ha) => NtpMode(ha), lopts);
                        break;
                    default:
                        // A source starting with ':' is passed to Query without the colon; any
                        // other source is looked up with find.
                        if (parts[1].StartsWith(":"))
                            new AColumn(parts[0], (HaloClient ha) => ha.Query(parts[1].Substring(1)), lopts);
                        else
                            new AColumn(parts[0], (HaloClient ha) => ha.find(parts[1]), lopts);
                        break;
                }
            }
        }
    }
}
