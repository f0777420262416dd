/*
 * Drives the hat editor through the host's key, click, slide and frame commands. It checks the hat
 * placement the host prints, the input blocking while the editor is open, and the offsets file
 * written on close. Offsets are kept per hat, with shipped values and a Default for hats that have
 * no override. A fresh editor component reads the file back to check the round trip and how bad
 * lines are handled.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DynamicTrophyAttractors;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The test game's editor key is F7.
    [Collection("game")]
    public class HatEditorTests
    {
        private static readonly string OffsetsFile = Path.Combine(Game.ConfigDir, "KinCatalysts_HatOffsets.cfg");

        /// <summary>
        /// The rotation is given as Euler angles and turned into a quaternion, so the text matches
        /// how the host prints a hat's rotation.
        /// </summary>
        private static string Hat(string position, Vector3 rotation, string scale)
        {
            return "hat: position " + position + ", rotation " + Quaternion.Euler(rotation) + ", scale " + scale + "\n";
        }

        // A second editor, as at the next start: what it loaded from the offsets file.
        private static Dictionary<string, HatOffset> LoadedOffsets()
        {
            // Adding the component is what loads the file, so the field is read from that
            // component after its object is destroyed.
            GameObject probe = new GameObject("probe");
            HatAdjustGui gui = probe.AddComponent<HatAdjustGui>();
            UnityEngine.Object.Destroy(probe);
            return (Dictionary<string, HatOffset>)typeof(HatAdjustGui).GetField("_offsets", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gui);
        }

        [Fact]
        public void WornHatSitsByItsShippedOffset()
        {
            string run = Game.Run("equip Hat_Boar", "frame", "unequip");
            // This is Hat_Boar's shipped offset. With no key pressed, the editor stays shut.
            Assert.Contains(Hat("(0, -0.005, 0.01)", new Vector3(-6.42857f, 0f, 0f), "(0.78333, 0.78333, 0.78333)"), run);
            Assert.DoesNotContain("Hat Editor", run);
        }

        [Fact]
        public void EditorMovesSizesSavesAndLoadsBack()
        {
            string run = Game.Run("equip Hat_Boar", "key F7", "frame");
            Assert.Contains("| == Kin Catalysts — Hat Editor ==\n  | Worn hat: Hat_Boar\n", run);
            Assert.Contains("| Editing: Hat_Boar\n", run);
            Assert.Contains("input blocked: yes", run);

            // The second + button moves Y up one step of 0.005, from -0.005 to 0. Slider 7 sets
            // the size to 2.
            run = Game.Run("click 2 +", "frame 2", "slide 7 2", "frame 2");
            Assert.Contains("| Y  [−]  <0>  [+]  0\n", run);
            Assert.Contains(Hat("(0, 0, 0.01)", new Vector3(-6.42857f, 0f, 0f), "(2, 2, 2)"), run);

            Assert.Contains("input blocked: no", Game.Run("click 1 Close", "frame"));
            // Closing the editor saves each offset as name|position|rotation|size.
            string[] lines = File.ReadAllLines(OffsetsFile);
            Assert.Equal("# Kin Catalysts hat offsets", lines[0]);
            Assert.Contains("Hat_Boar|0,0,0.01|-6.42857,0,0|2", lines);
            HatOffset loaded = LoadedOffsets()["Hat_Boar"];
            Assert.Equal(new Vector3(0f, 0f, 0.01f), loaded.pos);
            Assert.Equal(2f, loaded.scale);

            // Reset goes back to the shipped values.
            run = Game.Run("key F7", "frame", "click 1 Reset", "frame 2", "click 1 Close", "frame", "unequip");
            Assert.Contains(Hat("(0, -0.005, 0.01)", new Vector3(-6.42857f, 0f, 0f), "(0.78333, 0.78333, 0.78333)"), run);
        }

        [Fact]
        public void OffsetsFileLinesAreReadAsTheCodeSays()
        {
            // Comment and blank lines are skipped. A line with too few fields leaves Hat_Neck on
            // its shipped offset. An unreadable or missing coordinate reads as 0, and a size that
            // is 0 or unreadable becomes 1.
            File.WriteAllLines(OffsetsFile, new[] { "# a comment|1,1,1|1,1,1|2", "", "Hat_Neck|1,2", "Hat_Boar|0.1,x|0,0,5|0", "Hat_Wolf|0,0,0|0,0,0|abc" });
            Dictionary<string, HatOffset> offsets = LoadedOffsets();
            Assert.False(offsets.ContainsKey("# a comment"));
            Assert.Equal(new Vector3(0f, -0.03f, -0.0119f), offsets["Hat_Neck"].pos);
            Assert.Equal(new Vector3(0.1f, 0f, 0f), offsets["Hat_Boar"].pos);
            Assert.Equal(new Vector3(0f, 0f, 5f), offsets["Hat_Boar"].rot);
            Assert.Equal(1f, offsets["Hat_Boar"].scale);
            Assert.Equal(1f, offsets["Hat_Wolf"].scale);
        }

        [Fact]
        public void ResetCopyDefaultAndDeleteOverride()
        {
            // With no mod hat worn, This hat is disabled, and clicking it leaves Default selected.
            string run = Game.Run("key F7", "frame", "click 1 This hat", "frame 2");
            Assert.Contains("| No mod hat worn — editing Default.\n  | (disabled) [ ] This hat  [x] Default (all hats)\n", run);
            Assert.DoesNotContain("Editing: Hat_", run);

            // A hat with no shipped values resets to zeros and size 1 (Hat_Huge's baked scale is 0.2).
            run = Game.Run("equip Hat_Huge", "frame", "click 1 This hat", "frame", "slide 7 3", "slide 1 0.5", "frame", "click 1 Reset", "frame 2");
            Assert.Contains(Hat("(0, 0, 0)", Vector3.zero, "(0.2, 0.2, 0.2)"), run);

            // Default moved up, copied to the hat, the hat moved again, then its override deleted.
            run = Game.Run("click 1 Default (all hats)", "frame", "click 2 +", "frame", "click 1 This hat", "frame", "click 1 Copy Default", "frame 2");
            // Copy Default gives Hat_Huge Default's position of 0.005 as its own override.
            Assert.Contains(Hat("(0, 0.005, 0)", Vector3.zero, "(0.2, 0.2, 0.2)"), run);
            run = Game.Run("click 2 +", "frame 2");
            Assert.Contains(Hat("(0, 0.01, 0)", Vector3.zero, "(0.2, 0.2, 0.2)"), run);
            // Deleting the override puts the hat back on Default's 0.005.
            run = Game.Run("click 1 Delete override", "frame 2");
            Assert.Contains("| Editing: Default\n", run);
            Assert.Contains(Hat("(0, 0.005, 0)", Vector3.zero, "(0.2, 0.2, 0.2)"), run);

            // Resetting Default leaves it at zeros for the tests that follow in the same game.
            run = Game.Run("click 1 Reset", "frame 2", "click 1 Close", "frame", "unequip");
            Assert.Contains(Hat("(0, 0, 0)", Vector3.zero, "(0.2, 0.2, 0.2)"), run);
        }

        [Fact]
        public void DisabledEditorShutsSavesAndIgnoresItsKey()
        {
            Assert.DoesNotContain("Hat Editor", Game.Run("key F6", "frame"));
            Assert.Contains("input blocked: yes", Game.Run("key F7", "frame"));
            // The file is deleted so the check below can show that turning the editor off saves it
            // again.
            File.Delete(OffsetsFile);
            Plugin.HatEditorEnabled.Value = false;
            try
            {
                // Turning the setting off shuts the open editor on the next frame and unblocks
                // input.
                Assert.Contains("input blocked: no", Game.Run("frame"));
                Assert.True(File.Exists(OffsetsFile));
                // With the setting off, the key opens nothing.
                Assert.DoesNotContain("Hat Editor", Game.Run("key F7", "frame", "frame"));
            }
            finally
            {
                Plugin.HatEditorEnabled.Value = true;
            }
        }
    }
}
