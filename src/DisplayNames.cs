/*
 * Turns localization tokens and prefab names into readable labels. ForToken keeps the localized
 * string unless IsUntranslated judges it missing, then falls back to a cleaned creature prefab
 * name, or an item prefab name split where a lowercase letter meets an uppercase one.
 * StripRichText removes markup tags from text. KnownRecipes pairs item and piece names with row
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AchievementTracker
{
    internal static class DisplayNames
    {
        /// <summary>
        /// Matches opening and closing tags of the listed names, with an optional =value part,
        /// ignoring case: "&lt;b&gt;x&lt;/b&gt;" becomes "x".
        /// </summary>
        private static readonly Regex RichText = new Regex(@"</?(color|b|i|size|material|quad|sprite)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private static readonly Regex CamelHump = new Regex(@"([a-z])([A-Z])");

        public static string ForToken(string token, string localized, string creaturePrefab, string itemPrefab)
        {
            // A creature prefab is preferred over an item prefab when both are given.
            if (!IsUntranslated(token, localized)) return localized;
            if (creaturePrefab != null) return PrettyPrefab(creaturePrefab);
            // Splitting happens after underscores become spaces: "SwordIron" becomes "Sword Iron".
            if (itemPrefab != null) return CamelHump.Replace(PrettyPrefab(itemPrefab), "$1 $2");
            return localized;
        }

        public static string StripRichText(string s) => RichText.Replace(s, "");

        /// <summary>
        /// Null or empty text, text equal to the token itself, and text starting with "[" all count
        /// as missing translations.
        /// </summary>
        public static bool IsUntranslated(string token, string localized) =>
            string.IsNullOrEmpty(localized) || localized == token || localized.StartsWith("[");

        public static string PrettyPrefab(string prefab)
        {
            const string suffix = "_spiritcaller";
            // The length check guarantees a non-empty base name, so baseName[0] exists:
            // "wolf_spiritcaller" becomes "Spirit Wolf (Spirit Caller summon)".
            if (prefab.Length > suffix.Length && prefab.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string baseName = prefab.Substring(0, prefab.Length - suffix.Length);
                return "Spirit " + char.ToUpperInvariant(baseName[0]) + baseName.Substring(1) + " (Spirit Caller summon)";
            }
            return prefab.Replace('_', ' ');
        }
    }

    internal sealed record KnownRecipes(
        Dictionary<string, object[]> Items,   // name -> knownItemRow(known, undiscovered, stationLevelKnown)
        Dictionary<string, object[]> Pieces); // name -> knownPieceRow(known, undiscovered)

}
