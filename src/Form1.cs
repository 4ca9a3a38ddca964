/*
 * Runs the main device-grid window. A 250 ms timer (UpdateGrid) copies the row checkboxes into
 * each HaloClient's Selected flag and refreshes the visible cells. The same tick advances any
 * custom-button sequence and LED sequence file, then restarts a background pass that polls every
 * device. Menus, row-menu entries, buttons and checks are built from G.ini sections. Each action
 * string passes through ConfirmClientAction, DoClientAction and _DoClientAction, which replace
 * %...% markers with user answers before calling DoAction on each target. PollCustButsBusy,
 * FindingBoxes and ActiveCustButDelay are shared gates that hold the sequencer back. Saved device
 * and user lists pass through ObFus and UnobFus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Zeroconf;

namespace HaloBatch
	{
	public class Form1 : Form
		{
		/// <summary>
		/// Created by the first DoPollDevices call and reused afterwards; its DoWork handler,
		/// PollDevices, runs off the UI thread.
		/// </summary>
		BackgroundWorker backgroundWorker1;
		private int ColorEachColor;
		/// <summary>
		/// Counts failed checks during one CheckValidations run; the closing dialog reports errors
		/// whenever it is above zero.
		/// </summary>
		private int CheckErrors;
		/// <summary>
		/// Tokens still to be read by Expr1 and Expr2; tokens are removed from the front as they
		/// are consumed, so whatever follows a condition stays at index 0.
		/// </summary>
		private List<string> Expr;
		/// <summary>
		/// Device whose values Expr1 looks up; it is set only while Expr3 runs.
		/// </summary>
		private HaloClient Exprha;
		/// <summary>
		/// Rebuilt by CountVals as space-separated mymac lists. They hold the selected devices with
		/// no value for the key, those with a value, those whose value was already seen on an
		/// earlier device, and the first device of each distinct value.
		/// </summary>
		private string NullList;
		private string NotNullList;
		private string SameList;
		private string DifList;
		/// <summary>
		/// Maps each distinct value found by CountVals to the space-joined mymac values of the
		/// devices holding it.
		/// </summary>
		Dictionary<string, string> ValDict;
		/// <summary>
		/// Lines of the "valid" section; CheckValidations reads each one as a '/'-separated check.
		/// </summary>
		List<string> validations;
		private System.Windows.Forms.Timer poll;
		private long lasttime = 0;
		/// <summary>
		/// Recounted on every UpdateGrid tick from the Sel column; SelectedTypes, SelectType and
		/// SelectHalosWithErrMsg also overwrite SelectedCount between ticks.
		/// </summary>
		private int SelectedCount;
		private int UnSelectedCount;

		/// <summary>
		/// UpdateGrid compares these texts exactly with HaloClient.ErrMsg and shows the matching
		/// setup menu item while any device reports one; SelectHalosWithErrMsg uses the same
		/// comparison.
		/// </summary>
		public const string ChangePassword_msg = "Change password::COLOR:ROW:RoyalBlue";
		public const string NeedsFirstTime_msg = "Requires first-time setup::COLOR:ROW:RoyalBlue";
		public const string NeedsUpgradeConfig_msg = "Requires upgrade options::COLOR:ROW:DodgerBlue";
		public const string NeedsEulaInfo_msg = "Requires EULA information::COLOR:ROW:CornflowerBlue";
		public const string NeedsH4FirstTime_msg = "HALO-4 First-Time Setup::COLOR:ROW:RoyalBlue";
		/// <summary>
		/// Indexes of one extra column and one extra row that are refreshed on each tick even when
		/// off screen, so hidden cells still update over time.
		/// </summary>
		private int extra_col;
		private int extra_row;
		/// <summary>
		/// Filled by uploadPackage from the EULA popup with the package file name appended as the
		/// last field; reset to null before every upload.
		/// </summary>
		public static string[] EulaData;
		public static string PresetChoice;
		/// <summary>
		/// Open CSV read one line per due tick by PollLEDSeqFile; null when no LED show is running.
		/// </summary>
		private StreamReader LEDSeqFile;
		/// <summary>
		/// Time on the G.NOW scale at which the next LED line is due; each line adds its own delay
		/// to it.
		/// </summary>
		private long LEDSeqDelay;
		/// <summary>
		/// Default for whether ConfirmClientAction asks before running an action; $CONF$ and
		/// $NOCONF$ override it for a single action.
		/// </summary>
		private bool ConfirmAll;
		public bool ForceTrue;
		/// <summary>
		/// A static initializer, so this G.trace call runs once, when Form1's statics are first
		/// touched and before the constructor.
		/// </summary>
		private static bool reallystart = G.trace("Form1 create");
		/// <summary>
		/// Copy of G.halos made by DoPollDevices, so the worker walks a list that the UI thread
		/// does not change during a pass.
		/// </summary>
		public static List<HaloClient> PollList = new List<HaloClient>();
		/// <summary>
		/// Captured when Form1's statics initialize; MBShow compares the current thread with it to
		/// decide whether it must go through Invoke.
		/// </summary>
		public static Thread uithread = Thread.CurrentThread;
		/// <summary>
		/// When non-null, PickSaveFile returns this instead of showing a dialog, and an empty
		/// string counts as a cancelled pick. PollCustButs sets it from the "=file" part of a step,
		/// and UploadPackage:file actions set it too.
		/// </summary>
		public static string PollCustButsName = null;
		/// <summary>
		/// Raised with Interlocked while DoClientAction sends an action or SetToPCClock runs;
		/// PollCustButs does nothing while it is above zero.
		/// </summary>
		public static int PollCustButsBusy = 0;
		/// <summary>
		/// G.NOW value before which PollCustButs will not take the next step; SECS: and
		/// IPV6SCANCOUNT steps set it.
		/// </summary>
		public static long ActiveCustButDelay = 0;
		/// <summary>
		/// Device count recorded by a GETCOUNT step and later compared by IPV6SCANCOUNT.
		/// </summary>
		public static int HaloCount = 0;
		/// <summary>
		/// Number of ticks PollCustButs still skips; it is decremented once per tick.
		/// </summary>
		public static int PollCustButsSkip = 0;
		/// <summary>
		/// Re-entry guard for PollCustButs. A step's PerformClick can open a modal dialog whose
		/// message loop fires the timer again, and this flag makes that nested call return at once.
		/// </summary>
		public static bool InsidePollCustButs = false;
		/// <summary>
		/// Marker strings that ObFus wraps around every input and UnobFus requires when decoding;
		/// changing either makes all existing saved data decode to an empty string.
		/// </summary>
		private static string obfuxpre = "12ksksdji3993093";
		private static string obfuxsuf = "81s933";
		/// <summary>
		/// Prefix added to the Device Name prompt caption; the setup flows set it and reset it to
		/// empty afterwards.
		/// </summary>
		public static string DlgPrefix = "";
		/// <summary>
		/// Field separator inside the encoded device and user entries written by the save handlers
		/// and split again by LoadDevices and LoadUsers.
		/// </summary>
		public char delim = 'à';
		/// <summary>
		/// Last RowId handed out. FindGridRow pre-increments it, so the first device gets 2 and 0
		/// can mean unassigned.
		/// </summary>
		private int HaloClientRowIds = 1;
		/// <summary>
		/// Starts a polling pass only when the previous one has finished, so at most one pass runs
		/// at a time. The device list is copied into PollList first, so the worker never walks
		/// G.halos while the UI thread edits it.
		/// </summary>
		private void DoPollDevices()
			{
			if(backgroundWorker1 == null)
				{
				backgroundWorker1 = new BackgroundWorker();
				backgroundWorker1.DoWork += new DoWorkEventHandler(PollDevices);
				backgroundWorker1.RunWorkerAsync();
				}
			if(!backgroundWorker1.IsBusy)
				{
				PollList.Clear();
				foreach (HaloClient ha in G.halos)
					{
					PollList.Add(ha);
					}
				backgroundWorker1.RunWorkerAsync();
				}
			}
		/// <summary>
		/// Polling interval in ms, from opts/refresh given in seconds (default 2, so 2000 ms); it
		/// is read once, when the form is constructed.
		/// </summary>
		int polltime = G.ini.ReadInt("opts", "refresh", 2) * 1000;
		/// <summary>
		/// Runs on the worker thread. Every PollList device gets GetState(polltime), then
		/// CompareHalos.Compare runs once over the results. Any exception ends the pass silently,
		/// and a later tick starts a new one.
		/// </summary>
		private void PollDevices(object sender, DoWorkEventArgs e)
			{
			G.NOW();
			// A zero or negative setting falls back to 4000 ms; for example refresh=0 gives 0 and
			// the pass uses 4000.
			if (polltime <= 0)
				polltime = 4000;
			try
				{
				foreach (HaloClient ha in PollList)
					{
					ha.GetState(polltime);
					}
				CompareHalos.Compare();
				}
			catch (Exception ee)
				{
				}
			}
		/// <summary>
		/// Forces a colour from the palette on each selected device, in G.halos order, for 10
		/// seconds, so that neighbouring devices show different colours.
		/// </summary>
		async private void ColorEach()
			{
			int[] colors = {
				0xFF0000, // red
				0x00FF00, // green
				0x0000FF, // blue
				0xFFFF00, // yellow
				0x00FFFF, // cyan
				0xFF00FF, // magenta
				0xFF8000, // orange
				0x00FF88, 0x8800FF, 0x88FF00, 0x0088FF, 0xFF0088, 0xFF8888, 0x88FF88, 0x8888FF, 0xFF88FF, 0xFFFF88, 0x88FFFF,
				0xFF4400, 0x00FF44, 0x4400FF, 0x44FF00, 0x0044FF, 0xFF0044, 0xFF4444, 0x44FF44, 0x4444FF, 0xFF44FF, 0xFFFF44,
				0x44FFFF, 0x8844FF, 0xFF8844, 0x44FF88, 0x88FF44, 0xFF4488, 0x4488FF, 0xFFCC00, 0x00FFCC, 0xCC00FF, 0xCCFF00,
				0x00CCFF, 0xFF00CC, 0xFFCCCC, 0xCCFFCC, 0xCCCCFF, 0xFFCCFF, 0xFFFFCC, 0xCCFFFF, 0xCC44FF, 0xFFCC44, 0x44FFCC,
				0xCCFF44, 0xFF44CC, 0x44CCFF, 0xCC88FF, 0xFFCC88, 0x88FFCC, 0xCCFF88, 0xFF88CC, 0x88CCFF,
				};
			int clr = ColorEachColor;
			try
				{
				int ColorEachTime = G.ini.ReadInt("opts", "ColorEachTime", 20);
				foreach (HaloClient ha in G.halos)
					{
					if (!ha.Selected)
						continue;
					// Wraps back to the first palette entry when more devices are selected than
					// there are colours.
					if (clr >= colors.Length)
						clr = 0;
					// Each PUT is awaited before the next device is sent, so colours go out one
					// device at a time; any exception stops the remaining devices without a
					// message.
					await ha.Fetch(1, "/api/config/gstate/force/", HttpMethod.Put, null,
						"{\"ledclr\":" + colors[clr++] + ",\"secs\":10}");
					}
				}
			catch (Exception ee)
				{
				}
			}
		/// <summary>
		/// Waits about ms milliseconds on the calling thread while pumping UI messages every 200
		/// ms, so the window keeps repainting. The wait rounds up to whole 200 ms steps:
		/// UISleep(10) sleeps 200 ms and UISleep(1000) sleeps five steps.
		/// </summary>
		private void UISleep(int ms)
			{
			while(ms > 0)
				{
				System.Threading.Thread.Sleep(200);
				Application.DoEvents();
				ms -= 200;
				}
			}
		/// <summary>
		/// Groups the selected devices into boxes by light. All LEDs are first forced to ledclr 0,
		/// and devices reading above boxthresh lux are rejected. Each round then lights one
		/// unplaced device, waits boxdelay ms, and every unplaced device that now reads above the
		/// threshold joins that box with the next slot number. FindingBoxes counts the dark devices
		/// still to place and shows in the title; while it is 0 or more PollCustButs waits, until
		/// it returns to -1 at the end.
		/// </summary>
		async private void FindBoxes()
			{
			try
				{
				FindingBoxes = 0;
				int Threshold = G.ini.ReadInt("opts", "boxthresh", 10);
				int maxperbox = G.ini.ReadInt("opts", "boxmax", 6);
				int row = 0;
				foreach (HaloClient ha in G.halos)
					{
					if (!ha.Selected)
						continue;
					// Clears any earlier result: BoxNumber 0 means still to place and -1 means
					// rejected, and HaloNum numbers the selected devices from 1 in G.halos order.
					ha.BoxNumber = 0;
					ha.HaloNum = ++row;
					ha.BoxSlot = 0 ;
					// Forces ledclr 0 with secs 0 on the device before its baseline lux reading.
					await ha.Fetch(1, "/api/config/gstate/force/", HttpMethod.Put, null,
						"{\"ledclr\":" + 0 + ",\"secs\":" + 0 + "}");
					string lux = await ha.Fetch(1, "/api/config/gstate/latest/luxsensor/data/displux", HttpMethod.Get);
					double iux = G.parsed(lux);
					// Too bright at the baseline, so the device is marked -1, later rounds skip
					// it, and any running button sequence ends.
					if (iux > Threshold)
						{
						ha.BoxNumber = -1;
						MBShow(ha.mymac + " is not dark enough: " + lux);
						ActiveCustButEnd();
						}
					else
						FindingBoxes++;
					G.Log("BOX init " + ha.mymac + " #" + ha.HaloNum + " lux:" + iux + " box:" + ha.BoxNumber);
					System.Threading.Thread.Sleep(10);
					}
				//
				// loop for each group of boxes
				int boxcnt1 = 1000;
				int boxcnt2 = 1000;
				int BoxNum = 1;
				// Each round lights the first selected device still at BoxNumber 0, and the loop
				// ends when none is left; the lit device is always assigned, so every round
				// shrinks that set.
				while (true)
					{
					HaloClient Lit = null;
					foreach (HaloClient ha in G.halos)
						{
						if (!ha.Selected)
							continue;
						if (ha.BoxNumber == 0)
							{
							ha.BoxNumber = BoxNum;
							Lit = ha;
							await ha.Fetch(1, "/api/config/gstate/force/", HttpMethod.Put, null,
								"{\"ledclr\":" + 33554431 + ",\"secs\":" + 100 + "}");
							G.Log("BOX led  " + ha.mymac + " #" + ha.HaloNum + " box:" + ha.BoxNumber);
							break;
							}
						}
					// if none are lit, then done
					if (Lit == null)
						break;
					// wait for a configurable time
					System.Threading.Thread.Sleep(G.ini.ReadInt("opts", "boxdelay", 8000));
					// Counts the devices that see the lit LED in this round; the lit device itself
					// is expected to be one of them and takes a slot.
					int TestSlot = 0;
					foreach (HaloClient ha in G.halos)
						{
						if (!ha.Selected)
							continue;
						// Only unplaced devices and members of the current box are read; rejected
						// devices (-1) and devices in earlier boxes are skipped.
						if(ha.BoxNumber==0 || ha.BoxNumber == BoxNum)
							{
							Thread.Sleep(10);
							string ans = await ha.Fetch(1, "/api/config/gstate/latest/luxsensor/data/displux", HttpMethod.Get);
							double iux = G.parsed(ans);
							if (iux > Threshold)
								{
								ha.BoxNumber = BoxNum;
								FindingBoxes--;
								ha.BoxSlot = ++TestSlot;
								G.Log("BOX slot " + ha.mymac + " #" + ha.HaloNum + " lux:" + iux + " box:" + ha.BoxNumber + " slot:" + ha.BoxSlot);
								// More devices than boxmax (default 6) saw the light, so the box
								// is reported as overfull.
								if (TestSlot > maxperbox)
									{
									ActiveCustButEnd();
									MBShow(ha.mymac + " is among too many for 1 box " + BoxNum + " slot:" + TestSlot);
									}
								
								}
							else
								{
								// The lit device did not see its own LED.
								if (ha.BoxNumber == BoxNum)
									{
									G.Log("BOX bad  " + ha.mymac + " #" + ha.HaloNum + " lux:" + iux);
									ActiveCustButEnd();
									MBShow(ha.mymac + " does not see own LED in box " + BoxNum + " lux:" + iux);
									}
								else
									G.Log("BOX ---- " + ha.mymac + " #" + ha.HaloNum + " lux:" + iux);
								}
							}
						}
					// boxcnt1 takes the round's count when that count is no larger than boxcnt1's
					// current value, and boxcnt2 keeps boxcnt1's previous value. For example, with
					// boxmax 6, counts 6, 5, 3 leave boxcnt1=3 and boxcnt2=5, both below 6, so the
					// final check reports; counts 6, 6, 4 leave 4 and 6, and 6 is not below 6.
					if (TestSlot <= boxcnt1)
						{
						boxcnt2 = boxcnt1;
						boxcnt1 = TestSlot;
						}
					// Forces ledclr 0 on the lit device before the next round lights another one.
					await Lit.Fetch(1, "/api/config/gstate/force/", HttpMethod.Put, null,
						"{\"ledclr\":" + 0 + ",\"secs\":" + 0 + "}");
					Lit = null;
					BoxNum++;
					}
				System.Threading.Thread.Sleep(G.ini.ReadInt("opts", "boxend", 3000));
				if (boxcnt1 < maxperbox && boxcnt2 < maxperbox)
					{
					ActiveCustButEnd();
					MBShow("Too many boxes have < " + maxperbox + " Halos");
					}
				}
			catch (Exception ee)
				{
				// Any exception, a failed fetch included, stops the search, ends a running
				// sequence and shows a message.
				ActiveCustButEnd();
				MBShow("Find Boxes aborted (exception)");
				}
			// -1 releases PollCustButs and removes the Finding Boxes part of the title.
			FindingBoxes = -1;
			}
		/// <summary>
		/// Consumes the front token only when it equals str. With an empty token list Expr[0]
		/// throws, so every condition must be followed by at least one more token.
		/// </summary>
		private bool ExprEq(String str)
			{
			if (Expr[0] != str)
				return false;
			Expr.RemoveAt(0);
			return true;
			}
		/// <summary>
		/// Parses one operand: unary minus; '!' (1 when the operand is 0, else 0); a parenthesised
		/// Expr2; or a key looked up on Exprha with find. A value that starts with '{' counts as 1,
		/// and any other value is passed to G.parsei.
		/// </summary>
		private int Expr1()
			{
			if (ExprEq("-"))
				return -Expr1();
			if (ExprEq("!"))
				{
				if (Expr1() != 0)
					return 0;
				else
					return 1;
				}
			if (ExprEq("("))
				{
				int fg = Expr2();
				ExprEq(")");
				return fg;
				}
			string ans = Exprha.find(Expr[0], null, null);
			Expr.RemoveAt(0);
			if (ans.StartsWith("{"))
				return 1;
			return G.parsei(ans);
			}
		/// <summary>
		/// Combines operands with || and &amp;&amp; strictly from left to right with equal
		/// precedence, so "a || b &amp;&amp; c" means (a || b) &amp;&amp; c; results are 0 or 1. It
		/// stops at the first token that is neither operator and leaves that token in Expr.
		/// </summary>
		private int Expr2()
			{
			int left = Expr1();
			for (; ; )
				{
				if (ExprEq("||"))
					{
					left = left != 0 || Expr1() != 0 ? 1 : 0;
					continue;
					}
				if (ExprEq("&&"))
					{
					left = left != 0 && Expr1() != 0 ? 1 : 0;
					continue;
					}
				break;
				}
			return left;
			}
		/// <summary>
		/// Evaluates a space-split condition against ha and leaves Expr holding what follows the
		/// condition, which CheckRange reads as the key to check. For example, the tokens "config.a
		/// &amp;&amp; config.b temp" evaluate config.a &amp;&amp; config.b and leave "temp".
		/// </summary>
		private int Expr3(string[] stra, HaloClient ha)
			{
			Expr = new List<string>(stra);
			Exprha = ha;
			int result = Expr2();
			Exprha = null;
			return result;
			}
		/// <summary>
		/// Reads each selected device's value for key and rebuilds all four lists and ValDict from
		/// scratch, returning the number of selected devices. For example, values A, A, B on
		/// devices m1, m2, m3 give DifList "m1 m3 ", SameList "m2 " and ValDict {A: "m1 m2 ", B:
		/// "m3 "}.
		/// </summary>
		private int CountVals(string key)
			{
			NullList = "";
			NotNullList = "";
			SameList = "";
			DifList = "";
			int cnt = 0;
			ValDict = new Dictionary<string, string>();
			foreach (HaloClient ha in G.halos)
				{
				if (!ha.Selected)
					continue;
				cnt++;
				string aa = ha.find(key, null, null);
				if (string.IsNullOrEmpty(aa))
					NullList += ha.mymac + " ";
				else
					{
					NotNullList += ha.mymac + " "; ;
					string cur = null;
					if (ValDict.TryGetValue(aa, out cur))
						{
						ValDict[aa] = cur + ha.mymac + " ";
						SameList += ha.mymac + " ";
						}
					else
						{
						ValDict[aa] = ha.mymac + " ";
						DifList += ha.mymac + " ";
						}
					}
				}
			return cnt;
			}
		public static double ConvertToDouble(string str, out bool ok)
			{
			try
				{
				ok = true;
				return Convert.ToDouble(str);
				}
			catch (Exception ee)
				{
				ok = false;
				return 0;
				}
		}
		/// <summary>
		/// Flags each selected device whose value for key is not a number within low..high
		/// inclusive. A key containing spaces is a condition followed by the key (see Expr3), and
		/// devices whose condition gives 0 are skipped. Empty values fail the test unless
		/// ignorenull skips them. For example, with range 0..50 and values 20, 70 and an empty
		/// value, the second and third devices are listed.
		/// </summary>
		private bool CheckRange(string key, string low, string hi, string message, bool ignorenull = false)
			{
			string err = "";
			double lo = Convert.ToDouble(low);
			double high = Convert.ToDouble(hi);
			int nullCount = 0;
			int found = 0;
			foreach (HaloClient ha in G.halos)
				{
				if (!ha.Selected)
					continue;
				string[] expa = key.Split(' ');
				if(expa.Length>1)
					{
					if (Expr3(expa, ha) == 0)
						continue;
					}
				string aa = ha.find(expa.Length > 1 ? Expr[0] : key, null, null);
				if (string.IsNullOrWhiteSpace(aa))
					{
					if (ignorenull)
						continue;
					nullCount++;
					}
				else
					found++;
				bool ok;
				double vv = ConvertToDouble(aa, out ok);
				if (!ok || vv < lo || vv > high)
					err += ha.mymac + " ";
				}
			// The report appears only when at least one device had a value, so a selection where
			// every value is empty passes silently. The method returns true only when the user
			// presses Cancel, which stops CheckValidations.
			if (err.Length > 0 && found>0 )
				{
				CheckErrors++;
				return MBShow(err + "\r\n" + message, "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel;
				}
			return false;
			}
		/// <summary>
		/// Averages the parseable values of the selected devices that have a non-empty value, then
		/// flags every selected device whose value is not a number or lies more than margin from
		/// that mean. cnt counts every non-empty value, parseable or not. For example, values 10,
		/// 12 and 14 give a mean of 12: margin 1 flags 10 and 14, margin 2 flags none.
		/// </summary>
		private bool CheckNear(string key, string margin, string message)
			{
			string err = "";
			double marginv = Convert.ToDouble(margin);
			int cnt = 0;
			double tot = 0;
			foreach (HaloClient ha in G.halos)
				{
				if (!ha.Selected)
					continue;
				string aa = ha.find(key, null, null);
				if (!string.IsNullOrEmpty(aa))
					{
					bool ok;
					double xx = ConvertToDouble(aa, out ok);
					if(ok)
						tot += xx;
					cnt++;
					}
				}
			double mx = tot / cnt;
			foreach (HaloClient ha in G.halos)
				{
				if (!ha.Selected)
					continue;
				bool ok;
				double xx = ConvertToDouble(ha.find(key, null, null),out ok);
				if (!ok || Math.Abs(xx-mx)>marginv)
					err += ha.mymac + " ";
				}
			if (err.Length > 0)
				{
				CheckErrors++;
				return MBShow(err + "\r\n" + message, "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel;
				}
			return false;
			}
		/// <summary>
		/// Flags the selected devices that do have a value for key; true means the user pressed
		/// Cancel.
		/// </summary>
		private bool CheckNull(string key, string message)
			{
			string err = "";
			foreach (HaloClient ha in G.halos)
				{
				if (!ha.Selected)
					continue;
				if (!String.IsNullOrEmpty(ha.find(key,null,null)))
					err += ha.mymac + " ";
				}
			if (err.Length > 0)
				{
				CheckErrors++;
				return MBShow(err + "\r\n" + message, "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel;
				}
			return false;
			}
		/// <summary>
		/// Removes every existing CHECK item, restarting the foreach after each removal because
		/// changing Items would break the enumeration. It then adds a single CHECK button only when
		/// the "valid" section has lines.
		/// </summary>
		private void LoadValidations()
			{  
			for (; ; )
				{
				bool removed = false;
				foreach (ToolStripMenuItem item in menuStrip1.Items)
					{
					if (item.Text.Equals("CHECK"))
						{
						menuStrip1.Items.Remove(item);
						removed = true;
						break;
						}
					}
				if (removed)
					continue;
				break;
				}
			validations = G.ini.ReadLines("valid", false);
			if(validations.Count>0)
				{
				var it = new ToolStripMenuItem();
				it.BackColor = Color.FromArgb(255, 128, 128);
				it.ForeColor = Color.FromArgb(255, 255, 255);
				it.Margin = new Padding(5, 0, 5, 0);
				it.Text = "CHECK";
				it.Click += new EventHandler(CheckValidations);
				menuStrip1.Items.Add(it);
				}
			}
		/// <summary>
		/// Runs each "valid" line, in the form kind/key/..., over the selected devices and counts
		/// failures in CheckErrors. Any failure dialog offers Cancel, which stops the whole run
		/// before the summary. Unknown kinds do nothing, and a line with missing fields throws and
		/// is reported as "What is ...".
		/// </summary>
		private void CheckValidations(object sender, EventArgs e)
			{
			validations = G.ini.ReadLines("valid", false);
			CheckErrors = 0;
			foreach (string cmd in validations)
				{
				try
					{
					string[] bits = cmd.Split('/');
					switch (bits[0])
						{
						// "null" fails when any selected device has a value for the key, and
						// "notnull" when any lacks one.
						case "null":
							CountVals(bits[1]);
							if (NotNullList != "")
								{
								CheckErrors++;
								if (MBShow(NotNullList + "\r\n" + bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
									return;
								}
							break;
						case "notnull":
							CountVals(bits[1]);
							if (NullList != "")
								{
								CheckErrors++;
								if (MBShow(NullList + "\r\n" + bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
									return;
								}
							break;
						case "near":
							if (CheckNear(bits[1], bits[2], bits[3]))
								return;
							break;
						case "range":
							if (CheckRange(bits[1], bits[2], bits[3], bits[4],false))
								return;
							break;
						case "rangenn":
							if (CheckRange(bits[1], bits[2], bits[3], bits[4],true))
								return;
							break;
						// Lists every value group whose mymac text is longer than 15 characters,
						// provided more than one device is selected.
						case "showsame":
							if (CountVals(bits[1]) > 1)
								{
								var aa = "";
								foreach (var vv in ValDict)
									{
									if (vv.Value.Length > 15)
										aa += vv.Value;
									}
								if (aa != "")
									{
									CheckErrors++;
									if (MBShow(aa + "\r\n" + bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
										return;
									}
								}
							break;
						// Reports when both lists exceed 5 characters and names the shorter side;
						// for example, one device without the key among nine with it is listed as
						// "without".
						case "shownulldif":
							if (CountVals(bits[1]) > 1)
								{
								if (NullList.Length > 5 && NotNullList.Length > 5)
									{
									CheckErrors++;
									if (MBShow(((NullList.Length > NotNullList.Length) ? (NotNullList+" with") : (NullList+" without")) + "\r\n" + bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
										return;
									}
								}
							break;
						// Finds the longest group text, then lists every other group, or every
						// group when even the longest is under 16 characters; it reports only when
						// the listed text exceeds 10 characters.
						case "showdif":
							if (CountVals(bits[1]) > 1)
								{
								var largestGroup = "";
								foreach (var vv in ValDict)
									{
									if (vv.Value.Length > largestGroup.Length)
										largestGroup = vv.Value;
									}
								var aa = "";
								foreach (var vv in ValDict)
									{
									if (vv.Value != largestGroup || largestGroup.Length<16)
										aa += vv.Value;
									}
								if (aa.Length>10)
									{
									CheckErrors++;
									if (MBShow(aa + "\r\n" + bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
										return;
									}
								}
							break;
						// Fails when there is more than one distinct value or when any device
						// lacks a value.
						case "same":
							if (CountVals(bits[1]) > 1)
								{
								if (ValDict.Count > 1 || NullList != "")
									{
									CheckErrors++;
									if (MBShow(bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
										return;
									}
								}
							break;
						// Fails when any value repeats or any device lacks one.
						case "dif":
							if (CountVals(bits[1]) > 1)
								{
								if (SameList != "" || NullList != "")
									{
									CheckErrors++;
									if (MBShow(bits[2], "Problem", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
										return;
									}
								}
							break;
						}
					}
				catch (Exception ee)
					{
					MBShow("What is " + cmd, "Problem");
				}
				}
			MBShow((CheckErrors > 0 ? "Errors were found." : "No errors were found."));
			}
		/// <summary>
		/// Loads every argument ending in .hlo as a device list; it is called once, from the first
		/// UpdateGrid tick.
		/// </summary>
		private void CommandLineParams()
			{
			foreach (string pp in Program.args)
				{
				if (pp.EndsWith(".hlo"))
					{
					LoadDeviceList(pp);
					}
				}
			}
		/// <summary>
		/// Uses the count taken on the last UpdateGrid tick.
		/// </summary>
		public bool AnyNotSelected()
			{
			return (UnSelectedCount!=0);
			}
		/// <summary>
		/// Gives ha a RowId on first use, then finds the grid row whose Tag holds that id by a
		/// linear scan. If no row exists, one is appended, tagged and given the context menu, so
		/// every device gets exactly one row. The returned value is the row's position in the grid,
		/// which can differ from ha's index in G.halos.
		/// </summary>
		private int FindGridRow(HaloClient ha)
			{
			if (ha.RowId == 0)
				ha.RowId = ++HaloClientRowIds;
			DataGridViewRowCollection rows = G.grid.grd.Rows;
			for (int ix = 0; ix < rows.Count; ix++)
				{
				if (ha.RowId == (int)rows[ix].Tag)
					return ix;
				}
			int newrow = rows.Count;
			G.grid.AddRow();
			rows[newrow].ContextMenuStrip = contextMenuStrip1;
			rows[newrow].Tag = ha.RowId;
			return newrow;
			}
		/// <summary>
		/// Linear search that returns null when no device has that id, for example after the device
		/// was removed.
		/// </summary>
		public HaloClient FindClientByRowId(int rowid)
			{
			foreach (HaloClient ha in G.halos)
				{
				if (ha.RowId == rowid)
					return ha;
				}
			return null;
			}
		public HaloClient FindClientByRow(DataGridViewRow row)
			{
			return FindClientByRowId((int)row.Tag);
			}
		/// <summary>
		/// Maps a display row index to its device; indexes outside the grid give null.
		/// </summary>
		private HaloClient FindClientByDispRow(int disprow)
			{
			DataGridViewRowCollection rows = G.grid.grd.Rows;
			if (disprow < 0 || disprow >= rows.Count)
				return null;
			return FindClientByRow(rows[disprow]);
			}
		/// <summary>
		/// Builds the window. G.mainwindow is set before InitializeComponent, the grid wrapper is
		/// created before LoadMenus uses it, and the refresh timer starts only after the menus and
		/// columns exist.
		/// </summary>
		public Form1()
			{
			G.trace("Start Form1");
			G.Log("MainWindow Start");

			G.options = G.ini.ReadInt("opts", "options");
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

		HaloClient.CheckIntegrity();
			ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => true;
			G.mainwindow = this;
			InitializeComponent();
			this.Load += Form1_Load;
			this.Closing += this.OnWindowClosing;

			LogOn.AddHDMUser("admin", "*");
			LogOn.AddHDMUser("admin", "changeme");       
			try
				{
				// Migrates a plain "usersc" value: it is encoded with ObFus mode 1 into "users"
				// and the plain key is removed, so later starts read only the encoded form.
				string usrs = G.ini.ReadStr("opts", "usersc", "");
				if (usrs != "")
					{
					G.ini.WriteStr("opts", "users", ObFus(usrs, 1));
					G.ini.RemoveKey("opts", "usersc");
					}
				// "users" decodes to comma-separated user/password pairs; for example "a/x,b/y"
				// adds a with x and b with y. A pair without '/' throws, and the remaining pairs
				// are skipped with a "Bad users" log.
				string web = G.ini.ReadStr("opts", "users", "");
				if (web != "")
					{
					web = UnobFus(web, 1);
					foreach (string usr in web.Split(','))
						{
						string[] up = usr.Split('/');
						LogOn.AddHDMUser(up[0], up[1]);
						}
					}
				}
			catch (Exception ee)
				{
				G.Log("Bad users");
				}
		if (G.ini.ReadInt("opts", "loadusersonstart") != 0)
				LoadUsers();
			G.grid = new GRID();
			G.grid.grd = grd;
			// Column 0 is always this Sel column, and its cells hold the strings "T", "F" or "?".
			// UpdateGrid, SelectHalosWithErrMsg and several actions read or write index 0, so it
			// must stay first.
			var lc = new DataGridViewCheckBoxColumn();
			lc.TrueValue = "T";
			lc.FalseValue = "F";
			lc.IndeterminateValue = "?";
			lc.HeaderText = "Sel";
			lc.SortMode = DataGridViewColumnSortMode.NotSortable;
			grd.Columns.Add(lc);
			grd.CellValueChanged += new DataGridViewCellEventHandler(Grd_CellValueChanged);
			grd.MouseDown += new MouseEventHandler(Grd_MouseDown);
			InitContextMenu();
			contextMenuStrip1.Opening += new CancelEventHandler(ContextMenuStrip1_Opening);
			contextMenuStrip1.Closed += new ToolStripDropDownClosedEventHandler(ContextMenuStrip1_Closed);
			grd.ColumnHeaderMouseDoubleClick += new DataGridViewCellMouseEventHandler(Grd_ColumnHeaderMouseDoubleClick);
			// each click on checkbox fires events twice resulting in multiselection erasing its work
			grd.CurrentCellDirtyStateChanged += delegate { grd.CommitEdit(DataGridViewDataErrorContexts.Commit); };

			// DoubleBuffered is not public on DataGridView, so reflection sets it, copying the
			// form's own setting.
			typeof(DataGridView).InvokeMember("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty, null, grd, new object[] { this.DoubleBuffered });

			LoadMenus();

		// This 250 ms timer drives UpdateGrid, which in turn drives device polling, both
		// sequencers and the window title.
		poll = new System.Windows.Forms.Timer();
			poll.Tick += UpdateGrid;
			poll.Interval = 250;
			poll.Enabled = true;
			UpdateWindowTitle();
			// WSServer and Relay start on thread-pool threads, so the constructor does not wait
			// for them.
			Task.Run(() =>
			        {
					WSServer.Create();
					});

			Task.Run(() =>
					{
					Relay.StartServerAsync();
					});

			G.Log("MainWindow done");
			}
		/// <summary>
		/// When a Sel checkbox changes while several cells are selected, copies the new value into
		/// the other selected cells of that column, so one click ticks or unticks a whole selected
		/// block.
		/// </summary>
		private void Grd_CellValueChanged(object sender, DataGridViewCellEventArgs e)
			{
			if (grd.Columns[e.ColumnIndex].HeaderText == "Sel" && G.halos.Count > 0)
				{
				int count = grd.SelectedCells.Count;
				if (count > 1)
					{
					object value = grd.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
					for (int ix = 0; ix < count; ix++)
						{
						DataGridViewCell cell = grd.SelectedCells[ix];
						if (cell.ColumnIndex == e.ColumnIndex && cell.RowIndex != e.RowIndex)
							cell.Value = value;
						}
					}
				}
			}
		/// <summary>
		/// Depth-first search by exact text through nested drop-downs; only sub-items are compared,
		/// never the item that was passed in.
		/// </summary>
		private ToolStripMenuItem FindItem(string name, ToolStripMenuItem ti)
			{
			foreach (object obj in ti.DropDownItems)
				{
				ToolStripMenuItem item = obj as ToolStripMenuItem;
				if (item != null)
					{
					if (item.Text == name)
						return item;
					ToolStripMenuItem found = FindItem(name, item);
					if (found != null)
						return found;
					}
				}
			return null;
			}
		/// <summary>
		/// Searches under every top-level menu. When nothing matches, any running sequence ends and
		/// the user sees a message before null is returned.
		/// </summary>
		private ToolStripMenuItem FindItem(string name)
			{
			foreach (ToolStripMenuItem item in menuStrip1.Items)
				{
				ToolStripMenuItem found = FindItem(name, item);
				if (found != null)
					return found;
				}
			ActiveCustButEnd();
			MBShow("Can't find \"" + name + "\"");
			return null;
			}
		/// <summary>
		/// Counts every device with a request in flight, whether selected or not.
		/// </summary>
		private int BusyCount()
			{
			int cnt = 0;
			foreach (HaloClient ha in G.halos)
				{
				if (ha.ReqBusy > 0)
					cnt++;
				}
			return cnt;
			}
		/// <summary>
		/// Calls Rebooted(init) on each selected device and counts those for which it returns
		/// false. PREREBOOT calls it with true, and WAITREBOOT polls with false until the count
		/// reaches 0.
		/// </summary>
		private int BusyRebooting(bool init)
			{
			int cnt = 0;
			foreach (HaloClient ha in G.halos)
				{
				if (ha.Selected && !ha.Rebooted(init))
					cnt++;
				}
			return cnt;
			}
		private bool first_time = true;
		/// <summary>
		/// Timer tick on the UI thread. The first tick loads command-line device lists, calls
		/// HaloClient.StartPollLogs and exits when G.Exit is 1. Every tick then steps both
		/// sequencers, calls PingScan.ScanIPs and calls IT on each item G.GuiActs.DQ yields. It
		/// then syncs selection, writes cell text and updates the title, and ends by starting the
		/// next polling pass.
		/// </summary>
		private void UpdateGrid(object sender, EventArgs e)
			{
			Amplify.UpdateCells();
			PollLEDSeqFile();
			if(first_time)
				{
				first_time = false;
				CommandLineParams();
				HaloClient.StartPollLogs();
				if (G.Exit == 1)
					Environment.Exit(0);
				}
			PollCustButs();
			PingScan.ScanIPs();
			IDO nextido = null;
			while (G.GuiActs.DQ(ref nextido))
				{
				nextido.IT();
				}
			long now = G.NOW();
			lasttime = now;
			// col.index is looked up again by title on every tick, because the grid lets the user
			// reorder columns.
			foreach (var col in G.CurColumns)
				{
				col.index = G.grid.FindCol(col.title);
				}
			G.ASSUME(G.CurColumns.Count + 1 == G.grid.grd.Columns.Count, "G.CurColumns.Count+1 == G.grid.grd.Columns.Count");
			G.ASSUME(G.grid.grd.ColumnCount == G.grid.grd.Columns.Count, "G.grid.grd.ColumnCount == G.grid.grd.Columns.Count");
			G.ASSUME(G.grid.grd.RowCount == G.grid.grd.Rows.Count, "G.grid.grd.RowCount == G.grid.grd.Rows.Count");
			G.ASSUME(G.halos.Count >= G.grid.grd.Rows.Count, "G.halos.Count >= G.grid.grd.Rows.Count");
			SelectedCount = 0;
			UnSelectedCount = 0;
			Rectangle vis = G.grid.VisibleCells();
			G.ASSUME(grd.ColumnCount > 0, "grd.ColumnCount>0");

			int fromHALO4 = 0;
			int fromFirstTimeSetup = 0;
			int fromUpgradeOptions = 0;
			int fromProvideEulaInfo = 0;

			foreach (HaloClient ha in G.halos)
				{
				// The Sel cell is the source of truth for selection, because every tick sets
				// Selected from whether the cell reads "T". Code that changes Selected must also
				// set the cell, or the next tick undoes the change.
				int row_of_ha = FindGridRow(ha);
				ha.Selected = (G.grid.GetCellText(row_of_ha, 0) == "T");


			// Counts the devices that need each setup step; the matching menu buttons are shown
			// only while their count is above zero.
			switch (ha.ErrMsg)
				{
				case NeedsH4FirstTime_msg:
					fromHALO4++;
					break;
				case NeedsFirstTime_msg:
					fromFirstTimeSetup++;
					break;
				case NeedsUpgradeConfig_msg:
					fromUpgradeOptions++;
					break;
				case NeedsEulaInfo_msg:
					fromProvideEulaInfo++;
					break;
				default:
					break;
				}

				if (ha.Selected)
					SelectedCount++;
				else
					UnSelectedCount++;
				if (grd.ColumnCount > 0)
					{
					string[] values = new string[grd.ColumnCount];
					int cc = 0;
					values[cc++] = (ha.Selected ? "T" : "F");
					// Only cells inside the visible rectangle are written, plus the rotating
					// extra_row and extra_col. For example, with 40 columns, each off-screen
					// column of a visible row is refreshed once every 40 ticks, which is 10 s at
					// 250 ms.
					if (row_of_ha >= vis.Top && row_of_ha <= vis.Bottom || row_of_ha == extra_row)
						{
						foreach (var col in G.CurColumns)
							{
							if (col.index >= vis.Left && col.index <= vis.Right || col.index == extra_col)
								{
								G.grid.SetCellText(row_of_ha, col.index, col.GetData(ha));
								}
							}
						}
					}
				}
			// Advances the rotating column and row, wrapping at the column count and the device
			// count.
			if (++extra_col >= G.CurColumns.Count)
				extra_col = 0;
			if (++extra_row >= G.halos.Count)
				extra_row = 0;

		hALO4FirstTimeSetupToolStripMenuItem.Visible = fromHALO4 > 0;
		provideFirstTimeSetupToolStripMenuItem.Visible = fromFirstTimeSetup > 0;
			provideEULAInfo.Visible = fromProvideEulaInfo > 0;
			provideUpgradeOptionsToolStripMenuItem.Visible = fromUpgradeOptions > 0;

			UpdateWindowTitle();
			// Restarting polling here lets a new pass begin on the first tick after the previous
			// pass ends.
			DoPollDevices();
			}
		/// <summary>
		/// Selects the row under the last mouse-down point, so the context menu visibly applies to
		/// that row.
		/// </summary>
		private void ContextMenuStrip1_Opening(Object sender, CancelEventArgs e) {
			DataGridView.HitTestInfo info = grd.HitTest(GrdClickX, GrdClickY);
			grd.ClearSelection();
			grd.Rows[info.RowIndex].Selected = true;
			}
		private void ContextMenuStrip1_Closed(Object sender, ToolStripDropDownClosedEventArgs e)
			{
			}
		/// <summary>
		/// Last mouse-down position in the grid, recorded by Grd_MouseDown and used to find the row
		/// for context-menu actions.
		/// </summary>
		int GrdClickX, GrdClickY;
		/// <summary>
		/// Runs the clicked entry's action, which is stored in its Name, through
		/// ConfirmClientAction for only the device of the row under the last mouse-down; the entry
		/// text serves as the dialog caption.
		/// </summary>
		private void DoContextMenu(Object sender, EventArgs e)
			{
			ToolStripMenuItem mi = (ToolStripMenuItem)sender;
			DataGridView.HitTestInfo info = grd.HitTest(GrdClickX, GrdClickY);
			DataGridViewRow row = grd.Rows[info.RowIndex];
			foreach (var ha in G.halos)
				{
				if (ha.RowId == (int)row.Tag)
					{
					ConfirmClientAction(mi.Name, mi.Text, ha);
					}
				}
			}


		/// <summary>
		/// Name holds the action string and Text holds the label.
		/// </summary>
		private void AddContextMenuItem(string name, string action)
			{
			var mi = new ToolStripMenuItem();
			mi.Text = name;
			mi.Name = action;
			mi.Click += new EventHandler(DoContextMenu);
			contextMenuStrip1.Items.Add(mi);
			}


		/// <summary>
		/// Rebuilds the row menu, keeping only the header item. It adds each "cmenu" name=action
		/// line, then each "actions" line whose action starts with "..." or "$CONF$..." unchanged.
		/// Actions starting with ".." or ".!" are added with those two characters removed, so
		/// "Reboot=..REBOOT" appears as Reboot running "REBOOT" on that row's device.
		/// </summary>
		private void InitContextMenu()
			{
			contextMenuStrip1.Items.Clear();
			contextMenuStrip1.Items.Add(selectRowActionsToolStripMenuItem);
			var lines = G.ini.ReadLines("cmenu", true);
			if (lines.Count != 0)
				{
				foreach (var line in lines)
					{
					// Splits at the first '=' only, so actions may contain '='; a cmenu line
					// without any '=' throws here.
					string[] bits = line.Split(new char[] { '=' }, 2);
					AddContextMenuItem(bits[0], bits[1]);
					}
				}
			var lines2 = G.ini.ReadLines("actions", true);
			foreach (var line in lines2)
				{
				// ..<action>
				// ...<action>
				// ASSUMES <name>=..<action>
				string[] bits = line.Split(new char[] { '=' }, 2);
				if (bits.Length > 1)
					{
					if (bits[1].StartsWith("...") || bits[1].StartsWith("$CONF$..."))
						{
						AddContextMenuItem(bits[0], bits[1]);
						}
					else if (bits[1].StartsWith("..") || bits[1].StartsWith(".!"))
						{
						AddContextMenuItem(bits[0], bits[1].Substring(2));
						}
					}
				}
			}
		/// <summary>
		/// Restores a form's saved size and position under pref, keeping at least 200 by 200. It
		/// picks the screen whose centre is nearest the saved window centre, then shrinks and moves
		/// the window so it lies wholly on that screen.
		/// </summary>
		public static void PositionWindow(Form form, string pref)
			{
			int foundwidth = G.ini.ReadInt("opts", pref + "width", form.Width);
			int foundheight = G.ini.ReadInt("opts", pref + "height", form.Height);
			int foundleft = G.ini.ReadInt("opts", pref + "left", form.Left);
			int foundtop = G.ini.ReadInt("opts", pref + "top", form.Top);
			G.Log("i " + foundleft + "," + foundtop + " " + foundwidth + "," + foundheight);
			if (foundwidth < 200)
				foundwidth = 200;
			if (foundheight < 200)
				foundheight = 200;
			G.Log("l " + foundleft + "," + foundtop + " " + foundwidth + "," + foundheight);
			var bestscreen = Screen.AllScreens[0].Bounds;
			var bestdist = int.MaxValue;
			for (int ij = 0; ij < Screen.AllScreens.Length; ij++)
				{
				var sr = Screen.AllScreens[ij].Bounds;
				// Twice the horizontal plus twice the vertical distance between the screen and
				// window centres. For example, a 1920x1080 screen at 0,0 and a 400x300 window at
				// 760,390 give |1920-1520-400| + |1080-780-300| = 0, a centred match.
				int fdist = Math.Abs(sr.Right + sr.Left - (2 * foundleft) - foundwidth) +
					Math.Abs(sr.Top + sr.Bottom - (2 * foundtop) - foundheight);
				if (fdist < bestdist)
					{
					bestdist = fdist;
					bestscreen = sr;
					}
				G.Log("s " + sr.Left + "," + sr.Top + " " + sr.Right + "," + sr.Bottom + " d=" + fdist);
				}
			// make sure window is not bigger than screen
			if (foundwidth > bestscreen.Right - bestscreen.Left)
				foundwidth = bestscreen.Right - bestscreen.Left;
			if (foundheight > bestscreen.Bottom - bestscreen.Top)
				foundheight = bestscreen.Bottom - bestscreen.Top;
			if (foundleft < bestscreen.Left)
				foundleft = bestscreen.Left;
			if (foundtop < bestscreen.Top)
				foundtop = bestscreen.Top;
			// very awkward leaving half off the screen
			if (foundleft > bestscreen.Right - foundwidth)
				foundleft = bestscreen.Right - foundwidth;
			if (foundtop > bestscreen.Bottom - foundheight)
				foundtop = bestscreen.Bottom - foundheight;
			G.Log("f " + foundleft + "," + foundtop + " " + foundwidth + "," + foundheight);
			form.Width = foundwidth;
			form.Height = foundheight;
			form.Left = foundleft;
			form.Top = foundtop;
			}
		/// <summary>
		/// Positions the window, then calls OnWindowClosing with a null sender to write the
		/// adjusted geometry back; the null sender leaves openampx untouched.
		/// </summary>
		private void Form1_Load(object sender, EventArgs e)
			{
			PositionWindow(this, "mw");
			OnWindowClosing(null, null);
			if (G.ini.ReadInt("opts", "openampx") == 1)
				{
				Amplify.ShowAmpx();
				}
			}
		/// <summary>
		/// Clears rows, the View menu and both column lists, and removes every grid column except
		/// Sel at index 0. AColumn.Init then rebuilds the columns, and the group check marks are
		/// refreshed.
		/// </summary>
		public void InitColumnsMenu()
			{
			G.grid.ClearRows();
			viewToolStripMenuItem.DropDownItems.Clear();
			G.AllColumns.Clear();
			G.CurColumns.Clear();
			while (G.grid.grd.Columns.Count > 1)
				{
				G.grid.grd.Columns.RemoveAt(G.grid.grd.Columns.Count - 1);
				}
			AColumn.Init();
			ColGroupUpdate();
			}
		/// <summary>
		/// Colours are read as 0xRRGGBB, and OR-ing 0xff000000 makes them opaque.
		/// </summary>
		public void LoadMenus()
			{
			menuStrip1.BackColor = Color.FromArgb(G.ini.ReadInt("opts", "menucolor", 0xffffff) | unchecked((int)0xff000000));
			G.grid.grd.EnableHeadersVisualStyles = false;
			G.grid.grd.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(G.ini.ReadInt("opts", "titlecolor", 0xffffff) | unchecked((int)0xff000000));
			G.grid.grd.BackgroundColor = Color.FromArgb(G.ini.ReadInt("opts", "gridcolor", 0xEEEEEE) | unchecked((int)0xff000000));
			InitColumnsMenu();
			AddCustActions();
			AddCustButtons();
			LoadValidations();
			// filemenu bits: 1 shows load state, 2 save devices, 4 save users, 8 device-list load
			// and save, 16 launch another instance. The default 8 shows only the device-list
			// items.
			int fm = G.ini.ReadInt("opts", "filemenu", 8);
			loadSavedStateToolStripMenuItem.Visible = (fm & 1) != 0;
			saveDevicesToolStripMenuItem.Visible = (fm & 2) != 0;
			saveUsersPwdsToolStripMenuItem.Visible = (fm & 4) != 0;
			loadDeviceListToolStripMenuItem.Visible = (fm & 8) != 0;
			saveDeviceListToolStripMenuItem.Visible = (fm & 8) != 0;
			launchAnotherInstanceToolStripMenuItem.Visible = (fm & 16) != 0;
			}
		/// <summary>
		/// Shows a message box owned by the main window from any thread: directly on the UI thread,
		/// otherwise through Invoke, which blocks the caller until the user answers.
		/// </summary>
		public static DialogResult MBShow(string text, string caption="", MessageBoxButtons buttons= MessageBoxButtons.OK, MessageBoxIcon icon= MessageBoxIcon.None)
			{
			if(Thread.CurrentThread== uithread)
				{
				return MessageBox.Show(G.mainwindow, text, caption, buttons, icon);
				}
			return (DialogResult)G.mainwindow.Invoke((new Func<DialogResult>(() => { return MessageBox.Show(G.mainwindow, text, caption, buttons, icon); })));
			}

		/// <summary>
		/// 0 or more while FindBoxes runs, holding the count of devices left to place; -1
		/// otherwise.
		/// </summary>
		public int FindingBoxes = -1;
		/// <summary>
		/// Index into CustButs of the running sequence, or -1. ActiveCustButStep is the next step
		/// within it and starts at 1, because entry 0 is the button label.
		/// </summary>
		private int ActiveCustBut = -1;
		private int ActiveCustButStep = -1;
		/// <summary>
		/// One array per "buttons" line split on ';': entry 0 is the button label and the rest are
		/// steps.
		/// </summary>
		List<string[]> CustButs = new List<string[]>();
		/// <summary>
		/// Number of selected devices whose clock is still to be set, shown in the title; -1 when
		/// idle.
		/// </summary>
		private int SettingClocks = -1;
		/// <summary>
		/// Chain of View submenus used by AddColMenu and AddColSubmenu, indexed by parent_menu_ndx.
		/// </summary>
		private ToolStripMenuItem[] parent_menu = new ToolStripMenuItem[5];

		/// <summary>
		/// Takes at most one step of the running button sequence per tick, and only when no action,
		/// box search, delay or skip is pending. Built-in steps are ASKIFALLNEW, WAIT, PREREBOOT,
		/// WAITREBOOT, GETCOUNT, IPSCAN:a:b, IPV6SCANCOUNT and SECS:n. Any other step is "menu
		/// text" or "menu text=file" and is run by clicking that menu item. For example,
		/// "Go;WAIT;SECS:5;Upload Config=a.json" waits until no request is busy, pauses 5 s, then
		/// clicks Upload Config with a.json instead of a dialog.
		/// </summary>
		private void PollCustButs()
			{
			if (InsidePollCustButs)
				return;
			InsidePollCustButs = true;
			try
				{
				if (PollCustButsBusy > 0)
					{
					return;
					}
				if (FindingBoxes >= 0)
					{
					return;
					}
				if (ActiveCustButDelay > G.NOW())
					{
					return;
					}
				if (PollCustButsSkip > 0)
					{
					--PollCustButsSkip;
					return;
					}
				//
				if (ActiveCustBut >= 0)
					{
					// Past the last step, so the sequence is complete and the buttons get their
					// labels back.
					if (ActiveCustButStep >= CustButs[ActiveCustBut].Length)
						{
						G.Log("PollCustActs done");
						ActiveCustButEnd();
						return;
						}
					string cmd = CustButs[ActiveCustBut][ActiveCustButStep];
					G.Log("PollCustButs [" + cmd + "]");
					if (cmd == "ASKIFALLNEW")
						{
						HaloClient.AllAreNew = 0;
						ActiveCustButStep++;
						return;
						}
					if (cmd == "WAIT")
						{
						if (BusyCount() == 0)
							ActiveCustButStep++;
						return;
						}
					if (cmd == "PREREBOOT")
						{
						BusyRebooting(true);
						ActiveCustButStep++;
						return;
						}
					if (cmd == "WAITREBOOT")
						{
						if (BusyRebooting(false) == 0)
							ActiveCustButStep++;
						return;
						}
					if (cmd.StartsWith("GETCOUNT"))
						{
						HaloCount = G.halos.Count;
						ActiveCustButStep++;
						return;
						}
					if (cmd.StartsWith("IPSCAN"))
						{
						string[] parms = cmd.Split(':');
						if (PingScan.IsBusy() == 0)
							PingScan.DoPingScan(parms[1], parms[2]);
						ActiveCustButStep++;
						return;
						}
					// While fewer devices are known than GETCOUNT recorded, waits 6 s between
					// checks. Unless an IPv6 ping is already running, it schedules another ping
					// after 4 s if the count is still short. The step advances only once the count
					// is reached.
					if (cmd.StartsWith("IPV6SCANCOUNT"))
						{
						G.Log("IPV6SCANCOUNT " + HaloCount + " " + G.halos.Count());
						if (HaloCount > G.halos.Count())
							{
							ActiveCustButDelay = G.NOW() + 6000;
							if (HaloDeviceScanner.IPv6PingBusy())
								return;
							ActiveCustButDelay = G.NOW() + 6000;
							Task.Delay(4000).ContinueWith(
								(o) =>
									{
									if (HaloCount > G.halos.Count())
										{
										HaloDeviceScanner.IPv6Ping();
										}
									});
							return;
							}
						else
							ActiveCustButStep++;
						return;
						}
					//
					if (cmd.StartsWith("SECS:"))
						{
						// SECS:n delays the next step by n seconds. A missing, non-numeric or zero
						// value ends the sequence, so SECS:0 aborts while SECS:3 waits 3000 ms.
						int i = -1;
						int.TryParse(cmd.Substring(5), out i);
						if (i < 1)
							{
							G.Log("PollCustButs bad dly " + i);
							ActiveCustButEnd();
							return;
							}
						ActiveCustButDelay = G.NOW() + (i * 1000);
						ActiveCustButStep++;
						return;
						}
					//
					string[] bits = cmd.Split('=');
					// custom actions can give a file name as the second parameter
					string pfile = (bits.Length > 1) ? bits[1] : null;
					// The step is split at every '=': the text before the first '=' names the menu
					// item, and the text up to the next '=' is the file.
					cmd = bits[0];
					//
					ToolStripMenuItem bp = FindItem(cmd);
					if (bp != null)
						{
						// The step index moves on before the click, so if the clicked action ends
						// the sequence and sets it to -1, nothing overwrites that reset
						// afterwards. The file override is cleared once the click returns.
						PollCustButsName = pfile;
						ActiveCustButStep++;
						bp.PerformClick();
						PollCustButsName = null;
						}
					else
						{
						G.Log("PollCustButs [" + cmd + "] not found");
						ActiveCustButEnd();
						}
					}
				}
			finally
				{
				// Clears the guard on every path, including the early returns above.
				InsidePollCustButs = false;
				}
			}
		/// <summary>
		/// Stops the sequence and restores each custom button's label from CustButs in order, which
		/// relies on the "custom" items sitting in menuStrip1 in the same order as CustButs. It is
		/// called on cancel, on step errors and whenever a prompt is cancelled.
		/// </summary>
		private void ActiveCustButEnd()
			{
			ActiveCustBut = -1;
			ActiveCustButStep = -1;
			ActiveCustButDelay = 0;
			int butIndex = 0;
			foreach (ToolStripMenuItem item in menuStrip1.Items)
				{
				if ((string)item.Tag == "custom")
					item.Text =CustButs[butIndex++][0];
				}
			}

		/// <summary>
		/// A button labelled CANCEL ends the running sequence. Otherwise, when nothing is running,
		/// the clicked button is shown as *label*, the others as ---, and its steps start at index
		/// 1. butIndex advances for every custom item, CANCEL ones included, so it stays aligned
		/// with CustButs.
		/// </summary>
		private void CustButtonClick(object sender, EventArgs e)
			{
			ToolStripMenuItem item = (ToolStripMenuItem)sender;
			string s = item.Text;
			if (s == "CANCEL")
				{
				ActiveCustButEnd();
				return;
				}
			if (ActiveCustBut >= 0)
				return;
			int butIndex = 0;
			foreach (ToolStripMenuItem item1 in menuStrip1.Items)
				{
				if ((string)item1.Tag == "custom" && item1.Text == "CANCEL")
					butIndex++;
				if ((string)item1.Tag == "custom" && item1.Text != "CANCEL")
					{
					if (item1.Text != s)
						item1.Text = "---";
					else
						{
						if (CustButs[butIndex][0] == item1.Text)
							{
							item1.Text = "*" + item1.Text + "*";
							ActiveCustBut = butIndex;
							ActiveCustButStep = 1;
							}
						}
					butIndex++;
					}
				}
			}

		/// <summary>
		/// The "custom" tag marks these items for removal by AddCustButtons and relabelling by
		/// ActiveCustButEnd.
		/// </summary>
		private void AddAButton(string name)
			{
			var it = new ToolStripMenuItem();
			it.BackColor = Color.FromArgb(255, 255, 128);
			it.Margin = new Padding(5, 0, 5, 0);
			it.Text = name;
			it.Tag = "custom";
			it.Click += new EventHandler(CustButtonClick);
			menuStrip1.Items.Add(it);
			}
		/// <summary>
		/// Ends any sequence and removes every custom item, restarting the scan after each removal.
		/// It then adds one button per "buttons" line in file order; for example
		/// "Setup;WAIT;SECS:2" adds a Setup button with steps WAIT and SECS:2.
		/// </summary>
		private void AddCustButtons()
			{
			G.Log("AddCustButtons");
			ActiveCustButEnd();
			ActiveCustBut = -1;
			ActiveCustButStep = -1;
			ActiveCustButDelay = 0;
			CustButs = new List<string[]>();

			for (; ; )
				{
				bool brk = false;
				foreach (ToolStripMenuItem item in menuStrip1.Items)
					{
					if (item.Tag != null && item.Tag.Equals("custom"))
						{
						menuStrip1.Items.Remove(item);
						brk = true;
						break;
						}
					}
				if (brk)
					continue;
				break;
				}
			var it = new ToolStripMenuItem();
			List<String> act = G.ini.ReadLines("buttons", true);
			foreach (var cmd in act)
				{
				var bits = cmd.Split(';');
				AddAButton(bits[0]);
				CustButs.Add(bits);
				}
			}
		/// <summary>
		/// Saves the main window geometry under the mw* keys. openampx is saved only when the form
		/// itself is the sender, so the call from Form1_Load leaves it alone.
		/// </summary>
		private void OnWindowClosing(object sender, CancelEventArgs e)
			{
			G.ini.WriteStr("opts", "mwtop", "" + this.Top);
			G.ini.WriteStr("opts", "mwleft", "" + this.Left);
			G.ini.WriteStr("opts", "mwwidth", "" + this.Width);
			G.ini.WriteStr("opts", "mwheight", "" + this.Height);
			if (sender == this)
				{
				G.ini.WriteStr("opts", "openampx", Amplify.isVisible() ? "1" : "0");
				}
			if (Amplify.isVisible())
				{
				Amplify.ampx.Amplify_FormClosing(null, null);
				}
			}

		/// <summary>
		/// Double-clicking the Sel header unticks every row if any is ticked, otherwise ticks every
		/// row. The selection and current cell are cleared first so that Grd_CellValueChanged does
		/// not copy each new value into other selected cells.
		/// </summary>
		private void Grd_ColumnHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
			{
			if (grd.Columns[e.ColumnIndex].HeaderText.Equals("Sel") && G.halos.Count > 0)
				{
				grd.ClearSelection();
				grd.CurrentCell = null;
				string tf = (SelectedCount > 0) ? "F" : "T";
				for (int ix = 0; ix < grd.RowCount; ix++)
					{
					grd.Rows[ix].Cells[e.ColumnIndex].Value = tf;
					}
				}
			}
		/*********************************************************************
		 *        converts version number into compareable value by C# string comparison
		 *        so, treat it as decimal number and say
		 **        1.x < 2 < 2.x < 3 < 3.x < 4
		 **        1.0.x < 1.1.x < 2.0.x....
		 *********************************************************************/
		public static string ComparableVers(string ver)
			{
			// Every number in the text G.ExtractRegex returns is padded to 20 digits and followed
			// by '.', so string order follows numeric order. For "version2.10.upk" the numbers 2
			// and 10 sort after 2 and 5, because 10 pads to ...0010 against ...0005; "2.5.1" sorts
			// after "2.5" because it shares that prefix and is longer.
			string x = G.ExtractRegex(ver, "(\\d+.)+\\d+", 0);
			var numbers = Regex.Matches(x, "\\d+");
			String rr = "";
			for (int ij = 0; ij < numbers.Count; ij++)
				{
				rr += numbers[ij].Value.PadLeft(20, '0') + ".";
				}
			G.Log("ComparableVers " + ver + " " + x + " " + rr);
			return rr;
			}
		/// <summary>
		/// Uses the automation file when one is set, otherwise a file dialog. For an interactive
		/// upload of a file whose name starts with "version", opts/noem bit 2 skips all prompts.
		/// Otherwise it asks for EULA data, where a cancel aborts unless bit 4 is set, then for a
		/// preset when the file's version is 2.5 or later unless bit 8 is set, and finally for
		/// confirmation. The file is read once, and the same bytes go to UploadUPK on every
		/// selected device.
		/// </summary>
		private bool uploadPackage()
			{
			StopScan();
			string fileName = PollCustButsName!=null? PollCustButsName : PickFile("upkdir","Upload Package", ".upk", "UPK Files|*.upk;*.upd");
			if (fileName == null)
				return false;
			EulaData = null;
			PresetChoice = null;
			if (Path.GetFileName(fileName).StartsWith("version") && (G.ini.ReadInt("opts", "noem") & 2) == 0 && PollCustButsName==null)
				{
				EulaData = HaloEula.Popup();
				if (EulaData != null)
					{
					// The package file name is appended as the last EULA field.
					Array.Resize(ref EulaData, EulaData.Length + 1);
					EulaData[EulaData.Length - 1] = System.IO.Path.GetFileName(fileName);
					}
				else if ((G.ini.ReadInt("opts", "noem") & 4) == 0)
					return false;
				if (ComparableVers(System.IO.Path.GetFileName(fileName)).CompareTo(ComparableVers("2.5")) >= 0
						&& (G.ini.ReadInt("opts", "noem") & 8) == 0)
					{
					PresetChoice = SelectPreset.Popup();
					if (PresetChoice == null)
						return false;
					}
				if (MBShow("Please allow Halos to complete updates without removing power.\r\n"
						   + "This could take several minutes or more for many Halos.", "Attention!", MessageBoxButtons.OKCancel) != DialogResult.OK)
					return false;
				}
			byte[] filedata = File.ReadAllBytes(fileName);
			foreach (HaloClient hc in G.halos)
				{
				if (hc.Selected)
					hc.UploadUPK(filedata, fileName);
				}
			return true;
			}
		private void useDHCP()
			{
			StopScan();
			foreach (HaloClient hc in G.halos)
				{
				if (hc.Selected)
					hc.SetDHCP();
				}
			}
		/// <summary>
		/// A ".json" file is sent as type "config" and a ".testing" file as "SelfTest"; any other
		/// extension returns false without sending. The whole file text goes to every selected
		/// device.
		/// </summary>
		private bool uploadConfig()
			{
			StopScan();
			string fileName = PollCustButsName!=null? PollCustButsName : PickFile("cfgdir","Upload Config", ".json", "Config Files|*.json;*.testing");
			if (fileName == null)
				return false;
			// .json is an active config
			// .testing is a single pass SelfTest
			string confData = System.IO.File.ReadAllText(fileName);
			string type = "junk";
			if (fileName.EndsWith(".json"))
				type = "config";
			else if (fileName.EndsWith(".testing"))
				type = "SelfTest";
			else
				return false;
			foreach (HaloClient hc in G.halos)
				{
				if (hc.Selected)
					hc.UploadConfig(confData, type);
				}
			return true;
			}
		/// <summary>
		/// Removes every device whose Selected differs from keep, together with its grid row:
		/// keep=false removes the selected devices, true the unselected ones. Each removal restarts
		/// the scan because changing G.halos inside foreach breaks the enumeration, and the loop
		/// ends on a pass that removes nothing.
		/// </summary>
		private void removeDevice(bool keep)
			{
			int gridRow;
			do
				{
				gridRow = -1;
				foreach (HaloClient h in G.halos)
					{
					if (h.Selected == keep)
						continue;
					G.halos.Remove(h);
					// FindGridRow still finds the row by the device's RowId after the device has
					// left G.halos.
					gridRow = FindGridRow(h);
					G.grid.grd.Rows.RemoveAt(gridRow);
					break;
					}
				} while (gridRow >= 0);
			}
		private string SelectJSONFile()
			{
			StopScan();
			return PickFile("cfgdir","Upload Config", ".json", "Config Files|*.json");
			}
		/// <summary>
		/// "ini~section~key~value" writes one setting; any other number of '~' parts does nothing,
		/// so values cannot contain '~'.
		/// </summary>
		private void EditIni(string act)
			{
			string[] pp = act.Split('~');
			if (pp.Length == 4)
				G.ini.WriteStr(pp[1], pp[2], pp[3]);
			}
		/// <summary>
		/// File time counts 100 ns ticks, so dividing by 10000 gives milliseconds since the
		/// file-time epoch.
		/// </summary>
		private long NowMS()
			{
			return new DateTimeOffset(DateTime.UtcNow).ToFileTime() / 10000;
			}
		/// <summary>
		/// Plays one CSV line whenever it is due. Field 0 is the delay in seconds before the next
		/// line, and each later field, "hexcolour pattern", goes to the device at the same position
		/// in G.halos, skipping unselected ones. A "loop" line rewinds to the start; the end of the
		/// file or a bad delay closes it.
		/// </summary>
		private void PollLEDSeqFile()
			{
			if (LEDSeqFile == null)
				return;
			if (LEDSeqDelay > G.NOW())
				return;
			try
				{
				string line = LEDSeqFile.ReadLine();
				if (line == null)
					{
					LEDSeqFile.Close();
					LEDSeqFile = null;
					return;
					}
				string[] tokes = line.Split(',');
				if (tokes[0].Equals("loop"))
					{
					// DiscardBufferedData is needed after the seek; otherwise the reader would
					// return text it had already buffered from the old position.
					LEDSeqFile.BaseStream.Seek(0, SeekOrigin.Begin);
					LEDSeqFile.DiscardBufferedData();
					PollLEDSeqFile();
					return;
					}
				float dly = float.Parse(tokes[0]);
				// Delays accumulate from the start time rather than from when a tick actually ran,
				// so late ticks do not push later lines back. For example, delays 0.5 and 1 make
				// three lines due at the start, at start+500 ms and at start+1500 ms.
				LEDSeqDelay += (long)(dly * 1000);
				int xx = 1;
				string cmda = "PUT~/api/config/gstate/force/~{\"ledclr\":$$1,\"ledpat\":$$2,\"secs\":$$3}";
				foreach (HaloClient ha in G.halos)
					{
					try
						{
						if (ha.Selected)
							{
							string[] bits = tokes[xx].Split(' ');
							// The colour is parsed as hex and the pattern as decimal, so "FF8000
							// 2" sends ledclr 16744448 and ledpat 2.
							int clr = Convert.ToInt32(bits[0], 16);
							int pat = Convert.ToInt32(bits[1]);
							float sec = 0;
							string cmd = cmda.Replace("$$1", clr.ToString()).Replace("$$2", pat.ToString()).Replace("$$3", ((int)Math.Ceiling(sec)).ToString());
							G.Log(cmd);
							ha.DoAction(cmd);
							}
						}
					catch (Exception ee)
						{
						// A bad field skips only that device, and the line goes on.
						G.Log("LEDSF " + line + " | " + xx + " " + tokes[xx] + " | " + ee.ToString());
						}
					if (++xx >= tokes.Length)
						break;
					}
				}
			catch (Exception ex)
				{
				G.Log("LEDSF err " + ex.ToString());
				LEDSeqFile.Close();
				LEDSeqFile = null;
				}
			}
		/// <summary>
		/// Sends the PC's local time to each selected device, retrying a device until one request
		/// round trip takes under setclocklimit ms, at most setclocktries times (defaults 1000 and
		/// 5). Raising PollCustButsBusy holds any button sequence until it finishes.
		/// HaloClient.DoingSetTime stays set throughout, with a 1 s pumped pause on each side. An
		/// exception restarts the whole pass, up to setclocktries passes.
		/// </summary>
		async private void SetToPCClock()
			{
			string fmt = "GET~/api/device/settimeinfo?dt=%TIME%";
			Interlocked.Increment(ref Form1.PollCustButsBusy);
			SettingClocks = 0;
			int maxtries = G.ini.ReadInt("opts", "setclocktries", 5);
			int limit = G.ini.ReadInt("opts", "setclocklimit", 1000);
			string[] parts = fmt.Split('~');
			G.Log("SetToPCClock ent");
			HaloClient.DoingSetTime = true;
			UISleep(1000);
			G.Log("SetToPCClock beg");
			for (int mtries = 0; mtries < maxtries; mtries++)
				{
				SettingClocks = 0;
				foreach (HaloClient ha in G.halos)
					{
					if (ha.Selected)
						SettingClocks++;
					}
				try
					{
					foreach (HaloClient ha in G.halos)
						{
						if (ha.Selected)
							{
							int tries = 0;
							while (tries < maxtries)
								{
								string url = parts[1];
								long beg = G.NOW();
								DateTime now = DateTime.Now;
								now = now.ToLocalTime();
								string mydt = now.ToString("yyyy-MM-dd HH:mm:ss");
								string sendtime = Regex.Replace(mydt, "\\..*", "");
								if (mydt != sendtime)
									G.Log("SetToPCClock " + ha.IPAddress + " TIME:" + mydt + " " + sendtime);
								url = Regex.Replace(url, "%TIME%", sendtime);
								await ha.Fetch(1, url, HttpMethod.Get, null, null, 3);
								long todTime = G.NOW() - beg;
								G.Log("SetToPCClock " + ha.IPAddress + " #:" + tries + " reqt:" + (ha.RequestTime - beg) + " rspt:" + (ha.ResponseTime - beg)
									+ " tott:" + todTime+" url:"+url);
								if (todTime < limit)
									break;
								++tries;
								}
							// Counts down per device for the title, even when every try was slow.
							--SettingClocks;
							}
						}
					break;
					}
				catch (Exception ee)
					{
					G.Log("SetToPCClock exc");
					}
				}
			G.Log("SetToPCClock end");
			HaloClient.DoingSetTime = false;
			UISleep(1000);
			G.Log("SetToPCClock ext");
			SettingClocks = -1;
			Interlocked.Decrement(ref Form1.PollCustButsBusy);
			}
		/// <summary>
		/// Handles prefixes that act on the whole selection before calling _DoClientAction.
		/// WAITBUSY: waits up to 1200 x 100 ms for outstanding device actions. %SELECTALL%,
		/// %DESELECTALL% and %NEXT% set both Selected and the Sel cell. Fewer than two characters
		/// left after the prefixes counts as done, and a "++" prefix runs the rest on a thread-pool
		/// thread and returns true at once.
		/// </summary>
		private bool DoClientAction(string act, HaloClient singlehc=null)
			{
			if (act.StartsWith("WAITBUSY:"))
				{
				act = act.Substring(9);
				int limit = 1200;
				while (HaloClient.DoActionsBusy > 0 && limit-- > 0)
					System.Threading.Thread.Sleep(100);
				if (act == "")
					return true;
				}
			if (act.StartsWith("SHOWAMPLIFY"))
				{
				Amplify.ShowAmpx();
				return true;
				}
			if (act.StartsWith("%COMPARE:"))
				{
				// %COMPARE:key:caption:prompt:regex:failtext needs exactly one selected device.
				// Group 1 of the regex applied to the user's text must equal the device's value
				// for key, and that value must be longer than 7 characters. Every attempt is
				// appended to Check.txt in the current directory, and Retry asks again.
				string[] pp = act.Split(':');
				if (pp.Length < 6)
					{
					MessageBox.Show("ERROR: %COMPARE # of params");
					return false;
					}
				HaloClient selectedHalo = null;
				foreach (DataGridViewRow row in grd.Rows)
					{
					HaloClient mh = FindClientByRow(row);
					if (mh.Selected)
						{
						if (selectedHalo == null)
							selectedHalo = mh;
						else
							{
							MessageBox.Show("ERROR: Too many selected");
							return false;
							}
						}
					}
				if (selectedHalo == null)
					{
					MessageBox.Show("ERROR: None selected");
					return false;
					}
				string aa = selectedHalo.find(pp[1]);
				do
					{
					string bb = Form1.PromptString(pp[2], pp[3], "");
					try
						{
						string extracted = Regex.Match(bb, pp[4]).Groups[1].Value;
						if (aa.Length > 7 && extracted == aa)
							{
							using (System.IO.StreamWriter file =
								new System.IO.StreamWriter(@"Check.txt", true))
								{
								file.WriteLine("   OK: [" + aa + "] [" + bb + "]");
								}
							return true;
							}
						}
					catch
						{
						}
					using (System.IO.StreamWriter file =
								 new System.IO.StreamWriter(@"Check.txt", true))
						{
						file.WriteLine("Error: [" + aa + "] [" + bb + "]");
						}
					}
				while (System.Windows.Forms.MessageBox.Show(pp[5], "ERROR", System.Windows.Forms.MessageBoxButtons.RetryCancel) != DialogResult.Cancel);
				return false;
				}
			// several actions delimited by @@@
			if (act.StartsWith("@@@"))
				{
				// "@@@a@@@b" runs a and then b. The empty text before the first @@@ is skipped,
				// and the first false result stops the chain.
				string[] cmds = act.Split(new string[] { "@@@" }, StringSplitOptions.None);
				for (int ix = 1; ix < cmds.Length; ix++)
					{
					if (!DoClientAction(cmds[ix], singlehc))
						return false;
					}
				return true;
				}
			if (act.StartsWith("%SELECTALL%"))
				{
				foreach (DataGridViewRow row in grd.Rows)
					{
					HaloClient h = FindClientByRow(row);
					h.Selected = true;
					row.Cells[0].Value = "T";
					}
				act = act.Substring(11);
				}
			if (act.StartsWith("%DESELECTALL%"))
				{
				foreach (DataGridViewRow row in grd.Rows)
					{
					HaloClient h = FindClientByRow(row);
					h.Selected = false;
					row.Cells[0].Value = "F";
					}
				act = act.Substring(13);
				}
			// %NEXT% moves the selection to the first unselected row after the last selected row,
			// wrapping to row 0. For example, with rows A, B, C, D and B selected, C becomes
			// selected; with D selected, it wraps to A.
			if (act.StartsWith("%NEXT%"))
				{
				if (grd.Rows.Count < 1)
					return false;
				G.grid.grd.CurrentCell = null;
				DataGridViewRow next = null;
				foreach (DataGridViewRow row in grd.Rows)
					{
					HaloClient h = FindClientByRow(row);
					if (h.Selected)
						next = null;
					else if (next == null)
						next = row;
					h.Selected = false;
					row.Cells[0].Value = "F";
					}
				if (next == null)
					next = grd.Rows[0];
				HaloClient nextHalo=FindClientByRow(next);
				nextHalo.Selected = true;
				next.Cells[0].Value = "T";
				act = act.Substring(6);
				}
			if (act.Length < 2)
				return true;
			if(act.StartsWith("++"))
				{
				Task.Run(() => { return _DoClientAction(act.Substring(2), false, singlehc); });
				return true;
				}
			return _DoClientAction(act, false, singlehc);
			}


		/// <summary>
		/// Replaces markers in a fixed order, prompting the user for each, then sends the finished
		/// string to DoAction for singlehc or for every selected device in grid order. A cancelled
		/// prompt returns false before anything is sent. Built-in commands such as DELAY:,
		/// SETCLOCKS, FINDBOXES, LEDSHOW, RemoveDevice and UploadConfig return early and do not
		/// reach the devices.
		/// </summary>
		bool _DoClientAction(string act, bool single_thread = false, HaloClient singlehc = null, bool doIllum = false)
			{
			// %SHOWROW% makes each targeted row grow by 2 px while its action is being sent.
			if (act.StartsWith("%SHOWROW%"))
				{
				doIllum = true;
				act = act.Substring(9);
				}
			if (act.StartsWith("%OPENDL%"))
				{
				if (_DoClientAction(act.Substring(8), single_thread, singlehc, doIllum))
					{
					if (MBShow("Open downloads folder ?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
						{
						openDownloadsFolderToolStripMenuItem_Click(null, null);
						}
					return true;
					}
				return false;
				}
			// %VARY:a,b% runs the action once per listed value and always returns true. A "LOOP:n"
			// entry restarts the list n more times, so %VARY:x,y,LOOP:2% runs x and y three times
			// each. Inside values, \c stands for a comma, \p for a percent sign and \\ for a
			// backslash.
			if (act.Contains("%VARY:"))
				{
				Match m = Regex.Match(act, @"(.*)%VARY:([^%]*)%(.*)", RegexOptions.None);
				if (!m.Success)
					{
					G.Log("Bad %VARY" + act);
					return false;
					}
				string[] f = m.Groups[2].Value.Split(',');
				int lop = -1;
				for (int ix = 0; ix < f.Length; ix++)
					{
					if (f[ix].StartsWith("LOOP:"))
						{
						if (lop == -1 && !int.TryParse(f[ix].Substring(5), out lop))
							lop = 1;
						if (--lop >= 0)
							ix = -1;
						continue;
						}
					string gg = f[ix].Replace(@"\\", "*BACK*SLASH*HERE*").Replace(@"\c", ",").Replace(@"\p", @"%").Replace("*BACK*SLASH*HERE*", @"\");
					_DoClientAction(m.Groups[1] + gg + m.Groups[3], single_thread, singlehc, doIllum);
					}
				return true;
				}
			// This is different from "/DELAY" because command is executed
			// before the delay instead of after
			if (act.Contains("%DELAYAFTER:"))
				{
				// Runs the action with the marker removed, then pauses. A non-numeric delay
				// becomes 1 ms, which UISleep rounds up to 200.
				Match m = Regex.Match(act, @"(.*)%DELAYAFTER:([^%]*)%(.*)", RegexOptions.None);
				if (!m.Success)
					{
					G.Log("Bad %DELAYAFTER" + act);
					return false;
					}
				int delayMs = 0;
				if (!int.TryParse(m.Groups[2].Value, out delayMs))
					delayMs = 1;
				bool res = _DoClientAction(m.Groups[1].Value + m.Groups[3].Value, single_thread, singlehc, doIllum);
				UISleep(delayMs);
				return res;
				}
			// DELAY:n pauses n ms while pumping the UI; a bad number returns false.
			if (act.StartsWith("DELAY:"))
				{
				int dlyval = 0;
				if (!int.TryParse(act.Substring(6), out dlyval))
					return false;
				UISleep(dlyval);
				return true;
				}
			// "&&" makes the send loop wait after each device until HaloClient.DoActionsBusy
			// reaches 0. It checks up to 1000 times with UISleep(10), which sleeps 200 ms each, so
			// the wait lasts at most about 200 s per device.
			if (act.StartsWith("&&"))
				{
				single_thread = true;
				act = act.Substring(2);
				}
			if (act.StartsWith("DeviceName") && singlehc != null)
				{
				ChangeHaloName(singlehc);
				return true;
				}
			// These start async void methods and return true at once, without waiting for them to
			// finish.
			if (act.StartsWith("SETCLOCKS"))
				{
				SetToPCClock();
				return true;
				}
			if (act.StartsWith("COLOREACH"))
				{
				ColorEach();
				return true;
				}
			if (act.StartsWith("FINDBOXES"))
				{
				FindBoxes();
				return true;
				}
			// Starts a new LED show from a chosen CSV, closing any running one. The due time is
			// set to now, so the first line plays on the next timer tick.
			if (act.StartsWith("LEDSHOW"))
				{
				if (LEDSeqFile != null)
					{
					LEDSeqFile.Close();
					LEDSeqFile = null;
					}
				var fn = PickFile("csvdir","LED Sequence", ".csv", "CSV Files|*.csv");
				if (fn == null)
					return false;
				LEDSeqFile = new StreamReader(fn);
				LEDSeqDelay = G.NOW();
				return true;
				}
			if (act.Contains("%EULANAME%"))
				{
				string[] info = HaloEula.Popup();
				if (info == null)
					return false;
				act = act.Replace("%EULANAME%", info[0]).Replace("%EULAORG%", info[1])
					.Replace("%EULAEMAIL%", info[2]).Replace("%EULAPHONE%", info[3]);
				}
			if (act.Contains("%BROWSER%"))
				{
				act = act.Replace("%BROWSER%", G.ini.ReadStr("opts", "browser", @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe"));
				}
			if (act.Contains("%ASCEND%"))
				{
				string ntmp = Form1.PromptString("Number", "Enter starting number", "");
				if (ntmp == null)
					return false;
				int startNumber = 0;
				if(int.TryParse(ntmp, out startNumber))
					HaloClient.AscendingNumber = startNumber;
				else
					return false;
				}
			// Each %NUMTIME% is replaced by the value G.jsnow returns.
			while (act.Contains("%NUMTIME%"))
				act = act.Replace("%NUMTIME%", G.jsnow().ToString());
			// Each %BITS:spec% in turn becomes the value PromptBits returns for that spec.
			while (act.Contains("%BITS:"))
				{
				Match m = Regex.Match(act, @"(.*)%BITS:([^%]*)%(.*)", RegexOptions.None);
				if (!m.Success)
					{
					HaloClient.MaybeQuit("Can't parse BITS of "+act, "Problem");
					return false;
					}
				var bitsSpec = m.Groups[2].ToString();
				var res = PromptBits(bitsSpec);
				if (res == null)
					return false;
				act = m.Groups[1] + res + m.Groups[3];
				}
			if (act.Contains("%INTEGER:"))
				{
				// %INTEGER:lo:hi:prompt% or %INTEGER:lo:hi% asks for a whole number between lo and
				// hi inclusive, and y/Y or n/N count as 1 or 0. For example, %INTEGER:0:5%
				// answered with 7 shows an error, ends any sequence and returns false; an empty lo
				// or hi also returns false.
				Match m = Regex.Match(act, @"(.*)%INTEGER:(\d*):(\d*):([^%]*)%(.*)", RegexOptions.None);
				int promi = 0;
				int tailGroup = 0;
				if (m.Success)
					{
					promi = 4;
					tailGroup = 5;
					}
				else
					{
					m = Regex.Match(act, @"(.*)%INTEGER:(\d*):(\d*)%(.*)", RegexOptions.None);
					tailGroup = 4;
					}
				if (!m.Success)
					{
					G.Log("%INTEGER failed: " + act);
					return false;
					}
				int intlo = 0;
				int inthi = 1;
				int valu = intlo;
				if (!int.TryParse(m.Groups[2].ToString(), out intlo))
					return false;
				if (!int.TryParse(m.Groups[3].ToString(), out inthi))
					return false;
				string ints = promi > 0 ? PromptString("", m.Groups[promi].ToString().Replace("\\n", "\n"), "")
					: PromptString("Number", "Enter value from " + intlo + " to " + inthi, "");
				if (ints == null)
					return false;
				if (ints == "y" || ints == "Y") ints = "1";
				if (ints == "n" || ints == "N") ints = "0";
				if (!Int32.TryParse(ints, out valu) || valu < intlo || valu > inthi)
					{
					System.Windows.Forms.MessageBox.Show(ints + " is not between " + intlo + " and " + inthi);
					ActiveCustButEnd();
					return false;
					}
				act = m.Groups[1] + valu.ToString() + m.Groups[tailGroup];
				}
			if (act.Contains("%EMAILS:"))
				{
				Match m = Regex.Match(act, @"^(.*)%EMAILS:([^%]*)%(.*)$", RegexOptions.None);
				if (!m.Success)
					{
					G.Log("%EMAILS failed: " + act);
					return false;
					}
				string right = m.Groups[3].ToString();
				string deflt = "";
				var emails = PromptString("Enter", m.Groups[2].ToString() + ":", deflt);
				if (emails == null)
					{
					return false;
					}
				// Removes brackets, spaces and quotes and turns the comma list into a JSON string
				// array, so "p, q" becomes ["p","q"].
				emails = "[\"" + emails.Replace("[", "").Replace(" ", "").Replace("]", "").Replace("\"", "").Replace(",", "\",\"") + "\"]";
				Regex.Match(emails, "", RegexOptions.None);
				act = m.Groups[1].ToString() + emails + right;
				}
			// Handles %STRING:prompt|regex% or %STRING:prompt%. Lazy matching takes the leftmost
			// marker first, and the loop repeats until none is left. The regex LOMAC accepts six
			// hex pairs and stores them lowercase without separators, so AA-BB-CC-DD-EE-FF becomes
			// aabbccddeeff.
			while (act.Contains("%STRING:"))
				{
				// %STRING:PROMPT|REGEX%
				string filter = null;
				string rest;
				Match m = Regex.Match(act, @"^(.*?)%STRING:([^|]*)\|([^%]*)%(.*)$", RegexOptions.None);
				if (m.Success)
					{
					filter = m.Groups[3].ToString();
					rest = m.Groups[4].ToString();
					}
				else
					{
					m = Regex.Match(act, @"^(.*?)%STRING:([^%]*)%(.*)$", RegexOptions.None);
					if (!m.Success)
						{
						G.Log("%STRING failed: " + act);
						return false;
						}
					rest = m.Groups[3].ToString();
					}
				string deflt = "";
				string nam = m.Groups[2].ToString();
				int jsonidx = 0;
				// Each leading ':' on the prompt adds one level of JSON string encoding, and the
				// outer quotes are then removed. With one ':', the answer a"b becomes a\"b, ready
				// to sit inside an existing JSON string.
				while (nam.StartsWith(":"))
					{
					jsonidx++;
					nam = nam.Substring(1);
					}
				// leading "__" allows an empty answer to remove the value
				bool forceremove = nam.StartsWith("__");
				if (forceremove)
					nam = nam.Substring(2);
				string ss = PromptString("Enter", nam + ":", deflt, (filter != null && filter.Equals("LOMAC")) ? "([a-fA-F0-9]{2}[-:]?){6}" : filter);
				if (ss == null)
					return false;
				if (filter != null && filter.Equals("LOMAC"))
					ss = ss.ToLower().Replace("-", "").Replace(":", "");
				// A literal % in the answer becomes PERCENT_ESCAPE, so later marker scans cannot
				// read it as the start of a marker.
				ss = ss.Replace("%", PERCENT_ESCAPE);
				// nested JSON encoding
				if (jsonidx>0)
					{
					while(jsonidx-- > 0)
						ss=JsonConvert.SerializeObject(ss);
					ss = ss.Substring(1, ss.Length - 2);
					}
				string head = m.Groups[1].ToString();
				// With the "__" prefix, an empty answer renames the JSON key just before the value
				// by adding a fixed suffix. This requires the head to end in ":" with its quotes
				// and the tail to start with a quote; otherwise the action is refused.
				if (forceremove)
					{
					if (!rest.StartsWith("\"") || !head.EndsWith("\":\""))
						{
						G.Log("Not valid for removal: " + act);
						return false;
						}
					if (ss == "")
						head = head.Substring(0, head.Length - 3) + "_disa9872367\":\"";
					}
				act = head + ss + rest;
				// %REPTSTR% repeats the latest answer elsewhere in the action.
				act = act.Replace("%REPTSTR%", ss);
				G.Log(act);
				}
			act = Regex.Replace(act, "%DOWNLOADS%", G.downloads_folder);
			if (act.StartsWith("ini~"))
				{
				EditIni(act);
				return true;
				}
			// SingleLogon sets new credentials on the single device and clears its working ones;
			// without singlehc it returns false.
			if (act == "SingleLogon")
				{
				var lgu = LogOn.GetUserPswdRole("Single Logon User", 1);
				if (lgu == null)
					return false;
				if (singlehc != null)
					{
					singlehc.WorkingPassword = singlehc.WorkingUsername="";
					singlehc.Username = lgu[0];
					singlehc.Password = lgu[1];
					return true;
					}
				return false;
				}
			if (act == "RemoveDevice")
				{
				removeDevice(false);
				return true;
				}
			if (act == "KeepDevice")
				{
				removeDevice(true);
				return true;
				}
			if (act == "UploadConfig")
				return uploadConfig();
			if (act == "StaticIPRange")
				{
				StopScan();
				return ChangeIP.SetIpAddr(null, singlehc);
				}
			if (act == "UseDHCP")
				{
				useDHCP();
				return true;
				}
			// "UploadPackage:file" uploads that file without a dialog by setting the automation
			// override for the duration of the call.
			if (act.StartsWith("UploadPackage:"))
				{
				PollCustButsName = act.Substring(14);
				var res = uploadPackage();
				PollCustButsName = null;
				return res;
				}
			if (act == "UploadPackage")
				return uploadPackage();
			if (act.Contains("%NEWIPADDR%"))
				{
				return ChangeIP.SetIpAddr(act, null);
				}
			if (act.Contains("%WAVEFILE%"))
				{
				StopScan();
				var fn = PickFile("wavdir","Upload Wavefile", ".wav", "Wave Files|*.wav");
				if (fn == null)
					return false;
				act = act.Replace("%WAVEFILE%", fn);
				act = act.Replace("%WAVEFILENAME%", System.IO.Path.GetFileName(fn));
				}
			// %AFILE:title|settingkey|defaultext|filter% asks for a file and remembers its path
			// under that opts key; %AFILENAME% then receives just the file name.
			if (act.Contains("%AFILE:"))
				{
				StopScan();
				// %AFILE:NAME|INIDIR|PTRN|FILT%
				Match m = Regex.Match(act, @"^(.*)%AFILE:([^|]*)\|([^|]*)\|([^|]*)\|([^%]*)\%(.*)$", RegexOptions.None);
				G.Log("AFILE: [" + m.Groups[0].ToString() + "] [" + m.Groups[1].ToString() + "] [" + m.Groups[2].ToString()
					+ "] [" + m.Groups[3].ToString() + "] [" + m.Groups[4].ToString() + "] [" + m.Groups[5].ToString() + "]");
				if (!m.Success)
					{
					G.Log("%AFILE failed: " + act);
					return false;
					}
				var fn = PickFile(m.Groups[3].ToString(), m.Groups[2].ToString(), m.Groups[4].ToString(), m.Groups[5].ToString());
				if (fn == null)
					return false;
				act = m.Groups[1] + fn + m.Groups[6];
				act = act.Replace("%AFILENAME%", System.IO.Path.GetFileName(fn));
				G.Log("AFILE RES=" + act);
				}
			if (act.Contains("%H4FIRMWARE%"))
				{
				StopScan();
				string fn = PickFile("h4fw","Update HALO 4 Firmware", ".bin", "Firmware|*.bin");
				if (fn == null)
					return false;
				act = act.Replace("%H4FIRMWARE%", fn);
				}
			if (act.Contains("%JSONFILE%"))
				{
				var fn = SelectJSONFile();
				if (fn == null)
					return false;
				act = act.Replace("%JSONFILE%", fn);
				}
			// The chosen time zone, H4 time zone and country are written back to opts, so the next
			// prompt starts from them.
			if (act.Contains("%TIMEZONE%"))
				{
				string xy = G.ini.ReadStr("opts", "tz");
				xy = ComboBox.GetTimezone(xy);
				if (xy == null)
					return false;
				G.ini.WriteStr("opts", "tz", xy);
				act = act.Replace("%TIMEZONE%", xy);
				}
			if (act.Contains("%H4TIMEZONE%"))
				{
				string xy = G.ini.ReadStr("opts", "h4tz");
				xy = ComboBox.GetH4Timezone(xy);
				if (xy == null)
					return false;
				G.ini.WriteStr("opts", "h4tz", xy);
				act = act.Replace("%H4TIMEZONE%", xy);
				}
			if (act.Contains("%COUNTRYCODE%"))
				{
				string xy = G.ini.ReadStr("opts", "countrycode");
				xy = ComboBox.GetCountry(xy);
				if (xy == null)
					return false;
				G.ini.WriteStr("opts", "countrycode", xy);
				act = act.Replace("%COUNTRYCODE%", xy);
				}
			// %ROLE% in the action makes the prompt ask for a role as well (mode 3 instead of 1);
			// the new user is also added through LogOn.AddHDMUser.
			if (act.Contains("%ADDUSER%"))
				{
				string[] lgu = LogOn.GetUserPswdRole("Add New User", act.Contains("%ROLE%") ? 3 : 1);
				if (lgu == null)
					return false;
				act = act.Replace("%ADDUSER%", lgu[0]);
				act = act.Replace("%PSWD%", lgu[1]);
				act = act.Replace("%ROLE%", lgu[2]);
				LogOn.AddHDMUser(lgu[0], lgu[1]);
				}
			if (act.Contains("%SSIDPASS%"))
				{
				string[] lgu = LogOn.GetUserPswdRole("Enter SSID & Password", 5);
				if (lgu == null)
					return false;
				// '~' in the SSID or password is replaced, because '~' separates the parts of an
				// action string.
				act = act.Replace("%SSIDPASS%", EscapeArg(lgu[0]));
				act = act.Replace("%PSWD%", EscapeArg(lgu[1]));
				}
			// For %MISCUSERxprompt%, the first character after MISCUSER is always dropped. When
			// that character is '_', an empty user or password renames the JSON key before it
			// instead of sending an empty value. For example, %MISCUSER_Admin% prompts with
			// "Admin".
			if (act.Contains("%MISCUSER"))
				{
				Match m1 = Regex.Match(act, @"(.*)%MISCUSER([^%]*)%(.*)", RegexOptions.None);
				if (!m1.Success)
					{
					G.Log("Bad %MISCUSER");
					return false;
					}
				string prmt = m1.Groups[2].ToString();
				string p1 = m1.Groups[1].ToString();
				string p3 = m1.Groups[3].ToString();
				// We don't want to block leaving userid blank as a way
				// of deleting existing userid
				bool forcedelete = prmt.StartsWith("_");
				if (prmt != "")
					prmt = prmt.Substring(1);
				string[] lgu = LogOn.GetUserPswdRole(prmt != "" ? prmt : "Enter User & Password", 1);
				if (lgu == null)
					return false;
				if (forcedelete && p1.EndsWith("\":\"") && lgu[0] == "")
					p1 = p1.Substring(0, p1.Length - 3) + "_defeat1234\":\"";
				act = p1 + lgu[0] + p3;
				m1 = Regex.Match(act, @"(.*)%PSWD%(.*)", RegexOptions.None);
				if (m1.Success)
					{
					p1 = m1.Groups[1].ToString();
					p3 = m1.Groups[2].ToString();
					if (forcedelete && p1.EndsWith("\":\"") && lgu[1] == "")
						p1 = p1.Substring(0, p1.Length - 3) + "_defeat1234\":\"";
					act = p1 + lgu[1] + p3;
					}
				}
			if (act.Contains("%H4USER%"))
				{
				string[] lgu = LogOn.GetUserPswdRole("Enter User & Password", 1);
				if (lgu == null)
					return false;
				act = act.Replace("%H4USER%", lgu[0]);
				act = act.Replace("%PSWD%", lgu[1]);
				HaloClient.Halo4FirstUser = lgu[0];
				HaloClient.Halo4FirstPswd = lgu[1];
				LogOn.AddHDMUser(lgu[0], lgu[1]);
				}
			if (act.Contains("%CHANGEUSER%"))
				{
				int selTypes = this.SelectedTypes(singlehc);
				// When devices of both kinds are ticked the prompt title changes, and any targeted
				// IsHalo4 device adds 8 to the prompt mode.
				string[] lgu = LogOn.GetUserPswdRole(((selTypes & 3) == 3) ? ("Change User (HALO 4 cannot change userid)") : ("Change User"), 3 + ((selTypes & 2) != 0 ? 8 : 0), singlehc);
				if (lgu == null)
					return false;
				act = act.Replace("%CHANGEUSER%", lgu[0]);
				act = act.Replace("%PSWD%", lgu[1]);
				act = act.Replace("%ROLE%", lgu[2]);
				LogOn.AddHDMUser(lgu[0], lgu[1]);
				}
			else if (act.Contains("%REMOVEUSER%"))
				{
				string[] lgu = LogOn.GetUserPswdRole("Remove User", 0);
				if (lgu == null)
					return false;
				act = act.Replace("%REMOVEUSER%", lgu[0]);
				G.Log(act);
				}
			// Raising PollCustButsBusy holds any button sequence until every device has been
			// handed the action; finally lowers it again on every path.
			Interlocked.Increment(ref Form1.PollCustButsBusy);
			try
				{
				// Rows are walked in grid order, so devices receive the action in the order the
				// user sees them.
				foreach (DataGridViewRow row in grd.Rows)
					{
					HaloClient ha = FindClientByRow(row);
					if ((singlehc != null) ? (singlehc == ha) : ha.Selected)
						{
						if (doIllum)
							Illuminate(row);
						ha.DoAction(act);
						if (doIllum)
							Application.DoEvents();
						if (single_thread)
							{
							int cntdn = 0;
							while (HaloClient.DoActionsBusy > 0 && cntdn < 1000)
								{
								UISleep(10);
								cntdn++;
								}
							G.Log("DoActionsBusy " + ha.IPAddress + " " + ha.mymac + " #" + cntdn);
							}
						if (doIllum)
							Unilliuminate(row);
						}
					}
				}
			catch (Exception ee)
				{
				G.Log("DoClientAction error " + act+" "+ee.ToString());
				}
			finally
				{
				Interlocked.Decrement(ref PollCustButsBusy);
				if (single_thread)
					G.Log("DoClientAction done " + act);
				}
			return true;
			}
		int saveDividerHeight;
		/// <summary>
		/// Restores the divider height saved by Illuminate, so the two calls must come in pairs for
		/// each row.
		/// </summary>
		void Unilliuminate(DataGridViewRow row)
			{
			row.DividerHeight=saveDividerHeight;
			}
		/// <summary>
		/// Saves the row's divider height and adds 2 px.
		/// </summary>
		void Illuminate(DataGridViewRow row)
			{
			saveDividerHeight = row.DividerHeight;
			row.DividerHeight = saveDividerHeight + 2;
			}
		/*********************************************************************
		1 if any selected are not HALO 4
		2 if any selected are HALO 4
		3 if both
		If singlehc!=null, do only that one
		*********************************************************************/
		int SelectedTypes(HaloClient singlehc=null)
			{
			// Bit 1 means a targeted device is not IsHalo4 and bit 2 that one is; SelectedCount is
			// recounted over all rows even when singlehc is given.
			int res = 0;
			SelectedCount = 0;
			foreach (DataGridViewRow row in grd.Rows)
				{
				HaloClient ha = FindClientByRow(row);
				if (ha.Selected)
					SelectedCount++;
				if (singlehc==null?ha.Selected:singlehc==ha)
					{
					if (ha.IsHalo4)
						res |= 2;
					else
						res |= 1;
					}
				}
			return res;
			}

		/// <summary>
		/// Type 1 unticks IsHalo4 devices and type 2 unticks the others; SelectedCount is counted
		/// before any unticking.
		/// </summary>
		void SelectType(int type)
			{
			G.grid.grd.CurrentCell = null;
			SelectedCount = 0;
			foreach (DataGridViewRow row in grd.Rows)
				{
				HaloClient ha = FindClientByRow(row);
				if (ha.Selected)
					SelectedCount++;
				if ((type == 1 && ha.IsHalo4) ||
					(type == 2 && !ha.IsHalo4))
					{
					ha.Selected = false;
					row.Cells[0].Value = "F";
					}
				}
			}
		/// <summary>
		/// Removes start from the front of act and returns true only when act begins with it.
		/// </summary>
		bool Parse(ref string act, string start)
			{
			if (!act.StartsWith(start))
				return false;
			act = act.Substring(start.Length);
			return true;
			}
		/// <summary>
		/// Reads optional prefixes in this order. $H4$ or $H23$ offers to untick devices of the
		/// other kind. Then come $ALLOWNONE$, then $CONF$ or $NOCONF$, then "..." (confirm when
		/// several are selected) and ".!" (refuse when several are selected). After the
		/// confirmation, ".." warns unless exactly one is selected. Without $ALLOWNONE$, an action
		/// needs a selected device unless it starts with "ini".
		/// </summary>
		private void ConfirmClientAction(string act, string menu, HaloClient singlehc=null)
			{
			int selTypes = SelectedTypes(singlehc);
			if (Parse(ref act, "$H4$") && selTypes != 2)
				{
				if ((selTypes & 2) == 0 || singlehc != null)
					{
					MBShow("This is for HALO 4 only. None are selected.");
					return;
					}
				if (MBShow("This is for HALO 4 only. Deselect others ?", "", MessageBoxButtons.YesNo) != DialogResult.Yes)
					return;
				SelectType(selTypes = 2);
				}
			if (Parse(ref act, "$H23$") && selTypes != 1)
				{
				if ((selTypes & 1) == 0 || singlehc != null)
					{
					MBShow("This is for HALO 2,3 only. None are selected.");
					return;
					}
				if (MBShow("This is for HALO 2,3 only. Deselect others ?", "", MessageBoxButtons.YesNo) != DialogResult.Yes)
					return;
				SelectType(selTypes = 1);
				}
			if (singlehc == null)
				{
				if (act.StartsWith("$ALLOWNONE$"))
					{
					act = act.Substring(11);
					}
				else if (!act.StartsWith("ini") && SelectedCount < 1)
					{
					MBShow("No Halos are selected");
					return;
					}
				}
			bool conf_th = ConfirmAll;
			if (act.StartsWith("$CONF$"))
				{
				conf_th = true;
				act = act.Substring(6);
				}
			else if (act.StartsWith("$NOCONF$"))
				{
				conf_th = false;
				act = act.Substring(8);
				}
			// A row-menu action counts as one device, whatever is ticked.
			int selectedCount = (singlehc != null) ? 1 : SelectedCount;
			if (act.StartsWith("..."))
				{
				if (selectedCount > 1)
					conf_th = true;
				act = act.Substring(3);
				}
			if (act.StartsWith(".!"))
				{
				if (selectedCount > 1)
					{
					MBShow("This action is not permitted on more than 1 Halo at a time.", menu);
					return;
					}
				act = act.Substring(2);
				}
			if (!conf_th || MBShow(
					(selectedCount == 1) ? "Are you sure you want to affect the selected device?" : "Are you sure you want to affect all " + SelectedCount + " selected devices?", menu, MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
				if (act.StartsWith(".."))
					{
					if (selectedCount != 1)
						if (MBShow("This action is usually used on 1 device at a time.\r\nProceed anyway ?", menu, MessageBoxButtons.YesNo) != DialogResult.Yes)
							return;
					act = act.Substring(2);
					}
				DoClientAction(act, singlehc);
				}
			}
		/// <summary>
		/// Rebuilds Actions from the "actions" lines. "!" lines count only after SPECIAL is typed.
		/// "$$label action" adds only a row-menu entry, and "$$$rowlabel menulabel action" adds
		/// both. "-" adds a separator, NOCLOSE keeps the current drop-down open on clicks, "*Name"
		/// opens a submenu and a bare "*" closes it. "name=action" adds an item whose Tag keeps the
		/// action.
		/// </summary>
		private void AddCustActions()
			{
			G.Log("AddCustActions");
			actionsToolStripMenuItem.DropDownItems.Clear();
			List<string> act = G.ini.ReadLines("actions", true);
			if (act.Count == 0)
				return;
			// Room for the Actions root plus four nested submenu levels.
			ToolStripMenuItem[] parent_menu = new ToolStripMenuItem[5];
			int cntr = 0;
			parent_menu[cntr] = actionsToolStripMenuItem;
			InitContextMenu();

			foreach (string full_cmd in act)
				{
				// parts is declared inside the loop, so each click handler captures its own line's
				// action rather than the last one read.
				string[] parts;
				string cmd = full_cmd;
				if (cmd.StartsWith("!"))
					{
					if (!permitsp)
						continue;
					cmd = cmd.Substring(1);
					}
				if (cmd.StartsWith("$$"))
					{
					if (cmd.StartsWith("$$$"))
						{
						cmd = cmd.Substring(3);
						// A space-split into three parts, so both labels must be single words
						// while the action may contain spaces.
						parts = cmd.Split(new char[] { ' ' }, 3);
						AddContextMenuItem(parts[0], parts[2]);
						cmd = parts[1] + "=" + parts[2];
						}
					else
						{
						cmd = cmd.Substring(2);
						parts = cmd.Split(new char[] { ' ' }, 2);
						AddContextMenuItem(parts[0], parts[1]);
						continue;
						}
					}
				if (cmd.StartsWith("-"))
					{
					parent_menu[cntr].DropDown.Items.Add(new ToolStripSeparator());
					continue;
					}
				if (cmd.StartsWith("NOCLOSE"))
					{
					parent_menu[cntr].DropDown.Closing += new ToolStripDropDownClosingEventHandler(DropDown_Closing);
					continue;
					}
				if (cmd.StartsWith("*"))
					{
					string s1 = cmd.Substring(1);
					if (s1 == "")
						{
						// A bare "*" at the root stays at the root.
						if (cntr <= 0)
							parent_menu[cntr = 0] = actionsToolStripMenuItem;
						else
							cntr--;
						continue;
						}
					parent_menu[++cntr] = new ToolStripMenuItem(s1);
					if (cntr > 1) parent_menu[cntr].Font = new Font(parent_menu[cntr].Font, FontStyle.Bold);
					parent_menu[cntr - 1].DropDownItems.Add(parent_menu[cntr]);
					continue;
					}
				parts = cmd.Split("=".ToCharArray(), 2);
				var ts = new ToolStripMenuItem(parts[0]);
				ts.Font = actionsToolStripMenuItem.Font;
				ts.Tag = parts[1];
				ts.Click += delegate (object source, EventArgs ea)
				{
					ConfirmClientAction(parts[1], ((ToolStripMenuItem)source).Text);
				};
				parent_menu[cntr].DropDown.Items.Add(ts);
				}
			}
		void Grd_MouseDown(object sender, MouseEventArgs e)
			{
			GrdClickX = e.X;
			GrdClickY = e.Y;
			}
		/// <summary>
		/// Prompts for a name, starting from config.devicename, and replaces control characters and
		/// several space characters with '_'. The adjusted name is shown again until the user
		/// accepts it unchanged; for example "Lobby East" comes back as "Lobby_East", and a second
		/// OK sends it. An empty answer or Cancel returns false. The name is JSON-quoted and sent
		/// to hc, or to the selection when hc is null.
		/// </summary>
		private bool ChangeHaloName(HaloClient hc)
			{
			string defaultname;
			if (hc != null)
				defaultname = hc.find("config.devicename");
			else
				defaultname = "";
			string caption = "Name:";
			string adjusted;
			do
				{
				adjusted = Form1.PromptString(Form1.DlgPrefix + "Device Name", caption, defaultname);
				if (adjusted == null || adjusted == "")
					return false;
				 Regex rgx = new Regex("[\u0000-\u0020\u007F\u00A0\u2000-\u200B\u202F\u205F\u3000\uFEFF]");
				defaultname = rgx.Replace(adjusted, "_");
				caption = "Adjusted name:";
				} while (defaultname != adjusted);
			string ss = "PUT~/api/config/gstate/config~{\"devicename\":" + JsonConvert.ToString(defaultname) + "}";
			if (hc != null)
				hc.DoAction(ss);
			else
				DoClientAction(ss);
			return true;
			}
		private void changeDeviceNameToolStripMenuItem_Click(object sender, EventArgs e)
			{
			DataGridView.HitTestInfo info = grd.HitTest(GrdClickX, GrdClickY);
			DataGridViewRow row = grd.Rows[info.RowIndex];
			foreach (var ha in G.halos)
				{
				if (ha.RowId == (int)row.Tag)
					ChangeHaloName(ha);
				}
			}
		/// <summary>
		/// Modal text prompt that returns the entered text, or null on Cancel, which also ends any
		/// button sequence. With a regex, OK is enabled only while the text contains a match
		/// (IsMatch is not anchored), and the regex "^$" shows no text box. Caption and label pass
		/// through EscapeA.
		/// </summary>
		public static string PromptString(string caption, string text, string dflt, string regex=null)
			{
			if (String.IsNullOrWhiteSpace(regex))
				regex = null;
			int width = 300;
			int currTop = 10;
			int left = 10;
			Form prompt = new Form()
				{
				Width = width,
				Height = 50,
				AutoSize = true,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				Text = EscapeA(caption),
				StartPosition = FormStartPosition.CenterScreen
				};
			Label textLabel = new Label() { Left = left, Top = currTop, Text = EscapeA(text) };
			textLabel.AutoSize = true;
			prompt.Controls.Add(textLabel);
			currTop += textLabel.Height*2;
			TextBox textBox = null;
			if (regex == null || regex != "^$")
				{
				textBox = new TextBox() { Left = left, Top = currTop, Text = dflt, Width = width - left * 3 };
				prompt.Controls.Add(textBox);
				currTop += textBox.Height*2;
				}
			var button1 = new Button()
				{
				Text = "Cancel",
				Left = width / 4 - 50,
				Width = 100,
				Top = currTop,
				DialogResult = DialogResult.Cancel
				};
			prompt.Controls.Add(button1);
			Button confirmation = new Button()
				{
				Text = "Ok",
				Left = width * 3 / 4 - 50,
				Width = 100,
				Top = currTop,
				DialogResult = DialogResult.OK,
				Enabled = (regex == null)
				};
			prompt.Controls.Add(confirmation);
			currTop += 30;
			if (regex != null && textBox!=null)
				{
				textBox.TextChanged += delegate (Object s, EventArgs e)
				{
					confirmation.Enabled = Regex.IsMatch(textBox.Text, regex);
				};
				}
			confirmation.Click += (sender, e) => { prompt.Close(); };
			button1.Click += (sender, e) => { prompt.Close(); };
			prompt.AcceptButton = confirmation;
			prompt.CancelButton = button1;
			G.Position(prompt);
			string rslt = prompt.ShowDialog() != DialogResult.OK ? null : (textBox != null) ? textBox.Text : "";
			prompt.Dispose();
			if (rslt == null)
				G.mainwindow.ActiveCustButEnd();
			return rslt;
			}
		/// <summary>
		/// Replaces '~' so the value cannot split an action string.
		/// </summary>
		public static string EscapeArg(string arg)
			{
			return arg.Replace("~","_ESCAPED_TILDE_");
			}
		/// <summary>
		/// Expands backslash codes in dialog text: \C comma, \c colon, \P percent, \T tilde, \t
		/// tab, \n newline. \\ is first swapped for a placeholder, so a doubled backslash followed
		/// by n comes out as a backslash and n, not a newline.
		/// </summary>
		private static string EscapeA(string ss)
			{
			return ss.Replace("\\\\", "DOUBLEBACKSLASH").Replace("\\C", ",").Replace("\\c", ":")
				.Replace("\\P","%").Replace("\\T","~").Replace("\\t", "\t").Replace("\\n", "\n").Replace("DOUBLEBACKSLASH", "\\");
			}
		/// <summary>
		/// Clicks the PromptBits button whose bit is 1 while such a dialog is open; false
		/// otherwise.
		/// </summary>
		public static bool ForceOK()
			{
			Button x = OkChoice;
			if (x != null)
				{
				x.PerformClick();
				return true;
				}
			return false;
			}
		
		public static string PERCENT_ESCAPE= "__ESCAPED_PERCENT_HERE__";
		static Button OkChoice = null;
		public static int DialogClosed = 0;
		/// <summary>
		/// The spec is "[SINGLE:][YESNO:]title,label,start,text,bit,text,bit,...", with SINGLE:
		/// before YESNO:. Checkbox mode starts from start with every box unticked and XORs a box's
		/// bit on each toggle, so start 0 with bits 1 and 4 ticked gives "5". SINGLE: shows buttons
		/// instead, and the clicked one closes with start XOR its bit. YESNO turns "0" into "false"
		/// and anything else into "true". Cancel returns null and ends any sequence.
		/// </summary>
		private string PromptBits(string paramz)
			{
			bool isRadio = paramz.StartsWith("SINGLE:");  // rather than CHECKBOX
			if (isRadio)
				paramz = paramz.Substring(7);
			bool isYesNo = paramz.StartsWith("YESNO:");  // rather than 0,1
			if (isYesNo)
				paramz = paramz.Substring(6);
			string[] p = paramz.Split(',');
			if (p.Length < 4)
				HaloClient.MaybeQuit("too few params: " + paramz, "Problem");
			int hh = 50;
			int width = 300;
			int currTop = 10;
			int left = 10;
			int ht2 = 25;
			Form prompt = new Form()
				{
				Width = width,
				Height = hh,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				Text = EscapeA(p[0]),
				StartPosition = FormStartPosition.CenterScreen
				};
			// It's the label
			prompt.Controls.Add(new Label()
				{
				Left = left,
				Top = currTop,
				Text = EscapeA(p[1]),
				Width = width - left * 2,
				AutoSize = true
				});
			currTop += ht2;
			int valu = G.parsei(p[2]);
			// Text/bit pairs start at index 3; a trailing text without a bit is ignored.
			for (int ix = 3; ix < p.Length - 1; ix += 2)
				{
				if (isRadio)
					{
					var rb = new Button()
						{
						Text = EscapeA(p[ix]),
						Left = left,
						AutoSize = true,
						Top = currTop,
						DialogResult = DialogResult.OK
						};
					int bit = G.parsei(p[ix + 1]);
					if (bit == 1)
						OkChoice = rb;
					rb.Click += delegate (Object sender, EventArgs e)
					{
						valu ^= bit;
						};
					prompt.Controls.Add(rb);
					currTop += (int)(rb.Height * 1.5);
					}
				else
					{
					var cb = new CheckBox() { Left = left, Top = currTop, AutoSize = true };
					int bit = G.parsei(p[ix + 1]);
					cb.CheckedChanged += delegate (Object sender, EventArgs e)
					{
						valu ^= bit;
					};
					prompt.Controls.Add(cb);
					var lb = new Label
						{
						Left = cb.Right,
						Top = currTop,
						Text = EscapeA(p[ix]),
						AutoSize = true
						};
					prompt.Controls.Add(lb);
					currTop += (int)(lb.Height * 1.5);
					}
				}
			currTop += ht2;
			var button1 = new Button()
				{
				Text = "Cancel",
				Left = width / 4 - 50,
				Width = 100,
				Top = currTop,
				DialogResult = DialogResult.Cancel
				};
			prompt.Controls.Add(button1);
			button1.Click += (sender, e) => { prompt.Close(); };
			prompt.CancelButton = button1;

			if (!isRadio)
				{
				var confirmation = new Button()
					{
					Text = "Ok",
					Left = width * 3 / 4 - 50,
					Width = 100,
					Top = currTop,
					DialogResult = DialogResult.OK
					};
				prompt.Controls.Add(confirmation);

				confirmation.Click += (sender, e) => { prompt.Close(); };
				prompt.AcceptButton = confirmation;
				}
			currTop += ht2;
			prompt.Height += currTop;
			G.Position(prompt);
			var res = prompt.ShowDialog() != DialogResult.OK ? null : valu.ToString();
			// OkChoice is cleared once the dialog closes, so ForceOK acts only while a dialog is
			// open.
			OkChoice = null;
			DialogClosed++;
			prompt.Dispose();
			if (res == null)
				G.mainwindow.ActiveCustButEnd();
			if (isYesNo && res != null)
				res = (res == "0") ? "false" : "true";
			return res;
			}
		/// <summary>
		/// Adds a column item, or a separator for "-", to the current View submenu, starting at the
		/// View root when no chain is active; clicks toggle the column through Ismi_Click.
		/// </summary>
		public void AddColMenu(string txt, bool check)
			{
			if (parent_menu[parent_menu_ndx] == null)
				{
				EndColSubmenu();
				parent_menu[parent_menu_ndx] = viewToolStripMenuItem;
				viewToolStripMenuItem.DropDown.Closing += new ToolStripDropDownClosingEventHandler(DropDown_Closing);
				}
			if (txt == "-")
				{
				parent_menu[parent_menu_ndx].DropDown.Items.Add(new ToolStripSeparator());
				return;
				}
			var ts = new ToolStripMenuItem(txt);
			if (check)
				ts.Checked = true;
			ts.Click += new EventHandler(Ismi_Click);
			parent_menu[parent_menu_ndx].DropDownItems.Add(ts);
			}
		/// <summary>
		/// reset=true returns to the root level; false pops one level, never going below 0.
		/// </summary>
		public void EndColSubmenu(bool reset = true)
			{
			if (reset || parent_menu_ndx <= 0)
				{
				parent_menu_ndx = 0;
				return;
				}
			parent_menu_ndx--;
			}
		/// <summary>
		/// New groups always attach directly under View. Double-clicking a group toggles its items
		/// through ColGroupClick, and its drop-down stays open on item clicks.
		/// </summary>
		public void AddColSubmenu(string txt)
			{
			parent_menu[++parent_menu_ndx] = new ToolStripMenuItem(txt);
			viewToolStripMenuItem.DropDownItems.Add(parent_menu[parent_menu_ndx]);
			parent_menu[parent_menu_ndx].DoubleClick += new EventHandler(ColGroupClick);
			parent_menu[parent_menu_ndx].DoubleClickEnabled = true;
			parent_menu[parent_menu_ndx].DropDown.Closing += new ToolStripDropDownClosingEventHandler(DropDown_Closing);
			}

		private int parent_menu_ndx = 0;

		/// <summary>
		/// Marks each View group checked when all its items are checked and unchecked when none
		/// are; a mixed group is unchecked with a lilac back colour.
		/// </summary>
		private void ColGroupUpdate()
			{
			foreach (object dd in viewToolStripMenuItem.DropDownItems)
				{
				ToolStripMenuItem group = dd as ToolStripMenuItem;
				if (group != null && group.HasDropDownItems)
					{
					bool any_checked = false;
					bool any_not_checked = false;
					for (int ix = 0; ix < group.DropDownItems.Count; ix++)
						{
						ToolStripMenuItem item = group.DropDownItems[ix] as ToolStripMenuItem;
						if (item != null)
							{
							if (item.Checked)
								any_checked = true;
							else
								any_not_checked = true;
							}
						}
					if (any_checked && !any_not_checked)
						{
						group.Checked = true;
						group.BackColor = Color.Transparent;
						}
					else if (any_not_checked && !any_checked)
						{
						group.Checked = false;
						group.BackColor = Color.Transparent;
						}
					else
						{
						group.Checked = false;
						group.BackColor = Color.FromArgb(204, 204, 255);
						}
					}
				}
			}
		/*********************************************************************
		Selects all of the options under this menu if any are unselected
		O/w if all are selected, would unselect all
		So double click means unselect all, unless some are unselected then select all the unselected
		*********************************************************************/
		private void ColGroupClick(object sender, EventArgs e)
			{
			// The first item decides the direction. If it is checked, every checked item is
			// unchecked and unchecked items stay; otherwise every unchecked item is checked. For
			// example, items on/off/on all end off, and off/on/off all end on.
			G.Log("ColGroupClick " + sender + " " + e);
			ToolStripMenuItem group = (ToolStripMenuItem)sender;
			int selecting = 0;
			for (int ix = 0; ix < group.DropDownItems.Count; ix++)
				{
				try
					{
					ToolStripMenuItem item = (ToolStripMenuItem)group.DropDownItems[ix];
					if (item.Checked)
						{
						if (selecting != 1)
							{
							selecting = 2;
							item.Checked = false;
							G.DeselectCol(item.Text);
							}
						}
					else
						{
						if (selecting != 2)
							{
							selecting = 1;
							item.Checked = true;
							G.SelectCol(item.Text);
							}
						}
					}
				catch (Exception ee)
					{
					G.Log("ColGroupClick " + ee.ToString());
					}
				}
			ColGroupUpdate();
			}
		/// <summary>
		/// Cancelling the close after an item click keeps the drop-down open, so several columns
		/// can be toggled in one visit.
		/// </summary>
		private void DropDown_Closing(object sender, ToolStripDropDownClosingEventArgs e)
			{
			if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
				{
				e.Cancel = true;
				}
			}
		private void Ismi_Click(object sender, EventArgs e)
			{
			ToolStripMenuItem li = (ToolStripMenuItem)sender;
			li.Checked = !li.Checked;
			if (li.Checked)
				{
				G.SelectCol(li.Text);
				}
			else
				{
				G.DeselectCol(li.Text);
				}
			ColGroupUpdate();
			return;
			}
		/// <summary>
		/// Returns the texts of checked leaf items, each followed by ';', recursing into groups;
		/// for example "Temp;Humidity;".
		/// </summary>
		private string GetViewedColumn(ToolStripMenuItem mi)
			{
			if (mi == null)
				return "";
			string res = "";
			if (mi.HasDropDownItems)
				{
				for (int ix = 0; ix < mi.DropDownItems.Count; ix++)
					{
					var d = mi.DropDownItems[ix] as ToolStripMenuItem;
					res += GetViewedColumn(d);
					}
				}
			else
				{
				if (mi.Checked)
					res += mi.Text + ";";
				}
			return res;
			}
		private string GetViewedColumns()
			{
			string res = "";
			foreach (object dd in viewToolStripMenuItem.DropDownItems)
				{
				var d = dd as ToolStripMenuItem;
				res += GetViewedColumn(d);
				}
			return res;
			}
		/// <summary>
		/// Saves that list as a single line of a .col file.
		/// </summary>
		private void saveViewToolStripMenuItem_Click(object sender, EventArgs e)
			{
			string fn = PickSaveFile("view","Save Viewed Columns", ".col", "Columns|*.col", 1);
			if (fn == null)
				return;
			using (System.IO.StreamWriter file = new System.IO.StreamWriter(fn))
				{
				file.WriteLine(GetViewedColumns());
				}
			}
		/// <summary>
		/// Checks and shows each leaf whose text is in set. When opts bit 1 is clear it also
		/// unchecks and hides the rest, so setting bit 1 only adds columns.
		/// </summary>
		private void SetViewedColumn(ToolStripMenuItem mi, HashSet<string> set, int opts)
			{
			if (mi == null)
				return;
			if (mi.HasDropDownItems)
				{
				for (int ix = 0; ix < mi.DropDownItems.Count; ix++)
					{
					var d = mi.DropDownItems[ix] as ToolStripMenuItem;
					SetViewedColumn(d, set, opts);
					}
				return;
				}
			if (set.Contains(mi.Text))
				{
				mi.Checked = true;
				G.SelectCol(mi.Text);
				}
			else
				if ((opts & 1) == 0)
				{
				mi.Checked = false;
				G.DeselectCol(mi.Text);
				}
			}
		private void UpdateCols(HashSet<string> names, int opts)
			{
			foreach (object dd in viewToolStripMenuItem.DropDownItems)
				{
				var d = dd as ToolStripMenuItem;
				SetViewedColumn(d, names, opts);
				}
			ColGroupUpdate();
			}
		private void loadViewToolStripMenuItem_Click(object sender, EventArgs e)
			{
			string fn = PickFile("view", "Load Viewed Columns", ".col", "Columns|*.col");
			if (fn == null)
				return;
			// Splitting the whole file on ';' leaves the trailing line break as an extra entry,
			// which matches no column.
			HashSet<string> setx = new HashSet<string>(System.IO.File.ReadAllText(fn).Split(';'));
			UpdateCols(setx, 0);
			}
		private void addUserPwdToolStripMenuItem_Click(object sender, EventArgs e)
			{
			LogOn.AddUser();
			}
		/// <summary>
		/// Reads users/count entries. Each decodes with mode 1 into user, delim and password, and
		/// the password is decoded once more. Reading stops at the first empty entry, and entries
		/// without exactly two parts are skipped.
		/// </summary>
		public void LoadUsers()
			{
			int cnt = G.ini.ReadInt("users", "count");
			for (int ix = 0; ix < cnt; ix++)
				{
				string sss = G.ini.ReadStr("users", "" + ix);
				if (sss.Length < 1)
					break;
				string[] a = UnobFus(sss, 1).Split(delim);
				if (a.Length == 2)
					LogOn.AddHDMUser(a[0], UnobFus(a[1], 1));
				}
			}
		public void ClearHalos()
			{
			G.halos.Clear();
			G.grid.ClearRows();
			return;
			}
		/// <summary>
		/// Replaces the device list with entries from the "devices" section. Each entry holds six
		/// delim-separated fields: address, port, mac, mymac, user and encoded password; entries
		/// with any other field count are skipped. Working credentials start out equal to the
		/// stored ones.
		/// </summary>
		public void LoadDevices()
			{
			StopScan();
			ClearHalos();
			int cnt = G.ini.ReadInt("devices", "count");
			for (int ix = 0; ix < cnt; ix++)
				{
				string sss = G.ini.ReadStr("devices", "" + ix);
				if (sss.Length < 1)
					break;
				string[] a = UnobFus(sss, 1).Split(delim);
				if (a.Length != 6)
					continue;
				int ndx = G.FindHaloNdx(a[0], null, true);
				HaloClient h = G.halos[ndx];
				h.IPAddress = a[0];
				h.port = System.Convert.ToInt32(a[1]);
				h.mac = a[2];
				h.mymac = a[3];
				h.Username = a[4];
				h.Password = UnobFus(a[5], 1);
				h.WorkingUsername = h.Username;
				h.WorkingPassword = h.Password;
				}
			}
		/// <summary>
		/// Each line decodes with mode 0 into address, port and optional credentials separated by
		/// '\n'; a decoded line without '\n' is read as address:port. The credentials are encoded
		/// again with mode 1 and are skipped when they decode to empty. Each device is then passed
		/// to G.scanner.TryIpPort. Bad lines are skipped silently, and an unreadable file adds
		/// nothing.
		/// </summary>
		public static void LoadDeviceList(string fn)
			{
			try
				{
				String[] arr = System.IO.File.ReadAllLines(fn);
				foreach (string eachLine in arr)
					try
						{
						string[] b = UnobFus(eachLine, 0).Split('\n');
						if (b.Length == 1)
							b = b[0].Split(':');
						int ndx = G.FindHaloNdx(b[0], null, true);
						HaloClient h = G.halos[ndx];
						h.IPAddress = b[0];
						h.port = System.Convert.ToInt32(b[1]);
						if (b.Length >= 3)
							{
							string credentials = UnobFus(b[2], 1);
							if (!string.IsNullOrWhiteSpace(credentials))
								{
								string[] up = credentials.Split('\n');
								h.Username = up[0];
								h.Password = up[1];
								// Working credentials are filled only when the device has none, so
								// existing working credentials are kept.
								if (h.WorkingUsername == "")
									{
									h.WorkingUsername = h.Username;
									h.WorkingPassword = h.Password;
									}
								}
							}
						G.scanner.TryIpPort(h.IPAddress, h.port, 0);
						}
					catch
						{
						}
				}
			catch
				{
				}
			}

		private void loadDeviceListToolStripMenuItem_Click(object sender, EventArgs e)
			{
			string fn = PickFile("devicelist", "Load Halo Device List", ".hlo", "Device List|*.hlo");
			if (fn == null)
				return;
			LoadDeviceList(fn);
			}
		/// <summary>
		/// Writes one mode 0 line per grid row in display order, with the credentials encoded a
		/// second time in mode 1; this is the format LoadDeviceList reads back.
		/// </summary>
		private void saveDeviceListToolStripMenuItem_Click(object sender, EventArgs e)
			{
			string fn = PickSaveFile("devicelist", "Save Halo Device List", ".hlo", "Device List|*.hlo", 1);
			if (fn == null)
				return;
			using (System.IO.StreamWriter file = new System.IO.StreamWriter(fn))
				{
				for (int ix = 0; ix < G.grid.grd.Rows.Count; ix++)
					{
					var ho = FindClientByDispRow(ix);
					string credentials = ho.Username + "\n" + ho.Password;
					credentials = ObFus(credentials, 1);
					file.WriteLine(ObFus(ho.IPAddress + "\n" + ho.port + "\n" + credentials, 0));
					}
				}
			}
		private void loadSavedStateToolStripMenuItem_Click(object sender, EventArgs e)
			{
			LoadDevices();
			LoadUsers();
			}
		public static string Base64Encode(string plainText)
			{
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
			return System.Convert.ToBase64String(plainTextBytes);
			}
		public static string Base64Decode(string base64EncodedData)
			{
			var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
			return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
			}
		/// <summary>
		/// Wraps str, with null treated as empty, in obfuxpre and obfuxsuf. It walks the result
		/// from the last character to the first, XOR-ing each code with the low byte of a rolling
		/// 16-bit seed. The seed is advanced from each encoded byte and, in mode 1, from a
		/// byte-rotated GetMachID value. Each character gives two hex digits only when its code is
		/// below 256, and the hex text is Base64-encoded.
		/// </summary>
		public static string ObFus(string str, int mode)
			{
			if (str == null)
				str="";
			string res = "";
			str = obfuxpre + str + obfuxsuf;
			int seed = 57;
			ulong mmuls = (mode & 1) != 0 ? G.ini.GetMachID() : 0UL;
			for (int ix = str.Length - 1; ix >= 0; ix--)
				{
				int isig = str[ix];
				isig = isig ^ seed & 0xFF;
				seed = (seed + isig * 33 + 101 + seed / 256 + (int)mmuls) & 0xFFFF;
				mmuls = ((mmuls >> 8) | (mmuls << 56));
				res = res + isig.ToString("X2");
				}
			return Base64Encode(res);
			}
		/// <summary>
		/// Reverses ObFus by reading hex pairs in order, advancing the same seed from each encoded
		/// byte, undoing the XOR with the previous seed, and prepending each character to restore
		/// the original order. The result is "" whenever the decoded text lacks either marker, and
		/// invalid Base64 throws.
		/// </summary>
		public static string UnobFus(string str, int mode )
			{
			if (str == null)
				str = "";
			str = Base64Decode(str);
			int seed = 57;
			ulong mmuls = (mode & 1) != 0 ? G.ini.GetMachID() : 0UL;
			string res = "";
			for (int ix = 0; ix < str.Length; ix += 2)
				{
				int isig = Convert.ToInt32(str.Substring(ix, 2), 16);
				int seed0 = seed;
				seed = (seed + isig * 33 + 101 + seed / 256 + (int)mmuls) & 0xFFFF;
				mmuls = ((mmuls >> 8) | (mmuls << 56));
				isig = isig ^ seed0 & 0xFF;
				res = Convert.ToString((char)isig) + res;
				}
			if (!res.StartsWith(obfuxpre) || !res.EndsWith(obfuxsuf))
				{
				return "";
				}
			res = res.Substring(obfuxpre.Length);
			res = res.Remove(res.Length - obfuxsuf.Length);
			return res;
			}
		/// <summary>
		/// Rewrites the "devices" section from G.halos. Each entry is mode 1 encoded with the
		/// password encoded again inside it, and count is written last.
		/// </summary>
		private void saveDevicesToolStripMenuItem_Click(object sender, EventArgs e)
			{
			int cntr = 0;
			G.ini.RemoveSection("devices");
			while (cntr < G.halos.Count)
				{
				HaloClient h = G.halos[cntr];
				G.ini.WriteStr("devices", "" + cntr, ObFus(h.IPAddress + delim + h.port + delim + h.mac + delim + h.mymac + delim + h.Username + delim +  ObFus(h.Password,1), 1));
				cntr++;
				}
			G.ini.WriteStr("devices", "count", "" + cntr);
			}
		/// <summary>
		/// Rewrites the "users" section the same way, from G.Users.
		/// </summary>
		private void saveUsersPwdsToolStripMenuItem_Click(object sender, EventArgs e)
			{
			int cntr = 0;
			G.ini.RemoveSection("users");
			while (cntr < G.Users.Count)
				{
				User u = G.Users[cntr];
				G.ini.WriteStr("users", "" + cntr, ObFus(u.user + delim + ObFus(u.pass,1),1));
				cntr++;
				}
			G.ini.WriteStr("users", "count", "" + cntr);
			}
		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
			{
			StopScan();
			this.Close();
			}
		private void addDeviceToolStripMenuItem_Click(object sender, EventArgs e)
			{
			StopScan();
			EditUnit.AddUnit();
			}

		string xver;
		private int title_toggle = 0;
		/// <summary>
		/// Rebuilds the title on every tick from opts/xver (underscores become spaces), the
		/// selection count, and the state of box finding, clock setting, IP and IPv6 scans and busy
		/// actions. The last glyph moves through four characters, one per call, so the title keeps
		/// changing while the timer runs.
		/// </summary>
		private void UpdateWindowTitle()
			{
			if (xver == null)
				{
				xver = G.ini.ReadStr("opts", "xver", " - ");
				xver = xver.Replace('_', ' ');
				}
			string newtitle = "Halo Device Manager 2.10.0";
			newtitle += xver;
			newtitle += SelectedCount + "/" + G.halos.Count + " selected";
			if (FindingBoxes >= 0)
				newtitle += " (Finding Boxes " + FindingBoxes + ")";
			if (SettingClocks >= 0)
				newtitle += " (Setting Clocks " + SettingClocks + ")";
			int isping = PingScan.IsBusy();
			if (isping >0)
				newtitle += " (IP scan: "+ isping+")";
			if (HaloDeviceScanner.Scanning)
				newtitle += " (scanning)";
			if (HaloDeviceScanner.IPv6PingBusy())
				newtitle += " (IPv6 scan)";
			if (HaloClient.DoActionsBusy != 0)
				newtitle += " (busy:" + HaloClient.DoActionsBusy + ")";
			newtitle += " " + "⎽⎼⎻⎺".Substring(title_toggle++ & 3, 1);
			this.Text = prev_title = newtitle;
			}
		string prev_title = "";
		private void scanForDevicesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			StopScan();
			G.scanner.Scan();
			UpdateWindowTitle();
			}

		private void StopScan()
			{
			}
		private void stopScanToolStripMenuItem_Click(object sender, EventArgs e)
			{
			StopScan();
			}

		/// <summary>
		/// Starts explorer.exe on G.downloads_folder; failures are ignored.
		/// </summary>
		private void openDownloadsFolderToolStripMenuItem_Click(object sender, EventArgs e)
			{
			try
				{
				string appr = "/e,\"" + G.downloads_folder + "\"";
				G.Log("explorer.exe " + appr);
				System.Diagnostics.Process.Start("explorer.exe", appr);
				}
			catch
				{
				}
			}
		private void removeSelectedDevicesToolStripMenuItem_Click(object sender, EventArgs e)
			{
			StopScan();
			removeDevice(false);
			}
		private void keepSelectedDevicesToolStripMenuItem_Click(object sender, EventArgs e)
			{
			StopScan();
			removeDevice(true);
			}
		private void clearDevicesToolStripMenuItem_Click(object sender, EventArgs e)
			{
			StopScan();
		 G.halos.Clear();
			G.grid.ClearRows();
			}

		private void iPv6ScanToolStripMenuItem_Click(object sender, EventArgs e)
			{
			HaloDeviceScanner.IPv6Ping();
			}

		/// <summary>
		/// Labels the IP Scan entry as a cancel while a ping scan runs, matching what
		/// iPScanToolStripMenuItem_Click will do.
		/// </summary>
		private void DevicesMenuOpeneing(object sender, EventArgs e)
			{
			int pingBusy = PingScan.IsBusy();
			if (pingBusy > 0)
				{
				iPScanToolStripMenuItem.Text = "Cancel IP Scan";
				}
			else
				{
				iPScanToolStripMenuItem.Text = "IP Scan";
				}
			}

		/// <summary>
		/// The last 32 key codes as characters, used to spot typed words.
		/// </summary>
		string keyhist = " ".PadLeft(32, ' ');
		public static bool permitsp = false;
		/// <summary>
		/// Key code 16 is Shift: holding it makes copies include the header text, and releasing it
		/// restores the automatic mode.
		/// </summary>
		private void grd_KeyUp(object sender, KeyEventArgs e)
			{
			if (e.KeyValue == 16)
				{
				G.grid.grd.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;
				G.Log("sm u = " + G.grid.grd.ClipboardCopyMode);
				}
			}
		private void grd_KeyDown(object sender, KeyEventArgs e)
			{
			if (e.KeyValue == 16)
				{
				G.grid.grd.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
				}
			// Typing RELOAD rebuilds all menus but restores the current column view. Typing
			// SPECIAL sets permitsp, rebuilds Actions with the "!" lines and rebuilds every
			// column.
			keyhist = keyhist.Substring(1) + char.ConvertFromUtf32(e.KeyValue);
			if (keyhist.EndsWith("RELOAD"))
				{
				string views = GetViewedColumns();
				LoadMenus();
				HashSet<string> setx = new HashSet<string>(views.Split(';'));
				UpdateCols(setx, 0);
				}
			if (keyhist.EndsWith("SPECIAL"))
				{
				permitsp = true;
				AddCustActions();
				G.grid.ClearRows();
				viewToolStripMenuItem.DropDownItems.Clear();
				G.AllColumns.Clear();
				G.CurColumns.Clear();
				while (G.grid.grd.Columns.Count > 1)
					{
					G.grid.grd.Columns.RemoveAt(G.grid.grd.Columns.Count - 1);
					}
				AColumn.Init();
				}
			}
		long closeAttempt = 0;
		/// <summary>
		/// While any device has EulaInfo pending, the first close is cancelled with a wait message,
		/// and a second close within 15 s asks OK or Cancel. For example, closing at t and again at
		/// t+5 s reaches the question; closing again after t+15 s shows the wait message again.
		/// </summary>
		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
			{
			foreach (HaloClient ha in G.halos)
				{
				if (ha.EulaInfo != null)
					{
					if(closeAttempt<G.jsnow()-15000)
						{
						MBShow("Please wait for Halo(s) to update.\r\n(Select close again if you must close HaloDeviceManager)", "Waiting for Halo(s) to update",
							MessageBoxButtons.OK);
						e.Cancel = true;
						closeAttempt = G.jsnow();
						return;
						}
					DialogResult result = MBShow("Select Cancel to continue waiting.\r\nSelect OK to close HaloDeviceManager)", "Waiting for Halo(s) to update",
											MessageBoxButtons.OKCancel);
					e.Cancel = !(result == DialogResult.OK);
					return;
					}
				}
			}

		bool SomeHaveCountry = false;
		/// <summary>
		/// Unticks every device whose ErrMsg differs from errmsg and keeps the user's ticks on
		/// matching ones, returning true when any stay ticked. SomeHaveCountry records whether any
		/// of those has a non-empty config.country. The method returns false when column 0 is not
		/// Sel.
		/// </summary>
		private bool SelectHalosWithErrMsg(string errmsg)
			{
			SomeHaveCountry = false;
			grd.ClearSelection();
			grd.CurrentCell = null;
			if (grd.Columns[0].HeaderText != "Sel")
				return false;
			SelectedCount = 0;
			foreach (HaloClient ha in G.halos)
				{
				int rr = FindGridRow(ha);
				if(ha.ErrMsg != errmsg) 
					grd.Rows[rr].Cells[0].Value = "F";
				ha.Selected = (G.grid.GetCellText(rr, 0) == "T");
				if (ha.Selected)
					SelectedCount++;
					if (ha.Selected && ha.find("config.country")!="")
						SomeHaveCountry = true;
				}
			if (SelectedCount > 0)
				{
				return true;
				}
			return false;
			}
		/// <summary>
		/// Sends EULA details to the ticked devices that need them, with "EULA - " in front of the
		/// name prompt.
		/// </summary>
		private void provideEULAInfo_Click(object sender, EventArgs e)
			{
			if (!SelectHalosWithErrMsg(NeedsEulaInfo_msg))
				return;
			DlgPrefix = "EULA - ";
			DoClientAction("PUT~/api/config/gstate/eula/d/~[\"%EULANAME%\",\"%EULAORG%\",\"%EULAEMAIL%\",\"%EULAPHONE%\",%NUMTIME%]");
			DlgPrefix = "";
			}
		private void OpenWebpage(string url)
		{
			Process p = new Process();

			try
			{
				p.StartInfo.UseShellExecute = true;
				p.StartInfo.FileName = url;
				p.Start();
			}
			catch (Exception e)
			{
				G.Log("OpenWebpage "+e.ToString());
			}
		}
		/// <summary>
		/// Creates the first admin user on the ticked devices that need that setup step.
		/// </summary>
		private void hALO4FirstTimeSetupToolStripMenuItem_Click(object sender, EventArgs e)
			{
			if (!SelectHalosWithErrMsg(NeedsH4FirstTime_msg))
				return;
			DoClientAction("POST~/api/device/users~{\"username\":\"%H4USER%\",\"password\":\"%PSWD%\",\"role\":\"admin\"}");
			}
		/// <summary>
		/// Runs setup in order on the ticked devices that need it. The user step comes first; then
		/// only non-IsHalo4 devices get a device name (when exactly one is ticked), time zone,
		/// country (when some already had one) and EULA. A reboot follows when the time-zone or
		/// country step ran, and a web page opens when the EULA step ran. A cancelled prompt makes
		/// only its own step return false.
		/// </summary>
		private void provideFirstTimeSetupToolStripMenuItem_Click(object sender, EventArgs e)
			{
			if (!SelectHalosWithErrMsg(NeedsFirstTime_msg))
				return;
			bool iscountry = SomeHaveCountry;
			bool reboot = false;
			DlgPrefix = "Setup - ";
			DoClientAction("POST~/api/device/users/%USER%~{\"username\":\"%CHANGEUSER%\",\"password\":\"%PSWD%\",\"role\":\"admin\"}");
			SelectType(1);
			if (SelectedTypes() == 0)
				{
				DlgPrefix = "";
				return;
				}
			if (SelectedCount == 1)
				ChangeHaloName(null);
			reboot |= DoClientAction("GET~/api/device/settimeinfo?tz=%TIMEZONE%");
			if (iscountry)
				reboot |= DoClientAction("PUT~/api/config/gstate~{\"config\":{\"firsttime\":1,\"country\":\"%COUNTRYCODE%\"}}");
			var eula = DoClientAction("PUT~/api/config/gstate/eula/d/~[\"%EULANAME%\",\"%EULAORG%\",\"%EULAEMAIL%\",\"%EULAPHONE%\",%NUMTIME%]");
			if (reboot)
				{
				MBShow("Halo(s) will be rebooted");
				DoClientAction("REBOOT");
				}
			if (eula)
				OpenWebpage("https://devicevendor.example/halo-overview/");
			DlgPrefix = "";
			}
		/// <summary>
		/// Sends EULA details, then applies the preset chosen in SelectPreset as a PUT; a blank
		/// choice sends nothing.
		/// </summary>
		private void provideUpgradeOptionsToolStripMenuItem_Click(object sender, EventArgs e)
			{
			if (!SelectHalosWithErrMsg(NeedsUpgradeConfig_msg))
				return;
			DlgPrefix = "Upgrade - ";
			bool eula = DoClientAction("PUT~/api/config/gstate/eula/d/~[\"%EULANAME%\",\"%EULAORG%\",\"%EULAEMAIL%\",\"%EULAPHONE%\",%NUMTIME%]");
			PresetChoice = SelectPreset.Popup();
			 if (!string.IsNullOrWhiteSpace(PresetChoice))
				 DoClientAction("PUT~" + PresetChoice);
			if (eula)
				OpenWebpage("https://devicevendor.example/halo-features-list-tour/");
			DlgPrefix = "";
			}
		/// <summary>
		/// Shows only the items usable with the current selection: ".!" needs exactly one ticked
		/// device, $H4$ an IsHalo4 device and $H23$ a device of the other kind. Submenus recurse
		/// and are shown when they have items. Visible follows Enabled, so unusable items are
		/// hidden rather than greyed.
		/// </summary>
		private void GrayUnGray(ToolStripMenuItem menu, int opt=0)
			{
			int cc = 0;
			foreach (object dd in menu.DropDownItems)
				{
				ToolStripMenuItem ts = dd as ToolStripMenuItem;
				if (ts != null)
					{
					string cmd = (string)ts.Tag;
					if (cmd == null || ts.HasDropDownItems)
						{
						GrayUnGray(ts, 1);
						ts.Visible = ts.HasDropDownItems;
						continue;
						}
					else
						{
						if (cmd.StartsWith(".!"))
							{
							ts.Enabled = (SelectedCount == 1);
							}
						else if (cmd.StartsWith("$H4$"))
							{
							ts.Enabled = ((GrayUnGrayTypes & 2) != 0);
							}
						else if (cmd.StartsWith("$H23$"))
							{
							ts.Enabled = ((GrayUnGrayTypes & 1) != 0);
							}
						if (opt == 0)
							{
							if (cc++ < 10)
								G.Log(cmd + " " + ts.Enabled + " " + ts.Visible);
							}
						ts.Visible = ts.Enabled;
						}
					}
				}
			}
		int GrayUnGrayTypes = 0;
		/// <summary>
		/// Computed once per opening, so every item tests the same selection.
		/// </summary>
		private void actionsToolStripMenuItem_DropDownOpening(object sender, EventArgs e)
			{
			GrayUnGrayTypes = SelectedTypes(null);
			G.Log("DropDownOpening " + GrayUnGrayTypes);
			GrayUnGray(actionsToolStripMenuItem);
			}

		/// <summary>
		/// Starts another process from this executable's own file.
		/// </summary>
		private void launchAnotherInstanceToolStripMenuItem_Click(object sender, EventArgs e)
			{
			string myProgram = Process.GetCurrentProcess().MainModule.FileName;
			G.Log(myProgram);
			Process.Start(myProgram);
			}

		private string PickFile(string iniid, string title, string defext, string filter)
			{
			return (PickSaveFile( iniid, title, defext, filter, 0));
			}

		/// <summary>
		/// Runs codeBlock on a task and waits up to limit ms, returning false on timeout while the
		/// task keeps running. If the task fails within the limit, its first inner exception is
		/// rethrown.
		/// </summary>
		public static bool ExecuteWithTimeLimit(int limit, Action codeBlock)
			{
			try
				{
				Task task = Task.Factory.StartNew(() => { codeBlock(); });
				task.Wait(limit);
				return task.IsCompleted;
				}
			catch (AggregateException ae)
				{
				throw ae.InnerExceptions[0];
				}
			}

		/*********************************************************************
		 * iniid      where to save/retrieve last folder
		 * PollCustButsName  existing override if automating things
		 * file.FileName is absolute path
		 *********************************************************************/
		private string PickSaveFile(string iniid, string title, string defext, string filter, int opts)
			{
			// An automation file in PollCustButsName wins over any dialog, and an empty one counts
			// as a cancel.
			if (PollCustButsName != null)
				{
				if (PollCustButsName == "")
					return null;
				return PollCustButsName;
				}
			var currdir = System.IO.Directory.GetCurrentDirectory();
			string prev = G.ini.ReadStr("opts", iniid);
			string prevdir = null;
			string prevfile = null;
			// The previous path's folder is resolved under a 2 s limit, so a slow or unreachable
			// drive does not stall the dialog. On timeout the user may keep that location, choose
			// a different one, or cancel.
			if (!ExecuteWithTimeLimit(2000, () =>
				{
				prevdir = (prev.Length > 2) ? G.GetDirName(System.IO.Path.GetDirectoryName(prev), false) : null;
				prevfile = (prev.Length > 2) ? System.IO.Path.GetFileName(prev) : null;
				}))
				{
				var answer = MBShow("Slow access to\r\n" + prev + "\r\nContinue ?", "Slow disk access", MessageBoxButtons.OKCancel);
				if (MBShow("Use different location ?", "Slow disk access", MessageBoxButtons.YesNo) == DialogResult.Yes)
					{
					prevdir = prevfile = null;
					}
				else if (answer == DialogResult.Cancel)
					return null;
				}
			if (!Directory.Exists(prevdir))
				prevdir = "";
			if (string.IsNullOrEmpty(prev))
				prev = currdir;
			if ((opts & 1) != 0)
				{
				using (var file = new SaveFileDialog()
					{
					FileName = prevfile,
					InitialDirectory = prevdir,
					AddExtension = true,
					CheckPathExists= true,
					Title = title,
					DefaultExt = defext,
					Filter = filter
					})
					{
					if (file.ShowDialog() == DialogResult.OK)
						{
						// The working directory is restored after either dialog, and the chosen
						// full path is stored under opts/iniid for next time.
						System.IO.Directory.SetCurrentDirectory(currdir);
						G.ini.WriteStr("opts", iniid, file.FileName);
						return file.FileName;
						}
					else
						{
						System.IO.Directory.SetCurrentDirectory(currdir);
						return null;
						}
					}
				}
			else
				{
				using (var file = new OpenFileDialog()
					{
					FileName = prevfile,
					InitialDirectory = prevdir,
					AddExtension = true,
					CheckFileExists = true,
					CheckPathExists = true,
					Title = title,
					DefaultExt = defext,
					Filter = filter
					})
					{
					// When a previous file name is shown, a 100 ms timer checks focus up to six
					// times. Once the focused Edit control holds that name, its text is reset and
					// fully selected, so typing replaces it.
					if (!String.IsNullOrWhiteSpace(prevfile))
						{
						var focusTimer = new System.Windows.Forms.Timer();
						int cnt = 0;
						focusTimer.Interval = 100;
						focusTimer.Tick += delegate (object s, EventArgs e)
							{
							cnt++;
							int fhd = Util1.GetFocus();
							G.Log("hwnd " + fhd);
							if (fhd != 0)
								{
								var className = new StringBuilder(256);
								Util1.GetClassName(fhd, className, 128);
								G.Log("class " + className);
								if (className.ToString().Equals("Edit"))
									{
									StringBuilder sbuf1 = new StringBuilder(1000);
									Util1SB.SendMessage(fhd, Wmsg.WM_GETTEXT, 500, sbuf1);
									G.Log("text " + sbuf1);
									if (!String.IsNullOrWhiteSpace(sbuf1.ToString()) && sbuf1.ToString().Equals(prevfile))
										{
										Util1S.SendMessage(fhd, Wmsg.WM_SETTEXT, 0, "");
										Util1SB.SendMessage(fhd, Wmsg.WM_SETTEXT, 0, sbuf1);
										Util1.SendMessage(fhd, Wmsg.EM_SETSEL, 0, -1);
										cnt = 1000;
										}
									}
								}
							if (cnt > 5)
								focusTimer.Stop();
							};
						focusTimer.Start();
						}
					if (file.ShowDialog() == DialogResult.OK)
						{
						System.IO.Directory.SetCurrentDirectory(currdir);
						G.ini.WriteStr("opts", iniid, file.FileName);
						return file.FileName;
						}
					else
						{
						System.IO.Directory.SetCurrentDirectory(currdir);
						return null;
						}
					}
				}
			}
		/// <summary>
		/// Cancels a running ping scan, or starts one with no range given.
		/// </summary>
		private void iPScanToolStripMenuItem_Click(object sender, EventArgs e)
			{
			int pingBusy = PingScan.IsBusy();
			if (pingBusy > 0)
				{
				PingScan.CancelPingScan();
				}
			else
				{
				PingScan.DoPingScan(null, null);
				}
			}

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem actionsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
		private System.Windows.Forms.DataGridView grd;
		private System.Windows.Forms.ToolStripMenuItem dvicesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem scanForDevicesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem loadSavedStateToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveDevicesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveUsersPwdsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem addDeviceToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem clearDevicesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iPScanToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem addUserPwdToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem loadDeviceListToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveDeviceListToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
		private System.Windows.Forms.ToolStripMenuItem removeSelectedDevicesToolStripMenuItem;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem changeDeviceNameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem openDownloadsFolderToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
		private System.Windows.Forms.ToolStripMenuItem iPv6ScanToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem provideEULAInfo;
		private System.Windows.Forms.ToolStripMenuItem provideFirstTimeSetupToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem provideUpgradeOptionsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem keepSelectedDevicesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveViewToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem loadViewToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem launchAnotherInstanceToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem selectRowActionsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem hALO4FirstTimeSetupToolStripMenuItem;

		protected override void Dispose(bool disposing)
			{
			if (disposing && (components != null))
				{
				components.Dispose();
				}
			base.Dispose(disposing);
			}

		/// <summary>
		/// Designer layout. The four setup items start hidden until UpdateGrid shows them, and the
		/// user cannot add or delete grid rows, so rows come only from FindGridRow.
		/// </summary>
		private void InitializeComponent()
			{
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.loadSavedStateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveUsersPwdsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.loadDeviceListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveDeviceListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.loadViewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveViewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.openDownloadsFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
			this.launchAnotherInstanceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.dvicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.scanForDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iPScanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iPv6ScanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.addUserPwdToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.addDeviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.clearDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
			this.removeSelectedDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.keepSelectedDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.actionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.provideEULAInfo = new System.Windows.Forms.ToolStripMenuItem();
			this.provideFirstTimeSetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.provideUpgradeOptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.grd = new System.Windows.Forms.DataGridView();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.selectRowActionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.changeDeviceNameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.hALO4FirstTimeSetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.grd)).BeginInit();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileToolStripMenuItem,
			this.dvicesToolStripMenuItem,
			this.actionsToolStripMenuItem,
			this.viewToolStripMenuItem,
			this.provideEULAInfo,
			this.provideFirstTimeSetupToolStripMenuItem,
			this.provideUpgradeOptionsToolStripMenuItem,
			this.hALO4FirstTimeSetupToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(715, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.loadSavedStateToolStripMenuItem,
			this.saveDevicesToolStripMenuItem,
			this.saveUsersPwdsToolStripMenuItem,
			this.loadDeviceListToolStripMenuItem,
			this.saveDeviceListToolStripMenuItem,
			this.toolStripSeparator1,
			this.loadViewToolStripMenuItem,
			this.saveViewToolStripMenuItem,
			this.toolStripMenuItem1,
			this.openDownloadsFolderToolStripMenuItem,
			this.toolStripMenuItem4,
			this.launchAnotherInstanceToolStripMenuItem,
			this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.ShowShortcutKeys = false;
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "File";
			// 
			// loadSavedStateToolStripMenuItem
			// 
			this.loadSavedStateToolStripMenuItem.Name = "loadSavedStateToolStripMenuItem";
			this.loadSavedStateToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.loadSavedStateToolStripMenuItem.Text = "Load Saved State";
			this.loadSavedStateToolStripMenuItem.Click += new System.EventHandler(this.loadSavedStateToolStripMenuItem_Click);
			// 
			// saveDevicesToolStripMenuItem
			// 
			this.saveDevicesToolStripMenuItem.Name = "saveDevicesToolStripMenuItem";
			this.saveDevicesToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.saveDevicesToolStripMenuItem.Text = "Save Devices w/Logon";
			this.saveDevicesToolStripMenuItem.Click += new System.EventHandler(this.saveDevicesToolStripMenuItem_Click);
			// 
			// saveUsersPwdsToolStripMenuItem
			// 
			this.saveUsersPwdsToolStripMenuItem.Name = "saveUsersPwdsToolStripMenuItem";
			this.saveUsersPwdsToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.saveUsersPwdsToolStripMenuItem.Text = "Save Users/Pwds";
			this.saveUsersPwdsToolStripMenuItem.Click += new System.EventHandler(this.saveUsersPwdsToolStripMenuItem_Click);
			// 
			// loadDeviceListToolStripMenuItem
			// 
			this.loadDeviceListToolStripMenuItem.Name = "loadDeviceListToolStripMenuItem";
			this.loadDeviceListToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.loadDeviceListToolStripMenuItem.Text = "Load Device List";
			this.loadDeviceListToolStripMenuItem.Click += new System.EventHandler(this.loadDeviceListToolStripMenuItem_Click);
			// 
			// saveDeviceListToolStripMenuItem
			// 
			this.saveDeviceListToolStripMenuItem.Name = "saveDeviceListToolStripMenuItem";
			this.saveDeviceListToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.saveDeviceListToolStripMenuItem.Text = "Save Device List";
			this.saveDeviceListToolStripMenuItem.Click += new System.EventHandler(this.saveDeviceListToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(203, 6);
			// 
			// loadViewToolStripMenuItem
			// 
			this.loadViewToolStripMenuItem.Name = "loadViewToolStripMenuItem";
			this.loadViewToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.loadViewToolStripMenuItem.Text = "Load View";
			this.loadViewToolStripMenuItem.Click += new System.EventHandler(this.loadViewToolStripMenuItem_Click);
			// 
			// saveViewToolStripMenuItem
			// 
			this.saveViewToolStripMenuItem.Name = "saveViewToolStripMenuItem";
			this.saveViewToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.saveViewToolStripMenuItem.Text = "Save View";
			this.saveViewToolStripMenuItem.Click += new System.EventHandler(this.saveViewToolStripMenuItem_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(203, 6);
			// 
			// openDownloadsFolderToolStripMenuItem
			// 
			this.openDownloadsFolderToolStripMenuItem.Name = "openDownloadsFolderToolStripMenuItem";
			this.openDownloadsFolderToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.openDownloadsFolderToolStripMenuItem.Text = "View Downloads";
			this.openDownloadsFolderToolStripMenuItem.Click += new System.EventHandler(this.openDownloadsFolderToolStripMenuItem_Click);
			// 
			// toolStripMenuItem4
			// 
			this.toolStripMenuItem4.Name = "toolStripMenuItem4";
			this.toolStripMenuItem4.Size = new System.Drawing.Size(203, 6);
			// 
			// launchAnotherInstanceToolStripMenuItem
			// 
			this.launchAnotherInstanceToolStripMenuItem.Name = "launchAnotherInstanceToolStripMenuItem";
			this.launchAnotherInstanceToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.launchAnotherInstanceToolStripMenuItem.Text = "Launch Another Instance";
			this.launchAnotherInstanceToolStripMenuItem.Click += new System.EventHandler(this.launchAnotherInstanceToolStripMenuItem_Click);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(206, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// dvicesToolStripMenuItem
			// 
			this.dvicesToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.scanForDevicesToolStripMenuItem,
			this.iPScanToolStripMenuItem,
			this.iPv6ScanToolStripMenuItem,
			this.addUserPwdToolStripMenuItem,
			this.addDeviceToolStripMenuItem,
			this.toolStripMenuItem2,
			this.clearDevicesToolStripMenuItem,
			this.toolStripMenuItem3,
			this.removeSelectedDevicesToolStripMenuItem,
			this.keepSelectedDevicesToolStripMenuItem});
			this.dvicesToolStripMenuItem.Name = "dvicesToolStripMenuItem";
			this.dvicesToolStripMenuItem.Size = new System.Drawing.Size(59, 20);
			this.dvicesToolStripMenuItem.Text = "Devices";
			this.dvicesToolStripMenuItem.DropDownOpening += new System.EventHandler(this.DevicesMenuOpeneing);
			// 
			// scanForDevicesToolStripMenuItem
			// 
			this.scanForDevicesToolStripMenuItem.Name = "scanForDevicesToolStripMenuItem";
			this.scanForDevicesToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.scanForDevicesToolStripMenuItem.Text = "Device Scan";
			this.scanForDevicesToolStripMenuItem.Click += new System.EventHandler(this.scanForDevicesToolStripMenuItem_Click);
			// 
			// iPScanToolStripMenuItem
			// 
			this.iPScanToolStripMenuItem.Name = "iPScanToolStripMenuItem";
			this.iPScanToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.iPScanToolStripMenuItem.Text = "IP Scan";
			this.iPScanToolStripMenuItem.Click += new System.EventHandler(this.iPScanToolStripMenuItem_Click);
			// 
			// iPv6ScanToolStripMenuItem
			// 
			this.iPv6ScanToolStripMenuItem.Name = "iPv6ScanToolStripMenuItem";
			this.iPv6ScanToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.iPv6ScanToolStripMenuItem.Text = "IPv6 Scan";
			this.iPv6ScanToolStripMenuItem.Click += new System.EventHandler(this.iPv6ScanToolStripMenuItem_Click);
			// 
			// addUserPwdToolStripMenuItem
			// 
			this.addUserPwdToolStripMenuItem.Name = "addUserPwdToolStripMenuItem";
			this.addUserPwdToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.addUserPwdToolStripMenuItem.Text = "Add User/Pwd";
			this.addUserPwdToolStripMenuItem.Click += new System.EventHandler(this.addUserPwdToolStripMenuItem_Click);
			// 
			// addDeviceToolStripMenuItem
			// 
			this.addDeviceToolStripMenuItem.Name = "addDeviceToolStripMenuItem";
			this.addDeviceToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.addDeviceToolStripMenuItem.Text = "Add Device";
			this.addDeviceToolStripMenuItem.Click += new System.EventHandler(this.addDeviceToolStripMenuItem_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			this.toolStripMenuItem2.Size = new System.Drawing.Size(212, 6);
			// 
			// clearDevicesToolStripMenuItem
			// 
			this.clearDevicesToolStripMenuItem.Name = "clearDevicesToolStripMenuItem";
			this.clearDevicesToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.clearDevicesToolStripMenuItem.Text = "Clear All Devices";
			this.clearDevicesToolStripMenuItem.Click += new System.EventHandler(this.clearDevicesToolStripMenuItem_Click);
			// 
			// toolStripMenuItem3
			// 
			this.toolStripMenuItem3.Name = "toolStripMenuItem3";
			this.toolStripMenuItem3.Size = new System.Drawing.Size(212, 6);
			// 
			// removeSelectedDevicesToolStripMenuItem
			// 
			this.removeSelectedDevicesToolStripMenuItem.Name = "removeSelectedDevicesToolStripMenuItem";
			this.removeSelectedDevicesToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.removeSelectedDevicesToolStripMenuItem.Text = "Remove Selected Device(s)";
			this.removeSelectedDevicesToolStripMenuItem.Click += new System.EventHandler(this.removeSelectedDevicesToolStripMenuItem_Click);
			// 
			// keepSelectedDevicesToolStripMenuItem
			// 
			this.keepSelectedDevicesToolStripMenuItem.Name = "keepSelectedDevicesToolStripMenuItem";
			this.keepSelectedDevicesToolStripMenuItem.Size = new System.Drawing.Size(215, 22);
			this.keepSelectedDevicesToolStripMenuItem.Text = "Keep Selected Device(s)";
			this.keepSelectedDevicesToolStripMenuItem.Click += new System.EventHandler(this.keepSelectedDevicesToolStripMenuItem_Click);
			// 
			// actionsToolStripMenuItem
			// 
			this.actionsToolStripMenuItem.Name = "actionsToolStripMenuItem";
			this.actionsToolStripMenuItem.Size = new System.Drawing.Size(59, 20);
			this.actionsToolStripMenuItem.Text = "Actions";
			this.actionsToolStripMenuItem.DropDownOpening += new System.EventHandler(this.actionsToolStripMenuItem_DropDownOpening);
			// 
			// viewToolStripMenuItem
			// 
			this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
			this.viewToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
			this.viewToolStripMenuItem.Text = "View";
			// 
			// provideEULAInfo
			// 
			this.provideEULAInfo.BackColor = System.Drawing.Color.CornflowerBlue;
			this.provideEULAInfo.ForeColor = System.Drawing.Color.White;
			this.provideEULAInfo.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
			this.provideEULAInfo.Name = "provideEULAInfo";
			this.provideEULAInfo.Size = new System.Drawing.Size(113, 20);
			this.provideEULAInfo.Text = "EULA information";
			this.provideEULAInfo.Visible = false;
			this.provideEULAInfo.Click += new System.EventHandler(this.provideEULAInfo_Click);
			// 
			// provideFirstTimeSetupToolStripMenuItem
			// 
			this.provideFirstTimeSetupToolStripMenuItem.BackColor = System.Drawing.Color.RoyalBlue;
			this.provideFirstTimeSetupToolStripMenuItem.ForeColor = System.Drawing.Color.White;
			this.provideFirstTimeSetupToolStripMenuItem.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
			this.provideFirstTimeSetupToolStripMenuItem.Name = "provideFirstTimeSetupToolStripMenuItem";
			this.provideFirstTimeSetupToolStripMenuItem.Size = new System.Drawing.Size(105, 20);
			this.provideFirstTimeSetupToolStripMenuItem.Text = "First-Time Setup";
			this.provideFirstTimeSetupToolStripMenuItem.Visible = false;
			this.provideFirstTimeSetupToolStripMenuItem.Click += new System.EventHandler(this.provideFirstTimeSetupToolStripMenuItem_Click);
			// 
			// provideUpgradeOptionsToolStripMenuItem
			// 
			this.provideUpgradeOptionsToolStripMenuItem.BackColor = System.Drawing.Color.DodgerBlue;
			this.provideUpgradeOptionsToolStripMenuItem.ForeColor = System.Drawing.Color.White;
			this.provideUpgradeOptionsToolStripMenuItem.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
			this.provideUpgradeOptionsToolStripMenuItem.Name = "provideUpgradeOptionsToolStripMenuItem";
			this.provideUpgradeOptionsToolStripMenuItem.Size = new System.Drawing.Size(109, 20);
			this.provideUpgradeOptionsToolStripMenuItem.Text = "Upgrade Options";
			this.provideUpgradeOptionsToolStripMenuItem.Visible = false;
			this.provideUpgradeOptionsToolStripMenuItem.Click += new System.EventHandler(this.provideUpgradeOptionsToolStripMenuItem_Click);
			// 
			// grd
			// 
			this.grd.AllowUserToAddRows = false;
			this.grd.AllowUserToDeleteRows = false;
			this.grd.AllowUserToOrderColumns = true;
			dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
			this.grd.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
			this.grd.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
			this.grd.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
			this.grd.BackgroundColor = System.Drawing.Color.WhiteSmoke;
			this.grd.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grd.Dock = System.Windows.Forms.DockStyle.Fill;
			this.grd.Location = new System.Drawing.Point(0, 24);
			this.grd.Name = "grd";
			this.grd.RowHeadersVisible = false;
			this.grd.Size = new System.Drawing.Size(715, 237);
			this.grd.TabIndex = 1;
			this.grd.KeyDown += new System.Windows.Forms.KeyEventHandler(this.grd_KeyDown);
			this.grd.KeyUp += new System.Windows.Forms.KeyEventHandler(this.grd_KeyUp);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.selectRowActionsToolStripMenuItem,
			this.changeDeviceNameToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(189, 48);
			// 
			// selectRowActionsToolStripMenuItem
			// 
			this.selectRowActionsToolStripMenuItem.BackColor = System.Drawing.Color.DimGray;
			this.selectRowActionsToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.selectRowActionsToolStripMenuItem.ForeColor = System.Drawing.Color.White;
			this.selectRowActionsToolStripMenuItem.Name = "selectRowActionsToolStripMenuItem";
			this.selectRowActionsToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.selectRowActionsToolStripMenuItem.Text = "Single Halo Action";
			// 
			// changeDeviceNameToolStripMenuItem
			// 
			this.changeDeviceNameToolStripMenuItem.Name = "changeDeviceNameToolStripMenuItem";
			this.changeDeviceNameToolStripMenuItem.Size = new System.Drawing.Size(188, 22);
			this.changeDeviceNameToolStripMenuItem.Text = "Change Device Name";
			this.changeDeviceNameToolStripMenuItem.Click += new System.EventHandler(this.changeDeviceNameToolStripMenuItem_Click);
			// 
			// hALO4FirstTimeSetupToolStripMenuItem
			// 
			this.hALO4FirstTimeSetupToolStripMenuItem.BackColor = System.Drawing.Color.Blue;
			this.hALO4FirstTimeSetupToolStripMenuItem.ForeColor = System.Drawing.Color.White;
			this.hALO4FirstTimeSetupToolStripMenuItem.Name = "hALO4FirstTimeSetupToolStripMenuItem";
			this.hALO4FirstTimeSetupToolStripMenuItem.Size = new System.Drawing.Size(151, 20);
			this.hALO4FirstTimeSetupToolStripMenuItem.Text = "HALO-4 First-Time Setup";
			this.hALO4FirstTimeSetupToolStripMenuItem.Visible = false;
			this.hALO4FirstTimeSetupToolStripMenuItem.Click += new System.EventHandler(this.hALO4FirstTimeSetupToolStripMenuItem_Click);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(715, 261);
			this.Controls.Add(this.grd);
			this.Controls.Add(this.menuStrip1);
			this.HelpButton = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "Form1";
			this.Text = "Halo Device Manager";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.grd)).EndInit();
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
			}
		}
	}
