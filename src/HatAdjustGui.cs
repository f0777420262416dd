/*
 * Lets the player tune, in game, the position, rotation and scale of the trophy hat worn by the
 * local player, and keeps those offsets in a text file under the BepInEx config folder. Awake
 * fills a dictionary from the built-in table, lays the saved file over it and makes sure a Default
 * entry exists. Every LateUpdate reads the worn helmet's instance and hash from VisEquipment by
 * reflection, maps the hash to a hat key through Plugin.HelmetHashToHatName, and sets the hat's
 * local transform to its captured baseline plus the resolved offset. The IMGUI window, opened and
 * closed in Update, edits those dictionary entries in place, so each change shows on the next
 * frame, and Close or Save writes every entry back to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicTrophyAttractors
{
    /// <summary>
    /// One offset record: a position and Euler rotation added on top of a hat's own transform, and
    /// a factor multiplied into its scale, stored under a hat key or the Default key.
    /// </summary>
    [Serializable]
    public class HatOffset
    {
        public string key = "";
        public Vector3 pos = Vector3.zero;
        public Vector3 rot = Vector3.zero;
        /// <summary>
        /// With the field defaults (zero move, zero rotation, scale 1) a record leaves the hat
        /// exactly as the game placed it.
        /// </summary>
        public float scale = 1.0f;
    }

    /// <summary>
    /// In-game hat proportion editor. Move / rotate / scale each trophy hat live
    /// and save the values to a shared file. Per-hat overrides (keyed by the hat
    /// item name, e.g. "Hat_Deer") win over the "__default__" key.
    /// </summary>
    public class HatAdjustGui : MonoBehaviour
    {
        /// <summary>
        /// Reserved key for the shared fallback entry; it is never deleted, because Delete override
        /// is only offered for other keys, so lookups with this key cannot miss.
        /// </summary>
        public const string DefaultKey = "__default__";

        // Field info for the currently worn helmet, read from VisEquipment.
        private static readonly FieldInfo FiInstance =
            AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");

        /// <summary>
        /// Harmony's AccessTools.Field yields null when the field is not found; LateUpdate checks
        /// both fields and does nothing if either is missing.
        /// </summary>
        private static readonly FieldInfo FiHash =
            AccessTools.Field(typeof(VisEquipment), "m_currentHelmetItemHash");

        // ---- state ----

        private readonly Dictionary<string, HatOffset> _offsets = new Dictionary<string, HatOffset>();

        // Shipped slider defaults — overwritten by any values in the save file.
        // "Reset" on a hat restores these rather than zeros.
        private static readonly HatOffset[] BuiltinDefaults = new HatOffset[]
        {
            new HatOffset { key = DefaultKey, pos = new Vector3(0,0,0), rot = new Vector3(0,0,0), scale = 1f },
            new HatOffset { key = "Hat_Lox", pos = new Vector3(0,-0.17858f,-0.15476f), rot = new Vector3(0,0,0), scale = 0.78333f },
            new HatOffset { key = "Hat_Surtling", pos = new Vector3(0,-0.0119f,-0.0031f), rot = new Vector3(0,0,0), scale = 1.43333f },
            new HatOffset { key = "Hat_Neck", pos = new Vector3(0,-0.03f,-0.0119f), rot = new Vector3(-66.42857f,0,0), scale = 1f },
            new HatOffset { key = "Hat_Fenring", pos = new Vector3(-0.01f,0.36405f,0), rot = new Vector3(180,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_GreydwarfBrute", pos = new Vector3(0,0.02381f,-0.0031f), rot = new Vector3(0,0,0), scale = 1.68333f },
            new HatOffset { key = "Hat_Greydwarf", pos = new Vector3(0,0.03f,-0.015f), rot = new Vector3(2,0,0), scale = 0.9f },
            new HatOffset { key = "Hat_GreydwarfShaman", pos = new Vector3(0,0.055f,-0.03f), rot = new Vector3(0,0,0), scale = 1.6f },
            new HatOffset { key = "Hat_Blob_Lava", pos = new Vector3(0,-0.04f,-0.05762f), rot = new Vector3(-28,0,0), scale = 0.8f },
            new HatOffset { key = "Hat_Ulv", pos = new Vector3(-0.13286f,-0.12595f,0.04762f), rot = new Vector3(-7.85714f,-6.42857f,153.5714f), scale = 1.1f },
            new HatOffset { key = "Hat_Leech", pos = new Vector3(-0.01f,0.065f,0.005f), rot = new Vector3(-93,4.28571f,-8.57143f), scale = 1.1f },
            new HatOffset { key = "Hat_Bjorn", pos = new Vector3(0,-0.01f,0.165f), rot = new Vector3(79.28571f,0,0), scale = 0.9f },
            new HatOffset { key = "Hat_FrostTroll", pos = new Vector3(0.01881f,-0.17286f,0.1f), rot = new Vector3(-72.85714f,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_Writhan", pos = new Vector3(0.015f,0.04f,0.04f), rot = new Vector3(17.14286f,87.85714f,90), scale = 1f },
            new HatOffset { key = "Hat_Barka", pos = new Vector3(0,0.07f,-0.05381f), rot = new Vector3(0,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_Deer", pos = new Vector3(0.015f,-0.01f,-0.09952f), rot = new Vector3(-90,0,180), scale = 1.61667f },
            new HatOffset { key = "Hat_DeerWhite", pos = new Vector3(0.015f,-0.015f,-0.105f), rot = new Vector3(-90,0,180), scale = 1.66667f },
            new HatOffset { key = "Hat_CharredMage", pos = new Vector3(0,-0.00262f,-0.06524f), rot = new Vector3(-12.57142f,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_TheElder", pos = new Vector3(-0.005f,0.05714f,-0.025f), rot = new Vector3(10,0,0), scale = 1.1f },
            new HatOffset { key = "Hat_Skeleton", pos = new Vector3(0,0.01f,-0.04262f), rot = new Vector3(0,0,0), scale = 0.71667f },
            new HatOffset { key = "Hat_Blob_Frost", pos = new Vector3(0,0,-0.02f), rot = new Vector3(-30,0,0), scale = 0.7f },
            new HatOffset { key = "Hat_Wolf", pos = new Vector3(0.02f,-0.04f,-0.03f), rot = new Vector3(0,0,0), scale = 0.6f },
            new HatOffset { key = "Hat_Ghost", pos = new Vector3(0,-0.15167f,0.05143f), rot = new Vector3(95,0,180), scale = 1f },
            new HatOffset { key = "Hat_Blob_Morkhalla", pos = new Vector3(0,0.09f,-0.03f), rot = new Vector3(-112,0,0), scale = 0.45f },
            new HatOffset { key = "Hat_Blob", pos = new Vector3(-0.0119f,0.015f,-0.01667f), rot = new Vector3(-19f,-3,0), scale = 0.68333f },
            new HatOffset { key = "Hat_BjornUndead", pos = new Vector3(0,0.19429f,-0.11071f), rot = new Vector3(-16,0,0), scale = 0.86667f },
            new HatOffset { key = "Hat_BonemawSerpent", pos = new Vector3(0,-0.16f,-0.08167f), rot = new Vector3(-63.28571f,0,0), scale = 1.1f },
            new HatOffset { key = "Hat_CharredArcher", pos = new Vector3(0,0.17357f,-0.015f), rot = new Vector3(40.71429f,0,180), scale = 1.05f },
            new HatOffset { key = "Hat_Bonemass", pos = new Vector3(0.025f,0.22048f,-0.10333f), rot = new Vector3(-13f,-7,0), scale = 1.05f },
            new HatOffset { key = "Hat_DraugrFem", pos = new Vector3(0,0,-0.055f), rot = new Vector3(-15f,0,0), scale = 1.25f },
            new HatOffset { key = "Hat_Elaking", pos = new Vector3(0,-0.00952f,0.16976f), rot = new Vector3(58.57142f,0,0), scale = 6.35834f },
            new HatOffset { key = "Hat_DragonQueen", pos = new Vector3(0,-0.065f,-0.08f), rot = new Vector3(-40,0,0), scale = 1.4f },
            new HatOffset { key = "Hat_Eikthyr", pos = new Vector3(0,-0.13524f,-0.09452f), rot = new Vector3(-35f,0,0), scale = 2.4f },
            new HatOffset { key = "Hat_Dvergr", pos = new Vector3(0,-0.0119f,0.04762f), rot = new Vector3(-81.42857f,0,0), scale = 0.55f },
            new HatOffset { key = "Hat_Cultist_Hildir", pos = new Vector3(0,-0.035f,-0.12786f), rot = new Vector3(0,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_CharredMelee", pos = new Vector3(0,0.03071f,-0.05643f), rot = new Vector3(0,0,0), scale = 0.73333f },
            new HatOffset { key = "Hat_DraugrElite", pos = new Vector3(0,0.03f,-0.075f), rot = new Vector3(-5,0,0), scale = 0.9f },
            new HatOffset { key = "Hat_Serpent", pos = new Vector3(0,0.11762f,-0.15024f), rot = new Vector3(-6,0,0), scale = 0.9f },
            new HatOffset { key = "Hat_SGolem", pos = new Vector3(0.015f,0.04f,-0.025f), rot = new Vector3(0,0,-1f), scale = 0.8f },
            new HatOffset { key = "Hat_Deathsquito", pos = new Vector3(0,0,-0.02f), rot = new Vector3(0,0,0), scale = 1.05f },
            new HatOffset { key = "Hat_Draugr", pos = new Vector3(0,0,-0.07143f), rot = new Vector3(0,0,0), scale = 1.05f },
            new HatOffset { key = "Hat_Boar", pos = new Vector3(0,-0.005f,0.01f), rot = new Vector3(-6.42857f,0,0), scale = 0.78333f },
            new HatOffset { key = "Hat_Wraith", pos = new Vector3(0,0,0.025f), rot = new Vector3(-5,0,2f), scale = 1f },
            new HatOffset { key = "Hat_GoblinBrute", pos = new Vector3(0,-0.055f,-0.07143f), rot = new Vector3(-48.85714f,0,0), scale = 1.01667f },
            new HatOffset { key = "Hat_Abomination", pos = new Vector3(0,0.08333f,-0.10714f), rot = new Vector3(6.42857f,0,-15f), scale = 1.5f },
            new HatOffset { key = "Hat_Cultist", pos = new Vector3(0,-0.01f,-0.14595f), rot = new Vector3(2,0,0), scale = 1f },
            new HatOffset { key = "Hat_Mole", pos = new Vector3(-0.005f,0.20381f,0f), rot = new Vector3(-90,0,0), scale = 0.7f },
            new HatOffset { key = "Hat_Morgen", pos = new Vector3(0,-0.10214f,-0.10619f), rot = new Vector3(-55.71429f,0f,0f), scale = 0.63333f },
            new HatOffset { key = "Hat_Hatchling", pos = new Vector3(0.01f,-0.015f,-0.095f), rot = new Vector3(0,0,0), scale = 1.5f },
            new HatOffset { key = "Hat_Growth", pos = new Vector3(0,0.035f,-0.025f), rot = new Vector3(-27.85714f,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_Goblin", pos = new Vector3(0,-0.01f,-0.08f), rot = new Vector3(7f,0,0), scale = 1.05f },
            new HatOffset { key = "Hat_GoblinBruteBrosShaman", pos = new Vector3(0,-0.07143f,-0.04762f), rot = new Vector3(-68.57143f,0,0), scale = 0.9f },
            new HatOffset { key = "Hat_FallenValkyrie", pos = new Vector3(0,-0.03f,0.02381f), rot = new Vector3(-68.57143f,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_Hare", pos = new Vector3(0,-0.09024f,0.09024f), rot = new Vector3(0,0,-180f), scale = 0.2f },
            new HatOffset { key = "Hat_Kvastur", pos = new Vector3(0,0.07143f,-0.05262f), rot = new Vector3(105f,165f,0), scale = 0.71667f },
            new HatOffset { key = "Hat_Moose", pos = new Vector3(0,0.04024f,-0.17476f), rot = new Vector3(60f,0,0), scale = 2.33333f },
            new HatOffset { key = "Hat_GoblinKing", pos = new Vector3(0,-0.015f,-0.05952f), rot = new Vector3(-49,0,0), scale = 0.7f },
            new HatOffset { key = "Hat_GoblinBruteBrosBrute", pos = new Vector3(0,-0.11214f,-0.03095f), rot = new Vector3(-51.42857f,0,0), scale = 0.95f },
            new HatOffset { key = "Hat_GoblinShaman", pos = new Vector3(0,-0.01643f,0f), rot = new Vector3(-70.42857f,0,0), scale = 0.9f },
            new HatOffset { key = "Hat_Asksvin", pos = new Vector3(0,0.03f,0.15476f), rot = new Vector3(72.85714f,0,0), scale = 0.8f },
            new HatOffset { key = "Hat_Gjall", pos = new Vector3(0,0,0.15476f), rot = new Vector3(92.42857f,0,0), scale = 0.61667f },
            new HatOffset { key = "Hat_Fader", pos = new Vector3(0,-0.10714f,-0.13762f), rot = new Vector3(-10,0,180f), scale = 0.85f },
            new HatOffset { key = "Hat_Seal", pos = new Vector3(-0.01f,0.02071f,0.12476f), rot = new Vector3(68.57143f,0,0), scale = 3f },
            new HatOffset { key = "Hat_Tick", pos = new Vector3(-0.015f,-0.06071f,0.07786f), rot = new Vector3(-84,180f,0f), scale = 1.4f },
            new HatOffset { key = "Hat_SkeletonPoison", pos = new Vector3(0,0.03f,-0.05952f), rot = new Vector3(4.28571f,0,0), scale = 0.58333f },
            new HatOffset { key = "Hat_JotunWitch", pos = new Vector3(0,-0.05381f,0.11095f), rot = new Vector3(55.57143f,0,0), scale = 3.8f },
            new HatOffset { key = "Hat_JotunWarrior", pos = new Vector3(0f,-0.0231f,0.05952f), rot = new Vector3(51.42857f,0,0), scale = 3.57857f },
            new HatOffset { key = "Hat_SeekerBrute", pos = new Vector3(0,0.075f,0f), rot = new Vector3(0,0,0), scale = 1.05f },
            new HatOffset { key = "Hat_Volture", pos = new Vector3(0,0.08905f,-0.11905f), rot = new Vector3(90,0,0), scale = 1.35f },
            new HatOffset { key = "Hat_SeekerQueen", pos = new Vector3(0f,-0.18405f,-0.2131f), rot = new Vector3(0,0,180), scale = 1f },
        };

        /// <summary>
        /// Full path of the offsets file, set in Awake before Load runs; Save writes to the same
        /// path.
        /// </summary>
        private string _savePath;

        // ---- runtime state ----
        private GameObject _lastInstance;
        /// <summary>
        /// The hat's own local transform, captured once per new hat instance, so each frame's
        /// offset is applied to it and never stacks on last frame's result.
        /// </summary>
        private Vector3 _baselinePos;
        private Quaternion _baselineRot = Quaternion.identity;
        private Vector3 _baselineScale = Vector3.one;
        /// <summary>
        /// Key of the worn hat, or null when no helmet is worn or its hash is not in the hat map;
        /// the window uses it to choose between This hat and Default.
        /// </summary>
        private string _currentHatKey;

        // ---- UI state ----
        private bool _open;
        /// <summary>
        /// Chooses whether the window edits the worn hat's own entry or the Default entry.
        /// </summary>
        private bool _editThisHat = true;
        /// <summary>
        /// Height 0 lets GUILayout.Window size the window to its contents.
        /// </summary>
        private Rect _window = new Rect(24, 24, 370, 0);
        /// <summary>
        /// Fixed id that IMGUI uses to tell this window apart from other windows across frames.
        /// </summary>
        private const int WindowId = 1262698836; // "KCAT"
        /// <summary>
        /// Built lazily inside RichLabel, because GUI.skin can only be read during OnGUI.
        /// </summary>
        private static GUIStyle _richLabel;

        // ---------------------------------------------------------------- lifecycle

        private void Awake()
        {
            // The file lives in the shared BepInEx config folder, so its values apply to every
            // character on this install.
            _savePath = Path.Combine(Paths.ConfigPath, "KinCatalysts_HatOffsets.cfg");
            Debug.Log("[KinCatalysts] Hat offsets file: " + _savePath);

            // Shipped defaults — overwritten below by any saved values
            foreach (HatOffset seed in BuiltinDefaults)
                _offsets[seed.key] = Clone(seed);

            // Load runs after the built-in copies are in place, so a saved key replaces its
            // built-in values and any key not in the file keeps the built-in values.
            Load();

            // Ensures Resolve and GetOrCreate can always index the Default entry, even if the
            // built-in table or the file lacked it.
            if (!_offsets.ContainsKey(DefaultKey))
                _offsets[DefaultKey] = new HatOffset { key = DefaultKey };
        }

        /// <summary>
        /// Polls the enable setting and toggle key each frame; a missing enable setting counts as
        /// enabled.
        /// </summary>
        private void Update()
        {
            // The enable setting controls whether the tool is available at all,
            // the toggle key opens and closes the window.
            if (Plugin.HatEditorEnabled == null || Plugin.HatEditorEnabled.Value)
            {
                // GetKeyDown fires only on the frame the key goes down, so holding the key toggles
                // the window once.
                if (Plugin.HatEditorToggleKey != null && Input.GetKeyDown(Plugin.HatEditorToggleKey.Value))
                    SetOpen(!_open);
            }
            else if (_open)
            {
                // Turning the setting off while the window is open closes it through SetOpen, so
                // the edits are still saved.
                SetOpen(false);
            }
        }

        /// <summary>
        /// Single place that opens or closes the window, so input blocking and saving on close stay
        /// in step with the visible state.
        /// </summary>
        private void SetOpen(bool open)
        {
            // OnGUI reads this flag to decide whether to draw the window at all.
            _open = open;

            // Keep mouse input from leaking through to the game world
            try { GUIManager.BlockInput(open); } catch { }

            // Saving on every close means edits reach the file even when the Save button is never
            // pressed.
            if (!open)
                Save();
        }

        // ---------------------------------------------------------------- apply

        private static VisEquipment GetLocalVisEquipment()
        {
            // Null before a local player exists, for example in menus; LateUpdate then clears its
            // tracked hat state.
            Player player = Player.m_localPlayer;
            return player != null ? player.GetComponentInChildren<VisEquipment>() : null;
        }

        /// <summary>
        /// Runs after every Update, so it overwrites any transform the equipment code set on the
        /// hat earlier in the frame.
        /// </summary>
        private void LateUpdate()
        {
            VisEquipment vis = GetLocalVisEquipment();
            if (vis == null || FiInstance == null || FiHash == null)
            {
                // Forgetting the last instance here makes the next hat that appears capture a
                // fresh baseline.
                _lastInstance = null;
                _currentHatKey = null;
                return;
            }

            GameObject instance = FiInstance.GetValue(vis) as GameObject;
            // The helmet hash comes from the same VisEquipment, so it matches the instance read
            // just above.
            int hash = (int)FiHash.GetValue(vis);

            string key;
            // TryGetValue leaves key null for unmapped hashes, which the check below treats like
            // no hat worn.
            Plugin.HelmetHashToHatName.TryGetValue(hash, out key);

            if (instance == null || key == null)
            {
                _lastInstance = null;
                _currentHatKey = null;
                return;
            }
            // Set before the baseline check, so the editor shows the key from the first frame the
            // hat appears.
            _currentHatKey = key;

            // A freshly equipped hat restarts at the baked-in transform.
            if (instance != _lastInstance)
            {
                // A new instance means a re-equip or a new model; its current transform becomes
                // the baseline, and while the same instance stays worn the baseline is kept.
                _baselinePos = instance.transform.localPosition;
                _baselineRot = instance.transform.localRotation;
                _baselineScale = instance.transform.localScale;
                _lastInstance = instance;
            }

            // Resolve returns the hat's own entry if one exists, otherwise Default; an edited
            // entry takes effect on this same frame.
            HatOffset o = Resolve(key);
            // Scales at or below 0.0001 fall back to 1 so a hat can never shrink to nothing.
            float scale = o.scale <= 0.0001f ? 1f : o.scale;

            // Example for Hat_Lox with a baseline position of (0, 0.1, 0): 0.1 + -0.17858 gives
            // (0, -0.07858, -0.15476), and a baseline scale of (1, 1, 1) becomes 0.78333 on each
            // axis.
            instance.transform.localPosition = _baselinePos + o.pos;
            // The offset rotation multiplies on the right, so it turns the hat about its own
            // baseline axes, not about the parent's axes.
            instance.transform.localRotation = _baselineRot * Quaternion.Euler(o.rot);
            instance.transform.localScale = _baselineScale * scale;
        }

        // ---------------------------------------------------------------- data

        private static HatOffset Clone(HatOffset o)
        {
            // A separate object is needed because HatOffset is a class: editing a shared reference
            // would change the built-in table and break Reset.
            return new HatOffset { key = o.key, pos = o.pos, rot = o.rot, scale = o.scale };
        }

        /// <summary>Shipped default for a key — "Reset" restores these instead of zeros.</summary>
        private static HatOffset FindBuiltin(string key)
        {
            // Linear search through the built-in table; returns the built-in entry itself, which
            // callers only read.
            foreach (HatOffset o in BuiltinDefaults)
                if (o.key == key)
                    return o;
            return null;
        }

        /// <summary>Specific override wins; otherwise fall back to the Default entry.</summary>
        private HatOffset Resolve(string key)
        {
            // Any key other than null that has no entry of its own falls through to Default; a
            // null key also gets Default.
            HatOffset specific;
            if (key != null && _offsets.TryGetValue(key, out specific))
                return specific;
            // Cannot miss, because Awake always adds Default and nothing removes it.
            return _offsets[DefaultKey];
        }

        /// <summary>Editing target — specific hat entries are created on demand.</summary>
        private HatOffset GetOrCreate(string key)
        {
            // Returns the live dictionary entry, so the caller's edits change what LateUpdate
            // applies.
            HatOffset o;
            if (!_offsets.TryGetValue(key, out o))
            {
                // A new override starts from Default, so opening the editor doesn't move the hat.
                o = Clone(_offsets[DefaultKey]);
                // The copy keeps Default's key until it is renamed here; without this the new
                // entry would be saved under the Default key.
                o.key = key;
                _offsets[key] = o;
            }
            return o;
        }

        // ---------------------------------------------------------------- gui

        private void OnGUI()
        {
            if (!_open)
                return;

            _window = GUILayout.Window(WindowId, _window, DrawWindow, "Kin Catalysts — Hat Editor");
        }

        /// <summary>
        /// Runs every frame while open: picks the edit target, binds the sliders straight to that
        /// entry's fields, then handles the action buttons.
        /// </summary>
        private void DrawWindow(int id)
        {
            // --- target row ---
            if (_currentHatKey != null)
                GUILayout.Label("Worn hat: <b>" + _currentHatKey + "</b>", RichLabel());
            else
                GUILayout.Label("<i>No mod hat worn — editing Default.</i>", RichLabel());

            // Two toggles act as radio buttons: clicking the one already on returns false and
            // changes nothing, clicking the other one sets the flag.
            GUILayout.BeginHorizontal();
            bool canOverride = _currentHatKey != null;
            // With no mapped hat worn the This hat toggle is greyed out and drawn off.
            GUI.enabled = canOverride;
            if (GUILayout.Toggle(_editThisHat && canOverride, " This hat", GUILayout.Width(110f)) && canOverride)
                _editThisHat = true;
            GUI.enabled = true;
            // With no hat worn this toggle is drawn on and returns true each frame, which clears
            // _editThisHat, so the next worn hat opens on Default until This hat is chosen again.
            if (GUILayout.Toggle(!_editThisHat || !canOverride, " Default (all hats)"))
                _editThisHat = false;
            GUILayout.EndHorizontal();

            // Falls back to Default whenever no mapped hat is worn, whatever the toggle state.
            string editKey = (_editThisHat && _currentHatKey != null) ? _currentHatKey : DefaultKey;
            // Controls the label and which action buttons appear below.
            bool specific = editKey != DefaultKey;
            // Merely opening the editor on a worn hat creates an override for it, a copy of
            // Default, which then wins over Default and gets saved on Close.
            HatOffset o = GetOrCreate(editKey);

            GUILayout.Space(4f);
            // The key is shown as given, while the Default entry gets a readable name.
            GUILayout.Label("<b>Editing:</b> " + (specific ? editKey : "Default"), RichLabel());
            if (specific && _offsets.ContainsKey(DefaultKey))
                GUILayout.Label("<size=10>This hat ignores the Default offset.</size>", RichLabel());

            // --- position ---
            GUILayout.Space(6f);
            GUILayout.Label("<b>Position (m)</b>", RichLabel());
            // Each Row result is written straight back into the entry, so dragging a slider moves
            // the worn hat on the next LateUpdate.
            o.pos.x = Row("X", o.pos.x, -1.0f, 1.0f, 0.005f);
            o.pos.y = Row("Y", o.pos.y, -1.0f, 1.0f, 0.005f);
            o.pos.z = Row("Z", o.pos.z, -1.0f, 1.0f, 0.005f);

            // --- rotation ---
            GUILayout.Space(6f);
            GUILayout.Label("<b>Rotation (deg)</b>", RichLabel());
            // Euler angles are limited to -180..180, which covers a full turn on each axis.
            o.rot.x = Row("X", o.rot.x, -180f, 180f, 1f);
            o.rot.y = Row("Y", o.rot.y, -180f, 180f, 1f);
            o.rot.z = Row("Z", o.rot.z, -180f, 180f, 1f);

            // --- scale ---
            GUILayout.Space(6f);
            GUILayout.Label("<b>Size (×)</b>", RichLabel());
            // The slider minimum of 0.2 keeps the scale above LateUpdate's near-zero fallback of 1
            // while it is edited here.
            o.scale = Row("S", o.scale, 0.2f, 10f, 0.05f);

            // --- actions ---
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // Reset changes only the entry being edited; other hats and Default keep their values.
            if (GUILayout.Button("Reset"))
            {
                // Restore the shipped sample values for this entry (zeros for Default).
                HatOffset builtin = FindBuiltin(editKey);
                // A hat with no built-in entry resets to zero offsets and scale 1.
                o.pos   = builtin != null ? builtin.pos   : Vector3.zero;
                o.rot   = builtin != null ? builtin.rot   : Vector3.zero;
                o.scale = builtin != null ? builtin.scale : 1f;
            }
            if (specific && GUILayout.Button("Copy Default"))
            {
                // Start the specific hat from the current Default values so the
                // shared head tuning carries over and you only adjust the delta.
                HatOffset def = _offsets[DefaultKey];
                // Vector3 is a struct, so these assignments copy the values, and later edits to
                // this hat leave Default unchanged.
                o.pos   = def.pos;
                o.rot   = def.rot;
                o.scale = def.scale;
            }
            // After removal the worn hat goes back to Default on the next LateUpdate.
            if (specific && GUILayout.Button("Delete override"))
            {
                _offsets.Remove(editKey);
                // Switching to Default stops the next redraw from calling GetOrCreate on the
                // deleted key and creating it again at once.
                _editThisHat = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Writes all entries now without closing the window.
            if (GUILayout.Button("Save"))
                Save();
            if (GUILayout.Button("Close"))
                SetOpen(false);
            GUILayout.EndHorizontal();

            // The count includes built-in and saved hat entries, not only ones the player edited.
            GUILayout.Label(string.Format("<size=10>Overrides saved: {0} • auto-saves on Close</size>", CountSpecific()), RichLabel());

            // A 24-pixel strip along the top is the drag handle; its large width simply spans the
            // whole window.
            GUI.DragWindow(new Rect(0f, 0f, 100000f, 24f));
        }

        /// <summary>
        /// Counts every entry except Default, for the status line.
        /// </summary>
        private int CountSpecific()
        {
            int n = 0;
            foreach (string key in _offsets.Keys)
                if (key != DefaultKey)
                    n++;
            return n;
        }

        /// <summary>
        /// Shared style with rich text turned on, so the labels can use bold, italic and size tags.
        /// </summary>
        private static GUIStyle RichLabel()
        {
            if (_richLabel == null)
            {
                _richLabel = new GUIStyle(GUI.skin.label) { richText = true };
            }
            return _richLabel;
        }

        /// <summary>
        /// One labelled slider with step buttons; returns the new value and takes the old value on
        /// each call, so it keeps no state of its own.
        /// </summary>
        private static float Row(string label, float val, float min, float max, float step)
        {
            GUILayout.BeginHorizontal();

            GUILayout.Label(label, GUILayout.Width(16f));
            // A step button changes the value before the slider draws, so the slider shows the
            // stepped value in the same frame.
            if (GUILayout.Button("−", GUILayout.Width(26f)))
                val -= step;
            val = GUILayout.HorizontalSlider(val, min, max, GUILayout.Width(180f));
            if (GUILayout.Button("+", GUILayout.Width(26f)))
                val += step;

            // Clamps both step and slider results, and also pulls any loaded value outside the
            // range back inside once this entry is drawn. Example: 0.998 plus a step of 0.005
            // gives 1.003, clamped to 1, shown as "1".
            val = Mathf.Clamp(val, min, max);
            // Shows up to three decimals, while the file keeps five.
            GUILayout.Label(val.ToString("0.###"), GUILayout.Width(52f));

            GUILayout.EndHorizontal();
            return val;
        }

        // ---------------------------------------------------------------- persistence

        private void Load()
        {
            // Any exception stops the read but keeps entries already parsed, and is logged as a
            // warning.
            try
            {
                // A missing file is normal on first run; the built-in values then stand.
                if (!File.Exists(_savePath))
                    return;

                int count = 0;
                foreach (string raw in File.ReadAllLines(_savePath))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with '#' are skipped, so the header Save
                    // writes is ignored on reading.
                    if (line.Length == 0 || line[0] == '#')
                        continue;

                    // Expected form: key|x,y,z|x,y,z|scale. Extra fields after the fourth are
                    // ignored, and lines with fewer than four fields are skipped.
                    string[] p = line.Split('|');
                    if (p.Length < 4)
                        continue;

                    string key = p[0].Trim();
                    if (key.Length == 0)
                        continue;

                    // Parts that will not parse do not reject the line: a bad vector part reads as
                    // 0 and a bad scale as 1.
                    HatOffset o = new HatOffset
                    {
                        key   = key,
                        pos   = ParseVector3(p[1]),
                        rot   = ParseVector3(p[2]),
                        scale = ParseFloat(p[3], 1f)
                    };
                    // Same near-zero guard as LateUpdate, applied on reading so the sliders never
                    // start on a zero scale.
                    if (o.scale <= 0.0001f)
                        o.scale = 1f;

                    // A key that appears twice in the file keeps its last line.
                    _offsets[key] = o;
                    count++;
                }

                Debug.Log(string.Format("[KinCatalysts] Loaded {0} hat offset(s) from {1}", count, _savePath));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KinCatalysts] Failed to load hat offsets: " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary, including Default and all built-in entries,
        /// so later edits to the built-in table do not reach keys already saved.
        /// </summary>
        private void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add("# Kin Catalysts hat offsets");
                lines.Add("# key | posX,posY,posZ | rotX,rotY,rotZ | scale");

                foreach (HatOffset o in _offsets.Values)
                {
                    // Example line: Hat_Lox|0,-0.17858,-0.15476|0,0,0|0.78333. Invariant culture
                    // keeps '.' as the decimal mark, so commas split only the vector parts.
                    lines.Add(o.key + "|" + FormatVector3(o.pos) + "|" + FormatVector3(o.rot) + "|" +
                              o.scale.ToString("0.#####", CultureInfo.InvariantCulture));
                }

                File.WriteAllLines(_savePath, lines.ToArray());
                Debug.Log(string.Format("[KinCatalysts] Saved {0} hat offset(s) to {1}", _offsets.Count, _savePath));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[KinCatalysts] Failed to save hat offsets: " + e.Message);
            }
        }

        /// <summary>
        /// Missing parts read as 0, so "0.1" gives (0.1, 0, 0).
        /// </summary>
        private static Vector3 ParseVector3(string s)
        {
            string[] a = s.Split(',');
            return new Vector3(
                a.Length > 0 ? ParseFloat(a[0], 0f) : 0f,
                a.Length > 1 ? ParseFloat(a[1], 0f) : 0f,
                a.Length > 2 ? ParseFloat(a[2], 0f) : 0f);
        }

        private static float ParseFloat(string s, float fallback)
        {
            float v;
            // Invariant culture matches the format Save writes, whatever the player's locale; text
            // that will not parse returns the fallback.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        private static string FormatVector3(Vector3 v)
        {
            // Five decimals at most, with trailing zeros dropped, so 1.50000 is written as 1.5.
            return v.x.ToString("0.#####", CultureInfo.InvariantCulture) + "," +
                   v.y.ToString("0.#####", CultureInfo.InvariantCulture) + "," +
                   v.z.ToString("0.#####", CultureInfo.InvariantCulture);
        }
    }
}
