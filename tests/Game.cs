using System;
using System.IO;
using System.Reflection;
using DynamicTrophyAttractors;
using Example;
using Xunit;

namespace Tests
{
    // The plug-in and the game's singletons are static: one game for the whole run, started
    // before the first test, and one collection, so that tests run one at a time.
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game>
    {
    }

    /// <summary>The example's host, started once with a settings file, its trophies loaded.</summary>
    public class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "kincatalysts-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string ConfigDir = Path.Combine(Folder, "BepInEx", "config");
        public static readonly string LoadOutput;
        private static readonly StringWriter Output = new StringWriter();
        private static readonly Host Host;

        static Game()
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "KinCatalysts.cfg"),
                "[General]\nSpawnMultiplier = abc\nSpawnChanceFlatBonus = 25\nSpawnIntervalReduction = 50\n" +
                "TrophyDropMultiplier = 2.5\nTrophyDropFlatBonus = 100\n\n[HatEditor]\n# the editor key\nToggleKey = F7\n");
            Host = new Host(Folder, Output);
            LoadOutput = Run("trophy TrophyBoar 0.5 0.5 0.5", "trophy TrophyGoblinShaman 1 1 1", "trophy TrophyBlob_Lava 0.05 0.05 0.05",
                "trophy TrophyHuge 8 8 8", "trophy TrophyNeck 1 1 1", "trophy Wishbone 1 1 1", "trophy Trophy 1 1 1", "load");
        }

        public static Plugin Mod
        {
            get { return Host.Mod; }
        }

        /// <summary>Runs the example's commands and gives what they printed.</summary>
        public static string Run(params string[] lines)
        {
            Output.GetStringBuilder().Clear();
            foreach (string line in lines)
                Host.Run(line);
            return Output.ToString();
        }

        /// <summary>Calls one of the plug-in's own private methods.</summary>
        public static object Call(string method, params object[] args)
        {
            return typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Mod, args);
        }
    }
}
