// A small working replacement of the Jotunn modding library: item and recipe configs, custom
// items cloned from the game's prefabs, custom status effects, and managers that, once the game
// has registered its prefabs, raise OnPrefabsRegistered and then put what mods gave them into the
// game's item database. Jotunn is itself a plug-in: its Awake hooks the game with Harmony.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake()
        {
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    internal static class ObjectDB_UpdateRegisters_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            PrefabManager.PrefabsRegistered();
            ItemManager.Instance.Register(__instance);
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "Workbench";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel;
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement)
        {
            Requirements.Add(requirement);
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        /// <summary>
        /// fixReference is ignored here; in Jotunn it makes the library resolve mock references
        /// inside the effect.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }

    /// <summary>An item cloned from a prefab of the game's item database, with its config.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal readonly ItemConfig Config;

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            Config = itemConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnPrefabsRegistered;

        internal static void PrefabsRegistered()
        {
            OnPrefabsRegistered?.Invoke();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();
        private readonly List<CustomItem> _items = new List<CustomItem>();

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            _effects.Add(statusEffect);
            return true;
        }

        public bool AddItem(CustomItem item)
        {
            // Every item is accepted here, whereas Jotunn's AddItem logs a warning and returns
            // false when an item of the same name was already added.
            _items.Add(item);
            return true;
        }

        // Puts what mods added, and the database doesn't hold yet, into it, each item with its recipe.
        internal void Register(ObjectDB db)
        {
            foreach (CustomStatusEffect e in _effects)
                if (db.GetStatusEffect(e.StatusEffect.NameHash()) == null)
                    db.m_StatusEffects.Add(e.StatusEffect);
            foreach (CustomItem item in _items)
            {
                if (db.GetItemPrefab(item.ItemPrefab.name) != null)
                    continue;
                db.m_items.Add(item.ItemPrefab);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = item.ItemDrop;
                recipe.m_craftingStation = item.Config.CraftingStation;
                recipe.m_minStationLevel = item.Config.MinStationLevel;
                foreach (RequirementConfig r in item.Config.Requirements)
                    recipe.m_resources.Add(new Recipe.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
                db.m_recipes.Add(recipe);
            }
        }
    }

    public static class GUIManager
    {
        /// <summary>Whether the game's input is blocked.</summary>
        public static bool InputBlocked { get; private set; }

        public static void BlockInput(bool block)
        {
            // Only the flag is set here; Jotunn also holds back the game's player and camera input
            // while input is blocked.
            InputBlocked = block;
        }
    }
}
