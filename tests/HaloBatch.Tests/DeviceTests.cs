using System.IO;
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
            Assert.Contains("Add Device: bad address 127.0.0.300:80", App.WaitFor(() => App.Log().Contains("bad address") ? App.Log() : null));
            App.Click("Devices", "Add Device");
            App.Answer("Add Device", "127.0.0.2", null);
            Assert.True(App.Status("127.0.0.2", "connected"));
            Assert.Equal(1, App.UI(() => G.halos.Count));
        }

        [Fact]
        public void AddUserPwdLogsOnToADeviceThatAsks()
        {
            App.Device("--ip 127.0.0.4 --user tech --pass s3cret");
            string hlo = App.Hlo("logon.hlo", "127.0.0.4");
            App.UI(() => Form1.LoadDeviceList(hlo));
            Assert.True(App.Status("127.0.0.4", "Requires logon"));
            App.Click("Devices", "Add User/Pwd");
            App.Answer("Add User/Pwd", null);
            App.Click("Devices", "Add User/Pwd");
            App.Answer("Add User/Pwd", "tech", "s3cret");
            Assert.True(App.Status("127.0.0.4", "connected"));
            Assert.Single(App.UI(() => G.Users.FindAll(u => u.user == "tech")));
        }

        [Fact]
        public void IpScanFindsTheDevicesInTheRangeAndCancelDropsTheRest()
        {
            App.Device("--ip 127.0.0.2");
            App.Device("--ip 127.0.0.3");
            App.Click("Devices", "IP Scan");
            App.Answer("IP Scan", "127.0.0.2");
            App.WaitFor(() => App.UI(() => System.Windows.Forms.Application.OpenForms.Count == 1) ? null : "", 3000);
            App.Answer("IP Scan", "127.0.0.9");
            Assert.NotNull(App.Row("127.0.0.2"));
            Assert.NotNull(App.Row("127.0.0.3"));
            Assert.True(App.WaitFor(() => PingScan.IsBusy() == 0, 60000));
            Assert.Equal(2, App.UI(() => G.halos.Count));

            App.UI(() => PingScan.DoPingScan("127.0.1.0", "127.0.4.255"));
            Assert.True(PingScan.IsBusy() > 1000);
            App.Click("Devices", "Cancel IP Scan");
            Assert.True(App.WaitFor(() => PingScan.IsBusy() == 0, 60000));
        }

        [Fact]
        public void StaticIpRangeGivesEachSelectedDeviceTheNextAddress()
        {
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
            string upk = Path.Combine(App.Work, "version2.4.upk");
            File.WriteAllBytes(upk, new byte[5000]);
            App.Click("Actions", "Upload Package");
            App.AnswerFile("Upload Package", upk);
            App.Answer("EULA", null);
            App.Click("Actions", "Upload Package");
            App.AnswerFile("Upload Package", upk);
            App.Answer("EULA", "Ann Tester", "Test Org", "ann@example.com", "555 0100");
            App.Answer("Upgrade Options");
            App.Answer("Attention!");
            Assert.NotNull(App.WaitFor(() => App.State("127.0.0.7").Contains("\"size\":5000") ? "" : null, 30000));
        }
    }
}
