/*
 * Checks that the mod's start-up writes its config file with every setting, default and section
 * placement, and patches two game methods under its Harmony id. It also checks that values read
 * from the file take effect, while an unparseable value is replaced by its default.
 */
using System.IO;
using DynamicTrophyAttractors;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, not in parallel.
    /// </summary>
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void StartSavesEverySettingAndPatchesTheGame()
        {
            Assert.NotNull(Game.Mod);
            string cfg = File.ReadAllText(Path.Combine(Game.ConfigDir, "KinCatalysts.cfg"));
            // Some entries include "= value" so the written defaults are checked as well as the
            // key names.
            foreach (string key in new[] { "SpawnMultiplier", "SpawnChanceFlatBonus", "SpawnIntervalReduction", "TrophyDropMultiplier",
                "TrophyDropFlatBonus", "AttractionRadius = 100", "Enabled = true", "ToggleKey" })
                Assert.Contains(key, cfg);
            Assert.Contains("## Key that opens/closes the in-game hat editor.", cfg);
            // AttractionRadius must fall after the [General] header and before [HatEditor],
            // placing it in the General section.
            Assert.True(cfg.IndexOf("[General]") < cfg.IndexOf("AttractionRadius") && cfg.IndexOf("AttractionRadius") < cfg.IndexOf("[HatEditor]"));

            // GetPatchInfo's Owners lists the Harmony ids patching a method; each of both methods
            // must include the mod's id.
            foreach (var method in new[] { AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList"), AccessTools.Method(typeof(CharacterDrop), "GenerateDropList") })
                Assert.Contains("com.solnorix.kincatalysts", Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void FileValuesWinAndBadValuesFallBack()
        {
            // Both values are expected to come from the file rather than from defaults.
            Assert.Equal(25f, Plugin.SpawnChanceFlatBonus.Value);
            Assert.Equal(KeyCode.F7, Plugin.HatEditorToggleKey.Value);
            // "abc" doesn't parse: the default stands, and is what the file keeps.
            Assert.Equal(2f, Plugin.SpawnMultiplier.Value);
            string cfg = File.ReadAllText(Path.Combine(Game.ConfigDir, "KinCatalysts.cfg"));
            Assert.Contains("SpawnChanceFlatBonus = 25", cfg);
            Assert.Contains("ToggleKey = F7", cfg);
            Assert.Contains("SpawnMultiplier = 2", cfg);
        }
    }
}
