using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HaloBatch.Tests
{
    /// <summary>
    /// The program as its start joins it: G.Startup on a copy of the shipped settings, then Form1
    /// running on its own UI thread, once for the whole test run. Tests drive it through its menus
    /// and answer its dialogs.
    /// </summary>
    public static class App
    {
        public static Form1 Main;
        public static string Dir = Path.GetDirectoryName(typeof(App).Assembly.Location);
        public static string Root = Path.GetFullPath(Path.Combine(Dir, "..", "..", "..", "..", ".."));
        public static string Work = Path.Combine(Dir, "work");
        static readonly object once = new object();

        public static void Start()
        {
            lock (once)
            {
                if (Main != null)
                    return;
                var ready = new ManualResetEvent(false);
                Exception fault = null;
                var ui = new Thread(() =>
                {
                    try
                    {
                    // A copy of the shipped settings whose log and downloads stay in Work (the
                    // test host's own folder is the program's start folder here).
                    Directory.CreateDirectory(Work);
                    string ini = Path.Combine(Work, "HaloDevMan.ini");
                    File.Copy(Path.Combine(Dir, "HaloDevMan.ini"), ini, true);
                    var copy = new Ini(ini);
                    copy.WriteStr("opts", "hdmlog", Work);
                    copy.WriteStr("opts", "downloads", Path.Combine(Work, "RESULTS"));
                    Program.args = new string[] { ini };
                    G.Startup();
                    Directory.SetCurrentDirectory(Work);
                    // Mono's file dialogs open in the folder they last used; one that is gone (a
                    // moved checkout) stops them with a message, so they start from Work instead.
                    typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("RemoveClassValue").Invoke(null, new object[] { "FileDialog", "LastFolder" });
                    Main = new Form1();
                    Main.Shown += (s, e) => ready.Set();
                    Application.Run(Main);
                    }
                    catch (Exception e)
                    {
                        fault = e;
                        ready.Set();
                    }
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                Assert.True(ready.WaitOne(60000) && fault == null, "main window did not show " + fault);
            }
        }

        /// <summary>
        /// Starts a device stand-in (stubs/DeviceStandin) with its arguments, e.g. "--ip 127.0.0.2",
        /// and waits until its web check answers. It ends with the test run.
        /// </summary>
        public static Process Device(string args)
        {
            Start();
            var p = Process.Start(new ProcessStartInfo("mono", Path.Combine(Root, "stubs", "DeviceStandin", "bin", "Debug", "net48", "DeviceStandin.exe") + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            devices.Add(p);
            string ip = args.Split(' ')[1];
            Assert.True(WaitFor(() => HaloDeviceScanner.TryURL("http://" + ip + "/logout.html").Result), "device stand-in " + args);
            return p;
        }

        /// <summary>
        /// Writes the running settings plus extra sections to a temporary copy, signs it with the
        /// program's own `password:` start option (a separate run that signs and exits) and makes
        /// it the running settings, reloading the menus as RELOAD does.
        /// </summary>
        public static void Sign(string sections)
        {
            Start();
            string path = Path.Combine(Work, "signed.ini");
            File.WriteAllText(path, File.ReadAllText(Path.Combine(Work, "HaloDevMan.ini")) + "\r\n" + sections.Replace("\n", "\r\n"));
            // The signing run logs apart, so that it does not rotate this run's log.
            new Ini(path).WriteStr("opts", "hdmlog", Path.Combine(Work, "sign"));
            var p = Process.Start(new ProcessStartInfo("mono", Path.Combine(Dir, "HaloBatch.exe") + " " + path + " password:/global") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000), "signing run did not exit");
            UI(() =>
            {
                G.ini = new Ini(path);
                Main.LoadMenus();
            });
        }

        /// <summary>
        /// Answers the open-file dialog titled title with path, as a user typing it does.
        /// </summary>
        public static void AnswerFile(string title, string path)
        {
            Form dlg = WaitFor(() => UI(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title)), 20000);
            Assert.True(dlg != null, "no file dialog " + title);
            UI(() =>
            {
                var all = new System.Collections.Generic.List<Control>();
                Action<Control> walk = null;
                walk = c => { all.Add(c); foreach (Control k in c.Controls) walk(k); };
                walk(dlg);
                all.OfType<System.Windows.Forms.ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                all.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            });
        }

        /// <summary>
        /// The row of the device at address, once it exists.
        /// </summary>
        public static HaloClient Row(string address)
        {
            return WaitFor(() => UI(() => G.halos.Find(h => h.IPAddress == address)));
        }

        /// <summary>
        /// Waits until the device at address shows a status that starts with status.
        /// </summary>
        public static bool Status(string address, string status, int ms = 30000)
        {
            return WaitFor(() => UI(() => G.halos.Exists(h => h.IPAddress == address && h.ErrMsg.StartsWith(status))), ms);
        }

        public static string State(string address)
        {
            using (var c = new System.Net.WebClient())
                return c.DownloadString("http://" + address + "/api/config/gstate");
        }

        static System.Collections.Generic.List<Process> devices = new System.Collections.Generic.List<Process>();

        /// <summary>
        /// Ends the device stand-ins started so far and clears the table.
        /// </summary>
        public static void ClearDevices()
        {
            foreach (Process p in devices)
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            devices.Clear();
            UI(() => Main.ClearHalos());
        }

        /// <summary>
        /// A device list as File > Save Device List writes it: address, port and no logon.
        /// </summary>
        public static string Hlo(string name, params string[] addresses)
        {
            string path = Path.Combine(Work, name);
            File.WriteAllLines(path, addresses.Select(a => Form1.ObFus(a + "\n80\n" + Form1.ObFus("\n", 1), 0)));
            return path;
        }

        public static T UI<T>(Func<T> f)
        {
            return (T)Main.Invoke(f);
        }

        public static void UI(Action a)
        {
            Main.Invoke(a);
        }

        /// <summary>
        /// Runs a menu item of the main window (path of item texts) as a click does.
        /// </summary>
        public static void Click(params string[] path)
        {
            Main.BeginInvoke(new Action(() =>
            {
                var strip = Main.Controls.OfType<MenuStrip>().First();
                ToolStripItem item = strip.Items.Cast<ToolStripItem>().First(i => i.Text == path[0]);
                foreach (string p in path.Skip(1))
                {
                    ((ToolStripMenuItem)item).ShowDropDown();
                    item = ((ToolStripMenuItem)item).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == p);
                }
                item.PerformClick();
            }));
        }

        /// <summary>
        /// Waits for an open dialog whose title contains title, fills its text boxes in order
        /// (null leaves one as it is) and presses OK, or Cancel when values is null.
        /// </summary>
        public static void Answer(string title, params string[] values)
        {
            Form dlg = WaitFor(() => UI(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Main && f.Visible && f.Text.Contains(title))), 20000);
            Assert.True(dlg != null, "no dialog " + title + " in " + UI(() => string.Join("|", Application.OpenForms.Cast<Form>().Select(f => f.Text + f.Visible))));
            UI(() =>
            {
                var boxes = dlg.Controls.OfType<TextBox>().OrderBy(t => t.Top).ToList();
                for (int ix = 0; values != null && ix < values.Length; ix++)
                    if (values[ix] != null)
                        boxes[ix].Text = values[ix];
                dlg.DialogResult = values == null ? DialogResult.Cancel : DialogResult.OK;
            });
        }

        public static T WaitFor<T>(Func<T> f, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            T v = default(T);
            while (sw.ElapsedMilliseconds < ms)
            {
                v = f();
                if (v != null && !v.Equals(default(T)))
                    return v;
                Thread.Sleep(100);
            }
            return v;
        }

        public static string Log()
        {
            using (var s = new FileStream(Path.Combine(Work, "HaloDevMan.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }
    }
}
