/*
 * Checks that wearing a creature's trophy hat boosts that creature's spawner and the trophy drops
 * of its kills. Each test drives the example host with text commands and matches the lines the
 * host prints. Every test shares one game, so tests that change static settings or the local
 * player restore them in finally blocks.
 */
using DynamicTrophyAttractors;
using Xunit;

namespace Tests
{
    // Settings from the test game's file: spawns 2x, +25% chance, -50% interval; drops 2.5x, +100%; radius 100.
    [Collection("game")]
    public class BoostTests
    {
        [Fact]
        public void WornHatBoostsThatCreaturesSpawnsForOneUpdate()
        {
            string run = Game.Run("equip Hat_Boar", "spawn Boar 10 2 100", "spawn Boar 90 3 100", "spawn Neck 10 2 100", "unequip", "spawn Boar 10 2 100");
            // While the spawner runs, chance is 10 + 25 = 35, max is 2 × 2 = 4, and interval is
            // 100 halved to 50. The after line shows the original values come back once the update
            // ends.
            Assert.Contains("> spawn Boar 10 2 100\nwent by: chance 35, max 4, interval 50\nafter: chance 10, max 2, interval 100\n", run);
            // Chance 90 + 25 = 115 is held at 100, and max is 3 × 2 = 6.
            Assert.Contains("went by: chance 100, max 6, interval 50\nafter: chance 90, max 3, interval 100\n", run);
            // A Boar hat does nothing for a Neck spawner.
            Assert.Contains("> spawn Neck 10 2 100\nwent by: chance 10, max 2, interval 100\n", run);
            Assert.EndsWith("> spawn Boar 10 2 100\nwent by: chance 10, max 2, interval 100\nafter: chance 10, max 2, interval 100\n", run);
        }

        [Fact]
        public void WornHatAddsTrophiesToNearbyKills()
        {
            string run = Game.Run("equip Hat_Boar", "kill Boar 10 2", "kill Boar 10 0", "kill Boar 500 2", "kill Neck 10 2", "unequip");
            // In a kill command, the second number is the kill's distance and the third is the
            // trophies the game rolled. Here 2 × 2.5 = 5, so 3 more trophies are added as their
            // own stack.
            Assert.Contains("> kill Boar 10 2\ndrops: TrophyBoar 2, LeatherScraps 1, TrophyBoar 3\n", run);
            // The flat bonus only when the game's roll gave no trophy.
            Assert.Contains("> kill Boar 10 0\ndrops: LeatherScraps 1, TrophyBoar 1\n", run);
            // A distance of 500 is beyond the radius of 100, so no trophies are added.
            Assert.Contains("> kill Boar 500 2\ndrops: TrophyBoar 2, LeatherScraps 1\n", run);
            Assert.Contains("> kill Neck 10 2\ndrops: TrophyNeck 2, LeatherScraps 1\n", run);
        }

        [Fact]
        public void VariantIsBoostedByItsOwnHatOnly()
        {
            // "BoarBrute" starts with "Boar", which comes before it in the plug-in's map.
            Game.Call("RegisterAttractorHat", "TrophyBoar", "BoarBrute", ObjectDB.instance.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>());
            Game.Run("load");
            string run = Game.Run("equip Hat_BoarBrute", "spawn BoarBrute 10 2 100", "kill BoarBrute 10 2");
            Assert.Contains("went by: chance 35, max 4, interval 50\n", run);
            Assert.Contains("drops: TrophyBoarBrute 2, LeatherScraps 1, TrophyBoarBrute 3\n", run);
            // The Boar hat does not boost the variant, so hats match by the whole creature name,
            // not by its start.
            run = Game.Run("equip Hat_Boar", "spawn BoarBrute 10 2 100", "kill BoarBrute 10 2", "unequip");
            Assert.Contains("went by: chance 10, max 2, interval 100\n", run);
            Assert.Contains("drops: TrophyBoarBrute 2, LeatherScraps 1\n", run);
        }

        [Fact]
        public void RadiusZeroReachesAnyDistance()
        {
            float radius = Plugin.AttractionRadius.Value;
            Plugin.AttractionRadius.Value = 0f;
            try
            {
                Assert.Contains("drops: TrophyBoar 2, LeatherScraps 1, TrophyBoar 3\n", Game.Run("equip Hat_Boar", "kill Boar 500 2", "unequip"));
            }
            finally
            {
                Plugin.AttractionRadius.Value = radius;
            }
        }

        [Fact]
        public void DeadPlayerBoostsNothing()
        {
            Player.m_localPlayer.m_health = 0f;
            try
            {
                string run = Game.Run("equip Hat_Boar", "spawn Boar 10 2 100", "kill Boar 10 2", "unequip");
                Assert.Contains("went by: chance 10, max 2, interval 100\n", run);
                Assert.Contains("drops: TrophyBoar 2, LeatherScraps 1\n", run);
            }
            finally
            {
                Player.m_localPlayer.m_health = 25f;
            }
        }
    }
}
