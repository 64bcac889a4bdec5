/*
 * Serializes values to JSON with camel-case member names and short float text. Rows builds
 * fixed-order arrays for requirements, materials, creatures, cooking, fermenting, smelting,
 * achievements, slots and availability. Each Rows method fixes its column order, so readers must
 * index by position, and changing an order breaks them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AchievementTracker
{
    internal static class Json
    {
        public static string Write(object value) => JsonConvert.SerializeObject(value, Settings);

        private sealed class FloatConverter : JsonConverter<float>
        {
            /// <summary>
            /// NaN and infinities are written as 0, since JSON has no literal for them. Other
            /// floats get at most three decimals in invariant culture: 1.23456 becomes 1.235 and 2
            /// becomes 2.
            /// </summary>
            public override void WriteJson(JsonWriter writer, float value, JsonSerializer serializer) =>
                writer.WriteRawValue(float.IsNaN(value) || float.IsInfinity(value) ? "0" : value.ToString("0.###", CultureInfo.InvariantCulture));
            public override float ReadJson(JsonReader reader, Type objectType, float existingValue, bool hasExistingValue, JsonSerializer serializer) => throw new NotSupportedException();
            /// <summary>
            /// Only writing is supported, so CanRead false keeps the serializer from calling
            /// ReadJson.
            /// </summary>
            public override bool CanRead => false;
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new FloatConverter() },
        };
    }

    internal static class Rows
    {
        public static object[] Requirement(string kind, string key, float need, int op, int mod, string itemToken) =>
            new object[] { kind, key, need, op, mod, itemToken };

        public static object[] Material(string token, int amount, bool upgradeOnly) =>
            new object[] { token, amount, upgradeOnly ? 1 : 0 };

        public static object[] Creature(string token, string prefab, int naturalBiomes, int raidBiomes, bool boss, HashSet<string> raids) =>
            new object[] { token, prefab, naturalBiomes, raidBiomes, boss, raids };

        /// <summary>
        /// Every column here is a string, so fuel becomes "1" or "0".
        /// </summary>
        public static string[] Cook(string output, string station, string input, string seconds, bool fuel, string prefab) =>
            new[] { output, station, input, seconds, fuel ? "1" : "0", prefab };

        public static string[] Ferment(string output, string station, string input, string produced, string prefab) =>
            new[] { output, station, input, produced, prefab };

        public static string[] Smelt(string output, string station, string input, string prefab) =>
            new[] { output, station, input, prefab };

        /// <summary>
        /// Raw maps integer keys to floats, alongside the unlocked flag and values array.
        /// </summary>
        public static object[] Achievement(bool unlocked, float[] values, Dictionary<int, float> raw) =>
            new object[] { unlocked, values, raw };

        public static object[] Slot(string itemPrefab, int status, string displayName) =>
            new object[] { itemPrefab, status, displayName };

        /// <summary>
        /// The last three columns follow KnownItem's order, after canCraftNow and materials.
        /// </summary>
        public static object[] AvailItem(bool canCraftNow, bool materials, bool known, List<string> undiscovered, int stationLevelKnown) =>
            new object[] { canCraftNow, materials, known, undiscovered, stationLevelKnown };

        /// <summary>
        /// The last two columns follow KnownPiece's order, after the three readiness flags.
        /// </summary>
        public static object[] AvailPiece(bool canBuildNow, bool stationInRange, bool materials, bool known, List<string> undiscovered) =>
            new object[] { canBuildNow, stationInRange, materials, known, undiscovered };

        /// <summary>
        /// Matches the KnownRecipes Items layout: known, undiscovered, stationLevelKnown.
        /// </summary>
        public static object[] KnownItem(bool known, List<string> undiscovered, int stationLevelKnown) =>
            new object[] { known, undiscovered, stationLevelKnown };

        public static object[] KnownPiece(bool known, List<string> undiscovered) =>
            new object[] { known, undiscovered };
    }
}
