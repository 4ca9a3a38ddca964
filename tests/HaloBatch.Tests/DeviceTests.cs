/*
 * Drives the running app through its menus and dialogs to add, find and log on to devices and to
 * run the built-in actions. Each test starts device processes with App.Device, loads them through
 * .hlo lists or scans, and then checks row status, logs or device state. The constructor starts
 * the app and clears all devices, so every test begins with an empty list. Answering a dialog with
 * null cancels it; each test first cancels once and then answers for real.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// Finding and adding devices, logons and the built-in device actions, run through the menus
    /// against device stand-ins on 127.0.0.2 - 127.0.0.9.
    /// </summary>
    public class DeviceTests
    {
        public DeviceTests()
        {
            // App.Start runs before every test, so the same app instance carries over from test to
            // test.
            App.Start();
            App.ClearDevices();
        }

        [Fact]
        public void AddDeviceAddsARowThatPolls()
        {
            App.Device("--ip 127.0.0.2");
            App.Click("Devices", "Add Device");
            App.Answer("Add Device", null);
            App.Click("Devices", "Add Device");
            App.Answer("Add Device", "127.0.0.300", "80");
            // WaitFor returns the log once it holds "bad address", so Contains checks the whole
            // message on the same text.
            Assert.Contains("Add Device: bad address 127.0.0.300:80", App.WaitFor(() => App.Log().Contains("bad address") ? App.Log() : null));
            App.Click("Devices", "Add Device");
            App.Answer("Add Device", "127.0.0.2", null);
            Assert.True(App.Status("127.0.0.2", "connected"));
            // A single row proves that neither the cancelled dialog nor the bad address left a row
            // behind.
            Assert.Equal(1, App.UI(() => G.halos.Count));
        }

        [Fact]
        public void AddUserPwdLogsOnToADeviceThatAsks()
        {
            App.Device("--ip 127.0.0.4 --user tech --pass s3cret");
            // The device only answers after a logon with tech / s3cret, so the row first reports
            // that it needs one.
            string hlo = App.Hlo("logon.hlo", "127.0.0.4");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.Status("127.0.0.4", "Requires logon"));
            App.Click("Devices", "Add User/Pwd");
            App.Answer("Add User/Pwd", null);
            App.Click("Devices", "Add User/Pwd");
            App.Answer("Add User/Pwd", "tech", "s3cret");
            Assert.True(App.Status("127.0.0.4", "connected"));
            // FindAll must return exactly one entry for tech: the cancelled first dialog added no
            // user.
            Assert.Single(App.UI(() => G.Users.FindAll(u => u.user == "tech")));
        }

        [Fact]
        public void Ipv6ScanRunsItsWholeTimeAfterAnEarlierScan()
        {
            // opts ipv6mode 0: the multicast echo listens for opts ipv6pingto seconds
            G.ini.WriteStr("opts", "ipv6pingto", "3");
            try
            {
                App.Click("Devices", "IPv6 Scan");
                // First waits for the scan to start, then for it to end.
                Assert.True(App.WaitFor(() => RawSocketPing.pingBusy != null, 5000) && App.WaitFor(() => RawSocketPing.pingBusy == null, 10000));
                // The 2 s pause puts the second scan's start past the point where a timer left
                // over from the first scan would fire.
                System.Threading.Thread.Sleep(2000);
                App.Click("Devices", "IPv6 Scan");
                Assert.True(App.WaitFor(() => RawSocketPing.pingBusy != null, 5000));
                System.Threading.Thread.Sleep(2000);
                // Two seconds into the second scan, which runs for about 3 s, it must still be
                // busy; a stale timer from the first scan must not have ended it.
                Assert.True(RawSocketPing.pingBusy != null, "the first scan's timer ended the second scan");
                Assert.True(App.WaitFor(() => RawSocketPing.pingBusy == null, 5000));
            }
            finally
            {
                // The key is removed in finally so that later tests use the default listening
                // time.
                G.ini.RemoveKey("opts", "ipv6pingto");
            }
        }

        [Fact]
        public void IpScanFindsTheDevicesInTheRangeAndCancelDropsTheRest()
        {
            App.Device("--ip 127.0.0.2");
            App.Device("--ip 127.0.0.3");
            App.Click("Devices", "IP Scan");
            App.Answer("IP Scan", "127.0.0.2");
            // A null here means WaitFor keeps waiting, so this waits up to 3 s for a second form,
            // the end-address prompt, to open.
            App.WaitFor(() => App.UI(() => System.Windows.Forms.Application.OpenForms.Count == 1) ? null : "", 3000);
            App.Answer("IP Scan", "127.0.0.9");
            Assert.NotNull(App.Row("127.0.0.2"));
            Assert.NotNull(App.Row("127.0.0.3"));
            Assert.True(App.WaitFor(() => PingScan.IsBusy() == 0, 60000));
            Assert.Equal(2, App.UI(() => G.halos.Count));

            App.UI(() => PingScan.DoPingScan("127.0.1.0", "127.0.4.255"));
            Assert.True(PingScan.IsBusy() > 1000);
            App.Click("Devices", "Cancel IP Scan");
            // Cancel must drop every pending address, not just stop new ones, so the busy count
            // falls to 0.
            Assert.True(App.WaitFor(() => PingScan.IsBusy() == 0, 60000));
        }

        [Fact]
        public void IpScanEndsWhenADeviceScanProbedSomeOfItsAddressesFirst()
        {
            // The --mdns device can be found by Device Scan, which probes addresses before the IP
            // scan reaches them.
            App.Device("--ip 127.0.2.11 --mdns");
            // A short scantime of 3 s keeps the Device Scan brief. It is removed in finally.
            G.ini.WriteStr("opts", "scantime", "3");
            try
            {
                App.Click("Devices", "Device Scan");
                App.UI(() => PingScan.DoPingScan("127.0.1.0", "127.0.2.20"));
                Assert.True(App.WaitFor(() => PingScan.IsBusy() == 0, 90000), "IP scan still busy: " + PingScan.IsBusy());
                Assert.NotNull(App.Row("127.0.2.11"));
            }
            finally
            {
                G.ini.RemoveKey("opts", "scantime");
            }
        }

        [Fact]
        public void RequestsWaitingForTheClockSettingOrAnotherRequestLeaveTheWindowFree()
        {
            Process dev = App.Device("--ip 127.0.0.8");
            App.UI(() => Form1.LoadDeviceList(App.Hlo("wait.hlo", "127.0.0.8")));
            Assert.True(App.Status("127.0.0.8", "connected"));
            // ha is used for direct Fetch calls below.
            HaloClient ha = App.Row("127.0.0.8");
            // Starts a request on the UI thread, as SETCLOCKS and the actions do; the window must answer meanwhile.
            Func<Func<Task<string>>, Task<string>> onUI = f =>
            {
                // BeginInvoke runs f on the UI thread. The WaitOne fails the test if the window is
                // blocked for 5 s, and EndInvoke then hands back the Task that f started.
                var r = App.Main.BeginInvoke(f);
                Assert.True(r.AsyncWaitHandle.WaitOne(5000), "the window stopped answering");
                return (Task<string>)App.Main.EndInvoke(r);
            };
            // While DoingSetTime is set, the background poll is held. The log line "holding
            // /api/config/gstate" shows it is waiting.
            HaloClient.DoingSetTime = true;
            Task<string> poll;
            try
            {
                poll = Task.Run(() => ha.Fetch(0, "/api/config/gstate"));
                Assert.True(App.WaitFor(() => App.Log().Contains("127.0.0.8 holding /api/config/gstate")));
                // The clock request goes through even though the poll is held: it must finish
                // within 10 s, while the poll is still pending.
                Task<string> clock = onUI(() => ha.Fetch(1, "/api/device/settimeinfo?dt=2001-01-01 00:00:00", HttpMethod.Get, null, null, 3));
                Assert.True(clock.Wait(10000), "the clock setting waited for the poll it holds");
                Assert.False(poll.IsCompleted);
            }
            finally
            {
                // Clearing the flag in finally releases the held poll. The poll must then finish.
                HaloClient.DoingSetTime = false;
            }
            Assert.True(poll.Wait(10000));

            // SIGSTOP freezes the device process, so both PUTs below hang. onUI still needs the
            // window to answer within 5 s for each.
            Process.Start("kill", "-STOP " + dev.Id).WaitForExit();
            Task<string> first, second;
            try
            {
                first = onUI(() => ha.Fetch(1, "/api/config/gstate/config", HttpMethod.Put, null, "{\"a\":1}"));
                second = onUI(() => ha.Fetch(1, "/api/config/gstate/config", HttpMethod.Put, null, "{\"b\":2}"));
            }
            finally
            {
                // The device is resumed in finally, so it runs again even if an onUI check fails.
                Process.Start("kill", "-CONT " + dev.Id).WaitForExit();
            }
            Assert.True(Task.WaitAll(new Task[] { first, second }, 30000));
            // Both bodies reach the device: the second PUT waits for the first instead of being
            // dropped. The state holds "a":1 and "b":2.
            Assert.True(App.State("127.0.0.8") is var s && s.Contains("\"a\":1") && s.Contains("\"b\":2"));
        }

        [Fact]
        public void StaticIpRangeGivesEachSelectedDeviceTheNextAddress()
        {
            // App.Sign adds a signed [actions] entry, which makes the Static IP item appear in the
            // Actions menu.
            App.Sign("[actions]\nStatic IP=$NOCONF$StaticIPRange\n");
            App.Device("--ip 127.0.0.5");
            App.Device("--ip 127.0.0.6");
            string hlo = App.Hlo("two.hlo", "127.0.0.5", "127.0.0.6");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.Status("127.0.0.5", "connected") && App.Status("127.0.0.6", "connected"));
            App.Click("Actions", "Static IP");
            App.Answer("Static IP Range", null);
            App.Click("Actions", "Static IP");
            App.Answer("Static IP Range", "127.0.0.15", "16", "127.0.0.1", "127.0.0.1");
            Assert.NotNull(App.WaitFor(() => App.State("127.0.0.6").Contains("127.0.0.16/16") ? "" : null));
            Assert.Contains("127.0.0.15/16", App.State("127.0.0.5"));
        }

        [Fact]
        public void UploadOfAVersionPackageAsksTheEulaThenReachesTheDevice()
        {
            App.Sign("[actions]\nUpload Package=$NOCONF$UploadPackage\n");
            App.Device("--ip 127.0.0.7");
            string hlo = App.Hlo("upk.hlo", "127.0.0.7");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.Status("127.0.0.7", "connected"));
            // The device's starttime before the upload. The reboot is detected by this value
            // changing.
            string boot = Regex.Match(App.State("127.0.0.7"), "\"starttime\":\\d+").Value;
            string upk = Path.Combine(App.Work, "version2.4.upk"), upk6 = Path.Combine(App.Work, "version2.6.upk");
            // Only the size and the version in the file name matter to the checks. The contents
            // are zero bytes.
            File.WriteAllBytes(upk, new byte[5000]);
            File.WriteAllBytes(upk6, new byte[6000]);
            App.Click("Actions", "Upload Package");
            App.AnswerFile("Upload Package", upk);
            // Cancelling the EULA stops the upload. The action is then run again.
            App.Answer("EULA", null);
            App.Click("Actions", "Upload Package");
            App.AnswerFile("Upload Package", upk);
            App.Answer("EULA", "Ann Tester", "Test Org", "ann@example.com", "555 0100");
            App.Answer("Attention!");       // before 2.5 there is no preset to choose
            // The upload ends in a reboot: the next one waits until the device has a new start time.
            Assert.NotNull(App.WaitFor(() => { try { return App.State("127.0.0.7") is var s && s.Contains("\"size\":5000") && !s.Contains(boot) ? "" : null; } catch (WebException) { return null; } }, 30000));
            App.Click("Actions", "Upload Package");
            App.AnswerFile("Upload Package", upk6);
            App.Answer("EULA", "Ann Tester", "Test Org", "ann@example.com", "555 0100");
            // The 2.6 package also asks for Upgrade Options before the warning.
            App.Answer("Upgrade Options");
            App.Answer("Attention!");
            Assert.NotNull(App.WaitFor(() => App.State("127.0.0.7").Contains("\"size\":6000") ? "" : null, 30000));
        }
    }
}
