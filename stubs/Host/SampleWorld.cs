// The stand-in game's sample world: a small world built in code with the game's stand-in types,
// with every part the tracker reads, as the game has it once a character stands in a world.
using System.Collections.Generic;
using UnityEngine;
using ValheimPlus.GameClasses;
using Biome = Heightmap.Biome;

namespace Host
{
    /// <summary>
    /// Builds the sample world once, returning at once if Game.instance is already set, and it must
    /// run before the plug-ins, since they read ObjectDB.instance and Localization.instance. It
    /// fills translations, item prefabs in ObjectDB, piece and creature prefabs in a list that
    /// becomes ZNetScene.m_prefabs, recipes, spawns, vegetation and a raid. Objects are placed only
    /// after ZNetScene.instance exists, because ZNetView.Awake gives a ZDO only then. The first
    /// bench goes to the server, the fermenter to the second player, and the cooking pot and the
    /// far bench stay with this client. It then sets up the player, the network players, the
    /// achievements and the profile's stats.
    /// </summary>
    public static class SampleWorld
    {
        /// <summary>The second player's user id; the server's is 1.</summary>
        const long OtherPlayer = 4242;

        static readonly List<GameObject> Prefabs = new List<GameObject>();

        public static void Load()
        {
            if (Game.instance != null) return;
            ObjectDB.instance = new ObjectDB();
            Localization.instance = new Localization();
            foreach (string[] w in new[]
            {
                new[] { "item_wood", "Wood" }, new[] { "item_stone", "Stone" }, new[] { "item_resin", "Resin" },
                new[] { "item_leatherscraps", "Leather scraps" }, new[] { "item_meat_raw", "Raw meat" },
                new[] { "item_meat_cooked", "Cooked meat" }, new[] { "item_raspberries", "Raspberries" },
                new[] { "item_copperore", "Copper ore" }, new[] { "item_copper", "Copper" }, new[] { "item_honey", "Honey" },
                new[] { "item_meadbase", "Mead base: healing" }, new[] { "item_mead", "Healing mead" },
                new[] { "item_club", "Club" }, new[] { "item_hammer", "Hammer" }, new[] { "item_torch", "Torch" },
                new[] { "item_chest_leather", "Leather tunic" }, new[] { "item_fish1", "Perch" },
                new[] { "enemy_boar", "Boar" }, new[] { "enemy_eikthyr", "Eikthyr" }, new[] { "animal_fish1", "Perch" },
                new[] { "piece_workbench", "Workbench" }, new[] { "piece_cookingstation", "<b>Cooking</b> station" },
                new[] { "piece_fermenter", "Fermenter" }, new[] { "piece_smelter", "Smelter" },
                new[] { "ach_lumberjack", "Lumberjack" }, new[] { "ach_lumberjack_desc", "Chop down beech trees" },
                new[] { "ach_hunter", "Hunter" }, new[] { "ach_hunter_desc", "Collect trophies and hunt boars" },
                new[] { "ach_explorer", "Explorer" }, new[] { "ach_explorer_desc", "Find your way in the world" },
                new[] { "ach_gatherer", "Gatherer" }, new[] { "ach_gatherer_desc", "Pick up what grows" },
                new[] { "ach_crafter", "Crafter" }, new[] { "ach_crafter_desc", "Craft tools, weapons and armour" },
                new[] { "ach_cook", "Cook" }, new[] { "ach_cook_desc", "Eat what you cooked and brewed" },
                new[] { "ach_builder", "Builder" }, new[] { "ach_builder_desc", "Build a workbench and a cooking station" },
                new[] { "ach_slayer", "Slayer" }, new[] { "ach_slayer_desc", "Defeat the first boss and a spirit" },
                new[] { "ach_viking", "Viking" }, new[] { "ach_viking_desc", "Earn Lumberjack and Crafter" },
            })
                Localization.instance.m_translations[w[0]] = w[1];

            // Prefabs, built before the scene exists, as the game loads them from its assets.
            GameObject wood = Item("Wood", "$item_wood"), stone = Item("Stone", "$item_stone"), resin = Item("Resin", "$item_resin");
            GameObject leather = Item("LeatherScraps", "$item_leatherscraps"), rawMeat = Item("RawMeat", "$item_meat_raw");
            GameObject cooked = Item("CookedMeat", "$item_meat_cooked", s => { s.m_food = 30; s.m_foodStamina = 10; });
            GameObject berries = Item("Raspberry", "$item_raspberries", s => { s.m_food = 7; s.m_foodStamina = 20; });
            GameObject ore = Item("CopperOre", "$item_copperore"), copper = Item("Copper", "$item_copper"), honey = Item("Honey", "$item_honey");
            GameObject mead = Item("MeadHealth", "$item_mead", s => { s.m_itemType = ItemDrop.ItemData.ItemType.Consumable; s.m_consumeStatusEffect = new StatusEffect(); s.m_foodEitr = 5; });
            GameObject meadBase = Item("MeadBaseHealth", "$item_meadbase", s => s.m_appendToolTip = mead.GetComponent<ItemDrop>());
            GameObject bait = Item("FishingBait", "$item_fishingbait");
            GameObject club = Item("Club", "$item_club", s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; s.m_skillType = Skills.SkillType.Clubs; s.m_maxQuality = 4;
                s.m_damages.m_blunt = 12; s.m_attack.m_attackAnimation = "swing_axe"; s.m_blockPower = 6; s.m_maxDurability = 100; s.m_durabilityPerLevel = 50;
            });
            GameObject torch = Item("Torch", "$item_torch", s => { s.m_itemType = ItemDrop.ItemData.ItemType.Tool; s.m_damages.m_fire = 4; });
            GameObject tunic = Item("ArmorLeatherChest", "$item_chest_leather", s =>
            { s.m_itemType = ItemDrop.ItemData.ItemType.Chest; s.m_armor = 8; s.m_armorPerLevel = 2; s.m_maxDurability = 400; });

            CraftingStation workbench = null;
            GameObject bench = Prefab("piece_workbench", go =>
            {
                workbench = go.AddComponent<CraftingStation>();
                workbench.m_name = "$piece_workbench";
                PieceOf(go, "$piece_workbench", Piece.PieceCategory.Crafting, null, Res(wood, 10));
            });
            GameObject cookingStation = Prefab("piece_cookingstation", go =>
            {
                CookingStation cs = go.AddComponent<CookingStation>();
                cs.m_name = "$piece_cookingstation";
                cs.m_slots = new Transform[2];
                cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop(rawMeat), m_to = Drop(cooked), m_cookTime = 25 });
                PieceOf(go, "$piece_cookingstation", Piece.PieceCategory.Crafting, workbench, Res(stone, 4), Res(wood, 2));
            });
            Prefab("fermenter", go =>
            {
                Fermenter fe = go.AddComponent<Fermenter>();
                fe.m_name = "$piece_fermenter";
                fe.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop(meadBase), m_to = Drop(mead), m_producedItems = 6 });
                PieceOf(go, "$piece_fermenter", Piece.PieceCategory.Crafting, workbench, Res(wood, 30));
            });
            Prefab("smelter", go =>
            {
                Smelter sm = go.AddComponent<Smelter>();
                sm.m_name = "$piece_smelter";
                sm.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(ore), m_to = Drop(copper) });
            });
            GameObject hammer = Item("Hammer", "$item_hammer", s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                s.m_buildPieces = new PieceTable { m_pieces = { bench, cookingStation } };
            });

            GameObject boar = Creature("Boar", "$enemy_boar", false, rawMeat, leather);
            Creature("Eikthyr", "$enemy_eikthyr", true);
            Creature("wolf_spiritcaller", "$enemy_wolf_spiritcaller", false);
            Prefab("Pickable_Raspberry", go => go.AddComponent<Pickable>().m_itemPrefab = berries);
            GameObject fish = Prefab("Fish1", go =>
            {
                Fish f = go.AddComponent<Fish>();
                f.m_name = "$animal_fish1";
                f.m_baits.Add(new Fish.BaitSetting { m_bait = Drop(berries), m_chance = 0.2f });
                f.m_baits.Add(new Fish.BaitSetting { m_bait = Drop(bait), m_chance = 0.8f });
            });
            GameObject beech = Prefab("Beech1", go => go.AddComponent<TreeBase>().m_treeStatType = PlayerStatType.TreeChopsBeech);
            GameObject zoneCtrl = new GameObject("_ZoneCtrl");
            zoneCtrl.AddComponent<SpawnSystem>().m_spawnLists.Add(new SpawnSystemList
            {
                m_spawners =
                {
                    new SpawnSystem.SpawnData { m_prefab = boar, m_biome = Biome.Meadows },
                    new SpawnSystem.SpawnData { m_prefab = boar, m_biome = Biome.BlackForest, m_requiredGlobalKey = "defeated_eikthyr" },
                    new SpawnSystem.SpawnData { m_prefab = fish, m_biome = Biome.Ocean | Biome.Meadows },
                },
            });

            Recipe(club, workbench, 1, false, Res(wood, 6), Res(resin, 2, true));
            Recipe(hammer, null, 1, false, Res(wood, 3), Res(stone, 2));
            Recipe(torch, workbench, 1, true, Res(wood, 1), Res(resin, 1));
            Recipe(tunic, workbench, 2, false, Res(leather, 6));
            Recipe(meadBase, workbench, 1, false, Res(honey, 2), Res(berries, 3));

            // The world, with the live objects placed in it.
            ZNetScene.instance = new ZNetScene { m_prefabs = Prefabs };
            ZoneSystem.instance = new ZoneSystem { m_zoneCtrlPrefab = zoneCtrl };
            ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = beech, m_biome = Biome.Meadows | Biome.BlackForest });
            RandEventSystem.instance = new RandEventSystem();
            RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army_boars", m_biome = Biome.Meadows | Biome.Plains, m_spawn = { new SpawnSystem.SpawnData { m_prefab = boar } } });

            GameObject liveBench = Place(bench, 5, 0);
            liveBench.GetComponent<CraftingStation>().m_level = 2;
            liveBench.GetComponent<ZNetView>().GetZDO().SetOwner(1);
            ZDO pot = Place(cookingStation, 3, 4).GetComponent<ZNetView>().GetZDO();
            pot.Set("slot0", "RawMeat");
            pot.Set("slot1", "CookedMeat");
            pot.Set("slotstatus1", 1);
            Place(Prefabs.Find(p => p.name == "fermenter"), 0, 8).GetComponent<ZNetView>().GetZDO().SetOwner(OtherPlayer);
            Place(bench, 200, 0);

            Container chest = new GameObject("piece_chest_wood").AddComponent<Container>();
            chest.transform.position = new Vector3(2, 0, 2);
            chest.GetInventory().GetAllItems().AddRange(new[] { Stack(leather, 4), Stack(wood, 10) });
            Inventory_NearbyChests_Cache.chests.Add(chest);

            Player player = new GameObject("Player").AddComponent<Player>();
            player.m_name = "Astrid";
            ItemDrop.ItemData heldHammer = Stack(hammer, 1);
            heldHammer.m_equipped = true;
            player.GetInventory().GetAllItems().AddRange(new[]
            {
                Stack(wood, 20), Stack(stone, 5), Stack(resin, 1), Stack(rawMeat, 3), Stack(club, 1, 2), Stack(leather, 1),
                Stack(leather, 1, 1, -1), heldHammer,
            });
            player.m_knownRecipes.UnionWith(new[] { "$item_club", "$item_hammer", "$item_torch", "$piece_workbench", "$piece_cookingstation" });
            player.m_knownMaterial.UnionWith(new[] { "$item_wood", "$item_stone", "$item_resin", "$item_meat_raw", "$item_raspberries" });
            player.m_currentStation = liveBench.GetComponent<CraftingStation>();
            player.AddKnownStation(player.m_currentStation);
            Player.m_localPlayer = player;

            ZNet.instance = new ZNet { m_worldName = "Midgard", m_serverPeer = new ZNetPeer { m_uid = 1 } };
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Astrid", m_characterID = new ZDOID(ZDOMan.GetSessionID()) });
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Bjorn", m_characterID = new ZDOID(OtherPlayer) });

            Achievements.m_instance = new Achievements();
            Achievement lumberjack = Goal("lumberjack", AchievementDifficulty.Normal, a =>
            {
                a.m_statTrigger.Add(new Achievement.PlayerStatRequirement { m_stat = PlayerStatType.TreeChopsBeech, m_amountAboveEquals = 10 });
                a.m_unlocked = true;
            });
            Achievement crafter = Goal("crafter", AchievementDifficulty.Normal, a =>
            {
                a.m_itemCraftTriggers.Add(Need("$item_club", 1));
                a.m_itemCraftTriggers.Add(Need("$item_chest_leather", 1));
                a.m_itemCraftTriggers.Add(Need("$item_torch", 1));
                a.m_itemCraftTriggers.Add(Need("$item_sword_bronze", 1));
            });
            Achievements.m_instance.m_achievementLists.Add(new AchievementList { m_achievements =
            {
                lumberjack,
                Goal("hunter", AchievementDifficulty.Normal, a =>
                {
                    a.m_statTrigger.Add(new Achievement.PlayerStatRequirement { m_stat = PlayerStatType.Trophies, m_amountAboveEquals = 3 });
                    a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_boar", m_amount = 5 });
                    a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_boar", m_amount = 1, m_modifier = Achievement.EnemyModifier.Starred });
                }),
                Goal("explorer", AchievementDifficulty.Hard, a =>
                {
                    a.m_knownWorldTriggers.Add(Need("Midgard", 1));
                    a.m_knownWorldKeysTriggers.Add(Need("defeated_eikthyr", 1));
                    a.m_knownCommandsTriggers.Add(Need("ping", 1));
                }),
                Goal("gatherer", AchievementDifficulty.Any, a =>
                {
                    a.m_itemPickupTriggers.Add(Need("Wood", 50));
                    a.m_pickableTriggers.Add(Need("Pickable_Raspberry", 10));
                }),
            } });
            Achievements.m_instance.m_achievementLists.Add(new AchievementList { m_achievements =
            {
                crafter,
                Goal("cook", AchievementDifficulty.Normal, a =>
                {
                    a.m_foodEatenTriggers.Add(Need("$item_meat_cooked", 1));
                    a.m_foodEatenTriggers.Add(Need("$item_mead", 1));
                }),
                Goal("builder", AchievementDifficulty.Normal, a =>
                {
                    a.m_piecePlacedTriggers.Add(Need("$piece_workbench", 1));
                    a.m_piecePlacedTriggers.Add(Need("$piece_cookingstation", 1));
                }),
                Goal("slayer", AchievementDifficulty.Normal, a =>
                {
                    a.m_isSecret = true;
                    a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_eikthyr", m_amount = 1 });
                    a.m_enemyStatsTriggers.Add(new Achievement.EnemyStatRequirement { m_stat = "$enemy_wolf_spiritcaller", m_amount = 1 });
                }),
                Goal("viking", AchievementDifficulty.Normal, a => a.m_otherAchievementTriggers.AddRange(new[] { lumberjack, crafter })),
            } });

            // Slot 0 holds the stats of the whole run, the others those at each difficulty.
            PlayerProfile.PlayerStats run = new PlayerProfile.PlayerStats(), normal = new PlayerProfile.PlayerStats();
            run.m_stats[PlayerStatType.TreeChopsBeech] = 14;
            normal.m_stats[PlayerStatType.TreeChopsBeech] = 11;
            run.m_stats[PlayerStatType.Trophies] = normal.m_stats[PlayerStatType.Trophies] = 1;
            run.m_stats[PlayerStatType.KilledTrophies] = normal.m_stats[PlayerStatType.KilledTrophies] = 2;
            run.m_enemyStats[0]["$enemy_boar"] = 7;
            normal.m_enemyStats[0]["$enemy_boar"] = 4;
            run.m_itemCraftStats["$item_club"] = normal.m_itemCraftStats["$item_club"] = 1;
            run.m_itemPickupStats["Wood"] = 32;
            run.m_knownWorlds["Midgard"] = 1;
            run.m_piecesPlacedStats["$piece_workbench"] = normal.m_piecesPlacedStats["$piece_workbench"] = 2;
            Game.instance = new Game { m_playerProfile = new PlayerProfile
            {
                m_playerName = "Astrid", m_playerStats = new[] { run, normal, new PlayerProfile.PlayerStats() },
            } };
        }

        static GameObject Prefab(string name, System.Action<GameObject> build)
        {
            GameObject go = new GameObject(name);
            build(go);
            Prefabs.Add(go);
            return go;
        }

        static GameObject Item(string name, string token, System.Action<ItemDrop.ItemData.SharedData> set = null)
        {
            GameObject go = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            set?.Invoke(shared);
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        static GameObject Creature(string name, string token, bool boss, params GameObject[] drops) => Prefab(name, go =>
        {
            Character c = go.AddComponent<Character>();
            c.m_name = token;
            c.m_boss = boss;
            CharacterDrop cd = go.AddComponent<CharacterDrop>();
            foreach (GameObject d in drops) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = d });
        });

        static void PieceOf(GameObject go, string token, Piece.PieceCategory category, CraftingStation station, params Piece.Requirement[] res)
        {
            Piece p = go.AddComponent<Piece>();
            p.m_name = token;
            p.m_category = category;
            p.m_craftingStation = station;
            p.m_resources = res;
            go.AddComponent<ZNetView>();
        }

        static void Recipe(GameObject item, CraftingStation station, int level, bool oneOf, params Piece.Requirement[] res) =>
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = Drop(item), m_craftingStation = station, m_minStationLevel = level, m_requireOnlyOneIngredient = oneOf, m_resources = res,
            });

        static GameObject Place(GameObject prefab, float x, float z)
        {
            GameObject go = Object.Instantiate(prefab);
            go.transform.position = new Vector3(x, 0, z);
            return go;
        }

        static Achievement Goal(string id, AchievementDifficulty difficulty, System.Action<Achievement> set)
        {
            Achievement a = new Achievement { m_id = id, m_name = "$ach_" + id, m_description = "$ach_" + id + "_desc", m_difficultyRequirement = difficulty };
            set(a);
            return a;
        }

        static Achievement.DictStatRequirement Need(string key, float amount) => new Achievement.DictStatRequirement { m_stat = key, m_amount = amount };

        static ItemDrop Drop(GameObject item) => item.GetComponent<ItemDrop>();

        static Piece.Requirement Res(GameObject item, int amount, bool upgradeOnly = false) =>
            new Piece.Requirement { m_resItem = Drop(item), m_amount = amount, m_upgraderResource = upgradeOnly };

        static ItemDrop.ItemData Stack(GameObject item, int count, int quality = 1, int worldLevel = 0) =>
            new ItemDrop.ItemData { m_shared = Drop(item).m_itemData.m_shared, m_stack = count, m_quality = quality, m_worldLevel = worldLevel };
    }
}
