// A sample of another plug-in, as mods are: at load it copies the club into a new sword at
// runtime and keeps it in a static field, so the tracker can name the mod that added it.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Host
{
    [BepInPlugin("sample.swords", "Sample Swords", "1.0.0")]
    public class SampleMod : BaseUnityPlugin
    {
        static readonly List<GameObject> Added = new List<GameObject>();

        void Awake()
        {
            GameObject sword = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Club"));
            sword.name = "SwordBronze";
            ItemDrop drop = sword.GetComponent<ItemDrop>();
            drop.m_itemData = new ItemDrop.ItemData();
            drop.m_itemData.m_shared.m_name = "$item_sword_bronze";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            drop.m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
            drop.m_itemData.m_shared.m_damages.m_slash = 35;
            drop.m_itemData.m_shared.m_maxDurability = 200;
            ObjectDB.instance.m_items.Add(sword);
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = drop, m_craftingStation = ObjectDB.instance.m_recipes[0].m_craftingStation,
                m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } },
            });
            Localization.instance.m_translations["item_sword_bronze"] = "Bronze sword";
            Added.Add(sword);
            Logger.LogInfo("Added " + sword.name);
        }
    }
}
