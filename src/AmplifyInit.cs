/*
 * Runs the Amplify window: a grid with one row per device reported by each selected client, one
 * column per configured expression, and menus of client actions. LoadAllColumns and LoadAllActions
 * build the View and Actions menus from ini sections during construction. UpdateCells fills cells
 * by evaluating each current column's expression with GetValu, then removes rows that were not
 * refreshed. Menu clicks pass an action string through ConfirmClientAction, which strips prefix
 * flags and asks for confirmation; DoAmplifyAction then finds the client from the row's tag, fills
 * placeholders and prompts, and calls DoAction.
 */
using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HaloBatch
{
    public partial class Amplify : Form
    {
        /// <summary>
        /// Single live instance: the constructor sets it and FormClosing clears it, so the static
        /// helpers reach the open window through it.
        /// </summary>
        public static Amplify ampx= null ;
        public static bool isVisible()
        {
            // True only when an instance exists and is shown; a hidden window that has not been
            // disposed reports false.
            return ampx != null && ampx.Visible;
        }
        /// <summary>
        /// Focuses the window if it is already shown; otherwise creates it when needed and shows
        /// it, reusing a hidden instance rather than building another.
        /// </summary>
        public static void ShowAmpx()
        {
            if (isVisible())
            {
                ampx.Focus();
                return;
            }
            if (ampx == null)
                new Amplify();
            ampx.Show();
        }

        /// <summary>
        /// Number of selected devices; ConfirmClientAction uses it to choose between single and
        /// multiple confirmation wording. It starts at 1.
        /// </summary>
        int SelectedCount = 1;
        /// <summary>
        /// Submenu stack for the View menu. Index 0 is the View item and each deeper entry is the
        /// open submenu at that level, so nesting is limited to four levels below View.
        /// </summary>
        ToolStripMenuItem[] parent_menu = new ToolStripMenuItem[5];
        public Amplify()
        {
            // ShowAmpx relies on this assignment, since it discards the object it creates.
            ampx = this;

            InitializeComponent();
            LoadAllColumns();
            LoadAllActions();
        }

        /// <summary>
        /// Client coordinates of the last mouse press on the grid, used to hit-test which row a
        /// context-menu command applies to.
        /// </summary>
        int GrdClickX, GrdClickY;

        private void dataGridView1_MouseDown(object sender, MouseEventArgs e)
        {
            GrdClickX = e.X;
            GrdClickY = e.Y;
        }

        /// <summary>
        /// Right-clicking a row makes it the only selected row before the menu shows. Clicks
        /// outside any row (RowIndex -1) keep the current selection.
        /// </summary>
        private void contextMenuStrip1_Opening_1(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DataGridView.HitTestInfo hti = dataGridView1.HitTest(GrdClickX, GrdClickY);
            if (hti.RowIndex < 0) return;

            dataGridView1.ClearSelection();
            dataGridView1.Rows[hti.RowIndex].Selected = true ;
        }

        /// <summary>
        /// The item's Name carries the action string and its Text the label, as AddContextMenuItem
        /// sets them.
        /// </summary>
        private void DoContextMenu(object sender, EventArgs e)
        {
            ToolStripMenuItem tsmi = (ToolStripMenuItem)sender;
            DataGridView.HitTestInfo hti = dataGridView1.HitTest(GrdClickX, GrdClickY);
            ConfirmClientAction(tsmi.Name , tsmi.Text , hti.RowIndex );
        }

        void AddContextMenuItem(string name , string action)
        {
            ToolStripMenuItem tsmi = new ToolStripMenuItem();

            tsmi.Text = name;
            // The action string is stored in Name rather than in Tag; DoContextMenu reads it back
            // from there.
            tsmi.Name = action;
            tsmi.Click += new EventHandler(DoContextMenu);
            contextMenuStrip1.Items.Add(tsmi);
        }

        /// <summary>
        /// Rebuilt from scratch on each call: clears the menu, restores the designer's header item
        /// at the top, then appends one item for each 'label=action' line of the ampxcacts section.
        /// </summary>
        void InitContextMenu ()
        {
            contextMenuStrip1.Items.Clear();

            contextMenuStrip1.Items.Add(selectRowActionsToolStripMenuItem);

            List<string> acts = G.ini.ReadLines("ampxcacts");
            if (acts.Count > 0)
            {
                foreach (string act in acts)
                {
                    // Separator ('-') and submenu ('*') lines are skipped, because every item goes
                    // straight into the flat context menu.
                    if (act == "-" || act.StartsWith("*")) continue;
                    // Split at the first '=' only, so the action may itself contain '='. For
                    // 'Name=a=b' the label is 'Name' and the action is 'a=b'.
                    string[] parts = act.Split(new char[] { '=' }, 2);
                    AddContextMenuItem(parts[0], parts[1]);
                }
            }
        }

        /// <summary>
        /// Replaces each %STRING:title% or %STRING:title|default% placeholder with text the user
        /// types. Returns null if the user cancels or a placeholder has no closing '%'.
        /// </summary>
        public static string StringPrompt(string act)
        {
            // %STRING:title|default%
            while (act.Contains("%STRING:"))
            {
                // Group 1 is greedy, so with several placeholders the rightmost is matched and
                // prompted first. Example: 'set %STRING:Name|x% now' prompts 'Name:' with default
                // 'x'; entering 'y' gives 'set y now'.
                Match m2 = Regex.Match(act, "^(.*)%STRING:([^|]*)\\|([^%]*)%(.*)$");
                string def = null;
                string last;
                if (m2.Success)
                {
                    def = m2.Groups[3].ToString();
                    last = m2.Groups[4].ToString();
                }
                else
                {
                    // Fallback for a placeholder with no '|': all the text up to the next '%'
                    // becomes the title, and there is no default.
                    m2 = Regex.Match(act, "^(.*)%STRING:([^%]*)%(.*)$");
                    if (!m2.Success)
                    {
                        G.Log("%STRING failed: " + act);
                        return null;
                    }
                    last = m2.Groups[3].ToString();
                }
                // A null result from PromptString is treated as cancel and abandons the whole
                // action.
                string instr = Form1.PromptString("Enter" , m2.Groups[2].ToString() + ":", "", def);
                if (instr == null)
                    return null;

                act = m2.Groups[1].ToString() + instr + last;
                // Every %REPTSTR% is replaced on the first pass, so with several placeholders it
                // takes the text from the first prompt, which is the rightmost placeholder.
                act = act.Replace("%REPTSTR%", instr);
            }
            return act;
        }

        /// <summary>
        /// Runs an action for one grid row. With row &lt; 0 it uses the first selected cell's row,
        /// then the first selected row, and does nothing if neither exists.
        /// </summary>
        private void DoAmplifyAction(string name, string act , int row = -1)
        {
            if (row < 0)
            {
                if (dataGridView1.SelectedCells.Count > 0)
                    row = dataGridView1.SelectedCells[0].RowIndex;
                else if (dataGridView1.SelectedRows.Count > 0)
                    row = dataGridView1.SelectedRows[0].Index;
                if (row < 0) return;
            }
            // Row tags have the form 'rowId_mac', as built in UpdateCellsI. The first part finds
            // the owning client and the second is the device address.
            string[] parts = ((string)dataGridView1.Rows[row].Tag).Split(new char[] { '_' });
            HaloClient hc = G.mainwindow.FindClientByRowId(G.parsei(parts[0], 0));

            // If no client matches the id, the action is dropped without a message.
            if (hc == null) return;
            string macaddress = parts[1];

            // The address is filled in before prompting, so %AMPXMAC% inside a prompt title or
            // default already shows the real address.
            act = act.Replace("%AMPXMAC%", macaddress );

            act = StringPrompt(act);
            if (act == null) return;

            hc.DoAction(act);
        }


        /// <summary>
        /// Reads leading flags in a fixed order: $CONF$ or $NOCONF$, then '...', then '.!', and
        /// after confirmation '..'. Each flag is stripped before the next check, so flags are
        /// recognised only in this order.
        /// </summary>
        private void ConfirmClientAction(string act , string menu , int rowndx = -1)
        {
            bool confirm = false;
            if (act.StartsWith("$CONF$"))
            {
                confirm = true;
                act = act.Substring(6);
            }
            else if (act.StartsWith("$NOCONF$"))
            {
                confirm = false;
                act = act.Substring(8);
            }
            if (act.StartsWith("...")) // ask confirmation if 1, multiple quick if 2+
            {
                // '...' asks for confirmation only when several devices are selected. With one
                // device it runs at once, unless $CONF$ has already set confirm.
                if (SelectedCount > 1) confirm = true;
                act = act.Substring(3);
            }
            // '.!' refuses the action outright when more than one device is selected. It is tested
            // after '...' has been stripped.
            if (act.StartsWith(".!")) // individual as selected
            {
                if (SelectedCount > 1)
                {
                    Form1.MBShow("This action is not permitted on more than 1 Halo at a time.", menu, MessageBoxButtons.OK);
                    return;
                }
                act = act.Substring(2);
            }

            // Because of short-circuit evaluation, the Yes/No box appears only when confirm is
            // set. Its wording depends on SelectedCount.
            if (!confirm || Form1.MBShow(SelectedCount == 1 ? "Are you sure you want to affect the selected device?" : "Are you sure you want to affect all " + SelectedCount + " selected devices?", menu, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // '..' only warns: when other than exactly one device is selected, the user may
                // still proceed.
                if (act.StartsWith(".."))
                {
                    if (SelectedCount != 1 && Form1.MBShow("This action is usually used on 1 device at a time.\r\nProceed anyway ?", menu, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    act = act.Substring(2);
                }
                // DoAmplifyAction picks the row from the current selection. For context-menu
                // clicks, the Opening handler has already made the clicked row the selection.
                DoAmplifyAction(menu, act);
            }

        }


        /// <summary>
        /// Rebuilds the context menu and the Actions menu from the ampxacts section. With no lines,
        /// the Actions menu is hidden.
        /// </summary>
        private void LoadAllActions()
        {
            G.Log("AddCustActions");

            InitContextMenu();

            actionsToolStripMenuItem.DropDownItems.Clear();

            List<string> acts = G.ini.ReadLines("ampxacts");

            if (acts.Count == 0)
            {
                actionsToolStripMenuItem.Visible = false;
                return;
            }
            actionsToolStripMenuItem.Visible = true;

            // Local stack that shadows the parent_menu field, so building Actions leaves the View
            // menu's stack untouched. Index 0 is the Actions item.
            ToolStripMenuItem[] parent_menu = new ToolStripMenuItem[5];
            int parent_ndx = 0;
            parent_menu[0] = actionsToolStripMenuItem  ;

            foreach (string line in acts)
            {
                string act = line;
                // '!' marks lines shown only when Form1.permitsp is true. The prefix is removed
                // before the other checks, so it can combine with any of them.
                if (act.StartsWith("!"))
                {
                    if (!Form1.permitsp) continue;
                    act = act.Substring(1);
                }
                if (act.StartsWith("-"))
                {
                    parent_menu[parent_ndx].DropDown.Items.Add(new ToolStripSeparator());
                    continue;
                }
                // NOCLOSE keeps the current level's dropdown open when one of its items is
                // clicked, through DropDown_Closing.
                if (act.StartsWith("NOCLOSE"))
                {
                    parent_menu[parent_ndx].DropDown.Closing += new ToolStripDropDownClosingEventHandler(DropDown_Closing);
                    continue;
                }
                // '*text' opens a submenu under the current level and makes it current; submenus
                // two or more levels deep are drawn bold. A bare '*' goes up one level, or stays
                // at the top.
                if (act.StartsWith("*"))
                {
                    string submenu_txt = act.Substring(1);
                    if (submenu_txt == "")
                    {
                        if (parent_ndx > 0)
                            parent_ndx--;
                        else
                            parent_menu[parent_ndx = 0] = actionsToolStripMenuItem;
                        continue;
                    }
                    parent_menu[++parent_ndx] = new ToolStripMenuItem(submenu_txt);
                    if (parent_ndx > 1) parent_menu[parent_ndx].Font = new Font(parent_menu[parent_ndx].Font , FontStyle.Bold);
                    parent_menu[parent_ndx - 1].DropDownItems.Add(parent_menu[parent_ndx]);
                    continue;
                }
                // Split at the first '=' into label and action. The action is captured by the
                // click handler and also kept in Tag.
                string[] parts = act.Split("=".ToCharArray(), 2);

                ToolStripMenuItem tsmi = new ToolStripMenuItem(parts[0]);
                tsmi.Font = actionsToolStripMenuItem.Font;
                tsmi.Tag = parts[1];
                tsmi.Click += (object source, EventArgs ea) =>
                {
                    // The clicked item's Text becomes the caption of any confirmation box.
                    ConfirmClientAction(parts[1], ((ToolStripMenuItem)source).Text);
                };
                parent_menu[parent_ndx].DropDown.Items.Add(tsmi);
            }
        }

        /// <summary>
        /// Sets each direct View group's check state from its children. All checked gives a check
        /// mark and none checked clears it. A mix, or a group with no menu-item children, clears
        /// the mark and tints the background as a partial state. Deeper groups are not visited.
        /// </summary>
        void ColGroupUpdate()
        {
            foreach (object obj in viewToolStripMenuItem.DropDownItems)
            {
                ToolStripMenuItem tsmi = obj as ToolStripMenuItem;
                if (tsmi == null) continue;
                if (!tsmi.HasDropDownItems) continue;

                bool Checked = false;
                bool Unchecked = false;
                for (int i = 0; i < tsmi.DropDownItems.Count; i++)
                {
                    ToolStripMenuItem t = tsmi.DropDownItems[i] as ToolStripMenuItem;
                    if (t == null) continue;

                    if (t.Checked)
                        Checked = true;
                    else
                        Unchecked = true;
                }
                if (Checked && !Unchecked)
                {
                    tsmi.Checked = true;
                    tsmi.BackColor = Color.Transparent;
                }
                else if (Unchecked && !Checked)
                {
                    tsmi.Checked = false;
                    tsmi.BackColor = Color.Transparent;
                }
                else
                {
                    tsmi.Checked = false;
                    tsmi.BackColor = Color.FromArgb(0xCC ,0xCC, 0xFF);
                }
            }
        }

        /// <summary>
        /// Double-clicking a group toggles its items in the direction set by the first child. If
        /// that child is checked, every checked item is turned off; otherwise every unchecked item
        /// is turned on. Example: [on, off, on] ends all off; [off, on] ends all on.
        /// </summary>
        void ColGroupClick(object sender, EventArgs e)
        {
            G.Log("ColGroupClick " + sender + " " + e);

            ToolStripMenuItem tsmi = (ToolStripMenuItem)sender ;
            int sel = 0  ;
            for (int i = 0; i < tsmi.DropDownItems.Count ; i++)
            {
                try
                {
                    ToolStripMenuItem t = (ToolStripMenuItem)tsmi.DropDownItems[i];
                    if (t.Checked)
                    {
                        // sel 1 means turning on and 2 means turning off; once set, items already
                        // in the target state are skipped.
                        if (sel == 1) continue;
                        sel = 2;

                        t.Checked = false;
                        DeselectCol(t.Text);
                    }
                    else
                    {
                        if (sel == 2) continue;
                        sel = 1;
                        t.Checked = true;
                        SelectCol(t.Text);
                    }
                }
                catch(Exception ee)
                {
                    // Children that are not menu items, such as separators, fail the cast and are
                    // logged and skipped.
                    G.Log("ColGroupClick " + ee);
                }
            }
            ColGroupUpdate();
        }

        /// <summary>
        /// With the default reset, the View stack returns straight to the top level; only
        /// reset=false pops a single level.
        /// </summary>
        public void EndColSubmenu(bool reset=true)
        {
            if (reset || parent_menu_ndx <= 0)
            {
                parent_menu_ndx = 0;

                return;
            }
            parent_menu_ndx--;
        }

        /// <summary>
        /// Cancelling on ItemClicked keeps the dropdown open so several columns can be toggled in
        /// one visit. Other close reasons still close it.
        /// </summary>
        private void DropDown_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                e.Cancel = true;
        }

        /// <summary>
        /// Pushes a new View submenu under the current level and makes it current. Double-clicking
        /// it runs ColGroupClick.
        /// </summary>
        public void AddColSubmenu(string txt)
        {
            parent_menu[++parent_menu_ndx] = new ToolStripMenuItem(txt);
            parent_menu[parent_menu_ndx - 1].DropDownItems.Add(parent_menu[parent_menu_ndx]);

            parent_menu[parent_menu_ndx].DoubleClick += new EventHandler(ColGroupClick);
            parent_menu[parent_menu_ndx].DoubleClickEnabled = true;
            parent_menu[parent_menu_ndx].DropDown.Closing += new ToolStripDropDownClosingEventHandler(DropDown_Closing);
        }

        int parent_menu_ndx = 0;

        /// <summary>
        /// Rebuilds columns from the ampxcols section. Its lines are '*name' to open a submenu, '*'
        /// to return to the top, or 'title=contents=1', where an optional third field '1' shows the
        /// column at once. Each line is split at every '=', so contents cannot contain '='.
        /// </summary>
        public void LoadAllColumns()
        {
            AllColumns.Clear();
            CurColumns.Clear();

            dataGridView1.Columns.Clear();

            parent_menu_ndx = 0;
            parent_menu[parent_menu_ndx] = viewToolStripMenuItem;
            parent_menu[parent_menu_ndx].DropDown.Closing += new ToolStripDropDownClosingEventHandler(DropDown_Closing);

            List<string>  cols = G.ini.ReadLines("ampxcols");

            Dictionary<string ,bool > submenu_search = new Dictionary<string, bool >() ;   // holds submenu names to prevent duplication
            foreach (string line in cols)
            {
                if (line.StartsWith("*"))
                {
                    if (line == "*")
                        EndColSubmenu();
                    else
                    {
                        string tryname = line;
                        while (submenu_search.ContainsKey(tryname)) tryname += "-";
                        submenu_search.Add(tryname, true);

                        // Every '*' is removed from the submenu label, not just the leading one.
                        AddColSubmenu(line.Replace("*", ""));
                    }
                    continue;
                }

                string[] parts = line.Split(new char[] { '=' });

                bool selected = parts.Length > 2 && parts[2] == "1";
                
                // if duplicates, change name

                while (submenu_search.ContainsKey(parts[0])) parts[0] = parts[0] + "-";
                // Duplicate titles get '-' appended until unique, so a second 'Temp' becomes
                // 'Temp-'. Grid columns and menu items are both looked up by title.
                submenu_search.Add(parts[0], true);

                AAColumn col = new AAColumn(parts[0] , parts[1]);
                AllColumns.Add(col);

                ToolStripMenuItem tsmi = new ToolStripMenuItem(parts[0]);
                if (selected)
                {
                    tsmi.Checked = true;
                    CurColumns.Add(col);
                    // Appended at the end, so columns shown at start keep file order and match
                    // CurColumns index for index.
                    AddCol(parts[0], -2);
                }
                tsmi.Click += new EventHandler(Ismi_Click);
                parent_menu[parent_menu_ndx].DropDownItems.Add(tsmi);
            }
        }

        /// <summary>
        /// Position of a title in AllColumns, or -1; SelectCol uses it to keep file order.
        /// </summary>
        int AllIndex(string t)
        {
            for (int i = 0; i < AllColumns.Count; i++)
            {
                if (t.Equals(AllColumns[i].title))
                    return i ;
            }
            return -1;
        }

        /// <summary>
        /// Does nothing when a column with this header already exists. A position outside 0 to
        /// Count is replaced by the end.
        /// </summary>
        public void AddCol(string txt , int where=-2)      // where>=0 specifies precise position, otherwise at the end
        {
            if (FindCol(txt) >= 0) return;

            if (where < 0 || where > dataGridView1.Columns.Count) where = dataGridView1.Columns.Count;
            if (where >= 0)
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.Resizable = DataGridViewTriState.True;
                col.MinimumWidth = 10;
                col.ReadOnly = true;
                col.HeaderText = col.Name = txt;
                dataGridView1.Columns.Insert(where  , col);
            }
            else
            {
                dataGridView1.Columns.Add(txt, txt);
                DataGridViewColumn col = dataGridView1.Columns[dataGridView1.Columns.Count - 1];
                col.MinimumWidth = 10;
                col.ReadOnly = true;
                col.HeaderText = col.Name = txt;
            }
        }

        /// <summary>
        /// Matches on HeaderText, which AddCol and SelectCol set equal to Name.
        /// </summary>
        public int FindCol(string txt)
        {
            for (int i = 0; i < dataGridView1.Columns.Count; i++)
            {
                if (dataGridView1.Columns[i].HeaderText == txt)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Removes the grid column at the same index as the title's place in CurColumns, which
        /// relies on the two staying aligned. Unknown titles are ignored.
        /// </summary>
        public void DeselectCol(string title)
        {
            int i = 0;
            foreach (AAColumn colx in CurColumns)
            {
                if (colx.title == title)
                {
                    CurColumns.RemoveAt(i);
                    dataGridView1.Columns.RemoveAt(i);
                    return;
                }
                i++;
            }
        }
        
        /// <summary>
        /// Inserts so CurColumns stays in AllColumns order. Example: with A,B,C,D defined and A,D
        /// shown, selecting C (index 2) stops at D (index 3) and inserts at 1, giving A,C,D. The
        /// grid column goes to the same index.
        /// </summary>
        public void SelectCol(string title)     // need to find actual posn to put in
        {
            foreach (AAColumn colx in CurColumns)
            {
                if (colx.title == title)
                    return ;
            }
            int i;
            for (i = 0;  i<AllColumns.Count; i++)
            {
                AAColumn colx = AllColumns[i];
                if (colx.title == title)
                {
                    int j;
                    for (j = 0 ; j < CurColumns.Count; j++)
                    {
                        if (AllIndex(CurColumns[j].title) >= i) break ;
                    }
                    CurColumns.Insert(j, colx);
                    DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();

                    col.Resizable = DataGridViewTriState.True;
                    col.MinimumWidth = 10;
                    col.ReadOnly = true;
                    col.HeaderText = col.Name = title;
                    // Existing rows get an empty cell in the new column; the next UpdateCells
                    // fills it.
                    dataGridView1.Columns.Insert(j, col);
                    return;
                }
            }
        }

        /// <summary>
        /// Toggles the check mark itself, mirrors the new state in the column lists, then refreshes
        /// the group states.
        /// </summary>
        private void Ismi_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsmi = (ToolStripMenuItem)sender;
            tsmi.Checked = !tsmi.Checked;
            if (tsmi.Checked)
                SelectCol(tsmi.Text);
            else
                DeselectCol(tsmi.Text);

            ColGroupUpdate();
        }

        /// <summary>
        /// Returns the row tagged with rowkey, appending an empty tagged row when none exists, so
        /// callers always get a row.
        /// </summary>
        DataGridViewRow FindRow(string rowkey)
        {
            int i;
            DataGridViewRowCollection rows = dataGridView1.Rows ;

            for (i = 0; i < rows.Count; i++)
            {
                if (rowkey == (string)rows[i].Tag)
                    return (rows[i]);
            }
            i = rows.Count;
            // One empty value for each grid column.
            string[] rr = new string[dataGridView1.ColumnCount];
            dataGridView1.Rows.Add(rr);
            rows[i].Tag = rowkey;
            return (rows[i]);
        }

        /// <summary>
        /// Evaluates a column expression for one device, recursing through nested prefixes. DEVMAC
        /// is first replaced with the device address throughout the text.
        /// </summary>
        string GetValu(string str, dynamic dev, HaloClient hc , string amac )
        {
            str = str.Replace("DEVMAC", amac );
            if (str.StartsWith("<FMT>,"))
            {
                // '<FMT>,format,Xexpr,...' is split at every comma, so neither the format nor any
                // expression can contain one. Each argument's first letter picks its type ('I'
                // gives an integer from G.parsei, anything else the string), and the rest is
                // evaluated recursively.
                string[] parts = str.Split(new char[] { ',' });

                List<object> fmtArgs = new List<object>();
                for (int i = 2; i < parts.Length; i++)
                {
                    string s = GetValu(parts[i].Substring(1), dev, hc,	amac
                    );
                    string typ = parts[i].Substring(0, 1);
                    if (typ == "I")
                        fmtArgs.Add(G.parsei(s));
                    else
                        fmtArgs.Add(s);
                }
                return (string.Format(parts[1],fmtArgs.ToArray()));
            }
            if (str.StartsWith("<TS3>"))
            {
                str = str.Substring(5);
                // Three zeros are appended to the evaluated text before conversion; <TS4> below
                // converts without them.
                return ( AColumn.toTimeString2(GetValu(str, dev, hc,	amac) + "000" ) ) ;
            }
            // Seconds become 'hh:mm:ss', with a day count at 86400 or more, so 90061 gives '1d
            // 01:01:01'. Empty stays empty, 0 shows '--' and -1 shows '---'.
            if (str.StartsWith("<ELASEC>"))
            {
                str = str.Substring(8);
                string instr = GetValu(str, dev, hc, amac);
                if (instr == "") return "";
                int s = G.parsei(instr);
                if (s == 0) return "--";
                if (s == -1) return "---";
                string elapsed = string.Format("{0:00}:{1:00}:{2:00}", s / 3600 % 24, s / 60 % 60, s % 60);
                if (s >= 86400)
                    elapsed = (s / 86400).ToString() + "d " + elapsed;
                return (elapsed);
            }
            if (str.StartsWith("<TS4>"))
            {
                str = str.Substring(5);
                return (AColumn.toTimeString2(GetValu(str, dev, hc,	amac)));
            }
            // When expr itself is non-empty, reads expr.0 to expr.6. Each non-empty value n,
            // expected to be 0 to 6, adds the two-letter day at offset 2n followed by a space; 2
            // gives 'We'.
            if( str.StartsWith("<DOW>"))
            {
                str = str.Substring(5);
                string ret = "" ;
                if (GetValu(str, dev, hc, amac) != "")
                {
                    for (int i = 0; i < 7; i++)
                    {
                        string s;
                        if ((s = GetValu(str + "." + i, dev, hc, amac)) != "")
                        {
                            ret += "MoTuWeThFrSaSu".Substring(2 * G.parsei(s), 2) + " ";
                        }
                    }
                }
                return ret;
            }
            // 'DEV.key' reads key from the device object, ignoring any segments after the second.
            // 'DATA...' is rewritten to start with latest.ampx_<mac>.data before hc.find, and any
            // other path goes to hc.find unchanged.
            string[] parts1 = str.Split(new char[] { '.' });
            if (parts1[0] == "DEV")
                return (dev[parts1[1]]);
            if (parts1[0] == "DATA")
                return (hc.find(str.Replace("DATA" , "latest.ampx_" + amac + ".data")));
            return (hc.find(str));
        }

        /// <summary>
        /// Refreshes the grid from every selected client in the main grid. The flags array covers
        /// only rows that exist at the start, so rows FindRow adds now fall beyond it and are kept.
        /// </summary>
        void UpdateCellsI()
        {
            bool[] updaterows = new bool[dataGridView1.RowCount];

            foreach (DataGridViewRow grdo in G.grid.grd.Rows)
            {
                HaloClient g = G.mainwindow.FindClientByRow(grdo);

                // Unselected clients contribute nothing, so their existing rows are removed at the
                // end.
                if (!g.Selected) continue;

                // This local shadows the static instance field. It holds the client's device data
                // and must contain a 'devices' list.
                dynamic ampx = g.Ampx;
                if (ampx == null || !ampx.ContainsKey("devices")) continue;

                foreach (dynamic dev in ampx["devices"])
                {
                    string amac = (string)dev["mac"];

                    // The key 'RowId_mac' is the same tag DoAmplifyAction splits to find the
                    // client and device.
                    DataGridViewRow myRow = FindRow(g.RowId.ToString() + "_" + amac);

                    if (myRow.Index < updaterows.Length)
                        updaterows[myRow.Index] = true;

                    int myCellNdx = -1;
                    // Cell index follows CurColumns order, which matches the grid's column order.
                    foreach (AAColumn colx in CurColumns)
                    {
                        myCellNdx ++;

                        DataGridViewCell myGridCell = myRow.Cells[myCellNdx];

                        myGridCell.Value = GetValu(colx.contents, dev, g , amac );
                    }
                }
            }

            // delete any rows that came from disconnected clients but were not removed at the time.

            for (int i = updaterows.Length ; --i >= 0 ; )
            {
                // Walks backwards so removing a row does not shift the indices still to be
                // checked. Any row not refreshed above is dropped.
                if (!updaterows[i])
                    dataGridView1.Rows.RemoveAt(i);
            }
        }

        /// <summary>
        /// Public entry point; does nothing while the window is hidden or has no columns.
        /// </summary>
        public static void UpdateCells()
        {
            if (!isVisible())
                return;
            if (ampx.dataGridView1.ColumnCount == 0)
                return;
            ampx.UpdateCellsI();
        }

        /// <summary>
        /// One configurable column: title is the header and menu text, and contents is the
        /// expression GetValu evaluates.
        /// </summary>
        public class AAColumn
        {
            public string title;
            public string contents;

            public AAColumn(string t , string c)
            {
                title = t;
                contents = c;
            }
        }

        /// <summary>
        /// Static, so they outlive a closed window; LoadAllColumns clears both at the start.
        /// </summary>
        public static List<AAColumn> AllColumns = new List<AAColumn>();
        public static List<AAColumn> CurColumns = new List<AAColumn>();

        /// <summary>
        /// Restores the saved position, then saves it back at once; the null sender leaves ampx
        /// set.
        /// </summary>
        private void Amplify_Load(object sender, EventArgs e)
        {
            Form1.PositionWindow(this, "aw");
            Amplify_FormClosing(null, null);
        }

        /// <summary>
        /// Writes the window bounds to the opts section. Only the form's own closing event, whose
        /// sender is the form, clears ampx, so ShowAmpx builds a new window next time.
        /// </summary>
        public void Amplify_FormClosing(object sender, FormClosingEventArgs e)
        {
            G.ini.WriteStr("opts", "awtop", "" + this.Top);
            G.ini.WriteStr("opts", "awleft", "" + this.Left);
            G.ini.WriteStr("opts", "awwidth", "" + this.Width);
            G.ini.WriteStr("opts", "awheight", "" + this.Height);

            if (sender == this)
                ampx = null;
        }
    }

}
