/*
 * Shared state and helpers for a Windows Forms program that shows a grid of devices. G holds the
 * loaded Ini, the device list, the column lists, timers and a rotating log writer. GRID wraps a
 * DataGridView and turns inline colour markers in cell text into cell and row styles. tsQueue is a
 * small locked FIFO. G.Startup sets ini, logfile and downloads_folder, so it must run before Log
 * can write to a file and before LogTo is called. Column changes go through G.SelectCol and
 * G.DeselectCol, which keep CurColumns in AllColumns order and mirror each change into G.grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace HaloBatch
{
    /// <summary>
    /// FIFO guarded by one lock. Q appends to the end and DQ takes from index 0, so items come out
    /// in the order they were queued; RemoveAt(0) shifts the remaining items on every dequeue.
    /// </summary>
    public class tsQueue<T>
    {
        private object lck = new object();
        private List<T> lst = new List<T>();
        public void Q(T O) { lock (lck) { lst.Add(O); } }
        /// <summary>
        /// Copies the oldest item into res and removes it, returning true; on an empty queue it
        /// returns false and leaves res unchanged.
        /// </summary>
        public bool DQ(ref T res) {
            bool ok = false;
            lock (lck) { if (lst.Count > 0) { res = lst[0]; lst.RemoveAt(0); ok = true; } }
            return ok;
        }
    }

    /// <summary>
    /// Plain pair of a user name and password; G.Users holds the list of them.
    /// </summary>
    public class User
    {
        public string user;
        public string pass;
        public User(string u, string p) { this.user = u; pass = p; }
    }

    /// <summary>
    /// grd must be assigned before any method here is called, because every method dereferences it
    /// without a check.
    /// </summary>
    public class GRID
    {
        public DataGridView grd;
        public void Init()
        {
        }

        public void ClearRows()
        {
            grd.Rows.Clear();
        }

        /// <summary>
        /// Splits only at the first occurrence, so Splitt("a::b::c", "::") gives {"a", "b::c"};
        /// returns null when the separator is absent.
        /// </summary>
        public string[] Splitt(string inp, string split)
        {
            int ix = inp.IndexOf(split);
            if (ix < 0)
                return null;
            return new string[] { inp.Substring(0, ix), inp.Substring(ix + split.Length) };
        }

        /// <summary>
        /// Stored in each cell's Tag. text is the last raw text, markers included, so unchanged
        /// text is skipped; clropts records which style bits that text applied, so they can be
        /// undone when a later text drops them.
        /// </summary>
        public class CellTagInfo {
            public string text;
            public int clropts;
        }
            
        /// <summary>
        /// Raw text may start with colour prefixes such as "FF0000::BCK::" or "0000FF::CLR::" and
        /// may end with "::COLOR:" options; both are stripped before the text is shown, and styles
        /// a previous text set but this one does not are reset.
        /// </summary>
        public void SetCellText(int row, int col, string txt)
        {
            if (txt == null)
                txt = "";
            DataGridViewCell cell = grd.Rows[row].Cells[col];
            CellTagInfo tinfo = (CellTagInfo)cell.Tag;
            if (tinfo == null)
                cell.Tag = tinfo = new CellTagInfo();
            // Comparison is against the stored raw text, so re-sending identical text, markers
            // included, costs nothing and keeps the current styles.
            if (txt != tinfo.text)
            {
                tinfo.text = txt;
                int optsnow = 0;
                string[] splt;
                // ::BCK::RRGGBB::CLR::RRGGBB::COLOR:
                while (true)
                {
                    if ((splt = Splitt(txt, "::BCK::")) != null)
                    {
                        // Str2Hex returns 0 on bad hex. XOR with 0xFF000000 sets full alpha:
                        // "FF0000" gives 0xFFFF0000, opaque red, while bad hex gives opaque black.
                        int c = (int)Ini.Str2Hex(splt[0]);
                        cell.Style.BackColor = Color.FromArgb(c ^ unchecked((int)0xff000000));
                        txt = splt[1];
                        optsnow |= 4096;
                        continue;
                    }
                    if ((splt = Splitt(txt, "::CLR::")) == null)
                        break;
                    {
                        int c = (int)Ini.Str2Hex(splt[0]);
                        cell.Style.ForeColor = Color.FromArgb(c ^ unchecked((int)0xff000000));
                        txt = splt[1];
                        optsnow |= 8192;
                    }
                }
                // Bit 4096 (back colour) or 8192 (fore colour) that was set last time but not now
                // is reset to Color.Empty, so the cell inherits the grid style again.
                if ((tinfo.clropts & ~optsnow & 4096) != 0)
                    cell.Style.BackColor = Color.Empty;
                if ((tinfo.clropts & ~optsnow & 8192) != 0)
                    cell.Style.ForeColor = Color.Empty;

                string[] opts;
                // Options after "::COLOR:" are "ROWBOLD" (bold row, bit 1), "ROW:name" (row fore
                // colour, bit 4), or "fore:back" colour names for this cell (bit 2). For example
                // "abc::COLOR:White:Blue" shows "abc" in white on blue.
                if ((opts = Splitt(txt, "::COLOR:")) != null)
                {
                    txt = opts[0];
                    if (opts[1] == "ROWBOLD")
                    {
                        tinfo.clropts |= (optsnow |= 0x01);
                        grd.Rows[row].DefaultCellStyle.Font = new Font(cell.InheritedStyle.Font, FontStyle.Bold);
                    }
                    else
                    {
                        string[] fg = Splitt(opts[1], ":");
                        if (fg[0] == "ROW")
                        {
                            tinfo.clropts |= (optsnow |= 0x04);
                            grd.Rows[row].DefaultCellStyle.ForeColor = Color.FromName(fg[1]);
                        }
                        else
                        {
                            tinfo.clropts |= (optsnow |= 0x02);
                            cell.Style.BackColor = Color.FromName(fg[1]);
                            cell.Style.ForeColor = Color.FromName(fg[0]);
                            // Color.FromName returns a colour with zero alpha for an unknown name,
                            // so any unrecognised name makes the cell show white on red.
                            if (cell.Style.BackColor.A < 255 || cell.Style.ForeColor.A < 255)
                            {
                                cell.Style.BackColor = Color.Red;
                                cell.Style.ForeColor = Color.White;
                            }
                        }
                    }
                }
                // Row-wide settings from the previous text are cleared when this text no longer
                // asks for them.
                if ((tinfo.clropts & ~optsnow & 0x04) != 0)
                    grd.Rows[row].DefaultCellStyle.ForeColor = Color.Empty;
                if ((tinfo.clropts & ~optsnow & 0x01) != 0)
                    grd.Rows[row].DefaultCellStyle.Font = null;
                // The cell pair is cleared only for the sides that a "::BCK::" or "::CLR::" prefix
                // did not set in this call.
                if ((tinfo.clropts & ~optsnow & 0x02) != 0)
                {
                    if ((optsnow & 4096) == 0)
                        cell.Style.BackColor = Color.Empty;
                    if ((optsnow & 8192) == 0)
                        cell.Style.ForeColor = Color.Empty;
                }
                // From here on clropts describes exactly what this text applied; the next call
                // compares against it.
                tinfo.clropts = optsnow;

                cell.Value = txt;
            }
        }

        /// <summary>
        /// Any exception, such as an index out of range or a non-string Value, is logged and yields
        /// ""; a null Value is returned as null.
        /// </summary>
        public string GetCellText(int row, int col)
        {
            try
            {
                return (string)grd.Rows[row].Cells[col].Value;
            }
            catch (Exception e) { G.Log("GetCellText " + e); };
            return "";
        }

        /// <summary>
        /// X and Y are the first displayed column and row indexes; Width and Height count displayed
        /// columns and rows, partially visible ones included.
        /// </summary>
        public Rectangle VisibleCells()
        {
            return new Rectangle(grd.FirstDisplayedScrollingColumnIndex,
            grd.FirstDisplayedScrollingRowIndex,
            grd.DisplayedColumnCount(true), 
            grd.DisplayedRowCount(true));
        }

        /// <summary>
        /// Column 0 gets "F" or "T" from the main window's selection state and every other cell
        /// starts null, so G.mainwindow must be set first.
        /// </summary>
        public void AddRow()
        {
            string[] ss = new string[grd.ColumnCount];
            ss[0] = G.mainwindow.AnyNotSelected() ? "F" : "T";
            grd.Rows.Add(ss);
        }

        /// <summary>
        /// A header that already exists is ignored. The default where of -2 means append at the
        /// end. New columns are read-only text columns whose Name equals their header.
        /// </summary>
        public void AddCol(string txt, int where = -2)
        {
            if (FindCol(txt) >= 0)
                return;

            if (where < 0)
                where = grd.Columns.Count;
            if (where >= 0)
            {
                DataGridViewColumn c;
                c = new DataGridViewTextBoxColumn();
                c.Resizable = DataGridViewTriState.True;
                c.MinimumWidth = 10;
                c.ReadOnly = true;
                c.HeaderText = c.Name = txt;
                grd.Columns.Insert(where, c);
            }
        }

        /// <summary>
        /// Linear search on HeaderText that returns the first match or -1.
        /// </summary>
        public int FindCol(string txt)
        {
            for (int ix = 0; ix < grd.Columns.Count; ix++)
                if (grd.Columns[ix].HeaderText == txt)
                    return ix;
            return -1;
        }

        public void RemCol(string txt)
        {
            int ix = FindCol(txt);
            if (ix >= 0)
                grd.Columns.RemoveAt(ix);
        }
    }

    public static class G
    {
        /// <summary>
        /// Appends one ASCII line to a fixed log file, flushes it to disk and then sleeps 250 ms,
        /// so every call costs at least a quarter second; returns false when any step throws.
        /// </summary>
        public static bool trace(string s)
        {
            try
            {
                FileStream Output = new FileStream(@"C:\hdmlog\hdm.log", FileMode.Append);
                byte[] bufOut;
                bufOut = System.Text.Encoding.ASCII.GetBytes(s + "\r\n");
                Output.Write(bufOut, 0, bufOut.Length);
                Output.Flush(true);
                Output.Dispose();
                Thread.Sleep(250);
                return true;
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Static fields initialise in textual order, so this trace call runs before log_lock is
        /// assigned; the null check in Log covers calls made during that window.
        /// </summary>
        private static bool creating = trace("G create");
        public static int Exit = 0;
        public static int Trace = 0;
        private static bool firsttime = true;
        private static readonly object log_lock = new object();
        private static string logfile;
        public static Form1 mainwindow;
        public static Ini ini;
        public static string downloads_folder;

        /// <summary>
        /// Does nothing when Form1.DlgPrefix is empty; otherwise, on load, the form is moved to 30
        /// pixels right of and below the main window's top-left corner, keeping its size.
        /// </summary>
        public static void Position(Form frm)
        {
            if (Form1.DlgPrefix == "") return;
            frm.Load += Frm_Load;
        }

        private static void Frm_Load(object sender, EventArgs e)
        {
            Form f = (Form)sender;
            Rectangle r = f.DesktopBounds;
            r.X = mainwindow.Left + 30;
            r.Y = mainwindow.Top + 30;
            f.DesktopBounds = r;
        }

        /// <summary>
        /// Null passes through unchanged; longer strings are cut to length characters.
        /// </summary>
        public static string LimitTo(string data, int length)
        {
            if (data != null)
            {
                if (data.Length > length)
                    return data.Substring(0, length);
            }
            return data;
        }

        /// <summary>
        /// Returns group nth (0 is the whole match), or null when there is no match or no such
        /// group. For example, ExtractRegex("v=12", @"v=(\d+)") gives "12".
        /// </summary>
        public static string ExtractRegex(string input, string regex, int nth = 1, RegexOptions opts = RegexOptions.None)
        {
            var findit = new Regex(regex, opts);
            var match = findit.Match(input);
            if (!match.Success || match.Groups.Count <= nth)
                return null;
            return match.Groups[nth].Value;
        }

        /// <summary>
        /// Deletes the destination first so Move cannot fail on it; if oldn is missing, newn is
        /// simply deleted.
        /// </summary>
        private static void FileMove(string oldn, string newn)
        {
            FileDelete(newn);
            if (File.Exists(oldn))
                File.Move(oldn, newn);
        }

        public static GRID grid;

        /// <summary>
        /// Expands the [MYDOCS], [APPDATA] and [LOCALAPP] placeholders, resolves ".\" and "."
        /// against the program folder, makes the path absolute and creates the directory. For
        /// example, ".\RESULTS" becomes the startup path plus "\RESULTS". The path is returned even
        /// when creation fails; quit only decides whether HaloClient.MaybeQuit is called.
        /// </summary>
        public static string GetDirName(string pth, bool quit = false)
        {
            trace("GetDirName " + pth);
            if (pth.Contains("[MYDOCS]"))
                pth = pth.Replace("[MYDOCS]", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            if (pth.Contains("[APPDATA]"))
                pth = pth.Replace("[APPDATA]", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            if (pth.Contains("[LOCALAPP]"))
                pth = pth.Replace("[LOCALAPP]", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            if (pth.StartsWith(".\\"))
                pth = Application.StartupPath + pth.Substring(1);
            if (pth == ".")
                pth = Application.StartupPath;
            pth = Path.GetFullPath(pth);
            Console.WriteLine("gdn=" + pth);
            try
            {
                System.IO.Directory.CreateDirectory(pth);
            }
            catch {
                if (quit)
                    HaloClient.MaybeQuit("Cannot access directory\r\n" + pth, "Problem");
            }
            return pth;
        }

        /// <summary>
        /// For a ".\"-prefixed name, tries the program folder, then one and two levels above it;
        /// the last candidate is returned even if it does not exist.
        /// </summary>
        public static string FindFile(string file)
        {
            string file_orig = file;
            if (file.StartsWith(".\\"))
                file = Application.StartupPath + file_orig.Substring(1);
            if (!File.Exists(file))
                file = Application.StartupPath + @"\.." + file_orig.Substring(1);
            if (!File.Exists(file))
                file = Application.StartupPath + @"\..\.." + file_orig.Substring(1);
            Log(file);
            return file;
        }

        private static void FileDelete(string nam)
        {
            if (File.Exists(nam))
                File.Delete(nam);
        }

        public static void LogLine()
        {
                lock (log_lock)
            {
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Each line gets a "MM/dd hh:mm:ss.fff" prefix (12-hour clock) and the managed thread id.
        /// On the first call of the process the old logs are shifted from .4 to .5 down to base to
        /// .1, highest first, so no file is overwritten before it has moved. Write errors are
        /// swallowed.
        /// </summary>
        public static void Log(string str)
        {
            str = DateTime.Now.ToString("MM/dd hh:mm:ss.fff", CultureInfo.InvariantCulture) + " " + tid() + ":" + str;
            if (log_lock == null)
            {
                Console.WriteLine("########### log_lock is not initialized yet ##############");
                return;
            }
            lock (log_lock)
            {
                try
                {
                    Console.WriteLine(str);
                    if (firsttime)
                    {
                        firsttime = false;
                        FileMove(logfile + ".4", logfile + ".5");
                        FileMove(logfile + ".3", logfile + ".4");
                        FileMove(logfile + ".2", logfile + ".3");
                        FileMove(logfile + ".1", logfile + ".2");
                        FileMove(logfile + "", logfile + ".1");
                        FileDelete(logfile + "");
                    }
                    using (StreamWriter writer = File.AppendText(logfile))
                    {
                        writer.WriteLine(str);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Makes the program folder the current directory so that relative ini and log paths
        /// resolve there. The last argument ending in ".ini" wins; otherwise the default ini is
        /// used. Always returns true.
        /// </summary>
        public static bool Startup()
        {
            trace("Startup");
            Console.WriteLine("cd=" + Directory.GetCurrentDirectory());
            string ip = Application.StartupPath;
            Console.WriteLine("ip=" + ip);
            Directory.SetCurrentDirectory(ip);
            Console.WriteLine("cd=" + Directory.GetCurrentDirectory());

            string inif = null;
            foreach (string s in Program.args)
            {
                if (s.EndsWith(".ini"))
                    inif = s;
            }
            ini = new Ini(inif != null ? inif : ".\\HaloDevMan.ini");
            string io = ini.ReadStr("opts", "hdmini");
            Console.WriteLine("io=" + io);
            // When opts/hdmini names a folder, the ini is moved to work from there: copied if
            // absent, and overwritten by the original when their opts/vers values differ. Only
            // path changes; path2 keeps whatever the constructor chose.
            if (!string.IsNullOrWhiteSpace(io))
            {
                string oldini = ini.path;
                string oldvers = ini.ReadStr("opts", "vers");
                trace("Create directory if needed for " + io);
                io = GetDirName(io, true) + "\\HaloDevMan.ini";
                trace("Created: " + io);
                Console.WriteLine("io=" + io);
                if (!File.Exists(io))
                {
                    trace("Copy " + ini.path + " to " + io);
                    File.Copy(ini.path, io, true);
                    trace("Copied.");
                }
                ini.path = io;
                string newvers = ini.ReadStr("opts", "vers");
                if (oldvers != newvers)
                {
                    File.Copy(oldini, io, true);
                }
            }
            Console.WriteLine("ini=" + ini.path);
            logfile = GetDirName(ini.ReadStr("opts", "hdmlog", "."), true) + "\\HaloDevMan.log";
            Console.WriteLine("lf=" + logfile);
            downloads_folder = GetDirName(ini.ReadStr("opts", "downloads", @".\RESULTS"), true);
            Console.WriteLine("dl=" + downloads_folder);

            // Trace is a bitmask; FindHaloNdx checks bit 4.
            Trace = ini.ReadInt("opts", "trace", 0);
            trace("Using " + ini.path);
            Log("Using " + ini.path);
            return true;
        }

        public static int options = 0;

        /// <summary>
        /// "0x1F" gives 31 and "12" gives 12; blank or unparsable text gives def. The explicit
        /// returns matter because a failed TryParse sets ret to 0.
        /// </summary>
        public static int parsei(string s, int def = 0)
        {
            if (String.IsNullOrWhiteSpace(s))
                return def;
            int ret = def;
            if (s.StartsWith("0x") || s.StartsWith("0X"))
            {
                if (!Int32.TryParse(s.Substring(2), NumberStyles.HexNumber, null, out ret))
                    return def;
                return ret;
            }
            if (!Int32.TryParse(s, out ret))
                return def;
            return ret;
        }

        /// <summary>
        /// Uses the current culture and returns 0.0 when parsing fails.
        /// </summary>
        public static double parsed(string s)
        {
            double d = 0.0;
            double.TryParse(s, out d);
            return d;
        }

        /// <summary>
        /// Both checks only report: ASSUME writes to the log and ASSERT shows a message box;
        /// neither throws or stops the caller.
        /// </summary>
        public static void ASSUME(bool cond, string msg)
        {
            if (!cond)
            {
                G.Log(msg);
            }
        }

        public static void ASSERT(bool cond, string msg)
        {
            if (!cond)
            {
                Form1.MBShow(msg, "", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        public static Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds since G's static initialisation started timer.
        /// </summary>
        public static long NOW()
        {
            return timer.ElapsedMilliseconds;
        }
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC; jsnow2 keeps the fraction and jsnow truncates
        /// it.
        /// </summary>
        public static double jsnow2()
        {
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
        public static long jsnow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static readonly object LogFileLock = new object();
        private static string logdir = null;

        /// <summary>
        /// Resolves the log folder from opts/hdmlog on first use, without quitting on failure, so
        /// ini must already be loaded. It appends a "\n"-terminated line under its own lock,
        /// separate from Log's.
        /// </summary>
        public static void LogTo(string file, string msg)
        {
            if (logdir == null)
                logdir = GetDirName(ini.ReadStr("opts", "hdmlog", "."), false);
            lock (LogFileLock)
            {
                File.AppendAllText(logdir + "\\" + file, msg + "\n");
            }
        }

        public static int busy = 0;
        public static List<AColumn> AllColumns = new List<AColumn>();
        public static List<AColumn> CurColumns = new List<AColumn>();
        public static tsQueue<IDO> GuiActs = new tsQueue<IDO>();
        public static List<User> Users = new List<User>();
        public static List<HaloClient> halos = new List<HaloClient>();
        public static int tid()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }
        /// <summary>
        /// Removes the first entry with that title and the grid column with the same header;
        /// returning right after RemoveAt keeps the foreach from continuing over a modified list.
        /// </summary>
        public static void DeselectCol(string title)
        {
            int ix = 0;
            foreach (AColumn c in CurColumns)
            {
                if (c.title == title) {
                    CurColumns.RemoveAt(ix);
                    G.grid.RemCol(title);
                    return;
                }
                ix++;
            }
        }
        /// <summary>
        /// Inserts before the first current column whose AllColumns index is at least the new
        /// one's, keeping CurColumns in AllColumns order. With AllColumns A,B,C,D and CurColumns
        /// A,D, selecting C gives ix 1 and A,C,D. The grid gets ix+1 because grid column 0 holds
        /// the T/F flag. Unknown or already selected titles change nothing.
        /// </summary>
        public static void SelectCol(string title)
        {
            foreach (AColumn c in CurColumns)
                if (c.title == title)
                    return;
            int ecp = 0;
            for (ecp = 0; ecp < AllColumns.Count; ecp++)
            {
                AColumn c = AllColumns[ecp];
                if (c.title == title)
                {
                    int ix = 0;
                    for (ix = 0; ix < CurColumns.Count; ix++)
                        if (AllColumns.IndexOf(CurColumns[ix]) >= ecp)
                            break;
                    CurColumns.Insert(ix, c);
                    G.grid.AddCol(title, ix + 1);
                    return;
                }
            }
        }

        public static HaloDeviceScanner scanner = new HaloDeviceScanner();
        /// <summary>
        /// Matches the normalised MAC first, then the IP. With add set, a new HaloClient is
        /// appended without this ip or MAC and its index is returned; otherwise -1.
        /// </summary>
        public static int FindHaloNdx(string ip, string mymac, bool add)
        {
            int ix = -1;
            if (!string.IsNullOrEmpty(mymac))
            {
                mymac = HaloClient.MAC_Pass(mymac);
                ix = halos.FindIndex(o => o.mymac == mymac);
                if (ix >= 0)
                    return ix;
            }
            if (!string.IsNullOrEmpty(ip))
            {
                ix = halos.FindIndex(o => o.IPAddress == ip);
                if (ix >= 0)
                    return ix;
            }
            if (!add)
                return -1;
            HaloClient h = new HaloClient();
            halos.Add(h);
            ix = halos.Count - 1;
            if ((Trace & 4) != 0)
                Log("Add row " + ix + " " + ip + " " + mymac);
            return ix;
        }

        /// <summary>
        /// Cuts to maxlen (bytes for the array, characters for the string) and shows CR and LF as
        /// literal \r and \n so the text stays on one log line.
        /// </summary>
        public static string NiceStr(byte[] buf, int maxlen)
        {
            return Encoding.UTF8.GetString(buf, 0, Math.Min(maxlen, buf.Length)).Replace("\r", @"\r").Replace("\n", @"\n");
        }
        public static string NiceStr(string str, int maxlen)
        {
            return str.Substring(0, Math.Min(maxlen, str.Length)).Replace("\r", @"\r").Replace("\n", @"\n");
        }

        /// <summary>
        /// Managed thread id of whichever thread ran G's static initialisation.
        /// </summary>
        public static int guithread = tid();

        /// <summary>
        /// The returned token cancels itself ms milliseconds after this call.
        /// </summary>
        public static CancellationToken Timeout(int ms)
        {
            var cts = new CancellationTokenSource();
            cts.CancelAfter(ms);
            return cts.Token;
        }
    }
}
