/*
 * Drives one networked device over HTTP: it polls the device's state JSON, answers dotted-path
 * lookups into it, runs queued user actions, uploads packages and config, reboots the device, and
 * hands out MAC and serial numbers from shared files under a file lock. GetState is the poll step;
 * it refreshes StateObj, which find, EditStr, the label code and the MAC code all read. Every
 * request goes through Fetch, which runs one request at a time per instance, follows redirects and
 * retries Digest logons over G.Users, then calls __FetchInternal, which limits concurrent sends
 * across all instances. Actions from DoAction run one at a time under the OnlyOne semaphore, which
 * GetUPKVers also takes. Static counters coordinate uploads and set-time holds across every
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HaloBatch
{
	public class HaloClient
	{
		public class Group
		{
			public char smtp;
			public char email;
			public char events;
			public char eventacts;
			public char eventdisplay;
		}

		/// <summary>
		/// Lets Fetch return raw response bytes through a parameter, because async methods cannot
		/// take ref or out parameters; when one is passed, Fetch does not read the body as text and
		/// fills arr instead.
		/// </summary>
		public class ByteArrayRef
		{
			public byte[] arr;
		}

		public Group grouping = new Group();
		public int RowId;
		/// <summary>
		/// Starts selected only when G.mainwindow.AnyNotSelected() returns false at construction
		/// time.
		/// </summary>
		public bool Selected = !G.mainwindow.AnyNotSelected();

		public string IPAddress = "";

		public string ErrMsg = "";
		public string mymac = "";
		public bool wait_for_new_ip;
		public int start_delay = 1;
		public WSInst websock;
		public int BoxNumber;
		public int BoxSlot;
		public int HaloNum;

		// should use a proper class but I got tired of typing ...
		private class Str
		{
			public string s;
			public Str(string _s)
			{
				s = _s;
			}
		}
		/// <summary>
		/// Keys are request paths registered by Query, and values hold the last body PollQuery
		/// fetched for each key, so a path's value lags one GetState pass behind its first Query.
		/// </summary>
		private Dictionary<string, Str> Qmap = new Dictionary<string, Str>();

		public string mac = "";
		public string HostName = "";
		public string DisplayName = "";
		public string IPAddresses = "";
		public string Services = "";
		public string Id = "";
		public int port = 80;
		public const int portIsHTTPS = 0x10000000;
		private string verification = "";
		/// <summary>
		/// Parsed gstate object, replaced on every GetState; it becomes null when the fetch fails
		/// or the text is not a JSON object, and then every find on it returns "".
		/// </summary>
		public dynamic StateObj;
		public object Ampx;
		private object info = new ExpandoObject();
		/// <summary>
		/// Time of the last gstate fetch that failed to parse, paired with GotGstateTime and the
		/// UPK times in GetState's EULA condition.
		/// </summary>
		private long FailedGstateTime;
		private long GotGstateTime;
		public bool BusyState;
		public string Username = "";
		public string Password = "";

		private string PrevBootTime;
		private bool RebootPending;

		/// <summary>
		/// Count of this device's requests in flight, raised and lowered around uploads and
		/// actions.
		/// </summary>
		public int ReqBusy;

		public string WorkingUsername = "";
		public string WorkingPassword = "";
		public bool trace;

		/// <summary>
		/// Copied from Form1.EulaData by UploadUPK, with slots 6 to 8 holding MAC, serial and
		/// version; GetState sends it once after the post-upload reboot and then clears it.
		/// </summary>
		public volatile string[] EulaInfo;
		public volatile string PresetChoice;

		public string newmac;
		public string newser;
		public string UPKVers;

		public static int AscendingNumber;
		public static bool DoingSetTime;
		/// <summary>
		/// Total of running DoAction calls across all instances, while DoActionBusy counts only
		/// this instance's; both rise in DoAction and fall in the runner's finally.
		/// </summary>
		public static volatile int DoActionsBusy;
		public volatile int DoActionBusy;

		private int FetchCount;
		/// <summary>
		/// Parameters from the last WWW-Authenticate header; while set and Username is not empty,
		/// every request gets a Digest Authorization header built from them.
		/// </summary>
		private Dictionary<string, string> recvdAuthInfo;

		public bool IsHalo4;
		public bool Halo4Onboarding;
		public int Halo4LogonCnt;
		public static string Halo4FirstUser = "";
		public static string Halo4FirstPswd = "";
		public static int MaxHalo4Logons = 5;

		/// <summary>
		/// Time of the last CheckIntegrity run, shared by all instances so only one check runs per
		/// window.
		/// </summary>
		private static double last_check_integ;

		// LOWERCASE OPTIONS
		private int MaxUPKAtATime = G.ini.ReadInt("opts", "maxupks", 1);
		/// <summary>
		/// Uploads in progress across all instances; UploadUPK polls until this drops below
		/// MaxUPKAtATime before it starts sending.
		/// </summary>
		public static int UPK_Count = 0;
		/// <summary>
		/// Uploads that have started but not finished their post-send pause; with syncreboot set,
		/// each instance waits for it to reach zero so that installs or reboots begin together.
		/// </summary>
		public static int UPK_SyncBootCnt = 0;

		/// <summary>
		/// Single-slot semaphore that makes queued actions and the UPK version lookup for this
		/// device run one at a time.
		/// </summary>
		private SemaphoreSlim OnlyOne = new SemaphoreSlim(1);
		private ConcurrentQueue<DoActionQ> ActionQ = new ConcurrentQueue<DoActionQ>();
		private long UPKUploadTime;
		private long UPKRebootTime;

		private class DoActionQ
		{
			public string act;
			public string json;
			public DoActionQ(string _act, string _json)
			{
				act = _act;
				json = _json;
			}
		}

		/// <summary>
		/// Strips dashes and upper-cases, e.g. "78-2b-46-05-20-a8" becomes "782B460520A8"; null or
		/// empty gives "".
		/// </summary>
		public static string MAC_Pass(string mac)
		{
			if (!String.IsNullOrEmpty(mac))
				return mac.Replace("-", "").ToUpper();
			return "";
		}

		/// <summary>
		/// The first call for a path only registers it and returns ""; later calls return the body
		/// PollQuery fetched, or group 1 of the regex after the ';' applied to that body.
		/// </summary>
		public string Query(string path)
		{
			Str val;

			// path has form:     xxx.yyy.zzz;regex
			// regex is optional  use it to extract a value e.g.:
			// sd.FirmwareStore.movies_level.asset_locations;assets=media;(.*);recursive=true
			string[] bits = path.Split(new char[] { ';' });
			// Lets a path carry "=" written as "%!!", so the same key is used both here and by the
			// poll fetch.
			bits[0] = bits[0].Replace("%!!", "=");

			if (!Qmap.TryGetValue(bits[0], out val))
			{                   // not in dictionary so add it
				// The empty placeholder is what makes PollQuery fetch this path on the next
				// GetState pass.
				Qmap.Add(bits[0], new Str(""));			// for the poll loop to come across
				return "";
			}
			if (bits.Length > 1)
				return G.ExtractRegex(val.s, bits[1], 1);
			return val.s;
		}

		// makes up to date on all our queries
		async Task<int> PollQuery()
		{
			// Iterates a snapshot because Query may add keys while this loop awaits; opts 4 keeps
			// a failed fetch from overwriting ErrMsg.
			foreach (KeyValuePair<string, Str> kvp in Qmap.ToList())
			{
				string n = kvp.Key;
				try
				{
					kvp.Value.s = await Fetch(0, n, null, null, null, 4);
				}
				catch (Exception e)
				{
					G.Log(IPAddress + " Query fetch " + n + " excpt  " + e);
				}
			}
			return 0;
		}

		/// <summary>
		/// Walks a dotted path from StateObj, or from Ampx or info when the path starts with
		/// "ampx." or "info.". Each segment may be "key?value", which picks the first array element
		/// whose key matches, a number from 0 to 1000 used as an array index, or a plain property
		/// name. When dest and val are given, it writes val into property dest of the node it
		/// reached and returns val. Any failure logs and returns "", so callers test for blank
		/// rather than catching.
		/// </summary>
		public string find(string str, string dest = null, string val = null)
		{
			dynamic dyn;
			string[] levels;
			int i;
			string ret;

			try
			{
				dyn = StateObj;

				if (str.StartsWith("ampx."))
				{
					dyn = Ampx;
					str = str.Substring(5);
				}

				if (str.StartsWith("info."))
				{
					dyn = info;
					str = str.Substring(5);
				}

				levels = str.Split(new char[] { '.' });
				for (i = 0; i < levels.Length; i++)
				{
					if (dyn == null)
						return "";
					try
					{
						dynamic dy = dyn;
						// Example: on an array, "id?7" selects the first element whose id property
						// is "7"; if nothing matches, the lookup returns "".
						if (levels[i].Contains("?") && dyn.Type != null && dyn.Type.ToString() == "Array")
						{
							string[] mm = levels[i].Split(new string[] { "?" }, StringSplitOptions.None);
							int index;
							for (index = 0; index < dyn.Count; index++)
							{
								if (mm[1] == dyn[index][mm[0]].ToString())
									break;
							}
							if (index >= dyn.Count)
								return "";
							dyn = dyn[index];
							continue;
						}
						int sub;
						// Numbers above 1000, or numbers applied to a non-array, fall through and
						// are looked up as property names.
						if (Int32.TryParse(levels[i], out sub) && sub >= 0 && sub <= 1000 && dyn.Type != null && dyn.Type.ToString() == "Array")
						{
							try
							{
								if (sub >= dyn.Count)
									return "";
								dyn = dyn[sub];
							}
							catch (Exception)
							{
								return "";
							}
							if (dyn != null)
								continue;
						}

						dyn = dy[levels[i]];
					}
					catch (Exception e)
					{
						G.Log(IPAddress + " find err2 " + str + " " + levels[i] + " " + e.ToString());
						return "";
					}
				}
				// Write mode, which WriteLabel uses to copy the serial into versions.ser, takes
				// effect only when the node reached is not null.
				if (dest != null && val != null && dyn != null)
				{
					ret = dyn[dest] = val;
				}
				else
				{
					ret = (dyn == null) ? "" : dyn.ToString();
				}
			}
			catch (Exception e)
			{
				G.Log(IPAddress + " find err3 " + str + " " + e.ToString());
				ret = "";
			}
			return ret;
		}

		/// <summary>
		/// Polls once: gstate into StateObj, optionally the ampx config, then MAC and verification,
		/// the UPK version and all registered queries, then the EULA follow-up and event log
		/// polling. BusyState drops any call made while a poll is still running.
		/// </summary>
		public async void GetState(int polltime)
		{
			string retval, mac, ser;

			// Polling pauses during onboarding; Fetch clears the flag once "/api/device/users"
			// gets a response.
			if (Halo4Onboarding)
				return;

			if (String.IsNullOrEmpty(IPAddress))
			{
				ErrMsg = "Need address";
				return;
			}
			if (port < 1)
			{
				ErrMsg = "Need port";
				return;
			}
			if (BusyState)
			{
				return;
			}
			BusyState = true;
			try
			{
				retval = await Fetch(0, "/api/config/gstate", null, null);
				StateObj = JSONParse(retval);
				if (StateObj == null)
				{
					FailedGstateTime = G.jsnow();
				}
				else
				{
					GotGstateTime = G.jsnow();
				}
				if (Amplify.isVisible())
				{
					retval = await Fetch(0, "/api/config/gstate/config/___ampx", null, null);
					Ampx = retval != null ? JSONParse(retval) : null;
				}

				// mymac and verification are overwritten only by non-empty values, so a failed
				// poll keeps the last known ones for later reboots and uploads.
				mac = MAC_Pass(find("mac"));
				if (!String.IsNullOrEmpty(mac))
					mymac = mac;
				ser = find("config.api.verification");
				if (!String.IsNullOrEmpty(ser))
					verification = ser;

				await GetUPKVers();
				await PollQuery();
			}
			catch (Exception e)
			{
				G.Log(IPAddress + " GetState EXCEPTION " + e.ToString());
			}
			// The delay comes before BusyState is cleared, so repeated callers are held to one
			// poll per polltime.
			if (polltime > 0)
				await Task.Delay(polltime);
			// Example: upload at 0 s, reboot at 5 s, a failed poll at 20 s and a good poll at 60
			// s, all within 600000 ms of the upload, meets every test, so the EULA record is PUT
			// once the device is back.
			if (EulaInfo != null					// Gstate failed last time we poked UPK
				&& FailedGstateTime > UPKRebootTime	// Got FAIL after Reboot
				&& UPKRebootTime > UPKUploadTime	// it rebooted after upk-upload
				&& UPKUploadTime > G.jsnow() - 600000	// uploaded within minutes
				&& GotGstateTime > FailedGstateTime)	// is now Ready
			{
				// time to Put the gstate
				string put = "PUT~/api/config/gstate/eula/d/~[\"%EULANAME%\",\"%EULAORG%\",\"%EULAEMAIL%\",\"%EULAPHONE%\",%NUMTIME%]";
				put = put.Replace("%EULANAME%", EulaInfo[0]);
				put = put.Replace("%EULAORG%", EulaInfo[1]);
				put = put.Replace("%EULAEMAIL%", EulaInfo[2]);
				put = put.Replace("%EULAPHONE%", EulaInfo[3]);
				put = put.Replace("%NUMTIME%", G.jsnow().ToString());
				// Cleared before queuing the PUT so the next poll cannot send it a second time.
				EulaInfo = null;
				DoAction(put);

				if (!String.IsNullOrWhiteSpace(PresetChoice))
				{
					put = "PUT~" + PresetChoice;
					PresetChoice = null;
					DoAction(put);
				}
			}
			PollLogs();
			BusyState = false;
		}


		/// <summary>
		/// Both clients are shared by every instance; Fetch's timeout argument 0 selects this one,
		/// and any other value selects SlowClient.
		/// </summary>
		static HttpClient FastClient = new HttpClient(GetClientHandler()) { Timeout = TimeSpan.FromSeconds(G.ini.ReadInt("opts", "httptimeout", 10)) };
		static HttpClient SlowClient = new HttpClient(GetClientHandler()) { Timeout = TimeSpan.FromSeconds(G.ini.ReadInt("opts", "longhttptimeout", 180)) };

		/// <summary>
		/// Redirects are not followed automatically, so Fetch sees the 302 itself and can read
		/// Location to switch port and scheme or to detect logon pages.
		/// </summary>
		static HttpClientHandler GetClientHandler()
		{
			return new HttpClientHandler { AllowAutoRedirect = false };
		}

		/// <summary>
		/// Holds the "locker" file open with FileShare.None while MAC and serial files are read and
		/// written; EndLock closes it.
		/// </summary>
		static FileStream lockerfile = null;
		public static string MacdataFolder = null;
		private static string RecentLockError = "";
		private static bool InsideCantGetLock = false;
		public static int AllAreNew = 0;
		/// <summary>
		/// -1 until WriteLabel first reads opts isERS; then 0 or 1.
		/// </summary>
		private static int isERS = -1;
		/// <summary>
		/// 0 until Fetch reads opts nostatus; 1 forces ErrMsg to "connected" after success, and -1
		/// keeps the derived status.
		/// </summary>
		private static int NoStatus = 0;

		private string BaseUrl()
		{
			return ((port & portIsHTTPS) != 0 ? "https://" : "http://") + HaloDeviceScanner.Fix6(IPAddress) + ":" + (port & 0xFFFF);
		}

		/// <summary>
		/// Same as BaseUrl but with Username and Password inserted as URL user info, for the
		/// %HALOLOGON% token.
		/// </summary>
		private string BaseUrlLogon()
		{
			return ((port & portIsHTTPS) != 0 ? "https://" : "http://") + Username + ":" + Password + "@" + HaloDeviceScanner.Fix6(IPAddress) + ":" + (port & 0xFFFF);
		}

		// compare boot time to given one
		public bool Rebooted(bool init)
		{
			string boottime = find("workers.starttime");
			if (init)
				PrevBootTime = boottime;
			return (!String.IsNullOrWhiteSpace(boottime) && boottime != PrevBootTime);
		}

		// wait a while then reboot
		public async void Reboot(int delay = 0)
		{
			string reply;

			if (RebootPending)
			{
				G.Log(IPAddress + " Reboot pending");
				return;
			}
			RebootPending = true;

			G.Log(IPAddress + " Reboot");
			if (String.IsNullOrEmpty(verification))
			{
				ErrMsg = "Can't reboot. Not connected.";
				RebootPending = false;
				return;
			}
			if (delay > 0)
			{
				ErrMsg = "Wait to reboot...";
				G.Log(IPAddress + " Reboot delaying");
				await Task.Delay(delay);
			}

			ErrMsg = "Reboot...";
			Rebooted(true);
			reply = await Fetch(0, "/api/device/exec?command=reboot&verify=" + verification, null, null);
			if (!String.IsNullOrEmpty(reply))
				ErrMsg = reply;

			RebootPending = false;
		}

		// reboot then wait until it's back up
		public async void RebootWait()
		{
			// Reads verification fresh from StateObj rather than using the field, so it needs a
			// current successful poll.
			string verification = find("config.api.verification");
			if (String.IsNullOrEmpty(verification))
			{
				ErrMsg = "Can't reboot. Not connected.";
				return;
			}
			string boottime = find("workers.starttime");
			ErrMsg = "Rebooting...";
			await Fetch(0, "/api/device/exec?command=reboot&verify=" + verification, null, null);

			// if it fails, we don't know if the reboot was commanded !
			// so check NOT failed
			// wait til it's back up
			int Failures = 0;
			// Waits at most 180 one-second ticks. Reachable and StateObj change only through other
			// Fetch calls such as the GetState poll, so this loop watches them rather than probing
			// the device itself.
			int failsafe = 180;
			while (failsafe-- > 0)
			{
				await Task.Delay(1000);
				// Until 10 consecutive unreachable ticks have been seen, a reachable tick resets
				// the count; after that, the first reachable tick ends the wait, which shows the
				// device went down and came back.
				if (Failures < 10)				// become vigilent after a few
				{
					if (Reachable)
						Failures = 0;
					else
						Failures++;
				}
				else
				{
					if (Reachable)
						break;
				}
				// A changed starttime also ends the wait, which covers a reboot fast enough that
				// it was never seen as unreachable.
				if (!String.IsNullOrWhiteSpace(boottime))
				{
					string newboottime = find("workers.starttime");
					if (!String.IsNullOrWhiteSpace(newboottime) && newboottime != boottime)
						break;
				}
			}
		}

		/// <summary>
		/// Only "" and "connected" count as success; any other status text is a failure.
		/// </summary>
		public static bool Failed(string errmsg)
		{
			return (errmsg != "" && errmsg != "connected");
		}

		// upload the package, then install or reboot
		public async void UploadUPK(byte[] data, string filename)
		{
			PresetChoice = null;
			EulaInfo = null;
			G.Log(IPAddress + " UploadUPK " + data.Length);

			if (String.IsNullOrEmpty(verification))
			{
				ErrMsg = "Can't upload. Not connected.";
				return;
			}
			UPKUploadTime = 0;
			if (Form1.EulaData != null)
			{
				EulaInfo = new String[10];
				// EulaInfo has ten slots; the form data fills the leading ones and slots 6 to 8
				// receive this device's MAC, serial and version.
				Array.Copy(Form1.EulaData,EulaInfo,Form1.EulaData.Length);
				EulaInfo[6] = mymac;
				EulaInfo[7] = find("versions.ser");
				EulaInfo[8] = find("versions.ver");
				if (Form1.PresetChoice != null)
					PresetChoice = Form1.PresetChoice;
			}
			Interlocked.Increment(ref ReqBusy);
			Interlocked.Increment(ref UPK_SyncBootCnt);
			try
			{
				// Polls every 10 ms; the check and the increment that follows are separate steps.
				while (UPK_Count >= MaxUPKAtATime)
				{
					ErrMsg = "Waiting turn...";
					await Task.Delay(10);
				}
				Interlocked.Increment(ref UPK_Count);

				ErrMsg = "Uploading upk...";
				UPKUploadTime = G.jsnow();
				// Timeout 1 selects SlowClient; the URL carries the byte count of the package.
				string reply = await Fetch(1, String.Format("/api/upk/wp/{0}", data.Length), HttpMethod.Post, data, null);
				bool ok = (!String.IsNullOrEmpty(reply));
				if (ok)
					ErrMsg = reply;
				await Task.Delay(G.ini.ReadInt("opts", "upkdelay", 1) * 1000);
				G.Log(IPAddress + " result " + ErrMsg);

				// Both counters drop only after the upkdelay pause, so the next queued upload
				// starts only after this device has had its pause.
				Interlocked.Decrement(ref UPK_Count);
				Interlocked.Decrement(ref UPK_SyncBootCnt);

				if (ok)
				{
					if (filename.EndsWith(".upd"))
					{
						if (G.ini.ReadInt("opts", "syncreboot", 0) > 0)
						{
							// With syncreboot, the device waits until every started upload has
							// passed its pause, so extupk runs on all of them at about the same
							// time.
							while (UPK_SyncBootCnt > 0)
							{
								ErrMsg = "Waiting install...";
								await Task.Delay(20);
							}
						}
						reply = await Fetch(1, "/api/device/exec?command=cmd&verify=" + verification + "&name=extupk", null, null);
						if (!String.IsNullOrEmpty(reply))
						{
							ErrMsg = reply;
							reply = await Fetch(1, "/api/device/loadkwds", null, null);
							if (!String.IsNullOrEmpty(reply))
							{
								ErrMsg = reply;
								return;
							}
						}
					}
					else if (G.ini.ReadInt("opts", "reboot_after_upk", 1) != 0)
					{
						if (G.ini.ReadInt("opts", "syncreboot", 0) > 0)
						{
							while (UPK_SyncBootCnt > 0) // allow reboot to de-sync - some take lots longer
							{
								ErrMsg = "Waiting reboot...";
								await Task.Delay(20);
							}
						}
						await Task.Delay(G.ini.ReadInt("opts", "rebootdelay", 0));
						// Recorded before Reboot so GetState's EULA condition sees a reboot later
						// than the upload.
						UPKRebootTime = G.jsnow();
						Reboot();
					}
				}
			}
			finally
			{
				Interlocked.Decrement(ref ReqBusy);
			}
		}

		/// <summary>
		/// PUTs data as the JSON body to gstate/loc, using SlowClient, and needs a verification
		/// value from a prior poll.
		/// </summary>
		public async void UploadConfig(string data, string loc)
		{
			G.Log(IPAddress + " UploadConfig " + data.Length);
			G.Log(IPAddress + " " + verification);

			if (String.IsNullOrEmpty(verification))
			{
				ErrMsg = "Can't upload. Not connected.";
				return;
			}
			ErrMsg = "Uploading config...";
			Interlocked.Increment(ref ReqBusy);
			await Fetch(1, "/api/config/gstate/" + loc, HttpMethod.Put, null, data);
			Interlocked.Decrement(ref ReqBusy);
		}


		/// <summary>
		/// Shows a modal Yes/No box; Yes ends the process with exit code 1, and No returns so the
		/// caller carries on.
		/// </summary>
		public static void MaybeQuit(string msg, string title="Problem")
		{
			G.Log("PROBLEM: " + msg);

			if (Form1.MBShow(msg+"\r\nExit Program ?",title,MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
			{
				Environment.Exit(1);
			}
		}

		/// <summary>
		/// Asks twice; Yes in either box exits, and only No to both lets the caller continue.
		/// </summary>
		public static void MaybeQuit2(string msg)
		{
			MaybeQuit(msg);
			MaybeQuit(msg, "ARE YOU SURE ???");
		}

		/// <summary>
		/// Closes and forgets the lock file; it does nothing when no lock is held.
		/// </summary>
		static void EndLock()
		{
			if (lockerfile != null)
			{
				lockerfile.Close();
				lockerfile.Dispose();
				lockerfile = null;
			}
		}

		/// <summary>
		/// Opens the existing "locker" file (FileMode.Open) with no sharing; 0 means the lock is
		/// held, and any other value is the exception's HResult. MacdataFolder is assigned by
		/// CheckIntegrity, and while it is null the path is just "locker".
		/// </summary>
		static int TryLock()
		{
			string path = MacdataFolder + "locker";
			try
			{
				lockerfile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
				return 0;
			}
			catch (Exception e)
			{
				RecentLockError = e.ToString();
				G.Log("Unabled to lock '" + path + "'");
				return e.HResult;
			}
		}

		/// <summary>
		/// Retries every 50 ms for as long as the HResult equals sharing, logging once at 100 tries
		/// (5 s) and reporting the total when it took 20 or more tries. Any other error prompts
		/// through MaybeQuit once; InsideCantGetLock makes other callers fail at once instead of
		/// stacking more prompts.
		/// </summary>
		static bool GetNewMacLock(HaloClient hc)
		{
			const int sharing = unchecked((int)0x80070020);
			int cnt = 0;

			while (true)
			{
				int res = TryLock();
				if (res == 0)
					break;
				if (res == sharing)
				{
					Thread.Sleep(50);
					cnt++;
					if (cnt == 100)
						G.Log((hc != null ? hc.IPAddress : "") + " GetLock wait");
				}
				else
				{
					if (InsideCantGetLock)
						return false;
					InsideCantGetLock = true;
					MaybeQuit("Can't get lock (" + ((hc != null) ? hc.mymac : "-") + "," + res + ")\r\n" + RecentLockError);
					InsideCantGetLock = false;
					return false;
				}
			}
			if (cnt >= 20)
				G.Log((hc != null ? hc.IPAddress : "") + " GetLock got in " + (cnt * 50));
			return true;
		}

		/// <summary>
		/// "782B460520A8" becomes "78-2B-46-05-20-A8"; input shorter than 12 characters throws,
		/// which EditStr catches and then keeps the raw value.
		/// </summary>
		static string fmtmac(string ss)
		{
			return ss.Substring(0, 2) + "-" + ss.Substring(2, 2) + "-" + ss.Substring(4, 2) + "-" + ss.Substring(6, 2) + "-" + ss.Substring(8, 2) + "-" + ss.Substring(10, 2);
		}

		/// <summary>
		/// XORs each character with a rolling key cc, advances the key with ((cc*5)+cc/77)%2577,
		/// and writes the low byte of the result as two letters from 'A' to 'P', high nibble first,
		/// so the output is twice the length of the input.
		/// </summary>
		static string qcrytp(string inp)
		{
			string outp = "";
			int cc = 1234;

			foreach(char ch in inp)
			{
				int cco = ch ^ cc;
				cc = ((cc * 5) + cc / 77) % 2577;
				outp += Convert.ToChar('A' + ((cco >> 4) & 15)).ToString();
				outp += Convert.ToChar('A' + (cco & 15)).ToString();
			}
			return outp;
		}

		/// <summary>
		/// Undoes qcrytp: adding 256 with each letter makes acc reach 4096 exactly on the second
		/// letter of a pair, which marks a whole byte; that byte is XORed with the same key
		/// sequence and acc restarts.
		/// </summary>
		static string dcrypt(string inp)
		{
			string outp = "";
			int cc = 1234;
			int acc = 0;

			foreach (char ch in inp)
			{
				acc <<= 4;
				acc += ch - 'A' + 256;
				if (acc >= 4096)
				{
					acc ^= cc;
					cc = ((cc * 5) + cc / 77) % 2577;
					outp += Convert.ToChar(acc & 255).ToString();
					acc = 0;
				}
			}
			return outp;
		}

		/// <summary>
		/// Replaces tokens in template using a local timestamp formatted "yyyyMMddHHmm", so
		/// Substring(10,2) is the minutes, (8,2) the hour, (6,2) the day, (4,2) the month and (0,4)
		/// the year. Lowercase "mm" goes before "MM", and "YYYY" before "YY", so a longer token is
		/// never consumed by a shorter one. With use_ser_dt, date tokens come from serial positions
		/// first, and the clock fills only the tokens still left.
		/// </summary>
		static string FormatLabel(string template, string mac, string ser, DateTime dt, HaloClient hc = null)
		{
			string str = dt.ToLocalTime().ToString("yyyyMMddHHmm");

			if (ser.Length > 1)
			{
				template = template.Replace("SEQ", ser);
				template = template.Replace("SERIAL", ser);
				if (G.ini.ReadInt("opts", "use_ser_dt", 0) == 1 && ser.Length >= 8)
				{
					template = template.Replace("DD", ser.Substring(6, 2));
					template = template.Replace("MM", ser.Substring(4, 2));
					template = template.Replace("YYYY", "20" + ser.Substring(2, 2));
					template = template.Replace("YY", ser.Substring(2, 2));
				}
			}
			template = template.Replace("mm", str.Substring(10, 2));
			template = template.Replace("HH", str.Substring(8, 2));
			template = template.Replace("DD", str.Substring(6, 2));
			template = template.Replace("MM", str.Substring(4, 2));
			template = template.Replace("YYYY", str.Substring(0, 4));
			template = template.Replace("YY", str.Substring(2, 2));
			// MAC is replaced only for a 12-character value; callers that pass "" leave the token
			// in place.
			if (mac.Length == 12)
			{
				template = template.Replace("MAC", fmtmac(mac));
			}
			int count = 0;
			if (template.Contains("%ENCRYPTED%"))
			{
				// The "encrypted" ini template is itself run through FormatLabel and then qcrytp;
				// the log shows the dcrypt round trip next to it.
				string enc = G.ini.ReadStr("opts", "encrypted");
				if (String.IsNullOrWhiteSpace(enc))
					MaybeQuit("%ENCRYPTED% cannot be used in " + template);
				G.Log("encrypted = " + enc);
				enc = FormatLabel(enc, mac, ser, dt, hc);
				G.Log("encrypted = " + enc);
				enc = qcrytp(enc);
				G.Log("encrypted = " + enc + " -> " + dcrypt(enc));
				template = template.Replace("%ENCRYPTED%", enc);
			}
			while (template.Contains("%DATA:"))
			{
				if (hc == null)
				{
					MaybeQuit("%DATA: cannot be used in " + template);
					break;
				}
				// The greedy leading group means the last %DATA:path% in the string is resolved
				// first; each pass replaces one token with hc.find(path), up to 11 passes.
				Match mi = Regex.Match(template, "(.*)%DATA:([^%]*)%(.*)");
				if (!mi.Success)
				{
					MaybeQuit("Bad %DATA: in " + template);
					break;
				}
				string item = mi.Groups[2].ToString();
				string value = hc.find(item);
				if (String.IsNullOrWhiteSpace(value))
				{
					MaybeQuit("Could not find " + item + " for " + template);
					break;
				}
				template = mi.Groups[1].ToString() + value + mi.Groups[3].ToString();
				G.Log("Changed to " + template + " with " + item + "=" + value);
				if (++count > 10)
				{
					MaybeQuit("Too many %DATA in " + template);
					break;
				}
			}
			return template;
		}

		/// <summary>
		/// Returns 0 with ok false instead of throwing, so callers can report the bad text.
		/// </summary>
		public static ulong ConvertToUInt64(string str, int radix, out bool ok)
		{
			try
			{
				ok = true;
				return Convert.ToUInt64(str, radix);
			}
			catch (Exception)
			{
				ok = false;
				return 0;
			}
		}

		// macrecord has lines like this:
		//MAC			hex				serialnumber
		//78-2b-46-05-20-a8,205d3746,WCA266PJJ00300,202007105373,HALO_INFINITE/105373_pc

		public static void CheckIntegrity()
		{
			// only check once every 5 minutes (or multiple threads could cause multiple bursts of checking 
			double jsnow = G.jsnow2();
			// Runs at most once per 300000 ms across all instances; the timestamp is set before
			// any check, so a failed check is not repeated until the next window.
			if (jsnow < last_check_integ + 300000)
				return;
			last_check_integ = jsnow;

			string seq_pat = G.ini.ReadStr("opts", "seqnumpat");
			if (String.IsNullOrWhiteSpace(seq_pat))
				return;
			string date_pat = G.ini.ReadStr("opts", "seqdatepat");
			if (String.IsNullOrWhiteSpace(date_pat))
				return;
			MacdataFolder = G.ini.ReadStr("opts", "macdatafolder", "C:\\macdata") + "\\";
			// The lock is held through every read below, and EndLock after the catch releases it
			// on both paths.
			if (!GetNewMacLock(null))
				return;

			int lvl = 0;
			try
			{
				string curr_str = "";
				// Only the last line of macrecord matters: its second field is the hex MAC and its
				// third the serial from which the sequence and date are pulled with the ini
				// patterns.
				foreach (String line in File.ReadLines(MacdataFolder + "macrecord"))
					curr_str = line;
				lvl = 1;
				G.Log("macrecord=" + curr_str);
				string[] curr_bits = curr_str.Split(new char[] { ',' });
				lvl = 2;
				UInt64 prevmac = ConvertToUInt64(curr_bits[1], 16, out bool ok);
				if (!ok)
					MaybeQuit2("Could not parse previous mac address:" + curr_bits[1]);
				G.Log("prevmac=" + curr_bits[1] + " " + prevmac);
				lvl = 3;
				string prevseq = ExtractRegex(curr_bits[2], seq_pat, 1);
				G.Log("prevseq=" + prevseq + " " + curr_bits[2]);
				lvl = 4;
				string prevdate = ExtractRegex(curr_bits[2], date_pat, 1);
				G.Log("prevdate=" + prevdate);
				lvl = 5;
				string[] nextmac_lines = File.ReadAllLines(MacdataFolder + "nextmac");
				lvl = 6;
				UInt64 nextmac = ConvertToUInt64(nextmac_lines[0], 16, out ok);
				lvl = 7;
				if (!ok)
					MaybeQuit2("Could not parse next mac address:" + nextmac_lines[0]);
				G.Log("nextmac=" + nextmac_lines[0] + " nextmacn =" + nextmac);
				lvl = 8;
				// The next MAC must be exactly one more than the last recorded one, e.g. 205D3746
				// followed by 205D3747.
				if (nextmac != prevmac + 1)
					MaybeQuit2("Next mac " + nextmac_lines[0] + " does not follow previous mac " + curr_bits[1]);
				string[] nextser_lines = File.ReadAllLines(MacdataFolder + "nextser");
				lvl = 9;
				string template = G.ini.ReadStr("opts", "serialtemplate");
				lvl = 10;
				template = FormatLabel(template, "", nextser_lines[0], DateTime.Now);
				lvl = 11;
				G.Log("nextser=" + nextser_lines[0] + " nextserv=" + template);
				string nextseq = ExtractRegex(template, seq_pat, 1);
				G.Log("nextseq=" + nextseq + " " + template);
				string nextdate = ExtractRegex(template, date_pat, 1);
				G.Log("nextdate=" + nextdate );
				lvl = 12;
				UInt64 dt = ConvertToUInt64(nextdate, 10, out ok);
				if (!ok)
					MaybeQuit2("Could not parse next date:" + nextdate);
				UInt64 dp = ConvertToUInt64(prevdate, 10, out ok);
				if (!ok)
					MaybeQuit2("Could not parse previous date:" + prevdate);
				UInt64 sq = ConvertToUInt64(nextseq, 10, out ok);
				if (!ok)
					MaybeQuit2("Could not parse next sequence:" + nextseq);
				UInt64 sp = ConvertToUInt64(prevseq, 10, out ok);
				if (!ok)
					MaybeQuit2("Could not parse previous sequence:" + prevseq);
				G.Log("nextdaten=" + dt + " prevdaten=" + dp + " nextseqn=" + sq + " prevseqn=" + sp);
				lvl = 13;
				// Dates are compared as numbers. On the same date the sequence must be the
				// previous plus one; on a new date it must be 1, or the user may reset nextser to
				// "001".
				if (dt < dp)
					MaybeQuit2("New date " + nextdate + " is before previous date " + prevdate);
				if (dt == dp)
				{
					if (sq != sp + 1)
						MaybeQuit2("New seq " + nextseq + " does not follow previous seq " + prevseq);
				}
				else if (sq != 1)
				{
					if (Form1.MBShow("It is a new day " + dt + " (previous " + dp + ")\r\nShould HDM reset seq to 001 ?", "New seq " + nextseq + " is not 001", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
						File.WriteAllText(MacdataFolder + "nextser", "001\n");
					else
						MaybeQuit2("New seq " + nextseq + " is not starting at 1");
				}
				lvl = 14;
			}
			catch(Exception e)
			{
				// A missing folder or file skips the check silently; lvl says how far the check
				// got when anything else fails.
				if (!(e is DirectoryNotFoundException) && !(e is FileNotFoundException))
				{
					MaybeQuit2("Failed to check integrity @ " + lvl + ":" + e.ToString());
				}
			}
			EndLock();
		}

		/// <summary>
		/// Tries "pref.key" first, then plain "key"; e.g. for device name N, "N.labeltemplate" is
		/// preferred over "labeltemplate".
		/// </summary>
		public static string ReadStrPref(string sect, string pref, string key)
		{
			string value = G.ini.ReadStr(sect, pref + "." + key);
			if (String.IsNullOrWhiteSpace(value))
				value = G.ini.ReadStr(sect, key);
			return value;
		}

		/// <summary>
		/// Returns the device's own MAC and serial when both exist, null when oldmac is blank or
		/// the lock cannot be had, otherwise a reused or newly allocated pair. Every return after
		/// the lock is taken calls EndLock first.
		/// </summary>
		private string[] GetNewMac(string oldmac)
		{
			CheckIntegrity();
			// -10 marks an unset ini value, which leaves AllAreNew as it was; 0 means ask once, 1
			// skips the history search, and -1 searches and asks about each match.
			int allarenew = G.ini.ReadInt("opts", "allarenew", -10);
			if (allarenew != -10)
				AllAreNew = allarenew;

			// check if we already have a mac for this
			string ser = find("versions.ser");
			if (!String.IsNullOrWhiteSpace(mymac) && !String.IsNullOrWhiteSpace(ser))
				return new string[] { mymac, ser };

			// need a new one for this one
			if (String.IsNullOrWhiteSpace(oldmac))
				return null;

			// exclusive access from here

			if (!GetNewMacLock(this))
				return null;

			if (AllAreNew <= 0)
			{
				// see if this old mac was used before
				List<string> matches = new List<string>();
				foreach (string line in File.ReadLines(MacdataFolder + "macrecord"))
				{
					if (line.Contains(oldmac))
					{
						matches.Add(line);
					}
				}
				if (matches.Count > 0)
				{
					if (AllAreNew == 0)
					{
						if (Form1.MBShow("Are all selected unassigned Halos New ?\r\nYes - Assign new MAC & Serial to them\r\nNo - Ask to use previous MAC & Serial for each", "Duplicate MAC Found (" + oldmac + ")", MessageBoxButtons.YesNo) == DialogResult.Yes)
						{
							AllAreNew = 1;
							matches.Clear();
						}
						else
						{
							AllAreNew = -1;
						}
					}
					// favour exact matches
					foreach (String match in matches)
					{
						string[] sp = match.Split(new char[] { ',' });
						// A record whose assigned MAC equals the device's current MAC is reused
						// without asking.
						if (sp[1].Equals(oldmac))
						{
							EndLock();
							return new string[] { sp[1], sp[2] };
						}
					}
					foreach(string match in matches)
					{
						if (Form1.MBShow(match + "\r\nUse this old MAC & Serial?", "MAC Found", MessageBoxButtons.YesNo) == DialogResult.Yes)
						{
							EndLock();
							G.Log("Using this old mac " + match + " for " + oldmac);
							string[] sp = match.Split(new char[] { ',' });
							return new string[] { sp[1], sp[2] };
						}
						G.Log("Not using this old mac " + match + " for " + oldmac);
					}
				}
			}

			// Takes the hex value in nextmac and writes back the next one; the serial keeps its
			// width, so "009" is stored as "010" while "009" is used for this device.
			UInt64 mac = Convert.ToUInt64(File.ReadAllLines(MacdataFolder + "nextmac")[0], 16);
			string mstr = String.Format("{0:X}", mac);
			File.WriteAllText(MacdataFolder + "nextmac", String.Format("{0:X}", (mac + 1)) + "\n");

			string serline = File.ReadAllLines(MacdataFolder + "nextser")[0];
			string serstr = (Int32.Parse(serline) + 1).ToString("D" + serline.Length);
			File.WriteAllText(MacdataFolder + "nextser", serstr + "\n");

			// needs fmt now since we'll use it for Halo
			string template = G.ini.ReadStr("opts", "serialtemplate");
			template = FormatLabel(template, "", serline, DateTime.Now, this);

			// The record is appended before EndLock, so the next caller to take the lock sees both
			// the advanced counters and this record.
			File.AppendAllText(MacdataFolder + "macrecord", oldmac + "," + mstr + "," + template + "\n");

			// and one that doesn't get cleaned remotely
			File.AppendAllText(MacdataFolder + "macrecord2", oldmac + "," + mstr + "," + template + "\n");

			EndLock();
			return new string[] { mstr, template };
		}

		/// <summary>
		/// Appends one formatted label line for this device to a CSV whose path comes from the ini
		/// units.csv template for its device name, writing the header first when the file is new.
		/// Nothing is written unless a label template, a MAC and a serial all exist.
		/// </summary>
		private void WriteLabel()
		{
			// opts.labeltemplate = NEWMAC,SER,%MYMAC%,OTP

			if (isERS < 0)
				isERS = G.ini.ReadInt("opts", "isERS", 0);

			if (isERS == 1)
			{
				// For isERS units, the MAC comes from the ers driver config and its serial is
				// written into versions.ser through find's write mode.
				mymac = find("config.drivers.ers.mac");
				find("versions", "ser", find("config.drivers.ers.ser"));
			}

			// look for name-specific lines
			string name = find("versions.name");
			string labeltemplate = ReadStrPref("opts", name, "labeltemplate");
			if (String.IsNullOrWhiteSpace(labeltemplate))
				return;

			string ser = find("versions.ser");
			if (String.IsNullOrWhiteSpace(mymac) || String.IsNullOrWhiteSpace(ser))
				return;

			labeltemplate = FormatLabel(labeltemplate, mymac, ser, DateTime.Now, this);

			if (!GetNewMacLock(this))
				return;

			// The formatted CSV path is cached, and the deadline moves forward on every call, so
			// the template is re-evaluated only after 120000 ms without a label.
			if (units_csv_life < G.jsnow() || units_csv == null)
			{
				units_csv = ReadStrPref("opts", name, "units.csv");
				units_csv = FormatLabel(units_csv, "", "", System.DateTime.Now, this);
			}
			units_csv_life = G.jsnow() + 120000;

			if (!File.Exists(units_csv))
			{
				string header = ReadStrPref("opts", name, "labelheader");
				File.AppendAllText(units_csv, header + "\r\n");
			}

			File.AppendAllText(units_csv, labeltemplate + "\r\n");

			EndLock();
		}

		/// <summary>
		/// Deadline in jsnow milliseconds for reusing units_csv.
		/// </summary>
		long units_csv_life;
		string units_csv;

		// convert %ITEM:name% to the value, and %ASCEND% to an incrementing number
		public string EditStr(string str, int opts=0)
		{
			// multiple %ITEM:name%
			while (str.Contains("%ITEM:"))
			{
				int a, end;
				string name;

				// end is the next '%' after the token start, so "%ITEM:versions.ver%" becomes
				// find("versions.ver"); replacement is by position, because item names may contain
				// '$'.
				a = str.IndexOf("%ITEM:");
				end = str.IndexOf('%', a + 2);
				name = str.Substring(a + 6, end - a - 6);
				string item = find(name);

				// can't use Regex replace on name of items since it can have $ in it
				str = str.Substring(0, a) + item + str.Substring(end + 1);
			}
			// Same as %ITEM:, but the value is shown dash-separated when it has 12 characters.
			while (str.Contains("%MACITEM:"))
			{
				int a, end;
				String macname;

				a = str.IndexOf("%MACITEM:");
				end = str.IndexOf('%', a + 2);
				macname = str.Substring(a + 9, end - a - 9);
				string mac = find(macname);

				try
				{
					mac = fmtmac(mac);
				}
				catch (Exception) { }

				// can't use Regex replace on macname of items since it can have $ in it
				str = str.Substring(0, a) + mac + str.Substring(end + 1);
			}
			// %ASCEND% is replaced only when bit 1 of opts is set; all occurrences in one string
			// share a number, and the counter is shared by every instance, starting at 0.
			if ((opts & 1) != 0)
			{
				if (str.Contains("%ASCEND%"))
				{
					int num = Interlocked.Increment(ref AscendingNumber) - 1;
					str = Regex.Replace(str, "%ASCEND%", "" + num);
				}
			}
			str = Regex.Replace(str, "%MYMAC%", mymac != null ? mymac.Replace(":", "") : "?");
			// %MAC% takes the mac field, while %MYMAC% takes mymac with colons removed.
			str = Regex.Replace(str, "%MAC%", mac != null ? mac : "?");
			if (str.Contains("%HALO%"))
			{
				str = Regex.Replace(str, "%HALO%", BaseUrl());
			}
			if (str.Contains("%HALOLOGON%"))
			{
				str = str.Replace("%HALOLOGON%", BaseUrlLogon());
			}
			if (str.Contains("%IP%"))
			{
				str = Regex.Replace(str, "%IP%", Regex.Replace(HaloDeviceScanner.Fix6(IPAddress), @"\(|\)", ""));
			}
			if (str.Contains("%PROT%"))
			{
				str = Regex.Replace(str, "%PROT%", (port & portIsHTTPS) != 0 ? "https://" : "http://");
			}
			if (str.Contains("%PORT%"))
			{
				str = Regex.Replace(str, "%PORT%", "" + (port & 0xFFFF));
			}
			str = str.Replace("%USER%", Username);
			str = str.Replace("%PSWD%", Password);
			str = Regex.Replace(str, "%EQL%", "=");
			// %TIME% is local time; %TODAY%, %YESTERDAY% and %DAY-2% are UTC dates, and the
			// variants ending in L use local time, each minus 24 or 48 hours.
			if (str.Contains("%TIME%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToLocalTime();
				string orig = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " TIME:" + orig + " " + repl);
				str = Regex.Replace(str, "%TIME%", repl);
			}
			if (str.Contains("%TODAY%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToUniversalTime();
				string orig = dtNow.ToString("yyyyMMdd");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " TODAY:" + orig + " " + repl);
				str = Regex.Replace(str, "%TODAY%", repl);
			}
			if (str.Contains("%YESTERDAY%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToUniversalTime();
				dtNow = dtNow.AddHours(-24);
				string orig = dtNow.ToString("yyyyMMdd");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " YESTERDAY:" + orig + " " + repl);
				str = Regex.Replace(str, "%YESTERDAY%", repl);
			}
			if (str.Contains("%DAY-2%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToUniversalTime();
				dtNow = dtNow.AddHours(-48);
				string orig = dtNow.ToString("yyyyMMdd");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " DAY-2:" + orig + " " + repl);
				str = Regex.Replace(str, "%DAY-2%", repl);
			}
			if (str.Contains("%TODAYL%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToLocalTime();
				string orig = dtNow.ToString("yyyyMMdd");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " TODAYL:" + orig + " " + repl);
				str = Regex.Replace(str, "%TODAYL%", repl);
			}
			if (str.Contains("%YESTERDAYL%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToLocalTime();
				dtNow = dtNow.AddHours(-24);
				string orig = dtNow.ToString("yyyyMMdd");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " YESTERDAYL:" + orig + " " + repl);
				str = Regex.Replace(str, "%YESTERDAYL%", repl);
			}
			if (str.Contains("%DAY-2L%"))
			{
				DateTime dtNow = DateTime.Now;
				dtNow = dtNow.ToLocalTime();
				dtNow = dtNow.AddHours(-48);
				string orig = dtNow.ToString("yyyyMMdd");
				string repl = Regex.Replace(orig, @"\..*", "");
				if (orig != repl)
					G.Log(IPAddress + " DAY-2L:" + orig + " " + repl);
				str = Regex.Replace(str, "%DAY-2L%", repl);
			}
			if (str.Contains("%DEVNAME%"))
			{
				str = Regex.Replace(str, "%DEVNAME%", find("config.devicename"));
			}
			if (str.Contains("%VERIFY%"))
			{
				str = Regex.Replace(str, "%VERIFY%", find("config.api.verification"));
			}
			// Done last so an escaped percent sign never forms a token for the replacements above.
			if (str.Contains(Form1.PERCENT_ESCAPE))
			{
				str = str.Replace(Form1.PERCENT_ESCAPE, "%");
			}
			return str;
		}

		string GetRowIndex()
		{
			int i;

			// Index 0 gives "", any other index its number, and a client not in G.halos gives
			// "-1".
			i = G.halos.LastIndexOf(this);
			if (i == 0)
				return "";
			return "" + i;
		}

		public static bool IsSetTime(string url)
		{
			return url.Contains("/api/device/settimeinfo?dt=");
		}

		// perform ~ separated actions on the box
		// do it on a new thread to let ui continue
		//
		// GUI (or other factors) call DoAction
		//	string act									string json
		//	REBOOT
		//
		//	CMD~prog~options
		//	GET~path~where-to-save-it
		//	DELETE~path
		//	PUT~path~data
		//	POST~path~data
		//
		//	%ORIGUSER%
		//	%BOXSLOT%,
		//	%ROWINDEX%,
		//	%NEWMAC%,
		//	LABEL,
		//	%RECONNECTAFTER%
		//	%REBOOTAFTER%
		//
		public void DoAction(string act, string json = null)
		{
			// The counters rise before the task starts, so busy checks also cover the time an
			// action waits in the queue.
			Interlocked.Increment(ref DoActionBusy);
			Interlocked.Increment(ref DoActionsBusy);
			Task.Run(() => _DoAction(act, json));
		}

		/// <summary>
		/// Fetches a JSON list of names such as ["a.csv","b.log"], strips brackets and quotes,
		/// splits on commas, and starts one DoAction for each name containing substr, with the
		/// keyword replaced by that name. It returns true when the keyword was present, so the
		/// caller stops handling the original action.
		/// </summary>
		private async Task<bool> DoKeyword(string act, string json, string keyword, string url, string substr)
		{
			if (act.Contains(keyword))
			{
				string csvs = await Fetch(1, url, null, null, null);
				string[] cs = csvs.Replace("[", "").Replace("]", "").Replace("\"", "").Split(new char[] { ',' });
				foreach (var c in cs)
				{
					if (c.Contains(substr))
					{
						var req = act.Replace(keyword, c);
						await Task.Run(() => DoAction(req, json));
					}
				}
				return true;
			}
			return false;
		}

		private async void _DoAction(string act, string json = null)
		{
			try
			{
				// Each loop returns on its first true result, so these act as if-statements.
				while (await DoKeyword(act, json, "%ALLCSVS%", "/api/datalogs", ".csv")) { return; }
				while (await DoKeyword(act, json, "%ALLLOGS%", "/api/logs", ".log")) { return; }
				while (await DoKeyword(act, json, "%ALLWAVS%", "/api/logs", ".wav")) { return; }

				// Each pass takes OnlyOne and dequeues one item, so a runner may process an action
				// queued by another call; the loop ends when the queue is empty or on any break or
				// return, and the finally always releases the semaphore.
				ActionQ.Enqueue(new DoActionQ(act, json));
				while (true)
				{
					try
					{
						await OnlyOne.WaitAsync();
						if (!ActionQ.TryDequeue(out var aq))
							break;
						act = aq.act;
						json = aq.json;
						// RebootWait is started without being awaited, so the next queued action
						// can begin while the device is rebooting.
						if (act == "REBOOT")
						{
							RebootWait();
							continue;
						}

						if (act.Contains("%BOXSLOT%"))
						{
							if (BoxSlot < 0)
								break;
							act = act.Replace("%BOXSLOT%", "" + BoxSlot);
						}
						if (act.Contains("%ROWINDEX%"))
						{
							act = act.Replace("%ROWINDEX%", GetRowIndex());
						}
						if (act.StartsWith("LABEL"))
						{
							WriteLabel();
							break;
						}
						if (act.Contains("%ORIGUSER%"))
						{
							act = act.Replace("%ORIGUSER%", Username);
						}
						// Runs only when the device has a MAC but no serial; if both are present
						// or the MAC is blank, the action is dropped.
						if (act.Contains("%NEWMAC%") || act.Contains("%NEWSER%"))
						{
							string ser = find("versions.ser");
							if (!String.IsNullOrWhiteSpace(mymac) && !String.IsNullOrWhiteSpace(ser))
								break;
							if (String.IsNullOrWhiteSpace(mymac))
								break;
							string[] mac_ser = GetNewMac(mymac);
							if (mac_ser == null)
							{
								MaybeQuit("Unable to get new MAC & SERIAL for " + IPAddress);
								break;
							}
							act = act.Replace("%NEWMAC%", mac_ser[0]);
							act = act.Replace("%NEWSER%", mac_ser[1]);
							G.Log(IPAddress + " act " + act);
						}
						bool doReconnect = act.Contains("%RECONNECTAFTER%");
						if (doReconnect)
							act = act.Replace("%RECONNECTAFTER%", "");

						bool doReboot = act.Contains("%REBOOTAFTER%");
						if (doReboot)
							act = act.Replace("%REBOOTAFTER%", "");

						// "%REBOOTAFTER<ver%" is removed from the action, and a reboot follows
						// only when the device version, after Form1.ComparableVers, sorts below
						// ver as a string.
						if (act.Contains("%REBOOTAFTER<"))
						{
							Match mi = Regex.Match(act, "(.*)%REBOOTAFTER<([^%]*)%(.*)");
							if (!mi.Success)
							{
								G.Log("REBOOTAFTER< failed: " + act);
								break;
							}
							act = mi.Groups[1].ToString() + mi.Groups[3].ToString();
							string vers = mi.Groups[2].Value;
							string hvers = find("versions.ver");

							vers = Form1.ComparableVers(vers);
							hvers = Form1.ComparableVers(hvers);
							doReboot = hvers.CompareTo(vers) < 0;
						}
						// Fields are verb~path~data; a literal tilde inside a path or data is
						// written as "%*" or "_ESCAPED_TILDE_" and restored after the split.
						string[] bits = act.Split(new char[] { '~' });
						HttpMethod method = HttpMethod.Get;

						switch (bits[0])
						{
							case "CMD":
								{
									Interlocked.Increment(ref ReqBusy);
									string p1 = EditStr(bits[1]);
									string[] progs = p1.Split(new char[] { ';' });
									string p2 = EditStr(bits[2]);
									int k;
									// Program names are ';' alternatives tried in order until
									// Process.Start succeeds; an error is recorded only after the
									// last one fails.
									for (k = 0; ; k++)
									{
										try
										{
											Process.Start(progs[k], p2);
											break;
										}
										catch (Exception e)
										{
											if (k >= progs.Length - 1)
											{
												ErrMsg = "CMD:" + e.ToString();
												G.Log(IPAddress + " " + progs[k] + " " + p2 + "\r\n" + ErrMsg);
												break;
											}
										}
									}
									Interlocked.Decrement(ref ReqBusy);
								}
								return;
							case "GET":
								{
									Interlocked.Increment(ref ReqBusy);
									string url = EditStr(bits[1]);
									url = url.Replace("%!!", "=");
									url = url.Replace("_ESCAPED_TILDE_", "~");
									url = url.Replace("%*", "~");
									json = EditStr(((bits.Count() > 2) ? bits[2] : ""));
									ByteArrayRef bin = null;
									// A save path starting with "**" saves the raw bytes; paths of
									// two characters or fewer are not written at all.
									if (json.StartsWith("**"))
									{
										bin = new ByteArrayRef();
										json = json.Substring(2);
									}
									string reply = await Fetch(1, url, null, null, null, 0, bin);
									try
									{
										if (json.Length > 2)
										{
											if (bin != null)
												File.WriteAllBytes(json, bin.arr);
											else
												File.WriteAllText(json, reply);
										}
										// The reboot is skipped when the GET returned "", which is
										// how Fetch reports failure.
										if (doReboot && reply != "")
										{
											Reboot(G.ini.ReadInt("opts", "rbtdly", 0));
										}
									}
									catch (Exception e)
									{
										ErrMsg = "GET:" + e.ToString();
										G.Log(IPAddress + " " + ErrMsg);
									}
									Interlocked.Decrement(ref ReqBusy);
								}
								return;

							case "DELETE":
							case "PUT":
							case "POST":
								method = (bits[0] == "DELETE") ? HttpMethod.Delete
									: (bits[0] == "PUT") ? HttpMethod.Put
									: HttpMethod.Post;
								byte[] data = null;
								// "@#file" sends the file's bytes, and "@file" sends its text as
								// the JSON body; a read error ends the action before any request
								// is made.
								if (bits.Count() > 2 && bits[2].StartsWith("@"))
								{
									if (bits[2].StartsWith("@#"))
									{
										try
										{
											data = File.ReadAllBytes(bits[2].Substring(2));
										}
										catch (Exception e)
										{
											ErrMsg = "@:" + e.ToString();
											G.Log(IPAddress + " " + ErrMsg);
											return;
										}
									}
									else
									{
										try
										{
											json = File.ReadAllText(bits[2].Substring(1));
										}
										catch (Exception e)
										{
											ErrMsg = "@:" + e.ToString();
											G.Log(IPAddress + " " + ErrMsg);
											return;
										}
									}
								}
								Interlocked.Increment(ref ReqBusy);
								string url2 = EditStr(bits[1]);
								url2 = url2.Replace("%*", "~").Replace("_ESCAPED_TILDE_", "~");
								G.Log(IPAddress + " " + method + " " + url2);
								// A json passed to DoAction or read from a file wins; otherwise
								// the third field goes through EditStr with %ASCEND% enabled, and
								// with no third field no body is sent.
								string reply2 = await Fetch(1, url2, method, data, (json == null) ? ((bits.Count() > 2) ? EditStr(bits[2], 1).Replace("_ESCAPED_TILDE_", "~") : null) : json);
								if (doReboot && reply2 != "")
								{
									Reboot(0);
								}

								Interlocked.Decrement(ref ReqBusy);
								break;

							default:
								ErrMsg = "Bad request: " + act;
								return;
						}
					}
					finally
					{
						OnlyOne.Release();
					}
				}
			}
			finally
			{
				Interlocked.Decrement(ref DoActionsBusy);
				Interlocked.Decrement(ref DoActionBusy);
			}
		}

		/// <summary>
		/// Takes versions.ver from gstate; if that is blank on a non-Halo4 device, it scrapes "Halo
		/// Version x" from /nav/live.html. Holding OnlyOne means GetState waits for any queued
		/// action in progress.
		/// </summary>
		private async Task GetUPKVers()
		{
			try
			{
				await OnlyOne.WaitAsync();
				UPKVers = find("versions.ver");
				if (String.IsNullOrWhiteSpace(UPKVers) && !IsHalo4)
				{
					string s = await Fetch(0, "/nav/live.html");
					Match m = Regex.Match(s, "Halo Version ([0-9a-zA-Z.]+)");
					if (!m.Success)
					{
						UPKVers = "";
						return;
					}
					if (m.Groups.Count < 2)
					{
						UPKVers = "??";
						return;
					}
					UPKVers = m.Groups[1].Value;
				}
			}
			finally
			{
				OnlyOne.Release();
			}
		}

		public async void SetDHCP()
		{
			string reply = await Fetch(1, "/api/device/net?static=false", HttpMethod.Post, null, null);
			if (!IsHalo4)
				Reboot();
		}

		public async void SetStatic(string ipaddress, string mask, string routers, string dns)
		{
			// After the request, IPAddress is switched to the new address so later requests reach
			// the device there; non-Halo4 devices are then rebooted, which needs a verification
			// value.
			string url = "/api/device/net?static=true&ip_address=" + ipaddress + "/" + mask + "&routers=" + routers + "&domain_name_servers=" + dns;
			string reply = await Fetch(1, url, HttpMethod.Post, null, null);
			IPAddress = ipaddress;
			if (!IsHalo4)
				Reboot();
		}

		/// <summary>
		/// Returns null on no match or when the group index is out of range.
		/// </summary>
		public static string ExtractRegex(string input, string regex, int nth)
		{
			Match mi = Regex.Match(input, regex);
			if (!mi.Success || mi.Groups.Count <= nth)
				return null;
			return mi.Groups[nth].Value;
		}

		// always waits for a complete reply
		//
		// returns "" on error
		public bool Reachable = true;
		/// <summary>
		/// Consecutive send timeouts; while it is not zero, __FetchInternal sends without taking a
		/// concurrency slot.
		/// </summary>
		private int TimeoutCnt = 0;
		private string OverlappingReq = "";
		public long RequestTime;
		public long ResponseTime;
		/// <summary>
		/// Runs in two passes. The outer pass waits while DoingSetTime is set, unless opts bit 1 is
		/// given, then takes the per-instance FetchCount flag, polling every second, so a device
		/// serves one request at a time; it then calls itself with bit 256 set. The inner pass does
		/// the work and returns "" on any failure, with ErrMsg explaining why. Other opts bits: 2
		/// mutes the slow-request log, 4 keeps ErrMsg on HTTP errors, and 8, also set by a "LOG"
		/// prefix, logs in detail.
		/// </summary>
		public async Task<string> Fetch(int timeout, string requestUrl,
			HttpMethod method = null,
			byte[] binary = null,
			string json = null,
			int opts = 0,
			ByteArrayRef binret = null
			)
		{
			if (requestUrl.StartsWith("LOG"))
			{
				requestUrl = requestUrl.Substring(3);
				opts |= 8;
			}

			if ((opts & 256) == 0)
			{
				int cnt = 0;
				while (DoingSetTime && (opts & 1) == 0)
				{
					if (cnt == 0)
						G.Log(IPAddress + " holding " + requestUrl);
					await Task.Delay(500);
					cnt++;
				}
				if (cnt > 0)
					G.Log(IPAddress + " running " + requestUrl);

				int LOcnt = 0;
				opts |= 256;
				while (Interlocked.Exchange(ref FetchCount, 1) > 0)
				{
					if (LOcnt < 3)
						G.Log(IPAddress + " overlapping " + requestUrl + " with " + OverlappingReq + " " + LOcnt);
					await Task.Delay(1000);
					LOcnt++;
				}
				if (LOcnt > 0)
					G.Log(IPAddress + " was overlapping #" + LOcnt + " " + requestUrl + " with " + OverlappingReq);
				OverlappingReq = requestUrl;
				string retval = await Fetch(timeout, requestUrl, method, binary, json, opts, binret);
				OverlappingReq = "";
				Interlocked.Exchange(ref FetchCount, 0);
				return retval;
			}

			if (NoStatus == 0)
				NoStatus = G.ini.ReadInt("opts", "nostatus", 0) == 1 ? 1 : -1;

			// '%' must be escaped first so the "%20" and "%5C" added next are not escaped again;
			// "a b%" becomes "a%20b%25".
			requestUrl = requestUrl.Replace("%", "%25");            // must do this first !
			requestUrl = requestUrl.Replace(" ", "%20");            // for example sources/atlas-planet/arrival
			requestUrl = requestUrl.Replace("\\", "%5C");           // for screenshots e.g. :7682//\\\\settings_11.png

			if (method == null)
				method = HttpMethod.Get;
			if (websock != null)
			{
				return await websock.Fetch(requestUrl, method.ToString(), binary, json);
			}
			try
			{
				// With no username, the request is refused once Halo4LogonCnt has reached
				// MaxHalo4Logons or no further entry remains in G.Users.
				if (String.IsNullOrEmpty(Username))
				{
					if (Halo4LogonCnt >= MaxHalo4Logons)
					{
						if ((G.Trace & 4) != 0)
							G.Log("H4: Skipping without individual logon");
						ErrMsg = "Needs individual logon";
						return "";
					}

					if (Halo4LogonCnt + 1 > G.Users.Count())
					{
						if ((G.Trace & 4) != 0)
							G.Log("H4: Skipping without more logons");
						ErrMsg = "Needs logon";
						return "";
					}
				}

				int redirects = 0;
				int h4retry = 0;
				HttpResponseMessage res;
				while (true)
				{
					if ((opts & 8) != 0)
						G.Log(IPAddress + " Fetch " + method + " " + requestUrl + " " + Username);
					res = await __FetchInternal(timeout, requestUrl, method, binary, json, opts);

					if (res == null)
					{
						Reachable = false;
						return "";
					}
					Reachable = true;
					if (res.StatusCode == HttpStatusCode.ServiceUnavailable)        // (503) u/p not set yet
					{
						res.Dispose();
						ErrMsg = "Starting";
						return "";
					}
					if (res.StatusCode == HttpStatusCode.Found)
					{
						IEnumerable<string> locations;
						if (++redirects < 3 && res.Headers.TryGetValues("Location", out locations))
						{
							string loc = locations.First();
							try
							{
								if (IsHalo4 && loc == "/onboarding")
								{
									Halo4Onboarding = true;
									res.Dispose();
									ErrMsg = Form1.NeedsH4FirstTime_msg;
									return "";
								}
								if (loc == "/invalidlogon.html")
								{
									res.Dispose();
									ErrMsg = "Requires logon";
									return "";
								}
								Uri uri = new Uri(loc);
								int port = uri.Port;
								if (uri.Scheme == "https")
									port |= portIsHTTPS;
								this.port = port;
								continue;
							}
							catch (Exception)
							{
								// wasn't valid uri
							}
						}
						return "";
					}

					if (Halo4Onboarding && requestUrl.Equals("/api/device/users"))
					{
						Halo4Onboarding = false;
						Username = Halo4FirstUser;
						Password = Halo4FirstPswd;
					}

					// On 401, a username that worked before is retried once, since this response
					// has just delivered a fresh nonce; otherwise the next G.Users entry is tried
					// until the list or MaxHalo4Logons runs out.
					if (res.StatusCode != HttpStatusCode.Unauthorized)
						break;

					h4retry++;

					// retry same username if:
					// already got workingusername
					// first retry
					if (!String.IsNullOrEmpty(Username) && Username.Equals(WorkingUsername) && h4retry == 1 && recvdAuthInfo != null)
					{
						res.Dispose();
						continue;
					}

					if ((G.Trace & 4) != 0)
					{
						G.Log("Retry failed " + (recvdAuthInfo != null ? JsonConvert.SerializeObject(recvdAuthInfo) : "") + "\n" + requestUrl);
					}

					if ((G.Trace & 4) != 0)
						G.Log("H4: 401 #" + h4retry + " u=" + Username + " wu=" + WorkingUsername + " c=" + Halo4LogonCnt + " " + requestUrl);

					WorkingUsername = "";
					WorkingPassword = "";
					if (Halo4LogonCnt <= MaxHalo4Logons)
					{
						if (Halo4LogonCnt + 1 >= G.Users.Count())
						{
							if ((G.Trace & 4) != 0)
								G.Log("H4: Out of logons " + G.Users.Count());
							Username = Password = "";
							ErrMsg = "Requires logon";
							res.Dispose();
							return "";
						}
						Halo4LogonCnt++;
						var up = G.Users[Halo4LogonCnt];
						Username = up.user;
						Password = up.pass;
						if ((G.Trace & 4) != 0)
							G.Log("H4: Try next logon");
						continue;
					}
					if ((G.Trace & 4) != 0)
						G.Log("H4: Too many logon tries");
					ErrMsg = "Needs individual logon";
					Username = Password = "";
					res.Dispose();
					return "";
				}

				bool ok = res.IsSuccessStatusCode;

				string body = "";
				if (binret == null)
					body = await res.Content.ReadAsStringAsync();

				if (ok)
				{
					// The status shown follows this precedence: onboarding, first_time "True", no
					// EULA (an upgrade prompt when versions.firsttime is "0"), a password equal to
					// the MAC, then "connected". It reads the StateObj from the last poll, and
					// /nav/live.html never changes it.
					if (requestUrl != "/nav/live.html")
					{
						WorkingUsername = Username;
						WorkingPassword = Password;

						string _is_firsttime = find("first_time");
						string _firsttime = find("versions.firsttime");
						string _needs_eula = IsHalo4 ? "" : find("eula.d.0");

						ErrMsg = Halo4Onboarding ? (Form1.NeedsH4FirstTime_msg)
							: (_is_firsttime == "True") ? (Form1.NeedsFirstTime_msg)
							: (_is_firsttime == "False" && _needs_eula == "") ? (_firsttime == "0") ? (Form1.NeedsUpgradeConfig_msg) : (Form1.NeedsEulaInfo_msg)
							: (Password == mymac && !IsHalo4) ? (Form1.ChangePassword_msg) : ("connected");
						if (NoStatus == 1)
							ErrMsg = "connected";
					}
					if (binret != null)
						binret.arr = await res.Content.ReadAsByteArrayAsync();
					// An empty successful body becomes "OK", so callers can treat any non-empty
					// reply as success.
					return (body.Length > 0) ? body : ("OK");
				}

				string msg = String.IsNullOrEmpty(body) ? res.StatusCode.ToString() : body;
				// With opts bit 4 an HTTP error leaves ErrMsg as it was, which is how PollQuery
				// avoids reporting query failures.
				if ((opts & 4) == 0)
				{
					ErrMsg = (res.StatusCode == HttpStatusCode.Unauthorized) ? ("Requires logon") : string.Format("{0} Error {1}", (int)res.StatusCode, msg);
					// don't want to see these
					if (res.StatusCode != HttpStatusCode.Unauthorized && res.StatusCode != HttpStatusCode.InternalServerError)
						G.Log(IPAddress + " Fetch res " + ErrMsg + " : " + requestUrl);
				}
				res.Dispose();
				return ("");
			}
			catch (Exception e)
			{
				ErrMsg = nice_err(e);
				G.Log(IPAddress + " Fetch err " + ErrMsg + " : " + requestUrl);
				Reachable = false;
				return "";
			}
		}

		/// <summary>
		/// MD5 of the UTF-8 text as lowercase hex without separators.
		/// </summary>
		private static string MD5_(MD5 md5, string ss)
		{
			return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(ss))).Replace("-", "").ToLower();
		}

		// builds the Digest authorization parameters
		public static string GetAuthH4(string username, string password, string method, string requestUrl, string opaque, string realm, string nonce, string qop)
		{
			// Braces and quotes are percent-encoded so the uri hashed into the response matches
			// the uri placed in the header.
			requestUrl = requestUrl.Replace("{", "%7B").Replace("}", "%7D").Replace("\"", "%22");
			MD5 md5 = MD5.Create();
			string nc = "0000000a";
			string cnonce = "38b40c40a7ca403c";
			string algorithm = "MD5";
			// Digest with qop: HA1 = MD5(user:realm:password), HA2 = MD5(method:uri), response =
			// MD5(HA1:nonce:nc:cnonce:qop:HA2), with the same nc and cnonce on every request.
			string ha1 = MD5_(md5, String.Format("{0}:{1}:{2}", username, realm, password));
			string ha2 = MD5_(md5, String.Format("{0}:{1}", method, requestUrl));
			string response = MD5_(md5, String.Format("{0}:{1}:{2}:{3}:{4}:{5}", ha1, nonce, nc, cnonce, qop, ha2));
			return "username=\"" + username
				+ "\", realm=\"" + realm
				+ "\", nonce=\"" + nonce
				+ "\", uri=\"" + requestUrl.Replace("\"", "%22")
				+ "\", algorithm=" + algorithm
				+ ", response=\"" + response + "\", "
				+ (opaque != null ? "opaque=\"" + opaque + "\", " : "")
				+ "qop=" + qop
				+ ", nc=" + nc
				+ ", cnonce=\"" + cnonce + "\"";
		}

		/// <summary>
		/// Returns group 1 only when the pattern has exactly one capture group and it matched,
		/// otherwise null.
		/// </summary>
		public static string extract(string ins, string ipat)
		{
			Regex re = new Regex(ipat);
			Match m = re.Match(ins);
			if (m.Success && m.Groups.Count == 2)
				return m.Groups[1].Value;
			return null;
		}

		// turn an exception into a short readable message
		public static string nice_err(Exception e)
		{
			string found = "";
			string all = "";
			// Walks the inner exceptions and returns the first recognised phrase (a refused
			// connection is shown as "running, not ready"); if none matches, it returns every
			// message joined by line breaks.
			for (; e != null; e = e.InnerException)
			{
				string msg = e.Message;
				all = all + msg + "\r\n";
				if ((found = extract(msg, "A socket operation was attempted to an (unreachable host .*)")) != null)
					return found;
				if ((found = extract(msg, "No connection could be made because the target machine (actively refused it .*)")) != null)
					return "running, not ready";
				if ((found = extract(msg, "A socket operation was attempted to an (unreachable network .*)")) != null)
					return found;
				if ((found = extract(msg, "(failed to respond .*)")) != null)
					return found;
			}
			return all;
		}

		// these Fetch calls are serialized by the request queue thread (at present anyway)
		// this is important for the NEXTMAC-NEXTSER so that you don't get the same number
		// allocated twice.

		public static int req_pending = 0;
		/// <summary>
		/// Read from opts maxreqs (default 3) on first use; caps concurrent sends across all
		/// instances.
		/// </summary>
		static int maxreqs = 0;

		/// <summary>
		/// Increments counter only while it is below limit, using compare-and-exchange on the value
		/// just read; losing a race returns false and the caller retries after 10 ms. Example: 2
		/// with limit 3 becomes 3 and returns true, while 3 returns false.
		/// </summary>
		private static bool GetOne(ref int counter, int limit)
		{
			int tmp;
			int val;

			tmp = counter;
			if (tmp >= limit)
				return false;
			val = Interlocked.CompareExchange(ref counter, tmp + 1, tmp);
			return (val == tmp);
		}
		private static void DoneOne(ref int counter)
		{
			Interlocked.Add(ref counter, -1);
		}

		// lowest level Fetch - does NOT divert to websocket
		private async Task<HttpResponseMessage> __FetchInternal(int timeout, string requestUrl,
			HttpMethod method,
			byte[] binary,
			string json,
			int opts = 0
			)
		{
			if (maxreqs == 0)
				maxreqs = G.ini.ReadInt("opts", "maxreqs", 3);

			if ((G.Trace & 1) != 0 || (opts & 8) != 0)
			{
				G.Log(IPAddress + " " + method + " " + requestUrl + " "
					+ ((json != null) ? ((json.Length > 70) ? json.Substring(0, 70) : json) : "")
					);
			}

			HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl() + requestUrl);
			FileStream fileStream = null;

			// "BIN:path" streams the named file as an octet-stream body; the stream is disposed
			// after the send or on failure.
			if (json != null && json.StartsWith("BIN:"))
			{
				string fname = json.Substring(4);
				fileStream = File.OpenRead(fname);
				request.Content = new StreamContent(fileStream);
				request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
			}
			else
			{
				request.Content = (binary != null) ? new ByteArrayContent(binary, 0, binary.Length)
					: (json != null) ? new StringContent(json, Encoding.UTF8, "application/json")
					: null;
			}

			if (recvdAuthInfo != null && Username != "")
			{
				string res_realm = recvdAuthInfo.ContainsKey("realm") ? recvdAuthInfo["realm"].Replace("\"", "") : null;
				string res_opaque = recvdAuthInfo.ContainsKey("opaque") ? recvdAuthInfo["opaque"].Replace("\"", "") : null;
				string res_nonce = recvdAuthInfo.ContainsKey("nonce") ? recvdAuthInfo["nonce"].Replace("\"", "") : null;
				string res_qop = recvdAuthInfo.ContainsKey("qop") ? recvdAuthInfo["qop"].Replace("\"", "") : null;
				string res_charset = recvdAuthInfo.ContainsKey("charset") ? recvdAuthInfo["charset"].Replace("\"", "") : null;
				string res_nc = recvdAuthInfo.ContainsKey("nc") ? recvdAuthInfo["nc"].Replace("\"", "") : null;
				string res_algorithm = recvdAuthInfo.ContainsKey("algorithm") ? recvdAuthInfo["algorithm"].Replace("\"", "") : null;

				request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
					"Digest",
					GetAuthH4(Username, Password, method.ToString(), requestUrl, res_opaque, res_realm, res_nonce, res_qop)
					);
			}
			if (trace || (opts & 8) != 0)
			{
				G.Log("do " + request.Method + " " + request.RequestUri + " " + BaseUrl());
			}

			HttpResponseMessage response = null;
			int wait_count = 0;
			bool havetimeout = false;
			// While TimeoutCnt is not zero, the request skips the shared limit, and havetimeout
			// then stops it releasing a slot it never took.
			while (true)
			{
				havetimeout = (TimeoutCnt != 0);
				if (havetimeout || GetOne(ref req_pending, maxreqs))
					break;
				if ((++wait_count % 100) == 0)
				{
					G.Log(IPAddress + " wait " + (wait_count / 100) + " : " + request.RequestUri);
				}
				await Task.Delay(10);
			}

			long start = -1;
			try
			{
				if (timeout != 0 && ((opts & 2) == 0))
					G.Log(IPAddress + " SendAsync " + request.Method + " " + request.RequestUri);
				HttpClient client = (timeout == 0) ? FastClient : SlowClient;
				start = RequestTime = G.NOW();
				request.Headers.Add("X-Requested-With", "XMLHttpRequest");
				// A timeout from the chosen client surfaces as TaskCanceledException, which
				// increments TimeoutCnt and leaves response null, so Fetch reports the device as
				// unreachable.
				response = await client.SendAsync(request);
				if (response != null && (opts & 8) != 0)
				{
					G.Log("          " + response.StatusCode + " " + response.Headers.WwwAuthenticate + " " + response.Headers);
				}
				if (fileStream != null)
				{
					fileStream.Dispose();
					fileStream = null;
				}
				long t2 = (ResponseTime = G.NOW()) - start;
				if (t2 > 3000)
					G.Log(IPAddress + " SendAsync ms=" + t2 + " ret " + response.StatusCode + " " + request.Method + " " + request.RequestUri);
				TimeoutCnt = 0;
			}
			catch (TaskCanceledException)
			{
				TimeoutCnt++;
				long t2 = G.NOW() - start;
				ErrMsg = "timeout " + TimeoutCnt;
				if (TimeoutCnt < 10)
					G.Log(IPAddress + " SendAsync timeout err " + ErrMsg + " ms=" + t2 + " " + request.Method + " " + request.RequestUri);
			}
			catch (Exception e)
			{
				ErrMsg = nice_err(e);
				G.Log(IPAddress + " SendAsync err " + ErrMsg + " " + request.Method + " " + request.RequestUri);
				TimeoutCnt = 0;
			}

			if (fileStream != null)
				fileStream.Dispose();

			if (!havetimeout)
				DoneOne(ref req_pending);
			if (response == null)
				return (response);

			// if you receive www-auth, read it out now
			if (response.Headers.WwwAuthenticate != null)
			{
				IEnumerable<string> values;
				if (!IsHalo4 && response.Headers.TryGetValues("device-type", out values))
				{
					if (values.FirstOrDefault().Equals("HALO-4"))
					{
						IsHalo4 = true;
					}
					G.Log("H4: Device type HALO-4 " + IsHalo4);
				}
				if (response.Headers.WwwAuthenticate.Count > 0)
					recvdAuthInfo = response.Headers.WwwAuthenticate.ToString()
						.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(t => t.Split('='))
						.ToDictionary(t => t[0], t => t.ElementAtOrDefault(1));
			}
			request.Content?.Dispose();
			request.Dispose();
			return (response);
		}

		/// <summary>
		/// Returns null for empty text, invalid JSON or a top-level array, since JObject.Parse
		/// accepts only an object.
		/// </summary>
		public static JObject JSONParse(string str)
		{
			if (!String.IsNullOrEmpty(str))
			{
				try
				{
					return JObject.Parse(str);
				}
				catch (Exception e)
				{
					if (e.ToString() == "")
						G.Log("JSONParse err " + e);
				}
			}
			return null;
		}

		/// <summary>
		/// Poll interval in milliseconds; -1 until StartPollLogs runs, and 0 turns polling off.
		/// </summary>
		private static long EventLogPollDelay = -1;
		private long EventLogPollTime;

		/// <summary>
		/// Runs its setup once: it loads the autoload device list when one is named and converts
		/// opts eventlogpoll from minutes to milliseconds.
		/// </summary>
		public static void StartPollLogs()
		{
			if (EventLogPollDelay < 0)
			{
				string autoload = G.ini.ReadStr("opts", "autoload");
				if (autoload != null && autoload.Length > 2)
				{
					Form1.LoadDeviceList(autoload);
				}

				long poll = 60000 * G.ini.ReadInt("opts", "eventlogpoll", 0);
				if (poll < 0)
					poll = 0;
				EventLogPollDelay = poll;
			}
		}

		private async void PollLogs()
		{
			if (EventLogPollDelay <= 0)		// not timed
				return;
			long now = G.NOW();
			// The first call backdates the last poll time by one interval so logs are fetched
			// immediately.
			if (EventLogPollTime <= 0)
				EventLogPollTime = now - EventLogPollDelay;
			if (now < EventLogPollTime + EventLogPollDelay)
				return;
			EventLogPollTime = now;
			// The day's file is chosen from the time minus an offset, which defaults to twice the
			// poll interval; e.g. eventlogpoll 1 gives a 60000 ms interval, a 120000 ms offset and
			// a default max of 1200000.
			long offset = 60000 * G.ini.ReadInt("opts", "evtlogoffset", (int)(EventLogPollDelay * 2 / 60000));
			var d = DateTime.Now;
			d = d.AddMilliseconds(-offset);
			string evt = "evt";
			string csv = evt + d.ToString("yyyyMMdd") + ".csv";
			string logname = mymac + "_" + csv;
			if (logname.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				G.Log(IPAddress + " Bad event log name " + logname);
				return;
			}
			string myfile = G.downloads_folder + "\\" + logname;
			FileInfo fi = new FileInfo(myfile);
			// The local file length is used as the start offset, so each fetch appends only the
			// bytes not yet downloaded.
			long start = fi.Exists ? fi.Length : 0;
			int max = G.ini.ReadInt("opts", "evtlogmax", (int)(200 * EventLogPollDelay / 1000 * 100));
			string retdata = await Fetch(1, "/api/datalogs/" + csv + "?start=" + start + "&max=" + max);
			if (retdata != null && retdata.Length > 0)
			{
				G.Log(IPAddress + " Write " + retdata.Length + " @ " + start + " to " + myfile);
				File.AppendAllText(myfile, retdata);
			}
		}
	}
}
