/*
 * Tracks the local player's achievement progress and serves it as JSON through Handle, which only
 * returns strings that Tick has already built. When asked to, when the player object changes, or
 * when the achievement trigger hash changes, Tick rebuilds a catalog: achievements with flattened
 * requirements, recipes, item stats, station conversions, drops, creature and fish biomes, baits,
 * trees, buildable pieces, display names and which plugin added each requirement. On every call
 * that passes the readiness and idle checks, Tick writes a state with per-requirement progress,
 * inventory, nearby stations and chest distances. Every AvailEvery seconds it also recomputes
 * which wanted items and pieces could be made now, counting inventory plus a chest list read by
 * reflection from another loaded assembly. The catalog and every later state carry the same
 * version number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace AchievementTracker
{
    public class TrackerModule
    {
        /// <summary>
        /// Seconds between availability passes; UpdateAvailability compares against
        /// Time.unscaledTime, so pausing or changing the time scale does not stretch the interval.
        /// </summary>
        const float AvailEvery = 2f;
        /// <summary>
        /// How many recipes each availability pass re-checks with the game's own
        /// HaveRequirementItems; a persistent cursor walks the wanted list so every entry gets
        /// checked over several passes.
        /// </summary>
        const int VerifyPerCycle = 4;

        readonly ManualLogSource _log;
        /// <summary>
        /// Set by Handle on /api/rebuild and cleared by Tick just before BuildCatalog; volatile, so
        /// Tick sees a write made from Handle without a lock.
        /// </summary>
        volatile bool _rebuild;
        /// <summary>
        /// Player object the current catalog was built for; any other reference, including a new
        /// local player, forces a rebuild on the next Tick.
        /// </summary>
        Player _catalogPlayer;
        /// <summary>
        /// Ticks of the last /api/state request, read and written through Interlocked because it is
        /// a 64-bit value shared with Handle. It starts at construction time, so Tick does real
        /// work for the first five seconds even before any request.
        /// </summary>
        long   _lastRequestTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// When no state request has arrived for longer than this, Tick skips all work and
        /// publishes a not-ready "Waking up" state instead.
        /// </summary>
        static readonly long IdleAfter = TimeSpan.FromSeconds(5).Ticks;
        /// <summary>
        /// Handle returns whichever reference is current, so a reader gets either the previous or
        /// the next complete string, never a partial one.
        /// </summary>
        volatile string _catalogJson = "{\"v\":0}";
        volatile string _stateJson   = "{\"ok\":false,\"reason\":\"Starting up\"}";
        /// <summary>
        /// Start value for catalog versions: TickCount masked to 26 bits, then times 16, which
        /// keeps it positive and far below int.MaxValue. For example TickCount 0x12345678 masks to
        /// 0x02345678 and becomes 0x23456780. Each BuildCatalog adds one.
        /// </summary>
        int _catalogVersion = (Environment.TickCount & 0x03FFFFFF) * 16;
        /// <summary>
        /// Result of Shape when the catalog was last built; -1 before the first build.
        /// </summary>
        int _catalogShape = -1;

        /// <summary>
        /// One entry per non-null achievement, in list order, holding its flattened requirements;
        /// BuildState and UpdateAvailability both read progress through these.
        /// </summary>
        readonly List<AchRef> _achs = new List<AchRef>();
        /// <summary>
        /// Key or token to display name, filled by Name while the catalog is built and sent inside
        /// it; the first name stored for a key is kept.
        /// </summary>
        readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        /// <summary>
        /// Item token (the shared m_name) to the first ItemDrop in ObjectDB carrying it.
        /// </summary>
        readonly Dictionary<string, ItemDrop> _itemByToken = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Character m_name token to the first scene prefab name that carries it.
        /// </summary>
        readonly Dictionary<string, string> _creaturePrefab = new Dictionary<string, string>();
        /// <summary>
        /// Timings in milliseconds for the Perf block of the state; _maxTickMs ignores the first
        /// three ticks.
        /// </summary>
        double _lastTickMs, _maxTickMs, _catalogMs;
        int _ticks;
        readonly Stopwatch _sw = new Stopwatch();

        /// <summary>
        /// Time.unscaledTime at which UpdateAvailability may run its next pass.
        /// </summary>
        float _nextAvail;
        /// <summary>
        /// Result of the last full availability pass; every state repeats it until the next pass
        /// replaces it.
        /// </summary>
        AvailabilityInfo _avail;
        double _availMs;
        /// <summary>
        /// Verification counters; they keep growing across passes and catalog rebuilds.
        /// </summary>
        int _verifyCursor, _verified, _mismatches;
        string _lastMismatch;
        /// <summary>
        /// Recipe-known data, recomputed on every availability pass even when the player has no
        /// station or tool.
        /// </summary>
        KnownRecipes _known;
        /// <summary>
        /// Built lazily by FindPiece and reset to null by each catalog build.
        /// </summary>
        Dictionary<string, Piece> _pieceByTok;
        /// <summary>
        /// Static fields of other plugins that ObjectWalk considers worth walking; collected once,
        /// then re-read on every mod scan.
        /// </summary>
        List<KeyValuePair<FieldInfo, string>> _staticFields;
        /// <summary>
        /// Time.unscaledTime after which StationObjects rescans live objects.
        /// </summary>
        float _nextStationScan;
        /// <summary>
        /// Stable hashes of scene prefab names that carry a cooking station, crafting station or
        /// fermenter; reset on each catalog build.
        /// </summary>
        HashSet<int> _stationPrefabs;
        List<UnityEngine.Component> _stationCache = new List<UnityEngine.Component>();
        /// <summary>
        /// Last owner-lookup error message, so a repeating failure is logged once until the message
        /// changes or a lookup succeeds.
        /// </summary>
        string _ownerLookupError;

        /// <summary>
        /// Static, so the assembly search in VpChests happens at most once per process, found or
        /// not.
        /// </summary>
        static FieldInfo _vpChestsField;
        static bool _vpLooked;

        /// <summary>
        /// Looked up with the exact parameter list (Recipe, bool, int, int); if no such method
        /// exists this is null and both chest priming and verification are skipped.
        /// </summary>
        static readonly MethodInfo HaveRequirementItems = typeof(Player).GetMethod("HaveRequirementItems",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) }, null);
        /// <summary>
        /// The player's known-station dictionary, read by KnownStationLevel; a null lookup makes
        /// every known level 0.
        /// </summary>
        static readonly FieldInfo KnownStationsField = typeof(Player).GetField("m_knownStations", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// The scene's live ZDO-to-ZNetView map, which StationObjects scans for station instances.
        /// </summary>
        static readonly FieldInfo InstancesField = typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Only keeps the logger; catalog and state hold their placeholder JSON until the first
        /// Tick that finds a world.
        /// </summary>
        public TrackerModule(ManualLogSource log, string pluginDir)
        {
            _log = log;
        }

        public void Dispose() { }

        /// <summary>
        /// Returns cached JSON for three paths and null for anything else. Only /api/state
        /// refreshes the idle timer, so a client that reads nothing but the catalog lets Tick go
        /// idle. A rebuild request only takes effect on the next Tick that passes the readiness and
        /// idle checks.
        /// </summary>
        public string Handle(string path, string query)
        {
            switch (path)
            {
                case "/api/catalog": return _catalogJson;
                case "/api/state":   Interlocked.Exchange(ref _lastRequestTicks, DateTime.UtcNow.Ticks); return _stateJson;
                case "/api/rebuild": _rebuild = true; return "{\"ok\":true}";
            }
            return null;
        }

        public void Tick()
        {
            // The readiness checks come first so no later step touches a missing singleton; while
            // any is missing the state reports not ready with the current catalog version.
            Player player = Player.m_localPlayer;
            if (player == null || Game.instance == null || Achievements.m_instance == null
                || ObjectDB.instance == null || ZNetScene.instance == null)
            { _stateJson = Json.Write(new NotReady(false, "Not in a world yet", _catalogVersion)); return; }
            // Idle check: with no recent state request nothing is rebuilt or measured, and the
            // catalog stays as it was.
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastRequestTicks) > IdleAfter)
            { _stateJson = Json.Write(new NotReady(false, "Waking up…", _catalogVersion)); return; }
            // Restarted here so catalog time and per-tick time are measured separately.
            _sw.Restart();

            // Shape is recomputed every tick, so a change in any achievement's trigger counts
            // triggers a rebuild without an explicit request.
            int shape = Shape();
            if (_rebuild || player != _catalogPlayer || shape != _catalogShape)
            {
                // Cleared before the build, so a rebuild request that arrives while BuildCatalog
                // runs is not lost and causes another rebuild on the next tick.
                _rebuild = false;
                BuildCatalog();
                _catalogPlayer = player;
                _catalogShape = shape;
                // Catalog time is taken and the stopwatch restarted, so _lastTickMs below covers
                // only availability and state.
                _catalogMs = _sw.Elapsed.TotalMilliseconds;
                _sw.Restart();
            }
            // Availability runs before BuildState because the state embeds _avail, _known and the
            // chest map that this pass refreshes.
            UpdateAvailability(player, Game.instance.GetPlayerProfile());
            BuildState(player);
            _lastTickMs = _sw.Elapsed.TotalMilliseconds;
            // The first three ticks are left out of the maximum; the pre-increment means ticks one
            // to three never count.
            if (++_ticks > 3) _maxTickMs = Math.Max(_maxTickMs, _lastTickMs);
        }

        /// <summary>
        /// Order-dependent rolling hash over all achievements: s = s*31 + weighted counts of five
        /// trigger lists + 1. For two achievements, the first with one craft trigger and the second
        /// with none, the steps are 0*31+1+1 = 2, then 2*31+0+1 = 63. The +1 lets adding or
        /// removing an empty achievement change the result; overflow wraps silently. Stat, world,
        /// command, pickable and other-achievement triggers are not counted.
        /// </summary>
        static int Shape()
        {
            int s = 0;
            foreach (AchievementList l in Achievements.m_instance.m_achievementLists)
                foreach (Achievement a in l.m_achievements)
                    if (a != null) s = s * 31 + a.m_itemCraftTriggers.Count + a.m_piecePlacedTriggers.Count * 7
                      + a.m_enemyStatsTriggers.Count * 13 + a.m_itemPickupTriggers.Count * 17
                      + a.m_foodEatenTriggers.Count * 19 + 1;
            return s;
        }

        // ---------- catalogue ----------

        static void Or(Dictionary<string, int> d, string k, int bits) { int v; d[k] = (d.TryGetValue(k, out v) ? v : 0) | bits; }

        /// <summary>
        /// Rebuilds every lookup and the catalog JSON in one pass. Creature and item lookups are
        /// filled first because Name, ItemTokenFor and Tok rely on them for the rest. Achievements
        /// are then flattened into requirement rows, recipes grouped by output item, item stats
        /// taken from one recipe per item, and scene prefabs scanned for conversions, drops,
        /// pickables, spawns and pieces. ModdedRequirements runs last, when all lookups are
        /// complete.
        /// </summary>
        void BuildCatalog()
        {
            // The two lazy caches are reset to null rather than cleared, so FindPiece and
            // StationObjects rebuild them from the new data on first use.
            _achs.Clear(); _names.Clear(); _itemByToken.Clear(); _pieceByTok = null; _stationPrefabs = null; _creaturePrefab.Clear();
            // When several prefabs share a character m_name, the first one in the scene list is
            // kept.
            foreach (GameObject o in ZNetScene.instance.m_prefabs)
            {
                Character c = o ? o.GetComponent<Character>() : null;
                if (c != null && !string.IsNullOrEmpty(c.m_name) && !_creaturePrefab.ContainsKey(c.m_name))
                    _creaturePrefab[c.m_name] = o.name;
            }
            // For duplicate item tokens the first ObjectDB entry wins, and every other lookup by
            // token uses that one.
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop id = go ? go.GetComponent<ItemDrop>() : null;
                string k = id?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(k) && !_itemByToken.ContainsKey(k)) _itemByToken[k] = id;
            }

            // li is the index of the achievement list, sent with each achievement; it counts
            // lists, not achievements.
            List<AchievementInfo> achs = new List<AchievementInfo>();
            int li = 0;
            foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
            {
                foreach (Achievement a in list.m_achievements)
                {
                    if (a == null) continue;
                    AchRef ar = new AchRef { A = a };
                    // Requirements are flattened in a fixed order: stat, world, worldkey, command,
                    // kill, pickup, craft, pickable, food, piece, other. A Req's index in ar.Reqs
                    // matches its row in the catalog and its slot in the values array BuildState
                    // sends.
                    foreach (Achievement.PlayerStatRequirement r in a.m_statTrigger) ar.Reqs.Add(new Req { Kind = "stat", Key = r.m_stat.ToString(), Stat = r.m_stat, Need = r.m_amountAboveEquals });
                    AddDict(ar, "world",    a.m_knownWorldTriggers);
                    AddDict(ar, "worldkey", a.m_knownWorldKeysTriggers);
                    AddDict(ar, "command",  a.m_knownCommandsTriggers);
                    // The modifier enum is kept as an int because Value uses it directly as an
                    // index into m_enemyStats.
                    foreach (Achievement.EnemyStatRequirement r in a.m_enemyStatsTriggers) ar.Reqs.Add(new Req { Kind = "kill", Key = r.m_stat, Need = r.m_amount, Op = r.m_operator, Mod = (int)r.m_modifier });
                    AddDict(ar, "pickup", a.m_itemPickupTriggers);
                    AddDict(ar, "craft",  a.m_itemCraftTriggers);
                    AddDict(ar, "pickable", a.m_pickableTriggers);
                    AddDict(ar, "food",   a.m_foodEatenTriggers);
                    AddDict(ar, "piece",  a.m_piecePlacedTriggers);
                    // Another achievement as a requirement counts as 1 once unlocked; its id
                    // becomes the key.
                    foreach (Achievement o in a.m_otherAchievementTriggers)
                        if (o != null) ar.Reqs.Add(new Req { Kind = "other", Key = o.m_id, Other = o, Need = 1 });

                    _achs.Add(ar);
                    List<object[]> reqs = new List<object[]>();
                    // Every key gets a display name except for "other" requirements, whose key is
                    // an achievement id; those are named under an "ach:" prefix from the other
                    // achievement's localized name.
                    foreach (Req r in ar.Reqs) { reqs.Add(Rows.Requirement(r.Kind, r.Key, r.Need, (int)r.Op, r.Mod, ItemTokenFor(r))); Name(r.Kind == "other" ? null : r.Key); if (r.Kind == "other") _names["ach:" + r.Key] = Loc(r.Other.m_name); }
                    achs.Add(new AchievementInfo(a.m_id, Loc(a.m_name), Loc(a.m_description), a.m_isSecret,
                        a.m_isDynamicallyPopulated, a.m_lenientBuildAchievement,
                        a.m_difficultyRequirement.ToString(), li, reqs));
                }
                // Incremented after the inner loop, so every achievement in a list shares one
                // index and skipped null entries do not shift it.
                li++;
            }

            // Recipes grouped by output token; an item with several recipes keeps all of them, in
            // ObjectDB order.
            Dictionary<string, List<Recipe>> byItem = new Dictionary<string, List<Recipe>>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                string k = r?.m_item?.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(k)) continue;
                List<Recipe> l; if (!byItem.TryGetValue(k, out l)) byItem[k] = l = new List<Recipe>();
                l.Add(r);
            }
            Dictionary<string, List<RecipeInfo>> recipes = new Dictionary<string, List<RecipeInfo>>();
            foreach (KeyValuePair<string, List<Recipe>> kv in byItem)
            {
                Name(kv.Key);
                // The crafting-station flag is the station's m_upgrader and false when the recipe
                // needs no station.
                recipes[kv.Key] = kv.Value.ConvertAll(r => new RecipeInfo(
                    StationTok(r.m_craftingStation), r.m_minStationLevel, r.m_craftingStation != null && r.m_craftingStation.m_upgrader, r.m_amount, r.m_enabled, r.m_noCraftOnlyUpgrade,
                    r.m_requireOnlyOneIngredient, Mats(r.m_resources)));
            }

            // Stats exist only for items that have a recipe and an ItemDrop in the token lookup.
            Dictionary<string, ItemStats> stats = new Dictionary<string, ItemStats>();
            foreach (string k in byItem.Keys)
                if (_itemByToken.TryGetValue(k, out ItemDrop i))
                {
                    ItemDrop.ItemData d = i.m_itemData;
                    ItemDrop.ItemData.SharedData s = d.m_shared;
                    // Shared data of the item named by m_appendToolTip; its food, stamina and eitr
                    // values are sent as a second triple, or null when there is none.
                    ItemDrop.ItemData.SharedData pr = s.m_appendToolTip != null ? s.m_appendToolTip.m_itemData?.m_shared : null;
                    // The sort weight comes from the first enabled recipe, or from the first
                    // recipe when none is enabled; lists in byItem always have at least one entry.
                    Recipe lead = byItem[k].Find(x => x.m_enabled) ?? byItem[k][0];
                    // The getters wrapped in Safe fall back to 0 if they throw, so one bad item
                    // cannot stop the catalog.
                    stats[k] = new ItemStats((int)s.m_itemType, (int)s.m_attachOverride, (int)s.m_skillType, s.m_ammoType ?? "", s.m_attack?.m_attackAnimation ?? "",
                        s.m_damages.GetTotalDamage(), new[] { s.m_food, s.m_foodStamina, s.m_foodEitr }, s.m_consumeStatusEffect != null,
                        Safe(d.GetArmor, 0f), Safe(d.GetMaxDurability, 0f), Safe(d.GetBaseBlockPower, 0f),
                        s.m_timedBlockBonus, s.m_maxAdrenaline, lead.m_listSortWeight,
                        pr != null ? new[] { pr.m_food, pr.m_foodStamina, pr.m_foodEitr } : null);
                }

            // Each conversion row holds output token, station, input token first; NameRow relies
            // on exactly those three columns.
            List<string[]> cook = new List<string[]>(), ferment = new List<string[]>(), smelt = new List<string[]>();
            Dictionary<string, HashSet<string>> drops = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> pickables = new Dictionary<string, HashSet<string>>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (!go) continue;
                // The piece name, when present, is preferred over the station component's own name
                // for every conversion row of this prefab.
                string pt = PieceTok(go);
                CookingStation cs = go.GetComponent<CookingStation>();
                // The Unity boolean tests skip conversions whose from or to object is missing or
                // destroyed.
                if (cs != null)
                    foreach (CookingStation.ItemConversion c in cs.m_conversion)
                        if (c?.m_from && c.m_to) cook.Add(Rows.Cook(Tok(c.m_to), pt ?? cs.m_name, Tok(c.m_from), F(c.m_cookTime), cs.m_useFuel, go.name));
                Fermenter fe = go.GetComponent<Fermenter>();
                if (fe != null)
                    foreach (Fermenter.ItemConversion c in fe.m_conversion)
                        if (c?.m_from && c.m_to) ferment.Add(Rows.Ferment(Tok(c.m_to), pt ?? fe.m_name, Tok(c.m_from), c.m_producedItems.ToString(), go.name));
                Smelter sm = go.GetComponent<Smelter>();
                if (sm != null)
                    foreach (Smelter.ItemConversion c in sm.m_conversion)
                        if (c?.m_from && c.m_to) smelt.Add(Rows.Smelt(Tok(c.m_to), pt ?? sm.m_name, Tok(c.m_from), go.name));
                // Drops are recorded only for prefabs with both CharacterDrop and Character, as
                // item token to the set of creature m_names dropping it.
                CharacterDrop cd = go.GetComponent<CharacterDrop>(); Character ch = go.GetComponent<Character>();
                if (cd != null && ch != null)
                    foreach (CharacterDrop.Drop d in cd.m_drops)
                    {
                        ItemDrop i = d?.m_prefab ? d.m_prefab.GetComponent<ItemDrop>() : null;
                        if (i == null) continue;
                        string k = Tok(i);
                        HashSet<string> s; if (!drops.TryGetValue(k, out s)) drops[k] = s = new HashSet<string>(); s.Add(ch.m_name);
                        Name(ch.m_name);
                    }
                // Pickables are keyed by the item prefab's name, not its token, with the pickable
                // prefab names as values.
                Pickable pk = go.GetComponent<Pickable>();
                if (pk != null && pk.m_itemPrefab)
                {
                    string k = pk.m_itemPrefab.name;
                    HashSet<string> s; if (!pickables.TryGetValue(k, out s)) pickables[k] = s = new HashSet<string>(); s.Add(go.name);
                }
            }
            // Names are resolved after the scan, when every row exists; Name returns at once for
            // keys already done.
            foreach (string[] row in cook) NameRow(row);
            foreach (string[] row in ferment) NameRow(row);
            foreach (string[] row in smelt) NameRow(row);
            // Pickable prefab names are named too; the item prefab names used as keys are not
            // named here.
            foreach (HashSet<string> s in pickables.Values) foreach (string k in s) Name(k);

            // Which biomes each creature can appear in. Natural spawns are named by their
            // prefab directly; raids go through the event, which in turn names the creatures.
            List<Spawner> natural = new List<Spawner>();
            // If the scan below throws, whatever was collected up to that point is still used, and
            // the failure only logs a warning.
            List<RaidSpawn> raids = new List<RaidSpawn>();
            try
            {
                // Natural spawns come from the SpawnSystem on the zone control prefab; without a
                // zone system or that prefab, no natural spawns are listed.
                SpawnSystem ss = ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab
                    ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
                if (ss != null)
                    foreach (SpawnSystemList l in ss.m_spawnLists)
                        if (l != null) foreach (SpawnSystem.SpawnData d in l.m_spawners)
                            if (d?.m_prefab && d.m_enabled && !d.m_devDisabled)
                                natural.Add(new Spawner(d.m_prefab.name, (int)d.m_biome,
                                    SpawnBiomes.IsGated(d.m_requiredPersistentEvent, d.m_requiredGlobalKey)));
                // Raid spawns take the event's biome, not the spawn entry's, and only enabled
                // events count.
                if (RandEventSystem.instance != null)
                    foreach (RandomEvent ev in RandEventSystem.instance.m_events)
                        if (ev != null && ev.m_enabled)
                            foreach (SpawnSystem.SpawnData d in ev.m_spawn)
                                if (d?.m_prefab) raids.Add(new RaidSpawn(d.m_prefab.name, (int)ev.m_biome, ev.m_name));
            }
            catch (Exception e) { _log.LogWarning("Creature biome scan: " + e.Message); }
            // natBits maps prefab name to a biome bitmask; Raids also fills raidEvents with event
            // names per prefab.
            Dictionary<string, int> natBits = SpawnBiomes.Natural(natural);
            Dictionary<string, HashSet<string>> raidEvents = new Dictionary<string, HashSet<string>>();
            Dictionary<string, int> raidBits = SpawnBiomes.Raids(raids, raidEvents);

            // One row per character prefab name, excluding players; creatures with no known biome
            // keep a mask of 0 from the failed TryGetValue.
            Dictionary<string, object[]> creatures = new Dictionary<string, object[]>();
            foreach (GameObject o in ZNetScene.instance.m_prefabs)
            {
                Character ch = o ? o.GetComponent<Character>() : null;
                if (ch == null || string.IsNullOrEmpty(ch.m_name) || ch is Player) continue;
                if (creatures.ContainsKey(o.name)) continue;
                // TryGetValue leaves bits at 0 when the prefab never spawns naturally.
                int bits; natBits.TryGetValue(o.name, out bits);
                int rb; raidBits.TryGetValue(o.name, out rb);
                HashSet<string> ev; creatures[o.name] = Rows.Creature(ch.m_name, o.name, bits, rb, ch.IsBoss(), raidEvents.TryGetValue(o.name, out ev) ? ev : new HashSet<string>());
            }

            // Biomes each fish can be caught in, and trees per biome.
            Dictionary<string, int> fishBiomes = new Dictionary<string, int>();
            // Keyed by the tree stat type name; masks of every enabled vegetation entry with that
            // tree type are OR'ed together.
            Dictionary<string, int> treeBiomes = new Dictionary<string, int>();
            try
            {
                // Fish biomes come from natural spawn data only: any spawned prefab with a Fish
                // component adds its mask under the fish's m_name.
                foreach (KeyValuePair<string, int> kv in natBits)
                {
                    GameObject o = ZNetScene.instance.GetPrefab(kv.Key);
                    Fish fish = o ? o.GetComponent<Fish>() : null;
                    if (fish != null && !string.IsNullOrEmpty(fish.m_name)) Or(fishBiomes, fish.m_name, kv.Value);
                }
                if (ZoneSystem.instance != null)
                    foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
                    {
                        // Only enabled vegetation with a live prefab and a TreeBase counts.
                        TreeBase tree = v != null && v.m_enable && v.m_prefab ? v.m_prefab.GetComponent<TreeBase>() : null;
                        if (tree != null) Or(treeBiomes, tree.m_treeStatType.ToString(), (int)v.m_biome);
                    }
            }
            catch (Exception e) { _log.LogWarning("Fish/tree biome scan: " + e.Message); }

            // Bait that works for each fish, best first, without the chance details.
            Dictionary<string, List<string>> fishBait = new Dictionary<string, List<string>>();
            // A failure here logs a warning and keeps the baits found so far.
            try
            {
                foreach (GameObject o in ZNetScene.instance.m_prefabs)
                {
                    Fish fish = o ? o.GetComponent<Fish>() : null;
                    if (fish == null || string.IsNullOrEmpty(fish.m_name) || fishBait.ContainsKey(fish.m_name)) continue;
                    // Sorted by chance, highest first, then Distinct keeps each bait's first
                    // occurrence, so a bait listed twice stays at its best position; fish without
                    // valid baits get no entry.
                    List<string> baits = fish.m_baits.Where(b => b != null && b.m_bait).OrderByDescending(b => b.m_chance)
                        .Select(b => Tok(b.m_bait)).Distinct().ToList();
                    if (baits.Count > 0) fishBait[fish.m_name] = baits;
                }
            }
            catch (Exception e) { _log.LogWarning("Fish bait scan: " + e.Message); }

            // Every buildable piece with everything the per-piece achievement goals need.
            Dictionary<string, PieceInfo> pieces = new Dictionary<string, PieceInfo>();
            // Pieces come from every tool item's piece table, keyed by piece prefab name; a piece
            // offered by several tools records the first tool seen.
            foreach (ItemDrop i in _itemByToken.Values)
            {
                PieceTable tbl = i.m_itemData.m_shared.m_buildPieces;
                if (tbl == null) continue;
                string toolTok = Tok(i); Name(toolTok);
                foreach (GameObject po in tbl.m_pieces)
                {
                    Piece p = po ? po.GetComponent<Piece>() : null;
                    if (p == null || string.IsNullOrEmpty(p.m_name) || pieces.ContainsKey(po.name)) continue;
                    Name(p.m_name);
                    pieces[po.name] = new PieceInfo(p.m_name, toolTok, p.m_category.ToString(),
                        StationTok(p.m_craftingStation), p.m_enabled, Mats(p.m_resources));
                }
            }

            // Every item token gets a name, including items that no recipe, drop or piece
            // mentions.
            foreach (string k in _itemByToken.Keys) Name(k);
            // The version is bumped before the JSON is written, so the catalog and every later
            // state share the same number.
            // ModdedRequirements needs _achs, _itemByToken and _creaturePrefab to be filled
            // already.
            _catalogJson = Json.Write(new Catalog(++_catalogVersion, DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), achs, ModdedRequirements(), recipes, stats, cook, ferment, smelt, drops, pickables, creatures, fishBiomes, fishBait, treeBiomes, pieces, _names));
            _log.LogInfo("Catalog v" + _catalogVersion + ": " + _achs.Count + " achievements, " + byItem.Count + " crafted items, " + cook.Count + " cooking conversions");
        }

        /// <summary>
        /// Copies dictionary-based triggers as requirements of one kind; Mod stays 0 for these.
        /// </summary>
        static void AddDict(AchRef ar, string kind, List<Achievement.DictStatRequirement> list)
        { foreach (Achievement.DictStatRequirement r in list) ar.Reqs.Add(new Req { Kind = kind, Key = r.m_stat, Need = r.m_amount, Op = r.m_operator }); }

        /// <summary>
        /// An achievement with its requirements in catalog order.
        /// </summary>
        class AchRef { public Achievement A; public readonly List<Req> Reqs = new List<Req>(); }
        /// <summary>
        /// One flattened requirement: Kind chooses how Value reads progress, Key is the stat name,
        /// dictionary key or achievement id, and Stat, Mod and Other are only set for the stat,
        /// kill and other kinds.
        /// </summary>
        class Req
        {
            public string Kind, Key; public float Need; public RequirementOperator Op; public int Mod;
            public Achievement Other;
            public PlayerStatType Stat;
        }

        /// <summary>
        /// Item token to containers holding it; replaced as a whole by each full availability pass
        /// and read by BuildState for distances.
        /// </summary>
        Dictionary<string, List<Container>> _chestsByTok = new Dictionary<string, List<Container>>();

        /// <summary>
        /// Maps item-type requirements to an item token: keys starting with "$" are already tokens,
        /// other keys are treated as ObjectDB prefab names and converted through their ItemDrop.
        /// Other kinds, null keys and unknown prefabs give null.
        /// </summary>
        string ItemTokenFor(Req r)
        {
            switch (r.Kind)
            {
                case "craft": case "food": case "pickup": case "pickable":
                    if (r.Key == null) return null;
                    if (r.Key.StartsWith("$")) return r.Key;
                    GameObject o = ObjectDB.instance.GetItemPrefab(r.Key);
                    ItemDrop id = o ? o.GetComponent<ItemDrop>() : null;
                    return id != null ? Tok(id) : null;
            }
            return null;
        }

        /// <summary>
        /// Material rows for the catalog; null entries are skipped, every material is named, and a
        /// null array gives an empty list.
        /// </summary>
        List<object[]> Mats(Piece.Requirement[] res)
        {
            List<object[]> mats = new List<object[]>();
            if (res == null) return mats;
            foreach (Piece.Requirement rr in res)
            {
                if (rr?.m_resItem == null) continue;
                string k = Tok(rr.m_resItem);
                Name(k);
                mats.Add(Rows.Material(k, rr.m_amount, rr.m_upgraderResource));
            }
            return mats;
        }

        /// <summary>
        /// Names the output, station and input columns of a conversion row.
        /// </summary>
        void NameRow(string[] row) { Name(row[0]); Name(row[1]); Name(row[2]); }

        /// <summary>
        /// Uses the station's m_name as its token and names it; null when there is no station.
        /// </summary>
        string StationTok(CraftingStation cs)
        {
            if (cs == null) return null;
            Name(cs.m_name);
            return cs.m_name;
        }

        /// <summary>
        /// The Piece's name when the object has a non-empty one, otherwise null.
        /// </summary>
        static string PieceTok(GameObject go)
        {
            Piece p = go.GetComponent<Piece>();
            return p != null && !string.IsNullOrEmpty(p.m_name) ? p.m_name : null;
        }

        /// <summary>
        /// Prefers the shared m_name token and falls back to the prefab name; null when the
        /// ItemDrop is missing or destroyed.
        /// </summary>
        static string Tok(ItemDrop id) { return id?.m_itemData?.m_shared?.m_name ?? (id ? id.name : null); }

        /// <summary>
        /// Resolves a display name once per key. "$" tokens go through DisplayNames with the
        /// localized text plus creature and item prefab hints. Other keys are tried as an item
        /// prefab, then as a scene prefab with a piece, character or pickable override name, in
        /// that order. Anything unresolved is stored as the key itself, so later lookups never see
        /// a blank name.
        /// </summary>
        void Name(string key)
        {
            if (string.IsNullOrEmpty(key) || _names.ContainsKey(key)) return;
            string name = null;
            if (key.StartsWith("$"))
            {
                string prefab;
                _creaturePrefab.TryGetValue(key, out prefab);
                string item = _itemByToken.TryGetValue(key, out ItemDrop idi) && idi ? idi.name : null;
                name = DisplayNames.ForToken(key, Loc(key), prefab, item);
            }
            else
            {
                GameObject pi = ObjectDB.instance.GetItemPrefab(key);
                ItemDrop itemDrop = pi ? pi.GetComponent<ItemDrop>() : null;
                if (itemDrop != null) name = Loc(itemDrop.m_itemData.m_shared.m_name);
                else
                {
                    GameObject pr = ZNetScene.instance.GetPrefab(key);
                    if (pr)
                    {
                        Piece p = pr.GetComponent<Piece>();
                        Character c = pr.GetComponent<Character>();
                        Pickable pk = pr.GetComponent<Pickable>();
                        if (p != null && !string.IsNullOrEmpty(p.m_name)) name = Loc(p.m_name);
                        else if (c != null && !string.IsNullOrEmpty(c.m_name)) name = Loc(c.m_name);
                        else if (pk != null && !string.IsNullOrEmpty(pk.m_overrideName)) name = Loc(pk.m_overrideName);
                    }
                }
            }
            _names[key] = string.IsNullOrEmpty(name) ? key : name;
        }

        /// <summary>
        /// Localizes and strips rich text; an empty or failed localization returns the input
        /// unchanged, and null becomes an empty string.
        /// </summary>
        static string Loc(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            try
            {
                string r = Localization.instance != null ? Localization.instance.Localize(s) : s;
                return string.IsNullOrEmpty(r) ? s : DisplayNames.StripRichText(r);
            }
            catch { return s; }
        }

        /// <summary>
        /// Invariant format with at most three decimals: 12.5f gives "12.5", 1.23456f gives
        /// "1.235".
        /// </summary>
        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        // ---------- state (per-frame) ----------

        void BuildState(Player player)
        {
            // Builds the per-call state. Each requirement's value is read from the stats slot
            // picked by the achievement's difficulty, falling back to slot 1 when that index is
            // out of range. Slot 0 is read as well and sent in alt, keyed by requirement index,
            // only where it differs; "other" requirements never differ because they use the same
            // value.
            PlayerProfile prof = Game.instance.GetPlayerProfile();
            List<object[]> achs = new List<object[]>();
            Dictionary<string, float> kills = new Dictionary<string, float>();
            foreach (AchRef a in _achs)
            {
                int ix = (int)a.A.m_difficultyRequirement;
                PlayerProfile.PlayerStats cur = ix >= 0 && ix < prof.m_playerStats.Length ? prof.m_playerStats[ix] : prof.m_playerStats[1];
                PlayerProfile.PlayerStats run = prof.m_playerStats[0];
                float[] vals = new float[a.Reqs.Count];
                Dictionary<int, float> alt = new Dictionary<int, float>();
                for (int i = 0; i < a.Reqs.Count; i++)
                {
                    Req r = a.Reqs[i];
                    float v = Value(cur, r);
                    float rv = r.Kind == "other" ? v : Value(run, r);
                    vals[i] = v;
                    // For stat requirements listed in RunningStat, the mapped counter from the
                    // current slot is also sent under the requirement's key.
                    if (r.Kind == "stat" && RunningStat.TryGetValue(r.Stat, out PlayerStatType rt)) kills[r.Key] = cur.m_stats.TryGetValue(rt, out float k) ? k : 0;
                    if (rv != v) alt[i] = rv;
                }
                achs.Add(Rows.Achievement(a.A.m_unlocked, vals, alt));
            }

            // Inventory totals per token, summing stacks across slots.
            Dictionary<string, int> inv = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
            {
                string k = it?.m_shared?.m_name;
                if (k != null) { int n; inv.TryGetValue(k, out n); inv[k] = n + it.m_stack; }
            }

            // Nearby chests hold materials just as usable as ones on us.
            Dictionary<string, float> chestDist = new Dictionary<string, float>();
            Vector3 wp = player.transform.position;
            foreach (KeyValuePair<string, List<Container>> e in _chestsByTok)
            {
                float near = float.MaxValue;
                // Destroyed containers are skipped; the nearest distance is rounded to 0.1 m, so
                // 12.34 gives round(123.4) = 123 and then 12.3.
                foreach (Container c in e.Value) if (c) near = Mathf.Min(near, Vector3.Distance(wp, c.transform.position));
                if (near < float.MaxValue) chestDist[e.Key] = Mathf.Round(near * 10) / 10f;
            }

            // The Safe wrappers give "?" or neutral flags if a game call throws. The size sent in
            // Perf is the previous state's length, since the new string does not exist yet.
            _stateJson = Json.Write(new State(true, _catalogVersion, DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                prof.GetName(), ZNet.instance != null ? ZNet.instance.GetWorldName() : "",
                Safe(() => Achievements.GetCurrentAchievementDifficulty().ToString(), "?"),
                new CheatInfo(Safe(() => Achievements.CanGetAchievements(false), true), prof.m_usedCheats,
                              Safe(() => player.GetInventory().AnyCheatedItem(), false), Game.isModded),
                achs, kills, inv, Stations(player), _avail, chestDist, _known,
                new Perf((float)_lastTickMs, (float)_maxTickMs, (float)_catalogMs, (float)_availMs, _stateJson.Length)));
        }

        // The kind of stat counters are written under, when it's the same as the one an achievement checks.
        static readonly Dictionary<PlayerStatType, PlayerStatType> RunningStat = new Dictionary<PlayerStatType, PlayerStatType> { { PlayerStatType.Trophies, PlayerStatType.KilledTrophies } };

        /// <summary>
        /// Reads one requirement's progress from a stats slot; missing dictionaries or keys count
        /// as 0.
        /// </summary>
        static float Value(PlayerProfile.PlayerStats ps, Req r)
        {
            switch (r.Kind)
            {
                case "stat": float v; return ps.m_stats.TryGetValue(r.Stat, out v) ? v : 0;
                case "world": return Get(ps.m_knownWorlds, r.Key);
                case "worldkey": return Get(ps.m_knownWorldKeys, r.Key);
                case "command": return Get(ps.m_knownCommands, r.Key);
                // The modifier picks an enemy-stats table; an out-of-range modifier counts as 0.
                case "kill": return r.Mod >= 0 && r.Mod < ps.m_enemyStats.Length ? Get(ps.m_enemyStats[r.Mod], r.Key) : 0;
                case "pickup": return Get(ps.m_itemPickupStats, r.Key);
                case "craft": return Get(ps.m_itemCraftStats, r.Key);
                case "pickable": return Get(ps.m_pickableStats, r.Key);
                case "food": return Get(ps.m_foodEatenStats, r.Key);
                case "piece": return Get(ps.m_piecesPlacedStats, r.Key);
                // 1 once the other achievement is unlocked, else 0, whichever slot is passed in.
                case "other": return r.Other != null && r.Other.m_unlocked ? 1 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// 0 for a null dictionary, null key or missing key.
        /// </summary>
        static float Get(Dictionary<string, float> d, string key)
        {
            float v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : 0;
        }

        // Stations change rarely; rescanning every loaded ZNetView every half second wasn't free.
        List<UnityEngine.Component> StationObjects()
        {
            // Returns the cached list for five seconds between scans; Stations still filters it by
            // distance on every call.
            if (Time.unscaledTime < _nextStationScan) return _stationCache;
            _nextStationScan = Time.unscaledTime + 5;
            // Prefab hashes are computed once per catalog, using the same stable hash the ZDOs
            // store.
            if (_stationPrefabs == null)
            {
                _stationPrefabs = new HashSet<int>();
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                    if (p && (p.GetComponent<CookingStation>() || p.GetComponent<CraftingStation>() || p.GetComponent<Fermenter>()))
                        _stationPrefabs.Add(p.name.GetStableHashCode());
            }
            List<UnityEngine.Component> found = new List<UnityEngine.Component>();
            // If the field lookup failed, the map is null and the cache becomes empty.
            Dictionary<ZDO, ZNetView> live = InstancesField?.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
            if (live != null)
                foreach (KeyValuePair<ZDO, ZNetView> kv in live)
                {
                    // ZDOs are first filtered by prefab hash, so only station objects are asked
                    // for components; destroyed views are skipped.
                    if (kv.Key == null || !_stationPrefabs.Contains(kv.Key.GetPrefab()) || !kv.Value) continue;
                    // One component per view, in priority order: cooking station, crafting
                    // station, fermenter.
                    UnityEngine.Component c = kv.Value.GetComponent<CookingStation>();
                    if (!c) c = kv.Value.GetComponent<CraftingStation>();
                    if (!c) c = kv.Value.GetComponent<Fermenter>();
                    if (c) found.Add(c);
                }
            _stationCache = found;
            return found;
        }

        /// <summary>
        /// Lists stations within 30 m of the player with distance, kind, level, owner label and,
        /// for cooking stations, slot contents. Owner names come from the player list plus the host
        /// peer; if that lookup throws, the names stay empty and only labels without names are
        /// produced.
        /// </summary>
        List<StationInfo> Stations(Player player)
        {
            List<StationInfo> list = new List<StationInfo>();
            Vector3 p = player.transform.position;
            long me = ZDOMan.GetSessionID();
            Dictionary<long, string> names = new Dictionary<long, string>();
            try
            {
                List<KeyValuePair<long, string>> players = new List<KeyValuePair<long, string>>();
                // Only players with a character are listed, keyed by their character's user id.
                foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                    if (pi.m_characterID != ZDOID.None) players.Add(new KeyValuePair<long, string>((long)pi.m_characterID.UserID, pi.m_name));
                ZNetPeer host = ZNet.instance.GetServerPeer();
                names = StationOwners.Names(players, host != null ? (long?)host.m_uid : null);
                _ownerLookupError = null;
            }
            catch (Exception e) { if (e.Message != _ownerLookupError) _log.LogWarning("Station owner lookup: " + e.Message); _ownerLookupError = e.Message; }
            HashSet<int> seen = new HashSet<int>();
            foreach (UnityEngine.Component c0 in StationObjects())
            {
                if (!c0) continue;
                // Squared distance against 900, which is 30 m squared, avoiding a square root per
                // station.
                if ((c0.transform.position - p).sqrMagnitude > 900f) continue;   // 30 m
                CookingStation c = c0 as CookingStation;
                CraftingStation ct = c0 as CraftingStation;
                Fermenter fm = c0 as Fermenter;
                // A crafting station on an object that also cooks is skipped, so such an object is
                // listed only once, as a cook station.
                if (ct != null && ct.GetComponent<CookingStation>() != null) continue;
                // Deduplicated by GameObject, so an object reached through two components appears
                // once.
                if (!seen.Add(c0.gameObject.GetInstanceID())) continue;
                ZNetView v = c0.GetComponentInParent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                ZDO zdo = v.GetZDO();
                List<object[]> slots = null;
                if (c != null && c.m_slots != null)
                {
                    slots = new List<object[]>();
                    // Slot contents come from the ZDO keys "slot" and "slotstatus" plus the index;
                    // empty slots are skipped, so row positions need not match slot numbers. The
                    // name is the item's localized name, or the raw stored string if no prefab
                    // matches.
                    for (int s = 0; s < c.m_slots.Length; s++)
                    {
                        string t = zdo.GetString("slot" + s, "");
                        if (string.IsNullOrEmpty(t)) continue;
                        GameObject pr = ObjectDB.instance.GetItemPrefab(t);
                        ItemDrop id = pr ? pr.GetComponent<ItemDrop>() : null;
                        slots.Add(Rows.Slot(t, zdo.GetInt("slotstatus" + s, 0),
                            id != null ? Loc(id.m_itemData.m_shared.m_name) : t));
                    }
                }
                long owner = zdo.GetOwner();
                list.Add(new StationInfo(
                    c != null ? "cook" : ct != null ? "craft" : "ferment",
                    Loc(PieceTok(c0.gameObject) ?? (ct != null ? ct.m_name : (c != null ? c.m_name : (fm != null ? fm.m_name : c0.name)))),
                    Utils.GetPrefabName(c0.gameObject),
                    Mathf.Round(Vector3.Distance(p, c0.transform.position) * 10) / 10f,
                    v.IsOwner(),
                    StationOwners.Label(owner, me, names),
                    ct != null ? (int?)ct.GetLevel(true) : null,
                    slots));
            }
            return list;
        }

        // ---------- availability ----------

        static IList VpChests()
        {
            // Searches loaded assemblies once per process for the type by name and stops at the
            // first match; later calls only read the static field. Returns null when the type or
            // field is absent or the value is not an IList.
            if (!_vpLooked)
            {
                _vpLooked = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm.GetType("ValheimPlus.GameClasses.Inventory_NearbyChests_Cache", false);
                    if (t != null)
                    {
                        _vpChestsField = t.GetField("chests", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        break;
                    }
                }
            }
            return _vpChestsField?.GetValue(null) as IList;
        }

        /// <summary>
        /// Calls HaveRequirementItems once before the chest list is read; the result is discarded,
        /// so only the call's side effects matter. It uses the first recipe whose first material
        /// has the same upgrader flag as the current station, and returns after that one call even
        /// if it throws.
        /// </summary>
        static void PrimeVpChests(Player player, CraftingStation station)
        {
            VpChests();
            if (HaveRequirementItems == null || _vpChestsField == null) return;
            bool upgrade = station != null && station.m_upgrader;
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                Piece.Requirement first = r?.m_resources != null && r.m_resources.Length > 0 ? r.m_resources[0] : null;
                if (first?.m_resItem == null || first.m_upgraderResource != upgrade) continue;
                try { HaveRequirementItems.Invoke(player, new object[] { r, false, 1, 1 }); }
                catch (TargetInvocationException) { }
                return;
            }
        }

        /// <summary>
        /// Runs at most once every AvailEvery seconds. It gathers the craft, food and piece
        /// requirements still short on locked achievements, refreshes known-recipe data, and, only
        /// at a station or with a build tool equipped, counts materials in inventory and listed
        /// chests to rate each wanted item and piece. A few recipes per pass are also checked
        /// against the game's own answer.
        /// </summary>
        void UpdateAvailability(Player player, PlayerProfile prof)
        {
            if (Time.unscaledTime < _nextAvail) return;
            _nextAvail = Time.unscaledTime + AvailEvery;
            CraftingStation station = player.GetCurrentCraftingStation();
            ItemDrop.ItemData tool = null;
            // The first equipped item with a piece table counts as the build tool.
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                if (it != null && it.m_equipped && it.m_shared?.m_buildPieces != null) { tool = it; break; }
            bool building = tool != null;
            Stopwatch sw = Stopwatch.StartNew();

            HashSet<string> itemToks = new HashSet<string>(), pieceToks = new HashSet<string>();
            // Only locked achievements and requirements still below their target add tokens; piece
            // requirements use their key directly, items go through ItemTokenFor.
            foreach (AchRef a in _achs)
            {
                if (a.A.m_unlocked) continue;
                int ix = (int)a.A.m_difficultyRequirement;
                PlayerProfile.PlayerStats cur = ix >= 0 && ix < prof.m_playerStats.Length ? prof.m_playerStats[ix] : prof.m_playerStats[1];
                foreach (Req r in a.Reqs)
                {
                    if (r.Kind != "craft" && r.Kind != "food" && r.Kind != "piece") continue;
                    if (Value(cur, r) >= r.Need) continue;
                    if (r.Kind == "piece") pieceToks.Add(r.Key);
                    else { string t = ItemTokenFor(r); if (t != null) itemToks.Add(t); }
                }
            }
            // Runs before the early return, so known-recipe data stays current away from stations
            // too.
            UpdateKnown(player, itemToks, pieceToks);
            // Without a station or tool, _avail and the chest map keep their previous values.
            if (station == null && !building) return;

            // Material counts are tracked per token with quality and world level, which CanCraft
            // and CanBuild consult.
            MaterialCounts counts = new MaterialCounts(Game.m_worldLevel);
            void Count(ItemDrop.ItemData d) { counts.Add(d.m_shared.m_name, d.m_quality, d.m_stack, d.m_worldLevel); }
            bool MatsOk(Recipe rec, CraftingStation st) { return counts.CanCraft(MatsOf(rec.m_resources), rec.m_requireOnlyOneIngredient, Upgrader(st)); }

            Dictionary<string, int> inChests = new Dictionary<string, int>();
            Dictionary<string, List<Container>> chestsByTok = new Dictionary<string, List<Container>>();
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                if (it?.m_shared?.m_name != null) Count(it);

            // Priming happens before the chest list is read.
            PrimeVpChests(player, station);
            IList chests = VpChests();
            if (chests != null)
                foreach (object o in chests)
                {
                    Container c = o as Container;
                    if (!c) continue;
                    Inventory ci = c.GetInventory();
                    if (ci == null) continue;
                    foreach (ItemDrop.ItemData it in ci.GetAllItems())
                    {
                        string k = it?.m_shared?.m_name;
                        if (k == null) continue;
                        int n; inChests.TryGetValue(k, out n); inChests[k] = n + it.m_stack;
                        Count(it);
                        List<Container> l; if (!chestsByTok.TryGetValue(k, out l)) chestsByTok[k] = l = new List<Container>();
                        // A container is added once per token, since all of one container's items
                        // are walked before the next container.
                        if (l.Count == 0 || l[l.Count - 1] != c) l.Add(c);
                    }
                }
            // Replaced as a whole, so BuildState never sees a half-filled map.
            _chestsByTok = chestsByTok;

            List<KeyValuePair<Recipe, bool>> toVerify = new List<KeyValuePair<Recipe, bool>>();
            Dictionary<string, object[]> items = new Dictionary<string, object[]>();
            // Every enabled, craftable recipe whose output is wanted; with several recipes for one
            // item the last one decides its row, but all are queued for verification.
            foreach (Recipe rc in ObjectDB.instance.m_recipes)
            {
                string k = rc?.m_item?.m_itemData?.m_shared?.m_name;
                if (k == null || !rc.m_enabled || rc.m_noCraftOnlyUpgrade || !itemToks.Contains(k)) continue;
                bool mats = MatsOk(rc, rc.m_craftingStation);
                bool stationOk = Materials.StationOk(rc.m_craftingStation != null ? rc.m_craftingStation.m_name : null, rc.m_minStationLevel,
                    station != null ? station.m_name : null, station != null ? station.GetLevel(true) : 0);
                bool known = player.IsRecipeKnown(k);
                // An item is ready only when known, materials suffice and the station check
                // passes; each part is sent too.
                items[k] = Rows.AvailItem(known && mats && stationOk, mats, known, UndiscoveredMaterials(player, rc, known), KnownStationLevel(player, rc));
                toVerify.Add(new KeyValuePair<Recipe, bool>(rc, mats));
            }

            // Spot-check our own material count against the game's.
            if (HaveRequirementItems != null && toVerify.Count > 0)
                for (int i = 0; i < VerifyPerCycle; i++)
                {
                    // The cursor wraps over the queue; with 6 recipes and cursor 4 the pass checks
                    // indices 4, 5, 0, 1 and leaves the cursor at 8. A failed invocation is
                    // skipped uncounted but still uses up a cursor step.
                    KeyValuePair<Recipe, bool> v = toVerify[_verifyCursor++ % toVerify.Count];
                    bool game;
                    try { game = (bool)HaveRequirementItems.Invoke(player, new object[] { v.Key, false, 1, 1 }); }
                    catch { continue; }
                    _verified++;
                    bool ours = MatsOk(v.Key, station);
                    // Only the most recent mismatch is kept, with the game's answer.
                    if (game != ours)
                    {
                        _mismatches++;
                        _lastMismatch = Loc(v.Key.m_item.m_itemData.m_shared.m_name) + " (game says " + (game ? "yes" : "no") + ")";
                    }
                }

            // Pieces not found in any tool table are left out.
            Dictionary<string, object[]> pieces = new Dictionary<string, object[]>();
            foreach (string tok in pieceToks)
            {
                Piece p = FindPiece(tok);
                if (p == null) continue;
                // A piece with no required station counts as near; otherwise a matching build
                // station must be in range of the player.
                bool near = p.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, player.transform.position) != null;
                bool mats = counts.CanBuild(MatsOf(p.m_resources));
                bool known = player.IsRecipeKnown(p.m_name);
                pieces[tok] = Rows.AvailPiece(known && mats && near, near, mats, known, UndiscoveredMaterials(player, p, known));
            }

            // A chest count of -1 means the chest list could not be read at all, as distinct from
            // 0 chests.
            _avail = new AvailabilityInfo(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                station != null ? Loc(station.m_name) : null, station != null ? station.m_name : null, station != null ? station.GetLevel(true) : 0,
                building ? Loc(tool.m_shared.m_name) : null, items, pieces, chests != null ? chests.Count : -1, inChests,
                new VerifyInfo(_verified, _mismatches, _lastMismatch), (float)sw.Elapsed.TotalMilliseconds);
            _availMs = sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Material list for the counting code, with each item's max quality; null entries are
        /// skipped.
        /// </summary>
        static List<Mat> MatsOf(Piece.Requirement[] res)
        {
            List<Mat> mats = new List<Mat>();
            if (res == null) return mats;
            foreach (Piece.Requirement rr in res)
            {
                if (rr?.m_resItem == null) continue;
                ItemDrop.ItemData.SharedData s = rr.m_resItem.m_itemData.m_shared;
                mats.Add(new Mat(s.m_name, rr.m_amount, rr.m_upgraderResource, s.m_maxQuality));
            }
            return mats;
        }

        /// <summary>
        /// Null when there is no station, which callers pass through to the material rules.
        /// </summary>
        static bool? Upgrader(CraftingStation st) { return st != null ? st.m_upgrader : (bool?)null; }

        /// <summary>
        /// Only the first recipe per wanted token is used here, unlike UpdateAvailability, where
        /// the last one decides.
        /// </summary>
        void UpdateKnown(Player player, HashSet<string> itemToks, HashSet<string> pieceToks)
        {
            Dictionary<string, object[]> items = new Dictionary<string, object[]>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                string k = r?.m_item?.m_itemData?.m_shared?.m_name;
                if (k == null || !r.m_enabled || r.m_noCraftOnlyUpgrade || !itemToks.Contains(k) || items.ContainsKey(k)) continue;
                bool known = player.IsRecipeKnown(k);
                items[k] = Rows.KnownItem(known, UndiscoveredMaterials(player, r, known), KnownStationLevel(player, r));
            }
            Dictionary<string, object[]> pieces = new Dictionary<string, object[]>();
            foreach (string tok in pieceToks)
            {
                Piece p = FindPiece(tok);
                if (p == null) continue;
                bool known = player.IsRecipeKnown(p.m_name);
                pieces[tok] = Rows.KnownPiece(known, UndiscoveredMaterials(player, p, known));
            }
            _known = new KnownRecipes(items, pieces);
        }

        /// <summary>
        /// Empty for known recipes; otherwise materials Materials.Needed says this recipe uses that
        /// the player has not discovered.
        /// </summary>
        static List<string> UndiscoveredMaterials(Player player, Recipe r, bool known)
        {
            List<string> missing = new List<string>();
            if (known) return missing;
            foreach (Mat m in MatsOf(r.m_resources))
                if (Materials.Needed(m, Upgrader(r.m_craftingStation)) && !player.IsKnownMaterial(m.Token)) missing.Add(m.Token);
            return missing;
        }

        /// <summary>
        /// Pieces count every material with a positive amount, with no upgrader distinction.
        /// </summary>
        static List<string> UndiscoveredMaterials(Player player, Piece p, bool known)
        {
            List<string> missing = new List<string>();
            if (known) return missing;
            foreach (Mat m in MatsOf(p.m_resources))
                if (m.Amount > 0 && !player.IsKnownMaterial(m.Token)) missing.Add(m.Token);
            return missing;
        }

        /// <summary>
        /// 99 when the recipe needs no station.
        /// </summary>
        static int KnownStationLevel(Player player, Recipe r)
        {
            if (r.m_craftingStation == null) return 99;
            return KnownStationLevel(player, r.m_craftingStation.m_name);
        }

        /// <summary>
        /// 0 when the field is missing or the station is not known yet.
        /// </summary>
        static int KnownStationLevel(Player player, string station)
        {
            IDictionary<string, int> known = KnownStationsField?.GetValue(player) as IDictionary<string, int>;
            int level;
            return known != null && known.TryGetValue(station, out level) ? level : 0;
        }

        /// <summary>
        /// The name-to-piece map is built on first use after each catalog build, from every tool's
        /// piece table, first piece per name.
        /// </summary>
        Piece FindPiece(string tok)
        {
            if (_pieceByTok == null)
            {
                _pieceByTok = new Dictionary<string, Piece>();
                foreach (ItemDrop i in _itemByToken.Values)
                {
                    PieceTable tbl = i.m_itemData.m_shared.m_buildPieces;
                    if (tbl == null) continue;
                    foreach (GameObject po in tbl.m_pieces)
                    {
                        Piece p = po ? po.GetComponent<Piece>() : null;
                        if (p != null && !string.IsNullOrEmpty(p.m_name) && !_pieceByTok.ContainsKey(p.m_name)) _pieceByTok[p.m_name] = p;
                    }
                }
            }
            Piece found;
            return _pieceByTok.TryGetValue(tok, out found) ? found : null;
        }

        // ---------- mod-added requirements ----------

        ModScan ScanMods()
        {
            // Collects plugin assemblies, then walks the values of their static fields through
            // ObjectWalk, which reports each object to ModScan.Enter. PluginAsms must be filled
            // before any walk, since the walker was given that same set. Static fields are
            // collected only on the first scan; later catalog builds reuse the list and only
            // re-read the values.
            ModScan scan = new ModScan();
            List<KeyValuePair<Assembly, string>> mods = new List<KeyValuePair<Assembly, string>>();
            Assembly self = typeof(TrackerModule).Assembly;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                Assembly asm = info != null && info.Instance ? info.Instance.GetType().Assembly : null;
                // Every plugin assembly goes into PluginAsms, including this one and the host's;
                // only others are scanned, each assembly once.
                if (asm != null && scan.PluginAsms.Add(asm) && info.Metadata.GUID != HostPlugin.Guid && asm != self)
                    mods.Add(new KeyValuePair<Assembly, string>(asm, info.Metadata.Name));
            }
            if (_staticFields == null)
            {
                _staticFields = new List<KeyValuePair<FieldInfo, string>>();
                foreach (KeyValuePair<Assembly, string> m in mods)
                {
                    Type[] types;
                    // A partial load still scans the types that did load; the null entries are
                    // skipped below.
                    try { types = m.Key.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    catch { continue; }
                    foreach (Type t in types)
                    {
                        // Open generic types are skipped because their static fields cannot be
                        // read.
                        if (t == null || t.IsGenericTypeDefinition) continue;
                        FieldInfo[] fields;
                        try { fields = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                        catch { continue; }
                        foreach (FieldInfo f in fields)
                            if (!f.IsLiteral && ObjectWalk.Worth(f.FieldType)) _staticFields.Add(new KeyValuePair<FieldInfo, string>(f, m.Value));
                    }
                }
            }
            foreach (KeyValuePair<FieldInfo, string> sf in _staticFields)
            {
                object value;
                try { value = sf.Key.GetValue(null); }
                catch { continue; }
                // Each root starts at depth 0, tagged with the plugin's name and no source.
                scan.Walk.Walk(value, sf.Value, null, 0);
            }
            return scan;
        }

        /// <summary>
        /// Picks the plugin credited with an object. It is marked runtime when the GameObject or
        /// component has a negative instance id, the bundle is the first recorded bundle whose
        /// Contains reports the object's name, and ModNames.Pick weighs these against the strong
        /// and weak claims.
        /// </summary>
        static string ModOf(ModScan s, GameObject go, UnityEngine.Component c)
        {
            if (!go) return null;
            int id = go.GetInstanceID();
            bool runtime = id < 0 || c != null && c.GetInstanceID() < 0;
            string bundle = null;
            foreach (KeyValuePair<AssetBundle, string> b in s.Bundles)
            {
                bool has;
                try { has = b.Key && b.Key.Contains(go.name); }
                catch { has = false; }
                if (has) { bundle = b.Value; break; }
            }
            string strong, weak;
            s.Strong.TryGetValue(id, out strong);
            s.Weak.TryGetValue(id, out weak);
            return ModNames.Pick(runtime, strong, bundle, weak);
        }

        /// <summary>
        /// Maps requirement keys to the plugin that added their object. Pieces, items, creatures
        /// and pickables are looked up and passed to ModOf; keys with no credited plugin are left
        /// out. A failing scan logs a warning and returns an empty map.
        /// </summary>
        Dictionary<string, string> ModdedRequirements()
        {
            Dictionary<string, string> found = new Dictionary<string, string>();
            Stopwatch sw = Stopwatch.StartNew();
            bool firstScan = _staticFields == null;
            ModScan scan;
            try { scan = ScanMods(); }
            catch (Exception e) { _log.LogWarning("Mod scan: " + e.Message); return found; }

            // Unlike FindPiece, every piece sharing a name is kept, so any of them can be
            // credited.
            Dictionary<string, List<Piece>> piecesByTok = new Dictionary<string, List<Piece>>();
            foreach (ItemDrop i in _itemByToken.Values)
            {
                PieceTable tbl = i.m_itemData.m_shared.m_buildPieces;
                if (tbl == null) continue;
                foreach (GameObject po in tbl.m_pieces)
                {
                    Piece p = po ? po.GetComponent<Piece>() : null;
                    if (p == null || string.IsNullOrEmpty(p.m_name)) continue;
                    List<Piece> l; if (!piecesByTok.TryGetValue(p.m_name, out l)) piecesByTok[p.m_name] = l = new List<Piece>();
                    l.Add(p);
                }
            }

            foreach (AchRef a in _achs)
                foreach (Req r in a.Reqs)
                {
                    // The first credited plugin for a key wins; keys with no credit are tried
                    // again for later requirements.
                    if (string.IsNullOrEmpty(r.Key) || found.ContainsKey(r.Key)) continue;
                    string mod = null;
                    try
                    {
                        switch (r.Kind)
                        {
                            case "piece":
                                List<Piece> candidates;
                                if (piecesByTok.TryGetValue(r.Key, out candidates))
                                    foreach (Piece pc in candidates)
                                        if ((mod = ModOf(scan, pc.gameObject, pc)) != null) break;
                                break;
                            case "craft": case "food": case "pickup":
                                ItemDrop item;
                                // Falls back to the raw key when no item token can be derived.
                                if (_itemByToken.TryGetValue(ItemTokenFor(r) ?? r.Key, out item)) mod = ModOf(scan, item.gameObject, item);
                                break;
                            case "kill":
                                string prefab;
                                if (_creaturePrefab.TryGetValue(r.Key, out prefab))
                                {
                                    GameObject cg = ZNetScene.instance.GetPrefab(prefab);
                                    if (cg) mod = ModOf(scan, cg, cg.GetComponent<Character>());
                                }
                                break;
                            case "pickable":
                                GameObject pg = ZNetScene.instance.GetPrefab(r.Key);
                                if (pg) mod = ModOf(scan, pg, pg.GetComponent<Pickable>());
                                break;
                        }
                    }
                    catch { mod = null; }
                    if (mod != null) found[r.Key] = mod;
                }

            // Summary for the log: credited keys per plugin.
            Dictionary<string, int> perMod = new Dictionary<string, int>();
            foreach (string m in found.Values) { int n; perMod[m] = (perMod.TryGetValue(m, out n) ? n : 0) + 1; }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in perMod) parts.Add(kv.Key + " " + kv.Value);
            _log.LogInfo(string.Format("Mod-added requirements: {0} ({1}); scanned {2} objects, ", found.Count, string.Join(", ", parts), scan.Walk.Visits)
                + string.Format("{0} bundles in {1} ms", scan.Bundles.Count, sw.ElapsedMilliseconds)
                + (firstScan ? " (first scan)" : ""));
            return found;
        }

        /// <summary>
        /// Visitor for ObjectWalk recording which plugin holds which GameObjects and asset bundles.
        /// </summary>
        sealed class ModScan : IWalkVisitor
        {
            public readonly ObjectWalk Walk;
            public readonly Dictionary<int, string> Strong = new Dictionary<int, string>();
            public readonly Dictionary<int, string> Weak = new Dictionary<int, string>();
            public readonly List<KeyValuePair<AssetBundle, string>> Bundles = new List<KeyValuePair<AssetBundle, string>>();
            public readonly HashSet<Assembly> PluginAsms = new HashSet<Assembly>();

            /// <summary>
            /// The walker shares the PluginAsms set that ScanMods fills.
            /// </summary>
            public ModScan() { Walk = new ObjectWalk(this, PluginAsms, 5, 300000, 20000); }

            /// <summary>
            /// Non-Unity values are walked further; destroyed Unity objects stop the walk.
            /// GameObjects are claimed and not entered, bundles are recorded on first visit, and
            /// components claim their GameObject and are entered only if their type belongs to a
            /// plugin.
            /// </summary>
            public bool Enter(object v, string plugin, string source)
            {
                if (!(v is UnityEngine.Object uo)) return true;
                if (!uo) return false;
                if (v is GameObject go) { Claim(go, plugin, source); return false; }
                if (v is AssetBundle bundle)
                {
                    if (Walk.FirstVisit(v)) Bundles.Add(new KeyValuePair<AssetBundle, string>(bundle, source ?? plugin));
                    return false;
                }
                if (v is UnityEngine.Component c) Claim(c.gameObject, plugin, source);
                return Walk.IsModType(v.GetType());
            }

            /// <summary>
            /// A claim with a source is strong and one without is weak; the first claim of each
            /// kind for an object is kept.
            /// </summary>
            void Claim(GameObject go, string plugin, string source)
            {
                int id = go.GetInstanceID();
                if (source != null) { if (!Strong.ContainsKey(id)) Strong[id] = source; }
                else if (!Weak.ContainsKey(id)) Weak[id] = plugin;
            }

            /// <summary>
            /// Reads a SourceMod property as a BepInPlugin and returns its name; null if the
            /// property is absent, of another type or throws.
            /// </summary>
            public string SourceOf(object o)
            {
                try
                {
                    PropertyInfo p = o.GetType().GetProperty("SourceMod", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    return (p?.GetValue(o, null) as BepInPlugin)?.Name;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Returns the fallback if the call throws.
        /// </summary>
        static T Safe<T>(System.Func<T> f, T fallback) { try { return f(); } catch { return fallback; } }
    }
}
