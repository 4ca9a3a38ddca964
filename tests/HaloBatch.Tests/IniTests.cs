/*
 * Checks the signature rule on the settings file's secure [cust] section. A section with no valid
 * signature is readable only when the check is asked to be skipped, and each refused read adds one
 * "damaged @ cust" line to the log. The second test runs the program with the password: start
 * option so that it signs the file, then changes one character and expects the section to be
 * refused.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace HaloBatch.Tests
{
    /// <summary>
    /// The signature check on the settings file's secure sections.
    /// </summary>
    public class IniTests
    {
        /// <summary>
        /// Starts the app so that App.Log has a log to read, and writes text to a new uniquely
        /// named .ini file in the temp folder.
        /// </summary>
        static string Temp(string text)
        {
            App.Start();
            string f = Path.Combine(Path.GetTempPath(), "initest-" + Path.GetRandomFileName() + ".ini");
            File.WriteAllText(f, text);
            return f;
        }

        [Fact]
        public void UnsignedSecureSectionIsRefusedEvenWithOverrideFile()
        {
            string f = Temp("[opts]\r\nrefresh=2\r\n[cust]\r\nName=config.devicename\r\n");
            string damaged = f + " damaged @ cust";
            // Passing false skips the signature check, so the raw line is returned. That read logs
            // nothing: only one damaged line is counted after the next read.
            Assert.Equal(new[] { "Name=config.devicename" }, new Ini(f).ReadLines("cust", false));
            Assert.Empty(new Ini(f).ReadLines("cust"));
            Assert.Single(Regex.Matches(App.Log(), Regex.Escape(damaged)));

            string luiii = Path.Combine(Directory.GetCurrentDirectory(), "LUIII");
            // An empty LUIII file in the current directory still does not unlock an unsigned
            // section. The file is deleted in finally.
            File.WriteAllText(luiii, "");
            try
            {
                Assert.Empty(new Ini(f).ReadLines("cust", true));
            }
            finally
            {
                File.Delete(luiii);
            }
            // The read with LUIII present logs a second damaged line, for 2 in all.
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
                // The redirected output is read and thrown away, so the child never blocks on a
                // full pipe.
                p.BeginOutputReadLine();
                bool ended = p.WaitForExit(60000);
                if (!ended)
                    p.Kill();
                Assert.True(ended, "signing run did not exit");
            }
            Assert.Equal(new[] { "Name=config.devicename" }, new Ini(f).ReadLines("cust"));

            // Dropping one letter from the signed line makes the signature fail, so the whole
            // section reads as empty.
            File.WriteAllText(f, File.ReadAllText(f).Replace("Name=config.devicename", "Name=config.devicenam"));
            Assert.Empty(new Ini(f).ReadLines("cust"));
            Directory.Delete(dir, true);
        }
    }
}
