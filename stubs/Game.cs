// Stand-in for the survival game that loads the plug-in: the members CreatureBait reads, calls and
// patches, headless. What the player is shown prints one console line, "[where] text".
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        /// <summary>The prefab the item drops as; set at run time, never copied with a prefab.</summary>
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            Trophy = 13,
            Misc = 16,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
        }
    }

    /// <summary>A dropped item knows the prefab it came from.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", string.Empty));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    /// <summary>Only an item still in the world can be picked up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true)
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview == null || nview.IsValid();
    }

    /// <summary>An ordinary pickup: into the character's inventory, out of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null || !CanPickup(false)) return false;
        // Here the pickup always succeeds, because the inventory is a plain list with no size
        // limit; the game refuses a pickup when the inventory has no room for the item.
        character.m_inventory.Add(m_itemData);
        character.Message(MessageHud.MessageType.TopLeft, "Picked up " + Localization.instance.Localize(m_itemData.m_shared.m_name));
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;
    public EffectList m_impactEffects = new EffectList();
    public GameObject m_surfaceEffects;
}

[Serializable]
public class EffectList
{
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    /// <summary>Takes over another database's items and recipes that this one lacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        foreach (GameObject item in other.m_items)
            if (!m_items.Contains(item)) m_items.Add(item);
        foreach (Recipe recipe in other.m_recipes)
            if (!m_recipes.Contains(recipe)) m_recipes.Add(recipe);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    /// <summary>Removes a networked object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) ZDOMan.instance?.DestroyZDO(nview.GetZDO());
        Object.Destroy(go);
    }

    /// <summary>True when the point's zone is within the active area around the reference zone.</summary>
    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_canSwim = true;
    public bool m_flying;
    public float m_health = 10f;
    public int m_level = 1;

    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
    }

    public bool IsDead() => m_health <= 0f;

    public void SetLevel(int level) => m_level = level;

    /// <summary>What the character is told shows on the HUD.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);

    /// <summary>Interiors (dungeons) lie high above the ground.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}

public class Humanoid : Character
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    /// <summary>Biome at a point, by the host's world layout.</summary>
    public static Biome FindBiome(Vector3 point) => WorldLayout.BiomeAt(point);
}

/// <summary>The world's layout: the host's data, filled in by whoever builds the world.</summary>
public static class WorldLayout
{
    public static Func<Vector3, Heightmap.Biome> BiomeAt = _ => Heightmap.Biome.None;
    public static Func<Vector3, float> GroundHeightAt = _ => 0f;
}

public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public float m_zoneSize = 64f;
    public int m_activeArea = 2;

    private void Awake()
    {
        instance = this;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector2s((int)Math.Floor((point.x + size / 2f) / size), (int)Math.Floor((point.z + size / 2f) / size));
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // This stub always returns true with the world layout's height; the game's ground lookup
        // can fail and return false where no ground is found under the point.
        height = WorldLayout.GroundHeightAt(p);
        return true;
    }
}

public class EffectArea : MonoBehaviour
{
    private static readonly List<EffectArea> _areas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 10f;

    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
    }

    private void Awake() => _areas.Add(this);

    private void OnDestroy() => _areas.Remove(this);

    /// <summary>The first area of that type whose radius, widened by <paramref name="radius"/>, holds the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        _areas.Find(a => (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius);
}

public static class SpawnSystem
{
    /// <summary>Per-step level-up chance in percent; the world's own odds.</summary>
    public static float m_levelUpChance = 10f;

    public static float GetLevelUpChance(Vector3 position, float levelUpChanceOverride) =>
        levelUpChanceOverride > 0f ? levelUpChanceOverride : m_levelUpChance;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance?.CreateNewZDO();
    }

    public bool IsValid() => m_zdo != null && m_zdo.m_valid;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.m_sessionID);
    }
}

/// <summary>A networked object's data: its owner and long values by key.</summary>
public class ZDO
{
    private readonly Dictionary<string, long> _longs = new Dictionary<string, long>();
    private long _owner;
    internal bool m_valid = true;

    public long GetLong(string name, long defaultValue = 0L) => _longs.TryGetValue(name, out long v) ? v : defaultValue;

    public void Set(string name, long value) => _longs[name] = value;

    public long GetOwner() => _owner;

    public void SetOwner(long uid) => _owner = uid;

    public bool IsOwner() => _owner == ZDOMan.instance?.m_sessionID;
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    public readonly long m_sessionID;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    /// <summary>A new ZDO, owned by this machine.</summary>
    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO();
        zdo.SetOwner(m_sessionID);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => zdo.m_valid = false;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; private set; }

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[{type}] {text}");
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance { get; private set; }

    public float m_maxTextDistance = 30f;

    public enum TextType
    {
        Normal,
    }

    private void Awake()
    {
        instance = this;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => AddInworldText(type, pos, 0f, text, player);

    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf) =>
        Console.WriteLine($"[InWorld] {text}");
}

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$\w+");
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) => _words[key] = text;

    /// <summary>Replaces each $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        Token.Replace(text ?? string.Empty, m => _words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This is FNV-1a, which the game's stable hash is not, so a hash computed here differs
            // from the one the game computes for the same string.
            uint hash = 2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
