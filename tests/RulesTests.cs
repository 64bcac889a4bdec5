/*
 * Unit tests for the rules behind the tracker: material counts and craft checks, spawn-biome
 * bitmasks, display-name fallbacks, station-owner labels and JSON number output. Each test feeds
 * plain values and checks the results, so no game state is needed.
 */
using System.Collections.Generic;
using Xunit;

namespace AchievementTracker.Tests
{
    public class MaterialTests
    {
        [Fact]
        public void BestIsTheLargestStackOfOneQualityWithinTheMaximum()
        {
            MaterialCounts c = new MaterialCounts(0);
            c.Add("$wood", 1, 3, 0);
            c.Add("$wood", 2, 5, 0);
            c.Add("$wood", 1, 1, 0);
            c.Add("$wood", 0, 9, 0);
            // Best with maximum 1 gives 4, the quality-1 stacks 3 + 1. The quality-0 stack of 9 is
            // not a candidate. With maximum 3, quality 2's 5 beats quality 1's 4. Total adds every
            // quality: 3 + 5 + 1 + 9 = 18.
            Assert.Equal(4, c.Best("$wood", 1));
            Assert.Equal(5, c.Best("$wood", 3));
            Assert.Equal(18, c.Total("$wood"));
            Assert.Equal(0, c.Best("$stone", 3));
        }

        [Fact]
        public void ItemsBelowTheWorldLevelDoNotCount()
        {
            // At world level 2, the 5 items at level 1 are ignored and only the 2 at level 3
            // count.
            MaterialCounts c = new MaterialCounts(2);
            c.Add("$wood", 1, 5, 1);
            c.Add("$wood", 1, 2, 3);
            Assert.Equal(2, c.Total("$wood"));
        }

        [Fact]
        public void CanCraftSkipsMaterialsOfTheOtherStationKind()
        {
            MaterialCounts c = new MaterialCounts(0);
            c.Add("$wood", 1, 6, 0);
            Mat[] mats = { new Mat("$wood", 6, false, 1), new Mat("$resin", 2, true, 1) };
            // No resin is ever held, so in each call that passes, the resin row is skipped for
            // being of the other station kind.
            Assert.True(c.CanCraft(mats, false, null));
            Assert.False(c.CanCraft(mats, false, true));
            Assert.True(c.CanCraft(mats, true, false));
            Assert.False(c.CanCraft(new[] { new Mat("$resin", 2, true, 1) }, true, false));
            Assert.True(c.CanCraft(new[] { new Mat("$resin", 2, true, 1) }, false, false));
        }

        [Fact]
        public void CanBuildCountsEveryQualityAndIgnoresZeroAmounts()
        {
            MaterialCounts c = new MaterialCounts(0);
            c.Add("$stone", 1, 2, 0);
            c.Add("$stone", 3, 2, 0);
            // CanBuild adds every quality, 2 + 2 = 4, so 4 stone passes and 5 fails. The wood row
            // needs 0 and passes with none held.
            Assert.True(c.CanBuild(new[] { new Mat("$stone", 4, false, 1), new Mat("$wood", 0, false, 1) }));
            Assert.False(c.CanBuild(new[] { new Mat("$stone", 5, false, 1) }));
        }

        [Fact]
        public void StationOkNeedsTheSameStationAtItsLevel()
        {
            // With no station required, anything passes. Otherwise the station name must match and
            // the held level must be at least the required one.
            Assert.True(Materials.StationOk(null, 3, null, 0));
            Assert.True(Materials.StationOk("$bench", 2, "$bench", 2));
            Assert.False(Materials.StationOk("$bench", 2, "$bench", 1));
            Assert.False(Materials.StationOk("$bench", 1, "$forge", 5));
        }
    }

    public class SpawnBiomesTests
    {
        [Fact]
        public void OnlyEventsAndBossKeysGate()
        {
            // An event name gates a spawn and so does a Defeated key. An empty event counts as
            // none, and the key GDKing does not gate.
            Assert.True(SpawnBiomes.IsGated("army_boars", null));
            Assert.True(SpawnBiomes.IsGated("", "Defeated_eikthyr"));
            Assert.False(SpawnBiomes.IsGated(null, "GDKing"));
        }

        [Fact]
        public void NaturalKeepsGatedBitsOnlyWithoutAnUngatedSpawner()
        {
            Dictionary<string, int> bits = SpawnBiomes.Natural(new[]
            {
                new Spawner("Boar", 1, false), new Spawner("Boar", 8, false), new Spawner("Boar", 16, true),
                new Spawner("Troll", 8, true), new Spawner("Ghost", -1, true),
            });
            // Boar's ungated 1 and 8 give 9, and its gated 16 is dropped. Troll keeps its gated 8
            // because it has no ungated spawner. Ghost's negative value gives 0.
            Assert.Equal(new Dictionary<string, int> { { "Boar", 9 }, { "Troll", 8 }, { "Ghost", 0 } }, bits);
        }

        [Fact]
        public void RaidsMergeBiomesAndKeepEveryEvent()
        {
            Dictionary<string, HashSet<string>> names = new Dictionary<string, HashSet<string>> { { "Boar", new HashSet<string> { "old" } } };
            Dictionary<string, int> bits = SpawnBiomes.Raids(new[] { new RaidSpawn("Boar", 1, "boars"), new RaidSpawn("Boar", 16, "army") }, names);
            // Raid bits are combined, 1 and 16 giving 17, and each event name joins the creature's
            // existing set.
            Assert.Equal(17, bits["Boar"]);
            Assert.Equal(new HashSet<string> { "old", "boars", "army" }, names["Boar"]);
        }
    }

    public class DisplayNamesTests
    {
        [Fact]
        public void UntranslatedTokensFallBackToThePrefabName()
        {
            // A translation that differs from the token and is not bracketed wins. Otherwise the
            // first prefab name given is used: Greydwarf_elite has its underscore made a space,
            // and FishingBait is split at the capital. No names at all gives "".
            Assert.Equal("Boar", DisplayNames.ForToken("$enemy_boar", "Boar", "Boar_x", null));
            Assert.Equal("Greydwarf elite", DisplayNames.ForToken("$enemy_g", "[$enemy_g]", "Greydwarf_elite", "Ignored"));
            Assert.Equal("Fishing Bait", DisplayNames.ForToken("$item_bait", "$item_bait", null, "FishingBait"));
            Assert.Equal("", DisplayNames.ForToken("$x", "", null, null));
        }

        [Fact]
        public void SpiritCallerSummonsGetTheirOwnName()
        {
            // The spiritcaller suffix names a summon. With nothing before it, the suffix only
            // becomes a word after a space.
            Assert.Equal("Spirit Wolf (Spirit Caller summon)", DisplayNames.PrettyPrefab("wolf_spiritcaller"));
            Assert.Equal(" spiritcaller", DisplayNames.PrettyPrefab("_spiritcaller"));
        }

        [Fact]
        public void OnlyKnownRichTextTagsAreStripped()
        {
            // Color and bold tags are removed in either case, while a lone < and the unknown tag
            // <x> stay.
            Assert.Equal("Big sword <3 <x>", DisplayNames.StripRichText("<color=#ff0>Big</color> <B>sword</B> <3 <x>"));
        }
    }

    public class StationOwnersTests
    {
        [Fact]
        public void OwnersAreNamedForThePage()
        {
            Dictionary<long, string> names = StationOwners.Names(new List<KeyValuePair<long, string>>
            {
                new KeyValuePair<long, string>(7, "Astrid"), new KeyValuePair<long, string>(9, "Bjorn"),
            }, 1);
            // The local id is labelled "you", a known player gets their name, and the server id
            // passed to Names (1 here) gets "server". Id 0 is "nobody" and any other id "unknown".
            // The last line shows that a named player whose id equals the server id keeps their
            // name.
            Assert.Equal("you", StationOwners.Label(7, 7, names));
            Assert.Equal("Bjorn", StationOwners.Label(9, 7, names));
            Assert.Equal("server", StationOwners.Label(1, 7, names));
            Assert.Equal("nobody", StationOwners.Label(0, 7, names));
            Assert.Equal("unknown", StationOwners.Label(5, 7, names));
            Assert.Equal("Bjorn", StationOwners.Names(new List<KeyValuePair<long, string>> { new KeyValuePair<long, string>(9, "Bjorn") }, 9)[9]);
        }
    }

    public class JsonTests
    {
        [Fact]
        public void FloatsAreShortInvariantAndNeverNaN()
        {
            // Floats round to at most three decimals with a dot and no trailing zeros, and NaN and
            // infinity both become 0. Dictionary keys are written as given.
            Assert.Equal("{\"tickMs\":1.235,\"maxTickMs\":3,\"catalogMs\":0,\"availMs\":0,\"bytes\":5}",
                Json.Write(new Perf(1.23456f, 3f, float.NaN, float.PositiveInfinity, 5)));
            Assert.Equal("{\"Key\":0.5}", Json.Write(new Dictionary<string, float> { { "Key", 0.5f } }));
        }
    }
}
