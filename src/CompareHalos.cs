/*
 * Gives each polled device a letter in grouping.email so that devices with the same config.smtp
 * settings in their state JSON share a letter. Compare extracts each device's smtp subtree with
 * SubTree and compares it with SameTree against every earlier device. A device whose state is null
 * gets no letter (0).
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace HaloBatch
{
    class CompareHalos
    {
        /// <summary>
        /// Walks the keys in path one by one and returns null as soon as a level is missing.
        /// </summary>
        static JToken SubTree(JToken obj, string[] path)
        {
            for (int i = 0; obj != null && i < path.Length; i++)
                obj = obj[path[i]];
            return obj;
        }
        /// <summary>
        /// Compares recursively; objects are checked key by key, and other token types are compared
        /// by their string form.
        /// </summary>
        static bool SameTree(JToken aa, JToken bb)
        {
            if (aa == null && bb == null)
                return true;
            if (aa == null || bb == null)
                return false;
            if (aa.Type != bb.Type)
                return false;
            switch (aa.Type)
            {
            case JTokenType.Object:
                // Only the properties of aa are walked, so a property that exists only in bb
                // doesn't count as a difference.
                foreach (var i in aa.Children<JProperty>())
                {
                    if (i.Name == "password")
                        continue;   // don't compare passwords
                    var prop = ((JObject)bb).Property(i.Name);
                    if (!SameTree(i.Value, prop == null ? null : prop.Value))
                        return false;
                }
                return true;
            default:
                return aa.ToString().Equals(bb.ToString());
            }
        }
        public static void Compare()
        {
            if (Form1.PollList.Count <= 0)
                return;
            // Group letters start at 'A' for the first device; each later device takes the letter
            // of an earlier device with the same smtp settings, or else the next letter: 'B', then
            // 'C', and so on.
            HaloClient.Group maxgroup = new HaloClient.Group();
            maxgroup.email = 'A';
            // The first device always gets 'A', even if it has no state.
            Form1.PollList[0].grouping.email = 'A';
            for (int pass = 1; pass < Form1.PollList.Count; pass++)
            {
                HaloClient probe = Form1.PollList[pass];
                probe.grouping.email = (char)0;
                dynamic compare = probe.StateObj;
                if (compare == null)
                    continue;
                for (int where = 0; where < pass; where++)
                {
                    HaloClient ha = Form1.PollList[where];
                    dynamic state = ha.StateObj;
                    if (state == null)
                        continue;
                    // The first earlier device that matches sets the letter; the check on 0 keeps
                    // later matches from overwriting it.
                    if (probe.grouping.email == 0 &&
                        SameTree(SubTree(state, new string[] { "config", "smtp" }),
                                 SubTree(compare, new string[] { "config", "smtp" })))
                        probe.grouping.email = ha.grouping.email;
                }
                if (probe.grouping.email == 0)
                    probe.grouping.email = ++maxgroup.email;
            }
        }
    }
}
