/*
 * Reads and writes a Windows INI file through the kernel32 profile-string calls; a sibling
 * "...2.ini", when present, overrides single-value reads. ReadLinesI reads a section's raw lines
 * and checks them against a stored "***=" checksum, which may be XORed with the machine id; on
 * mismatch the lines are dropped unless allowed() or allowed2() permits rewriting the checksum.
 * ReadLines builds on that, joining backslash-continued lines and falling back to an encoded copy
 * stored in a section whose name ends with ".". The "-obfus" argument writes such copies and
 * checks them by reading them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using System.Security.Cryptography;

namespace HaloBatch
{
    public class Ini
    {
        public string path = "." + "\\" + "HaloDevMan.ini";
        /// <summary>
        /// Non-null only when the constructor found the sibling file.
        /// </summary>
        public string path2;
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", CharSet=CharSet.Unicode)]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// 0 means not yet computed; GetMachID fills it in lazily, and allowed() may replace it
        /// from an override.
        /// </summary>
        public ulong MachID;
        /// <summary>
        /// 0 means not yet checked, -1 checked and denied, 1 global permission, 2 machine-bound
        /// permission.
        /// </summary>
        int allowed_cache;

        /// <summary>
        /// Deletes a section in the file
        /// </summary>
        public void RemoveSection(string Section)
        {
            WritePrivateProfileString(Section, null, null, path);
        }

        /// <summary>
        /// Deletes the specified key from the file
        /// </summary>
        public void RemoveKey(string Section, string Key)
        {
            WritePrivateProfileString(Section, Key, null, path);
        }

        /// <summary>
        /// Writes the specified data to the file
        /// </summary>
        public void WriteStr(string Section, string Key, string Value)
        {
            // Writes go only to path, so a value for the same key in path2 keeps overriding it in
            // ReadStr.
            WritePrivateProfileString(Section, Key, Value, path);
        }

        /// <summary>
        /// Ini constructor
        /// </summary>
        public Ini(string p)
        {
            // Tries p, then ..\p and ..\..\p; the first existing file becomes the absolute path,
            // and path2 is the same name with "2.ini" in place of ".ini", kept only if it exists.
            // When nothing is found, path stays p and path2 stays null.
            G.trace($"Ini {p}");
            path = p;
            string path0 = path;
            for (int k = 0; k < 3; k++)
            {
                if (File.Exists(path0))
                {
                    path = Path.GetFullPath(path0);
                    path2 = path.Substring(0, path.Length - 4) + "2.ini";
                    if (File.Exists(path2))
                        break;
                    path2 = null;
                    break;
                }
                path0 = "..\\" + path0;
            }
        }

        /// <summary>
        /// Reads data from the file
        /// </summary>
        public string ReadStr(string Section, string Key, string def)
        {
            // path2 is consulted only for a non-blank section and key, and only a non-empty value
            // there wins. Values longer than 1024 characters are cut.
            StringBuilder temp = new StringBuilder(1025);
            if (path2 != null && !string.IsNullOrWhiteSpace(Section) && !string.IsNullOrWhiteSpace(Key) && GetPrivateProfileString(Section, Key, "", temp, 1024, path2) > 0)
            {
                return temp.ToString();
            }
            GetPrivateProfileString(Section, Key, def, temp, 1024, path);
            return temp.ToString();
        }

        public string ReadStr(string Section, string Key)
        {
            return ReadStr(Section, Key, "");
        }

        public int ReadInt(string Section, string Key, int dflt = 0)
        {
            // Parses the first regex match in the raw value with parsei, so "0x10" gives 16; an
            // empty value matches nothing and gives dflt.
            return G.parsei(G.ExtractRegex(ReadStr(Section, Key), "[0-9a-fA-F-Xx]+", 0), dflt);
        }


        /// <summary>
        /// Returns 0 for invalid hex or more than 16 digits. Hex2Str is the inverse, in upper case
        /// without a prefix, for example 255 becomes "FF".
        /// </summary>
        public static ulong Str2Hex(string s)
        {
            ulong h = 0;
            ulong.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                new System.Globalization.CultureInfo("en-US"), out h);
            return h;
        }

        public static string Hex2Str(ulong h)
        {
            return string.Format("{0:X}", h);
        }

        public ulong GetMachID()
        {
            // Computed once: the registry MachineGuid, without dashes, is split into two 64-bit
            // hex halves, which are XORed together and with a constant. A zero result is swapped
            // for another constant so 0 still means uncomputed. The result is saved under
            // opts/machid.
            if (0 == (MachID))
            {
                String x = Reg.GetReg(@"64\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography\MachineGuid").Replace("-", "");
                ulong hi = Str2Hex(x.Substring(0, 16));
                ulong lo = Str2Hex(x.Substring(16, 16));
                MachID = 0x1827637881119UL ^ hi ^ lo;
                if (MachID == 0)
                    MachID = 0x1982938872UL;
                WriteStr("opts", "machid", Hex2Str(MachID));
            }
            return MachID;
        }

        bool allowed()
        {
            // Runs once; the cache is set to -1 first so any early exit stays denied. The
            // override, from a "password:" argument or from LogOn.GetOverride, has the form
            // "id/global" or "id/machine", and a decimal id also replaces MachID. allowed2 only
            // reads the cache, so it depends on this having run first.
            if (allowed_cache == 0)
            {
                allowed_cache = -1;
                string over = null;
                foreach (string s in Program.args) if (s.StartsWith("password:")) { over = s.Substring(9); G.Exit = 1; }
                if (File.Exists("LUIII") || over != null)
                {
                    if (over == null)
                        over = LogOn.GetOverride();
                    string[] lx = over.Split('/');

                    switch (lx[1])
                    {
                        case "global": allowed_cache = 1; break;
                        case "machine": allowed_cache = 2; break;
                        default: return false;
                    }
                    if (lx[0] != "" && ulong.TryParse(lx[0], out MachID))
                    {
                        WriteStr("opts", "machid", Hex2Str(MachID));
                    }
                }
            }
            return allowed_cache == 1;
        }
        bool allowed2()
        {
            return allowed_cache == 2;
        }

        /// <summary>
        /// Folds each character into h in order, so reordered lines give a different value; ulong
        /// arithmetic wraps on overflow.
        /// </summary>
        public static ulong Hash(ulong h, string s)
        {
            for (int jj = 0; jj < s.Length; jj++)
            {
                ulong i = s.ElementAt(jj);
                h += i * 19092227 + (h >> 13);
                h *= 327119743321987L;
            }
            return h;
        }

        /// <summary>
        /// State-chained shift within printable ASCII 32 to 126: each output is (state + code - 32)
        /// mod 95 + 32, and that value becomes the new state. With jj 19, 'A' (65) gives (19+33)%95
        /// = 52, which is 'T'. The round trip is checked with ASSERT.
        /// </summary>
        static private string Encode(string str, int jj)
        {
            int x = jj;
            string arc = "";
            foreach (char c in str)
            {
                int t = (int)c;
                arc += ((char)((jj = (jj + t - 32) % 95) + 32)).ToString();
            }
            G.ASSERT(Decode(arc, x) == str, "enc doc err ");
            return arc;
        }

        /// <summary>
        /// Undoes Encode by subtracting the previous encoded value; adding 95*3 keeps the modulus
        /// non-negative. For 'T' with jj 19: (52-19+285)%95 = 33, which gives 'A'.
        /// </summary>
        static private string Decode(string str, int jj)
        {
            string res = "";
            foreach (char c in str)
            {
                int t = c - 32;
                res += ((char)((t - jj + 95 * 3) % 95 + 32)).ToString();
                jj = t;
            }
            return res;
        }

        /// <summary>
        /// Deletes the section through the API, then appends a new header and the raw lines at the
        /// end of the file, so the section moves to the end and its lines need not be key=value.
        /// </summary>
        private void WriteSect(string section, List<string> lines)
        {
            WritePrivateProfileString(section, null, null, path);
            System.IO.File.AppendAllText(path, "[" + section + "]\r\n");
            System.IO.File.AppendAllLines(path, lines);
        }

        private const int kk = 19;
        /// <summary>
        /// Encoded lines are joined with '\x13', which Encode never emits, and cut into
        /// 156-character chunks, each wrapped in '.' so Trim, blank-line skipping and the ';' and
        /// "***=" checks in ReadLinesI leave them intact. It then reads the section back and
        /// ASSERTs every line.
        /// </summary>
        private void WriteSectObfus(string section, List<string> lines)
        {
            string arc = "";
            foreach (string s in lines)
            {
                if (arc == "")
                    arc = Encode(s, kk);
                else
                    arc += "\x13" + Encode(s, kk);
            }
            List<string> alines = new List<string>();
            for (int ix = 0; ix < arc.Length; ix += 156)
            {
                alines.Add("." + arc.Substring(ix, 156 > arc.Length - ix ? arc.Length - ix : 156) + ".");
            }
            WriteSect(section, alines);

            List<string> ll = ReadSectObfus(section);
            G.ASSERT(ll.Count == lines.Count, "unobfus count error");
            for (int ix = 0; ix < ll.Count; ix++)
            {
                G.ASSERT(ll[ix] == lines[ix], "Wrong: " + ll[ix] + " <> " + lines[ix] + " @" + ix);
            }
        }

        /// <summary>
        /// Reverses WriteSectObfus: drops each line's first and last character, concatenates the
        /// rest, splits on '\x13' and decodes each piece. It reads with secure set, so the checksum
        /// applies here too.
        /// </summary>
        private List<string> ReadSectObfus(string section)
        {
            List<string> lines = ReadLinesI(section, true);
            if (lines.Count < 1)
                return lines;
            string combo = "";
            for (int ix = 0; ix < lines.Count; ix++)
            {
                combo += lines[ix].Substring(1, lines[ix].Length - 2);
            }
            List<string> llines = new List<string>(combo.Split('\x13'));
            for (int ix = 0; ix < llines.Count; ix++)
            {
                llines[ix] = Decode(llines[ix], kk);
            }
            return llines;
        }

        /// <summary>
        /// The plain section is used if it has lines; otherwise the encoded section named with a
        /// trailing ".". A plain section plus "-obfus" writes the encoded copy, "-remove" then
        /// deletes the plain one, and the first such run also processes three other sections once.
        /// </summary>
        public List<string> ReadLines(string section, bool secure = true)
        {
            List<string> lines = ReadLinesI(section, secure);
            if (lines.Count < 1)
                lines = ReadSectObfus(section + ".");
            else
                if (Program.FindArg("-obfus") != null)
                {
                    WriteSectObfus(section + ".", lines);
                    if (Program.FindArg("-remove") != null)
                        RemoveSection(section);
                    if (!doneampx) {
                        doneampx = true;
                        ReadLines("ampxacts", true);
                        ReadLines("ampxcacts", true);
                        ReadLines("ampxcols", true);
                    }
                }
            // A line ending in "\" absorbs the next line; ix-- rechecks the joined line, so ["a\",
            // "b\", "c"] becomes ["abc"].
            for (int ix = 0; ix < lines.Count - 1; ix++)
            {
                if (lines[ix].EndsWith("\\"))
                {
                    lines[ix] = lines[ix].Substring(0, lines[ix].Length - 1) + lines[ix + 1];
                    lines.RemoveAt(ix + 1);
                    ix--;
                }
            }
            return lines;
        }
        private static bool doneampx = false;
        public List<string> ReadLinesI(string section, bool secure)
        {
            GetMachID();
            List<string> lines = new List<string>();

            string sectlookfor = "[" + section + "]";
            ulong hash = 0;
            // With no "***=" line the stored checksum is 0, which matches only when no line was
            // hashed.
            string hashlook = "***=0";

            using (StreamReader sr = File.OpenText(path))
            {
                string s = null;
                do
                {
                    s = sr.ReadLine();
                    if (s == null)
                        return lines;
                    s = s.Trim();
                }
                while (s != null && !s.StartsWith(sectlookfor));

                bool comment = false;
                for (; ; )
                {
                    s = sr.ReadLine();
                    if (s == null)
                        break; //don't return. dupe code below
                    if (s.StartsWith("["))
                        break;
                    s = s.Trim();
                    if (s.StartsWith("*/"))
                        comment = false;
                    else if (s.StartsWith("/*"))
                        comment = true;
                    else if (!comment)
                    {
                        if (s.StartsWith("***="))
                            hashlook = s;
                        else if (s.Length != 0)
                        {
                            if (!s.StartsWith(";"))
                            {
                                if (secure)
                                    hash = Ini.Hash(hash, s);
                                lines.Add(s);
                            }
                        }
                    }
                }
            }
            // Valid when the stored value equals the hash or the hash XORed with MachID. Otherwise
            // the checksum is rewritten if allowed; if not, the lines are discarded and the
            // failure is logged.
            if (secure)
            {
                ulong hash2 = Ini.Str2Hex(hashlook.Substring(4));
                if (hash2 != hash && hash2 != (hash ^ MachID))
                {
                    if (allowed())
                    {
                        WriteStr(section, "***", Ini.Hex2Str(hash));
                    }
                    else if (allowed2())
                    {
                        WriteStr(section, "***", Ini.Hex2Str(hash ^ MachID));
                    }
                    else
                    {
                        lines.Clear();
                        G.Log(path + " damaged @ " + section);
                    }
                }
            }
            return lines;
        }
    }
}
