using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace DynamicTrophyAttractors
{
    [BepInPlugin("com.solnorix.kincatalysts", "Kin Catalysts", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        private readonly Harmony harmony = new Harmony("com.solnorix.kincatalysts");

        public static ConfigFile CustomConfig;
        // Configuration Bindings
        public static ConfigEntry<float> SpawnMultiplier;
        public static ConfigEntry<float> SpawnChanceFlatBonus;
        public static ConfigEntry<float> SpawnIntervalReduction;
        public static ConfigEntry<float> TrophyDropMultiplier;
        public static ConfigEntry<float> TrophyDropFlatBonus;
        public static ConfigEntry<float> AttractionRadius;

        // Hat Editor Config
        public static ConfigEntry<bool> HatEditorEnabled;
        public static ConfigEntry<KeyCode> HatEditorToggleKey;

        // Maps creature prefab name prefixes (e.g. "Boar", "Greydwarf") to their dynamic status effects
        public static Dictionary<string, StatusEffect> CreatureToStatusEffect = new Dictionary<string, StatusEffect>(StringComparer.OrdinalIgnoreCase);
        
        public static Dictionary<int, string> HelmetHashToHatName = new Dictionary<int, string>();

        // Reference size of the boar trophy prefab, computed once in GenerateDynamicTrophyHats so
        // that every trophy's attachable prefab can be scaled to match the boar's physical footprint.
        private static Vector3 boarReferenceSize = Vector3.zero;

        private void Awake()
        {
            // A settings file separate from the plugin's default Config. The second argument makes
            // it save whenever a value is bound.
            CustomConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "KinCatalysts.cfg"), true);

            // General Configs
            SpawnMultiplier = CustomConfig.Bind("General", "SpawnMultiplier", 2.0f, "Multiplier applied to the maximum number of creatures that can spawn when wearing the matching trophy hat.");
            SpawnChanceFlatBonus = CustomConfig.Bind("General", "SpawnChanceFlatBonus", 0.0f, "Flat percentage bonus added to spawn chance (e.g. 25 = +25% chance, capped at 100%). Set to 0 to disable.");
            SpawnIntervalReduction = CustomConfig.Bind("General", "SpawnIntervalReduction", 0.0f, "Percentage the countdown between creature spawns is reduced by when wearing the matching trophy hat (e.g. 25 = spawns come 25% sooner). Set to 0 to disable.");
            TrophyDropMultiplier = CustomConfig.Bind("General", "TrophyDropMultiplier", 2.0f, "Multiplier applied to trophy drop quantities when wearing the matching trophy hat.");
            TrophyDropFlatBonus = CustomConfig.Bind("General", "TrophyDropFlatBonus", 0.0f, "Flat percentage bonus chance to drop a trophy on kill (e.g. 25 = +25% chance). Set to 0 to disable.");
            AttractionRadius = CustomConfig.Bind("General", "AttractionRadius", 100f, "Distance in meters around the player where spawn rates and drop boosts are active.");

            // Hat Editor Config
            HatEditorEnabled = CustomConfig.Bind("HatEditor", "Enabled", true, "Enables the in-game hat position/rotation/size editor. When disabled, the hotkey does nothing (hats are still placed with their saved offsets).");
            HatEditorToggleKey = CustomConfig.Bind("HatEditor", "ToggleKey", KeyCode.F6, "Key that opens/closes the in-game hat editor.");

            // Generate the trophy hats once Jotunn has registered the prefabs
            PrefabManager.OnPrefabsRegistered += GenerateDynamicTrophyHats;

            // Attach the always-on component that drives the in-game hat editor hotkey.
            gameObject.AddComponent<HatAdjustGui>();
            
            // Initialize Harmony
            harmony.PatchAll();
            Logger.LogInfo("Kin Catalysts Mod initialized!");
        }

        private void GenerateDynamicTrophyHats()
        {
            // Unsubscribe immediately to prevent double registration if reloaded
            PrefabManager.OnPrefabsRegistered -= GenerateDynamicTrophyHats;

            // Cache the boar trophy's bounds once so every hat's attach prefab can be scaled
            // to match.
            GameObject boarPrefab = ObjectDB.instance.GetItemPrefab("TrophyBoar");
            if (boarPrefab != null)
            {
                // If TrophyBoar is missing, boarReferenceSize stays at zero and no hat gets
                // rescaled.
                boarReferenceSize = GetPrefabBoundsSize(boarPrefab);
            }

            // Enumerate all item prefabs in ObjectDB to find creature trophies
            foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) continue;

                string trophyPrefabName = itemPrefab.name;
                // We filter for items starting with "Trophy" to avoid wishbone or other items
                if (!trophyPrefabName.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase) || trophyPrefabName.Length <= 6) continue;

                // Extract "Boar" from "TrophyBoar"
                string creaturePrefabName = trophyPrefabName.Substring(6);

                // Create dynamically mapped items using code-first registration
                RegisterAttractorHat(trophyPrefabName, creaturePrefabName, drop);
            }
        }

        private string FormatDisplayName(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return rawName;
            // Replace snake_case underscores with spaces, and split CamelCase
            string formatted = rawName.Replace('_', ' ');
            // Splits only at a lowercase letter followed by an uppercase letter. For example,
            // "GoblinShaman" becomes "Goblin Shaman", while runs of capitals are left together.
            formatted = System.Text.RegularExpressions.Regex.Replace(formatted, "([a-z])([A-Z])", "$1 $2");
            return formatted.Trim();
        }

        private void RegisterAttractorHat(string trophyPrefabName, string creaturePrefabName, ItemDrop trophyItem)
        {
            string hatPrefabName = "Hat_" + creaturePrefabName;
            string statusEffectName = "SE_Attract_" + creaturePrefabName;
            string formattedDisplayName = FormatDisplayName(creaturePrefabName);

            // Calculate dynamic formatted stat strings directly from your current config values
            string spawnMult = $"{SpawnMultiplier.Value:0.#}x";
            string spawnFlat = $"+{SpawnChanceFlatBonus.Value:0.#}%";
            string spawnInterval = $"-{SpawnIntervalReduction.Value:0.#}%";
            
            string dropStrategy = "";
            // If the multiplier is 1 or less and the flat bonus is 0 or less, the last branch
            // still shows the multiplier, for example "1x".
            if (TrophyDropMultiplier.Value > 1.0f && TrophyDropFlatBonus.Value > 0)
            {
                dropStrategy = $"{TrophyDropMultiplier.Value:0.#}x + {TrophyDropFlatBonus.Value:0.#}%";
            }
            else if (TrophyDropFlatBonus.Value > 0)
            {
                dropStrategy = $"+{TrophyDropFlatBonus.Value:0.#}%";
            }
            else
            {
                dropStrategy = $"{TrophyDropMultiplier.Value:0.#}x";
            }

            // Construct the dynamic tooltip
            string colorizedTooltip = $"• {formattedDisplayName} Spawn Count: <color=yellow>{spawnMult}</color>\n" +
                                      $"• {formattedDisplayName} Spawn Chance: <color=yellow>{spawnFlat}</color>\n" +
                                      $"• {formattedDisplayName} Spawn Timer: <color=yellow>{spawnInterval}</color>\n" +
                                      $"• {formattedDisplayName} Trophy Drops: <color=yellow>{dropStrategy}</color>\n\n";

            // Setup ScriptableObject Status Effect and inject the dynamic tooltip!
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = statusEffectName;
            se.m_name = formattedDisplayName + " Magnet";
            se.m_tooltip = colorizedTooltip; // Applied dynamic tooltip text
            se.m_icon = trophyItem.m_itemData.m_shared.m_icons.Length > 0 ? trophyItem.m_itemData.m_shared.m_icons[0] : null;

            CustomStatusEffect customSe = new CustomStatusEffect(se, true);
            ItemManager.Instance.AddStatusEffect(customSe);

            // Prefers the instance registered in ObjectDB, because the patches compare status
            // effects with HaveStatusEffect. It falls back to the local instance if the lookup
            // finds nothing.
            StatusEffect addedSe = ObjectDB.instance.GetStatusEffect(se.NameHash()) ?? se;
            // Uses the indexer, so a duplicate creature name replaces the earlier entry instead of
            // throwing.
            CreatureToStatusEffect[creaturePrefabName] = addedSe;

            // Configure the hat item and its recipe
            ItemConfig hatConfig = new ItemConfig();
            hatConfig.Name = formattedDisplayName + " Mask";
            hatConfig.Description = $"<color=grey><i>\"When you wear this, you can hear the cries of fallen {formattedDisplayName} kin...\"</i></color>";
            hatConfig.CraftingStation = CraftingStations.Workbench;
            hatConfig.MinStationLevel = 1;
            hatConfig.AddRequirement(new RequirementConfig(trophyPrefabName, 1, 0, true));
            hatConfig.AddRequirement(new RequirementConfig("LeatherScraps", 5, 0, true));

            // Cloned from the trophy prefab, so the hat keeps the trophy's model, which is why it
            // is rescaled below.
            CustomItem hatItem = new CustomItem(hatPrefabName, trophyPrefabName, hatConfig);

            ItemDrop.ItemData.SharedData shared = hatItem.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            shared.m_equipStatusEffect = addedSe;
            shared.m_armor = 1f;
            shared.m_armorPerLevel = 0.5f;
            shared.m_maxStackSize = 1;
            shared.m_weight = 5f;

            // Scale the attach prefab so every hat ends up roughly the size of the boar trophy.
            // The "attach" child is scaled if present, otherwise "attach_skin".
            if (boarReferenceSize != Vector3.zero && hatItem.ItemPrefab != null)
            {
                Vector3 hatSize = GetPrefabBoundsSize(hatItem.ItemPrefab);
                // Protects against dividing by a near-zero size.
                if (hatSize.magnitude > 0.001f)
                {
                    float maxBoar = Mathf.Max(boarReferenceSize.x, boarReferenceSize.y, boarReferenceSize.z);
                    float maxHat = Mathf.Max(hatSize.x, hatSize.y, hatSize.z);
                    // Compares the largest axis of each. For example, a boar extent of 0.5 and a
                    // hat extent of 1.0 give 0.5. The clamp then keeps the result within 0.2..1.5.
                    float scale = maxBoar / maxHat;
                    // Clamp so tiny mesh/hat mismatches don't blow up or shrink to zero.
                    scale = Mathf.Clamp(scale, 0.2f, 1.5f);

                    Transform attach = hatItem.ItemPrefab.transform.Find("attach")
                                    ?? hatItem.ItemPrefab.transform.Find("attach_skin");
                    if (attach != null)
                    {
                        attach.localScale *= scale;
                    }
                    else
                    {
                        // Fallback: no attach child found, apply to the root so at least something scales.
                        hatItem.ItemPrefab.transform.localScale *= scale;
                    }
                }
            }

            // Keyed by the same stable hash the game uses for prefab names, so a helmet hash can
            // be mapped back to its hat name.
            HelmetHashToHatName[StringExtensionMethods.GetStableHashCode(hatPrefabName)] = hatPrefabName;

            // Register Custom Item directly with ItemManager
            ItemManager.Instance.AddItem(hatItem);
        }

        /// <summary>
        /// Computes the world-space bounds size of a prefab by iterating every Renderer
        /// in the hierarchy and encapsulating them in a single Bounds. Used to scale
        /// the trophy-specific hat attaches to match the Boar's physical footprint.
        /// </summary>
        private Vector3 GetPrefabBoundsSize(GameObject prefab)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>();
            // Returns Vector3.one when there are no renderers, so the scale becomes maxBoar / 1
            // and then gets clamped.
            if (renderers.Length == 0) return Vector3.one;

            // The result is the world-space size of the bounds, so any scale already on the prefab
            // is included.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds.size;
        }
    }

    // Spawn Rate Control Patch: temporarily boosts matching spawn data while the spawn list
    // is updated, then restores the original values.
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    public static class SpawnSystem_UpdateSpawnList_Patch
    {
        /// <summary>
        /// Keyed by the SpawnData object itself, so each restore writes back into the same instance
        /// that was boosted. The map is emptied at the start of every Prefix and again after every
        /// Postfix, so it only ever holds values from the current UpdateSpawnList call.
        /// </summary>
        private static readonly Dictionary<SpawnSystem.SpawnData, (float originalChance, int originalMaxSpawned, float originalInterval)> originalValues = 
            new Dictionary<SpawnSystem.SpawnData, (float, int, float)>();

        [HarmonyPrefix]
        public static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners)
        {
            if (__instance == null || spawners == null) return;

            // Leftover entries from a call whose Postfix never ran are dropped here without being
            // restored, so a stale snapshot can never overwrite values on a later call.
            originalValues.Clear();

            // Longest key first, sorted once for the whole list.
            var creatureKeys = Plugin.CreatureToStatusEffect.OrderByDescending(p => p.Key.Length).ToList();

            foreach (var spawn in spawners)
            {
                if (spawn == null || spawn.m_prefab == null) continue;
                string prefabName = spawn.m_prefab.name;
                
                foreach (var pair in creatureKeys)
                {
                    // Matching is by name prefix, and the longest key that matches wins. The break
                    // statements below stop the loop at that entry, even when it is then skipped.
                    if (prefabName.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        StatusEffect requiredEffect = pair.Value;
                        if (requiredEffect == null) break;

                        // The spawn boost does not check AttractionRadius. Any living player with
                        // the effect, at any distance, boosts every matching spawn entry.
                        if (!IsAnyPlayerBoosting(requiredEffect)) break;

                        // Only save the original values the first time this spawn data is seen.
                        if (!originalValues.ContainsKey(spawn))
                        {
                            originalValues[spawn] = (spawn.m_spawnChance, spawn.m_maxSpawned, spawn.m_spawnInterval);
                        }

                        // Apply flat spawn chance percentage bonus cleanly
                        spawn.m_spawnChance = Mathf.Clamp(spawn.m_spawnChance + Plugin.SpawnChanceFlatBonus.Value, 0f, 100f);
                        
                        // Apply multiplier to max spawned count cleanly
                        spawn.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(spawn.m_maxSpawned * Plugin.SpawnMultiplier.Value));

                        // Apply percentage reduction to the spawn countdown interval
                        float reduction = Mathf.Clamp(Plugin.SpawnIntervalReduction.Value, 0f, 100f);
                        spawn.m_spawnInterval *= (1.0f - (reduction / 100.0f));
                        break;
                    }
                }
            }
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Puts the values back right after the list update, so the boost only ever affects
            // that call. The shared SpawnData never keeps the changed numbers.
            foreach (var pair in originalValues)
            {
                if (pair.Key != null)
                {
                    pair.Key.m_spawnChance = pair.Value.originalChance;
                    pair.Key.m_maxSpawned = pair.Value.originalMaxSpawned;
                    pair.Key.m_spawnInterval = pair.Value.originalInterval;
                }
            }
            originalValues.Clear();
        }

        private static bool IsAnyPlayerBoosting(StatusEffect requiredEffect)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && !player.IsDead())
                {
                    SEMan seMan = player.GetSEMan();
                    if (seMan != null && seMan.HaveStatusEffect(requiredEffect))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    // Trophy Drop Override Patch
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class CharacterDrop_GenerateDropList_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__instance == null || __result == null || __instance.m_drops == null) return;

            // Instantiated creatures carry a "(Clone)" suffix. Removing it lets the name be
            // compared against the creature keys derived from the trophy names.
            string instancePrefabName = __instance.gameObject.name.Replace("(Clone)", "").Trim();

            foreach (var pair in Plugin.CreatureToStatusEffect.OrderByDescending(p => p.Key.Length))
            {
                string creatureKeyword = pair.Key;
                StatusEffect requiredEffect = pair.Value;

                if (instancePrefabName.StartsWith(creatureKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    if (requiredEffect == null) break;

                    // This is a return rather than a break, so only the longest matching key is
                    // ever considered. Unlike the spawn patch, this check is limited by
                    // AttractionRadius.
                    if (!IsAnyPlayerBoosting(__instance.transform.position, requiredEffect)) return;

                    float multiplier = Plugin.TrophyDropMultiplier.Value;
                    float flatBonusChance = Plugin.TrophyDropFlatBonus.Value;
                    
                    List<KeyValuePair<GameObject, int>> additionalTrophyDrops = new List<KeyValuePair<GameObject, int>>();
                    bool genuineTrophyDropped = false;

                    for (int i = 0; i < __result.Count; i++)
                    {
                        KeyValuePair<GameObject, int> kvp = __result[i];
                        if (kvp.Key != null && kvp.Key.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                        {
                            genuineTrophyDropped = true;
                            
                            if (multiplier > 1.0f)
                            {
                                // Only the part above 1x is added on top of the drops the game
                                // already rolled. For example, 2 trophies at 2.5x add
                                // RoundToInt(3) = 3 more. Multipliers of 1 or less add nothing.
                                int additionalAmount = Mathf.RoundToInt(kvp.Value * (multiplier - 1.0f));
                                if (additionalAmount > 0)
                                {
                                    additionalTrophyDrops.Add(new KeyValuePair<GameObject, int>(kvp.Key, additionalAmount));
                                }
                            }
                        }
                    }

                    // The flat chance only applies when the game's own roll gave no trophy, so it
                    // never stacks with the multiplier.
                    if (!genuineTrophyDropped && flatBonusChance > 0)
                    {
                        // The roll is in 0..100. A bonus of 25 succeeds about a quarter of the
                        // time, and a bonus of 100 or more always succeeds.
                        float roll = UnityEngine.Random.Range(0f, 100f);
                        if (roll <= flatBonusChance)
                        {
                            foreach (var drop in __instance.m_drops)
                            {
                                if (drop.m_prefab != null && drop.m_prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Exactly one trophy is added, taken from the first Trophy
                                    // entry in this creature's drop table. A creature with no such
                                    // entry gets nothing.
                                    additionalTrophyDrops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, 1));
                                    break; 
                                }
                            }
                        }
                    }

                    if (additionalTrophyDrops.Count > 0)
                    {
                        __result.AddRange(additionalTrophyDrops);
                    }
                    return;
                }
            }
        }

        private static bool IsAnyPlayerBoosting(Vector3 killPosition, StatusEffect requiredEffect)
        {
            float maxRadius = Plugin.AttractionRadius.Value;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;

                // A radius of 0 or less turns the distance check off, so any living player with
                // the effect counts.
                if (maxRadius > 0f && Vector3.Distance(player.transform.position, killPosition) > maxRadius)
                {
                    continue;
                }

                SEMan seMan = player.GetSEMan();
                if (seMan != null && seMan.HaveStatusEffect(requiredEffect))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
