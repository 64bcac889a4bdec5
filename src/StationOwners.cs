using System.Collections.Generic;

namespace AchievementTracker
{
    /// <summary>
    /// Names the owner of a station's ZDO for the page.
    /// </summary>
    internal static class StationOwners
    {
        /// <summary>
        /// Players by their user id; the server peer is added as "server" unless a player has its id.
        /// </summary>
        public static Dictionary<long, string> Names(List<KeyValuePair<long, string>> players, long? hostUid)
        {
            Dictionary<long, string> names = new Dictionary<long, string>();
            foreach (KeyValuePair<long, string> p in players) names[p.Key] = p.Value;
            if (hostUid != null && !names.ContainsKey(hostUid.Value)) names[hostUid.Value] = "server";
            return names;
        }

        /// <summary>
        /// Owner 0 means no one holds the ZDO. This client is "you", even when it is also in names.
        /// </summary>
        public static string Label(long owner, long me, Dictionary<long, string> names)
        {
            if (owner == 0) return "nobody";
            if (owner == me) return "you";
            string name;
            return names.TryGetValue(owner, out name) ? name : "unknown";
        }
    }
}
