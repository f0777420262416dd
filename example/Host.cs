// The host: it plays the game with its mod loader. It makes the game world, loads the plug-in as
// the mod loader does, and then plays the game's part for commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using DynamicTrophyAttractors;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Each accepted line is echoed as "&gt; " plus its trimmed text, then followed by the
    /// command's own output or one "error:" line, all written to the one TextWriter.
    /// </summary>
    public class Host
    {
        private readonly TextWriter _out;
        private readonly SpawnSystem _spawnSystem;

        /// <summary>The loaded plug-in.</summary>
        public Plugin Mod { get; }

        public static void Main(string[] args)
        {
            // The game folder is the first argument, "." by default; commands run one by one until
            // standard input ends.
            Host host = new Host(args.Length > 0 ? args[0] : ".", Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
                host.Run(line);
        }

        public Host(string gameFolder, TextWriter output)
        {
            _out = output;
            // This is set before any component is added, because AddComponent runs Awake at once
            // and the plug-in is added last.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            // The game world: the item database, the spawn system and the local player at the origin.
            new GameObject("_GameMain").AddComponent<ObjectDB>();
            _spawnSystem = new GameObject("_ZoneCtrl").AddComponent<SpawnSystem>();
            GameObject player = new GameObject("Player");
            player.AddComponent<VisEquipment>();
            // VisEquipment goes on first because EquipItem and UnequipItem find it with
            // GetComponentInChildren; m_localPlayer is assigned only after Player's Awake has run.
            Player.m_localPlayer = player.AddComponent<Player>();

            // The mod loader: the library the plug-in depends on first, then the plug-in.
            new GameObject("Jotunn").AddComponent<Jotunn.Main>();
            // Jotunn's Awake installs the Harmony postfix on ObjectDB.UpdateRegisters. The load
            // command depends on that postfix to raise OnPrefabsRegistered and to put the added
            // items and effects into the database.
            Mod = new GameObject("KinCatalysts").AddComponent<Plugin>();
        }

        /// <summary>Runs one command line; wrong input prints one error line.</summary>
        public void Run(string line)
        {
            // A null separator splits on any whitespace, so "  kill  Boar 3 1" gives four words;
            // blank lines and "#" lines return before the echo and print nothing.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#"))
                return;
            _out.WriteLine("> " + line.Trim());
            try
            {
                // A missing argument throws IndexOutOfRangeException, a bad number FormatException
                // or OverflowException, and an unknown key name ArgumentException; the catch below
                // turns each of these into one error line.
                switch (a[0])
                {
                    case "trophy": Trophy(a[1], new Vector3(F(a[2]), F(a[3]), F(a[4]))); break;
                    case "load": Load(); break;
                    case "equip": Equip(a[1]); break;
                    case "unequip": Player.m_localPlayer.UnequipItem(); break;
                    case "spawn": Spawn(a[1], F(a[2]), int.Parse(a[3], CultureInfo.InvariantCulture), F(a[4])); break;
                    case "kill": Kill(a[1], F(a[2]), int.Parse(a[3], CultureInfo.InvariantCulture)); break;
                    // Key names ignore case, and the press is seen only by the next frame command.
                    case "key": Input.Press(Enum.Parse<KeyCode>(a[1], true)); break;
                    // The words after N are rejoined with single spaces, so "click 2 Save  all"
                    // targets the second control drawn with the text "Save all".
                    case "click": GUI.Click(int.Parse(a[1], CultureInfo.InvariantCulture), string.Join(" ", a.Skip(2))); break;
                    case "slide": GUI.Slide(int.Parse(a[1], CultureInfo.InvariantCulture), F(a[2])); break;
                    // "frame 0" runs no frame and only reprints the last frame's GUI lines, the
                    // input flag and the helmet.
                    case "frame": Frame(a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1); break;
                    default: throw new FormatException("unknown command " + a[0]);
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
            {
                _out.WriteLine("error: " + e.Message);
            }
        }

        /// <summary>A trophy as the game has it: an item with one icon and an "attach" child holding its model.</summary>
        private void Trophy(string name, Vector3 size)
        {
            // The size goes only into the bounds of the "attach" child's renderer, centred at the
            // origin; both objects keep a scale of one.
            GameObject prefab = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            shared.m_icons = new[] { new Sprite { name = name + "_icon" } };
            GameObject attach = new GameObject("attach");
            attach.transform.parent = prefab.transform;
            attach.AddComponent<Renderer>().bounds = new Bounds(Vector3.zero, size);
            // The item is added straight to m_items, so a later load does not list it as new.
            ObjectDB.instance.m_items.Add(prefab);
        }

        private void Load()
        {
            ObjectDB db = ObjectDB.instance;
            // These copies are taken before UpdateRegisters, so the loops below print only what
            // that call appended, in the order it was appended.
            List<GameObject> items = new List<GameObject>(db.m_items);
            List<StatusEffect> effects = new List<StatusEffect>(db.m_StatusEffects);
            db.UpdateRegisters();

            foreach (GameObject item in db.m_items.Except(items))
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                _out.WriteLine("item {0}: \"{1}\", {2}, armor {3} (+{4} per level), max stack {5}, weight {6}",
                    item.name, s.m_name, s.m_itemType, N(s.m_armor), N(s.m_armorPerLevel), s.m_maxStackSize, N(s.m_weight));
                _out.WriteLine("  description: " + s.m_description);
                if (s.m_equipStatusEffect != null)
                    _out.WriteLine("  equip effect: {0} \"{1}\", icon {2}", s.m_equipStatusEffect.name, s.m_equipStatusEffect.m_name,
                        s.m_equipStatusEffect.m_icon != null ? s.m_equipStatusEffect.m_icon.name : "none");
                Recipe recipe = db.m_recipes.Find(r => r.m_item == drop);
                if (recipe != null)
                    _out.WriteLine("  recipe: {0} level {1}: {2}", recipe.m_craftingStation, recipe.m_minStationLevel,
                        string.Join(", ", recipe.m_resources.Select(r => string.Format("{0} x{1} (+{2} per level{3})",
                            r.m_resItem, r.m_amount, r.m_amountPerLevel, r.m_recover ? ", recovered" : ""))));
                // Only a direct child named "attach" counts; with one, its local scale is printed,
                // and otherwise the item's own scale.
                Transform attach = item.transform.Find("attach");
                _out.WriteLine(attach != null ? "  attach scale: " + attach.localScale : "  scale: " + item.transform.localScale);
            }
            foreach (StatusEffect se in db.m_StatusEffects.Except(effects))
            {
                _out.WriteLine("effect {0} tooltip:", se.name);
                foreach (string tip in se.m_tooltip.Split('\n').Where(t => t.Length > 0))
                    _out.WriteLine("  " + tip);
            }
        }

        private void Equip(string itemName)
        {
            // The lookup is by prefab name; a name not in the database and an item that EquipItem
            // refuses both end as one error line.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null)
                throw new ArgumentException("no item " + itemName);
            if (!Player.m_localPlayer.EquipItem(prefab.GetComponent<ItemDrop>()))
                throw new ArgumentException(itemName + " is not a helmet");
        }

        private void Spawn(string creature, float chance, int maxSpawned, float interval)
        {
            SpawnSystem.SpawnData entry = new SpawnSystem.SpawnData
            {
                m_prefab = new GameObject(creature), m_spawnChance = chance, m_maxSpawned = maxSpawned, m_spawnInterval = interval
            };
            _spawnSystem.UpdateSpawnList(new List<SpawnSystem.SpawnData> { entry });
            // m_wentBy shows the values that UpdateSpawnList's body saw, and "after" shows the
            // entry once the call has returned; the two differ only if code around that call
            // changed the entry.
            foreach (SpawnSystem.SpawnData s in _spawnSystem.m_wentBy)
                _out.WriteLine("went by: " + Describe(s));
            _out.WriteLine("after: " + Describe(entry));
        }

        private static string Describe(SpawnSystem.SpawnData s)
        {
            return string.Format("chance {0}, max {1}, interval {2}", N(s.m_spawnChance), s.m_maxSpawned, N(s.m_spawnInterval));
        }

        private void Kill(string creature, float distance, int trophies)
        {
            GameObject body = new GameObject(creature + "(Clone)");
            body.transform.position = Player.m_localPlayer.transform.position + new Vector3(distance, 0f, 0f);
            CharacterDrop drops = body.AddComponent<CharacterDrop>();
            // The minimum and maximum both equal TROPHIES, so Range(3, 4) yields 3; with 0 the
            // amount is 0 and the trophy is left out of the list.
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("Trophy" + creature), m_amountMin = trophies, m_amountMax = trophies });
            // This drop has chance 1 and amount 1 by default, and Random.Range(0f, 1f) stays below
            // 1, so it always lists "LeatherScraps 1" unless code around GenerateDropList changes
            // the result.
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("LeatherScraps") });
            List<KeyValuePair<GameObject, int>> list = drops.GenerateDropList();
            _out.WriteLine("drops: " + string.Join(", ", list.Select(d => d.Key.name + " " + d.Value)));
            UnityEngine.Object.Destroy(body);
        }

        private static GameObject Item(string name)
        {
            // A name not in the database gets a bare object of that name, so the drop line still
            // prints a name.
            return ObjectDB.instance.GetItemPrefab(name) ?? new GameObject(name);
        }

        private void Frame(int count)
        {
            // Each frame starts a new GUI record, so only the last frame's lines are printed
            // below.
            for (int i = 0; i < count; i++)
                PlayerLoop.RunFrame();
            foreach (string shown in GUI.Shown)
                _out.WriteLine("  | " + shown);
            _out.WriteLine("input blocked: " + (GUIManager.InputBlocked ? "yes" : "no"));
            // This is the copy of the item's "attach" child that VisEquipment placed under the
            // player; it is null after unequipping, or for an item without that child.
            GameObject hat = Player.m_localPlayer.GetComponent<VisEquipment>().m_helmetItemInstance;
            _out.WriteLine(hat == null ? "hat: none" : string.Format("hat: position {0}, rotation {1}, scale {2}",
                hat.transform.localPosition, hat.transform.localRotation, hat.transform.localScale));
        }

        private static float F(string s)
        {
            // Invariant culture makes "0.5" read the same on every machine; a sign and an exponent
            // such as "1e-3" are also accepted.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string N(float f)
        {
            // At most five decimals are shown and trailing zeros are dropped: 0.123456 prints
            // "0.12346" and 3 prints "3".
            return f.ToString("0.#####", CultureInfo.InvariantCulture);
        }
    }
}
