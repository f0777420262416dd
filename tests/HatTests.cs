/*
 * Checks the hats and status effects that load builds from trophy items. It covers which trophies
 * get a hat, each hat's item, recipe and effect, its scale against the boar trophy, the tooltip's
 * drop line and how creature names become display names. Some tests call the plug-in's private
 * methods through reflection to register extra hats.
 */
using System.Linq;
using DynamicTrophyAttractors;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class HatTests
    {
        [Fact]
        public void LoadAddsOneHatAndEffectForEachTrophy()
        {
            // Hat names come from the item lines in the load output. Wishbone and the bare Trophy
            // item get no hat, and the order follows the order the trophies were registered.
            string[] hats = Game.LoadOutput.Split('\n').Where(l => l.StartsWith("item ")).Select(l => l.Split(':')[0]).ToArray();
            Assert.Equal(new[] { "item Hat_Boar", "item Hat_GoblinShaman", "item Hat_Blob_Lava", "item Hat_Huge", "item Hat_Neck" }, hats);

            Assert.Contains("item Hat_GoblinShaman: \"Goblin Shaman Mask\", Helmet, armor 1 (+0.5 per level), max stack 1, weight 5", Game.LoadOutput);
            Assert.Contains("recipe: Workbench level 1: TrophyGoblinShaman x1 (+0 per level, recovered), LeatherScraps x5 (+0 per level, recovered)", Game.LoadOutput);
            Assert.Contains("\"Blob Lava Mask\"", Game.LoadOutput);

            // The effect is found by the stable hash of SE_Attract_ plus the creature name, and it
            // uses the trophy's first icon.
            StatusEffect se = ObjectDB.instance.GetStatusEffect("SE_Attract_GoblinShaman".GetStableHashCode());
            Assert.Equal("Goblin Shaman Magnet", se.m_name);
            Assert.Same(ObjectDB.instance.GetItemPrefab("TrophyGoblinShaman").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], se.m_icon);
            Assert.Same(se, ObjectDB.instance.GetItemPrefab("Hat_GoblinShaman").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect);
            Assert.Contains("Spawn Count: <color=yellow>2x</color>", se.m_tooltip);

            // The hat is a copy: the trophy keeps its type and size.
            GameObject trophy = ObjectDB.instance.GetItemPrefab("TrophyGoblinShaman");
            Assert.Equal(ItemDrop.ItemData.ItemType.Trophy, trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
            Assert.Equal(Vector3.one, trophy.transform.Find("attach").localScale);
        }

        [Fact]
        public void HatsAreScaledToTheBoarWithinTheClamp()
        {
            // Scale is the boar trophy's size over the hat trophy's size, held between 0.2 and
            // 1.5. For example, 0.5/1 = 0.5, while 0.5/0.05 = 10 becomes 1.5 and 0.5/8 = 0.0625
            // becomes 0.2.
            foreach (var (hat, scale) in new[] { ("Hat_Boar", 1f), ("Hat_GoblinShaman", 0.5f), ("Hat_Blob_Lava", 1.5f), ("Hat_Huge", 0.2f) })
                Assert.Equal(Vector3.one * scale, ObjectDB.instance.GetItemPrefab(hat).transform.Find("attach").localScale);

            // No "attach" child: the whole prefab is scaled.
            GameObject rootless = new GameObject("TrophyRootless");
            rootless.AddComponent<ItemDrop>();
            rootless.AddComponent<Renderer>().bounds = new Bounds(Vector3.zero, Vector3.one);
            ObjectDB.instance.m_items.Add(rootless);
            Game.Call("RegisterAttractorHat", "TrophyRootless", "Rootless", rootless.GetComponent<ItemDrop>());
            Game.Run("load");
            // Bounds of size 1 give 0.5/1 = 0.5.
            Assert.Equal(Vector3.one * 0.5f, ObjectDB.instance.GetItemPrefab("Hat_Rootless").transform.localScale);
        }

        [Fact]
        public void DropsLineReadsThreeWays()
        {
            ItemDrop boar = ObjectDB.instance.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>();
            float multiplier = Plugin.TrophyDropMultiplier.Value, flat = Plugin.TrophyDropFlatBonus.Value;
            try
            {
                // A multiplier of 1 is left out when there is a flat bonus, and a flat bonus of 0
                // is left out. With neither, the line shows 1x.
                foreach (var (m, f, line) in new[] { (2f, 25f, "2x + 25%"), (1f, 25f, "+25%"), (2.5f, 0f, "2.5x"), (1f, 0f, "1x") })
                {
                    Plugin.TrophyDropMultiplier.Value = m;
                    Plugin.TrophyDropFlatBonus.Value = f;
                    // Registering again under the same creature name replaces its effect, so each
                    // pass reads a fresh tooltip.
                    Game.Call("RegisterAttractorHat", "TrophyBoar", "DropLine", boar);
                    Assert.Contains("Trophy Drops: <color=yellow>" + line + "</color>", Plugin.CreatureToStatusEffect["DropLine"].m_tooltip);
                }
            }
            finally
            {
                Plugin.TrophyDropMultiplier.Value = multiplier;
                Plugin.TrophyDropFlatBonus.Value = flat;
            }
        }

        [Fact]
        public void NamesSplitAtLowerToUpperAndUnderscores()
        {
            Assert.Equal("Goblin Shaman", Game.Call("FormatDisplayName", "GoblinShaman"));
            Assert.Equal("Blob Lava", Game.Call("FormatDisplayName", "Blob_Lava"));
            // A name is split only where a lower-case letter is followed by an upper-case one, so
            // S followed by G stays together.
            Assert.Equal("SGolem", Game.Call("FormatDisplayName", "SGolem"));
        }
    }
}
