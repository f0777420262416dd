// A plain stand-in of the game: its item database, items, recipes, status effects, spawn system,
// creature drops and the local player with its status effects and visible helmet. Only what the
// plug-in reads and what the example host needs to play the game's part.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The game has registered its prefabs; mod libraries hook in here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(i => i.name == name);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se.NameHash() == nameHash);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public string m_craftingStation;
    public int m_minStationLevel;
    public List<Requirement> m_resources = new List<Requirement>();

    public class Requirement
    {
        public string m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            Material,
            Helmet,
            Trophy
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public float m_armor;
            public float m_armorPerLevel;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a: the same number for the same text in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>What each entry of the last update went by.</summary>
    public List<SpawnData> m_wentBy = new List<SpawnData>();

    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_spawnChance = 100f;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners)
    {
        // This only records copies of the entries; the game's version goes on to spawn creatures
        // from the list.
        m_wentBy.Clear();
        foreach (SpawnData s in spawners)
            m_wentBy.Add(new SpawnData { m_prefab = s.m_prefab, m_spawnChance = s.m_spawnChance, m_maxSpawned = s.m_maxSpawned, m_spawnInterval = s.m_spawnInterval });
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    /// <summary>Rolls each drop's chance (0 to 1) and amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (UnityEngine.Random.Range(0f, 1f) >= d.m_chance)
                continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (amount > 0)
                drops.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return drops;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect se)
    {
        if (!HaveStatusEffect(se))
            m_statusEffects.Add(se);
    }

    public void RemoveStatusEffect(StatusEffect se)
    {
        m_statusEffects.RemoveAll(s => s.NameHash() == se.NameHash());
    }

    public bool HaveStatusEffect(StatusEffect se)
    {
        return m_statusEffects.Exists(s => s.NameHash() == se.NameHash());
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_health = 25f;
    public ItemDrop m_helmetItem;
    private readonly SEMan m_seman = new SEMan();

    private void Awake()
    {
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    /// <summary>Puts on a helmet: its equip effect starts and it shows on the player.</summary>
    public bool EquipItem(ItemDrop item)
    {
        // Only helmets are accepted here; the game also equips weapons, armour and other gear
        // through this call.
        if (item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet)
            return false;
        UnequipItem();
        m_helmetItem = item;
        if (item.m_itemData.m_shared.m_equipStatusEffect != null)
            m_seman.AddStatusEffect(item.m_itemData.m_shared.m_equipStatusEffect);
        GetComponentInChildren<VisEquipment>().SetHelmetItem(item.gameObject);
        return true;
    }

    public void UnequipItem()
    {
        if (m_helmetItem == null)
            return;
        if (m_helmetItem.m_itemData.m_shared.m_equipStatusEffect != null)
            m_seman.RemoveStatusEffect(m_helmetItem.m_itemData.m_shared.m_equipStatusEffect);
        GetComponentInChildren<VisEquipment>().SetHelmetItem(null);
        m_helmetItem = null;
    }
}

public class VisEquipment : MonoBehaviour
{
    public GameObject m_helmetItemInstance;
    public int m_currentHelmetItemHash;

    /// <summary>Shows a copy of the item's "attach" child on the player, or nothing.</summary>
    public void SetHelmetItem(GameObject itemPrefab)
    {
        if (m_helmetItemInstance != null)
            Destroy(m_helmetItemInstance);
        m_helmetItemInstance = null;
        m_currentHelmetItemHash = 0;
        if (itemPrefab == null)
            return;
        m_currentHelmetItemHash = itemPrefab.name.GetStableHashCode();
        Transform attach = itemPrefab.transform.Find("attach");
        if (attach != null)
            m_helmetItemInstance = Instantiate(attach.gameObject, transform);
    }
}
