using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// The settings-file rules the program rests on (read through Ini as the program reads them),
    /// and the signature check on its secure sections.
    /// </summary>
    public class IniTests
    {
        static string Temp(string text)
        {
            App.Start();
            string f = Path.Combine(Path.GetTempPath(), "initest-" + Path.GetRandomFileName() + ".ini");
            if (text != null)
                File.WriteAllText(f, text);
            return f;
        }

        [Fact]
        public void ReadsMatchNamesWithoutCaseTrimValuesAndFallBackToDefaults()
        {
            string f = Temp("; top\r\n[Opts]\r\n  Refresh =  7  \r\nname= Hello World \r\n[Other]\r\nrefresh=9\r\nhex=0x1F\r\nneg=-12\r\nunit=25ms\r\nword=zzz 8\r\nbad=abc\r\n");
            var ini = new Ini(f);
            Assert.Equal("7", ini.ReadStr("opts", "REFRESH"));
            Assert.Equal("Hello World", ini.ReadStr("OPTS", "name"));
            Assert.Equal("9", ini.ReadStr("other", "Refresh"));
            Assert.Equal("dflt", ini.ReadStr("opts", "missing", "dflt"));
            Assert.Equal("d", ini.ReadStr("nosection", "refresh", "d"));
            Assert.Equal("", ini.ReadStr("opts", "missing"));
            Assert.Equal("7", new Ini(f.Replace('/', '\\')).ReadStr("opts", "refresh"));

            Assert.Equal(7, ini.ReadInt("opts", "refresh"));
            Assert.Equal(31, ini.ReadInt("other", "hex"));
            Assert.Equal(-12, ini.ReadInt("other", "neg"));
            Assert.Equal(25, ini.ReadInt("other", "unit"));
            Assert.Equal(8, ini.ReadInt("other", "word"));
            Assert.Equal(5, ini.ReadInt("other", "bad", 5));
            Assert.Equal(0, ini.ReadInt("opts", "missing"));
            Assert.Equal(3, ini.ReadInt("opts", "missing", 3));
            File.Delete(f);
        }

        [Fact]
        public void WritesReplaceOrAddAndRemoveKeepingOtherLines()
        {
            string f = Temp(null);
            var ini = new Ini(f);
            ini.WriteStr("s", "k", "v");
            Assert.Equal("[s]\r\nk=v\r\n", File.ReadAllText(f));

            File.WriteAllText(f, "; top\r\n[Opts]\r\nRefresh =  7  \r\n***=ABC\r\nnoequals line\r\nx=0\r\n; comment=x\r\n\r\n[Other]\r\na=1\r\n");
            ini = new Ini(f.Replace('/', '\\'));
            ini.WriteStr("opts", "Refresh", "8");
            ini.WriteStr("OPTS", "new", "n");
            ini.RemoveKey("opts", "X");
            ini.RemoveSection("other");
            ini.WriteStr("New", "k", "v");
            Assert.Equal("; top\r\n[Opts]\r\nRefresh=8\r\n***=ABC\r\nnoequals line\r\n; comment=x\r\nnew=n\r\n\r\n[New]\r\nk=v\r\n", File.ReadAllText(f));
            File.Delete(f);
        }

        [Fact]
        public void UnsignedSecureSectionIsRefusedEvenWithOverrideFile()
        {
            string f = Temp("[opts]\r\nrefresh=2\r\n[cust]\r\nName=config.devicename\r\n");
            string damaged = f + " damaged @ cust";
            Assert.Equal(new[] { "Name=config.devicename" }, new Ini(f).ReadLines("cust", false));
            Assert.Empty(new Ini(f).ReadLines("cust"));
            Assert.Single(Regex.Matches(App.Log(), Regex.Escape(damaged)));

            string luiii = Path.Combine(Directory.GetCurrentDirectory(), "LUIII");
            File.WriteAllText(luiii, "");
            try
            {
                Assert.Empty(new Ini(f).ReadLines("cust", true));
            }
            finally
            {
                File.Delete(luiii);
            }
            Assert.Equal(2, Regex.Matches(App.Log(), Regex.Escape(damaged)).Count);
            File.Delete(f);
        }

        [Fact]
        public void PasswordStartOptionSignsSectionsAndAnAlteredLineIsRefused()
        {
            string dir = Path.Combine(Path.GetTempPath(), "initest-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, "copy.ini");
            File.WriteAllText(f, "[opts]\r\nrefresh=2\r\nhdmlog=" + dir + "\r\ndownloads=" + dir + "\r\n[cust]\r\nName=config.devicename\r\n");
            App.Start();
            string exe = Path.Combine(App.Dir, "HaloBatch.exe");
            if (!File.Exists(exe))
                exe = Path.Combine(App.Root, "src", "bin", "Debug", "net48", "HaloBatch.exe");
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + f + "\" password:/global") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.OutputDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                bool ended = p.WaitForExit(60000);
                if (!ended)
                    p.Kill();
                Assert.True(ended, "signing run did not exit");
            }
            Assert.Equal(new[] { "Name=config.devicename" }, new Ini(f).ReadLines("cust"));

            File.WriteAllText(f, File.ReadAllText(f).Replace("Name=config.devicename", "Name=config.devicenam"));
            Assert.Empty(new Ini(f).ReadLines("cust"));
            Directory.Delete(dir, true);
        }
    }
}
