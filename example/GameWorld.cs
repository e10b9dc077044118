/*
 * Builds a small headless world and starts the game in it, optionally with the plug-in attached
 * the way the mod loader attaches it. Start must run first and in this order. It sets the config
 * folder, installs the biome and ground-height functions that the rest of the program queries
 * through WorldLayout, creates the ZDO manager, registers the words, and adds the plug-in. After
 * that it builds one object carrying the network, zone, HUD, scene and object-database components,
 * fills it with prefabs and instantiates it. Last come the player and a player-base area. Ground,
 * BiomeAt and GroundHeightAt are pure functions of x and z, so every caller sees the same fixed
 * layout.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using CreatureBait;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part: a small world (creatures with trophies, foods, stations, biome bands) and
    /// the game's start, with the plug-in loaded as BepInEx loads it.
    /// Layout along x: Ocean below 0, Meadows to 1000 (a lake at (500, 500), a player base at
    /// (300, -300), a dungeon whose floor lies at 5000 in x 600..700, z -700..-600), Black Forest to
    /// 2000, Swamp to 3000, Mountain to 4000, Plains to 5000, Mistlands beyond.
    /// </summary>
    public static class GameWorld
    {
        public static GameObject Manager { get; private set; }

        public static Player Player { get; private set; }

        public static void Start(string gameFolder, bool withPlugin, bool isServer)
        {
            // The plug-in's base constructor builds its settings file path from Paths.ConfigPath,
            // so the path must be set and the folder created before the plug-in is added below.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // These delegates answer every biome and ground-height query in the game
            // (Heightmap.FindBiome, ZoneSystem.GetGroundHeight and Ground here). Until they are
            // set, those queries return None and 0.
            WorldLayout.BiomeAt = BiomeAt;
            WorldLayout.GroundHeightAt = GroundHeightAt;
            // Each ZNetView takes its ZDO from ZDOMan.instance when it wakes, so the manager must
            // exist before any networked object is created. Without it the views stay invalid and
            // CanPickup refuses every item. The tick count becomes this machine's owner id.
            new ZDOMan(DateTime.UtcNow.Ticks);
            // Registered before any prefab uses the $enemy_ and $item_trophy_ tokens.
            Words();

            if (withPlugin)
            {
                // The plug-in is added before the game's own components exist, so its constructor
                // sees the config path but no ObjectDB or ZNetScene yet.
                Manager = Object.Instantiate(new GameObject("BepInEx_Manager"), Vector3.zero, Quaternion.identity);
                Manager.AddComponent<CreatureBaitPlugin>();
            }

            GameObject main = new GameObject("_GameMain");
            ZNet net = main.AddComponent<ZNet>();
            net.m_isServer = isServer;
            string adminList = Path.Combine(gameFolder, "adminlist.txt");
            // One admin id per line; surrounding spaces are trimmed and blank lines dropped.
            if (File.Exists(adminList)) net.m_adminList = File.ReadAllLines(adminList).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<MessageHud>();
            main.AddComponent<DamageText>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            // Prefabs are registered on the template before it is instantiated, so the
            // instantiated copy carries the same lists.
            Prefabs(scene, db);
            Object.Instantiate(main, Vector3.zero, Quaternion.identity);

            GameObject playerPrefab = new GameObject("Player");
            playerPrefab.AddComponent<ZNetView>();
            playerPrefab.AddComponent<Player>().m_name = "Player";
            // The player starts at x 100, z 0: Meadows, outside the lake, so ground height 40.
            Player = Object.Instantiate(playerPrefab, Ground(100f, 0f), Quaternion.identity).GetComponent<Player>();

            GameObject basePrefab = new GameObject("PlayerBase");
            EffectArea area = basePrefab.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase;
            area.m_radius = 10f;
            // A player base with radius 10 at (300, 40, -300). EffectArea.IsPointInsideArea finds
            // points within 10 of it, plus whatever widening the caller passes.
            Object.Instantiate(basePrefab, Ground(300f, -300f), Quaternion.identity);
        }

        /// <summary>
        /// Example: Ground(600, -650) lies in the dungeon box and gives (600, 5000, -650).
        /// </summary>
        public static Vector3 Ground(float x, float z) => new Vector3(x, GroundHeightAt(new Vector3(x, 0f, z)), z);

        /// <summary>
        /// Only x decides the biome and each band excludes its upper bound. For example, x 999.9 is
        /// Meadows while x 1000 is already BlackForest.
        /// </summary>
        private static Heightmap.Biome BiomeAt(Vector3 p) =>
            p.x < 0f ? Heightmap.Biome.Ocean
            : p.x < 1000f ? Heightmap.Biome.Meadows
            : p.x < 2000f ? Heightmap.Biome.BlackForest
            : p.x < 3000f ? Heightmap.Biome.Swamp
            : p.x < 4000f ? Heightmap.Biome.Mountain
            : p.x < 5000f ? Heightmap.Biome.Plains
            : Heightmap.Biome.Mistlands;

        private static float GroundHeightAt(Vector3 p)
        {
            // Every point with x below 0 is checked first and gets 10, whatever its z.
            if (p.x < 0f) return 10f;
            // Edges are inclusive. 5000 is above Character.InInterior's 3000, so anything standing
            // here counts as indoors.
            if (p.x >= 600f && p.x <= 700f && p.z >= -700f && p.z <= -600f) return 5000f;
            float lx = p.x - 500f, lz = p.z - 500f;
            // Inside a circle of radius 150 around (500, 500) the ground is 15, elsewhere 40.
            // Example: (600, 450) gives lx 100, lz -50, 10000 + 2500 = 12500 < 22500, so 15.
            return lx * lx + lz * lz < 150f * 150f ? 15f : 40f;
        }

        private static void Words()
        {
            foreach (string creature in new[] { "Boar", "Neck", "Greydwarf", "Draugr", "Wolf", "Deathsquito", "Serpent", "Eikthyr" })
            {
                // Keys are stored without the $ that Localize strips. For example, "$enemy_boar"
                // becomes "Boar" and "$item_trophy_boar" becomes "Boar trophy".
                Localization.instance.AddWord("enemy_" + creature.ToLowerInvariant(), creature);
                Localization.instance.AddWord("item_trophy_" + creature.ToLowerInvariant(), creature + " trophy");
            }
        }

        private static void Prefabs(ZNetScene scene, ObjectDB db)
        {
            // Wood must be in db.m_items before any Creature call, because each creature looks it
            // up there by name for its drop list; otherwise that drop's prefab would be null.
            GameObject wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, new Color(0.6f, 0.4f, 0.2f, 1f));
            Floating floating = wood.AddComponent<Floating>();
            floating.m_force = 0.8f;
            floating.m_forceDistance = 2f;
            floating.m_waterLevelOffset = 0.3f;
            // Wood goes only into the object database, not into the scene's prefab list.
            db.m_items.Add(wood);

            Creature(scene, db, "Boar", Character.Faction.AnimalsVeg, new Color(0.5f, 0.3f, 0.2f, 1f));
            Creature(scene, db, "Neck", Character.Faction.AnimalsVeg, new Color(0.3f, 0.5f, 0.2f, 1f), swims: true);
            Creature(scene, db, "Greydwarf", Character.Faction.ForestMonsters, new Color(0.4f, 0.4f, 0.4f, 1f));
            Creature(scene, db, "Draugr", Character.Faction.Undead, new Color(0.2f, 0.3f, 0.3f, 1f));
            Creature(scene, db, "Wolf", Character.Faction.AnimalsVeg, new Color(0.8f, 0.8f, 0.9f, 1f));
            Creature(scene, db, "Deathsquito", Character.Faction.PlainsMonsters, new Color(0.9f, 0.2f, 0.2f, 1f), flies: true);
            Creature(scene, db, "Serpent", Character.Faction.SeaMonsters, new Color(0.1f, 0.2f, 0.5f, 1f), swims: true);
            Creature(scene, db, "Eikthyr", Character.Faction.Boss, new Color(0.6f, 0.5f, 0.3f, 1f), boss: true);

            // Foods share one colour and sit only in the object database, so Program's drop
            // command can place them.
            foreach (string food in new[] { "Mushroom", "Raspberry", "MushroomYellow", "Carrot", "Turnip", "Ooze", "Onion", "FreezeGland", "Barley", "Cloudberries" })
                db.m_items.Add(Item(food, food, ItemDrop.ItemData.ItemType.Consumable, new Color(0.7f, 0.6f, 0.1f, 1f)));

            // Stations go only into the scene. Their "$piece_…" names have no registered word, so
            // Localize leaves them unchanged.
            foreach (string station in new[] { "piece_cauldron", "piece_workbench" })
            {
                GameObject piece = new GameObject(station);
                piece.AddComponent<CraftingStation>().m_name = "$" + station;
                scene.m_prefabs.Add(piece);
            }
        }

        private static void Creature(ZNetScene scene, ObjectDB db, string name, Character.Faction faction, Color color,
            bool swims = false, bool flies = false, bool boss = false)
        {
            // A trophy is named "Trophy" plus the creature name, for example "TrophyBoar", and is
            // registered both as an item and as a scene prefab.
            GameObject trophy = Item("Trophy" + name, "$item_trophy_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, color);
            db.m_items.Add(trophy);
            scene.m_prefabs.Add(trophy);

            GameObject prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>();
            Character character = prefab.AddComponent<Character>();
            // The prefab's GameObject name is the bare creature name, while the display name is a
            // token resolved by Localization.
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            character.m_faction = faction;
            character.m_canSwim = swims;
            character.m_flying = flies;
            character.m_boss = boss;
            CharacterDrop drop = prefab.AddComponent<CharacterDrop>();
            // Every creature drops Wood and then its own trophy, in that order.
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = db.m_items.Find(i => i.name == "Wood") });
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });
            scene.m_prefabs.Add(prefab);
        }

        private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, Color color)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = type;
            // An 8×8 texture filled with one colour gives 64 pixels, hence the count below.
            // Program.List later reads the pixel at index 32 back as the icon colour.
            Texture2D icon = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            icon.SetPixels(Enumerable.Repeat(color, 64).ToArray());
            icon.Apply();
            // The pivot is at the centre, with 100 pixels per unit.
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f) };
            return go;
        }
    }
}
