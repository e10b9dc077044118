/*
 * Links non-boss creatures to the first trophy in their drop lists by scanning ZNetScene prefabs.
 * Lookups by trophy name then return the creature prefab, the trophy prefab, a localized creature
 * name, and the biome or biomes the trophy may come from. Build must run first; before that,
 * catalog lookups return false, None or an empty sequence. Biome answers take three sources in
 * priority order: custom recipe biomes, fixed overrides, then a guess from the creature's faction
 * and name. OriginatesAt compares that answer with the biome at a world position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CreatureBait
{
    internal static class TrophyCatalog
    {
        /// <summary>
        /// Keyed by trophy prefab name; the value is the Character component of the creature prefab
        /// chosen for that trophy.
        /// </summary>
        private static Dictionary<string, Character> _characterByTrophy;
        /// <summary>
        /// This map and the biome map are keyed by the trophy name's stable hash, so each lookup
        /// hashes the name the same way before searching.
        /// </summary>
        private static Dictionary<int, GameObject> _characterPrefabByTrophyHash;
        private static Dictionary<int, Heightmap.Biome> _biomeByTrophyHash;
        private static Dictionary<string, GameObject> _trophyPrefabByName;

        /// <summary>
        /// Becomes true after any Build call, even one that aborted because ZNetScene was missing,
        /// since the maps are created before that check.
        /// </summary>
        public static bool IsReady => _characterByTrophy != null;

        public static IReadOnlyDictionary<string, Character> CharacterByTrophy => _characterByTrophy;

        public static void Build()
        {
            // Every call starts from new, empty maps, so earlier results are discarded.
            _characterByTrophy = new Dictionary<string, Character>();
            _characterPrefabByTrophyHash = new Dictionary<int, GameObject>();
            _biomeByTrophyHash = new Dictionary<int, Heightmap.Biome>();
            _trophyPrefabByName = new Dictionary<string, GameObject>();

            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
            {
                CreatureBaitPlugin.Log?.LogWarning("[CreatureBait] TrophyCatalog.Build called before ZNetScene available; aborting.");
                return;
            }

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                Character character = prefab.GetComponent<Character>();
                // Bosses are skipped, so a trophy dropped only by a boss maps to no creature.
                if (character == null || character.m_boss)
                {
                    continue;
                }

                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                if (drop == null || drop.m_drops == null)
                {
                    continue;
                }

                GameObject trophyPrefab = null;
                // Only the first trophy-type drop in the creature's list is used.
                foreach (CharacterDrop.Drop d in drop.m_drops)
                {
                    if (d == null || d.m_prefab == null)
                    {
                        continue;
                    }
                    ItemDrop itemDrop = d.m_prefab.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    if (itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        trophyPrefab = d.m_prefab;
                        break;
                    }
                }

                if (trophyPrefab == null)
                {
                    continue;
                }

                string trophyName = trophyPrefab.name;
                if (_characterByTrophy.TryGetValue(trophyName, out Character existing))
                {
                    // When several creatures drop the same trophy, a later creature replaces the
                    // current one if the trophy name contains its prefab name or its name is
                    // shorter. For example, with trophy "TrophyFoo", creature "Foo" wins over
                    // "Foo_Elite" whichever comes first.
                    bool preferNew = trophyName.Contains(prefab.name) || prefab.name.Length < existing.name.Length;
                    if (!preferNew)
                    {
                        continue;
                    }
                }

                _characterByTrophy[trophyName] = character;
                // GetStableHashCode is the game's string hash and gives the key for both hashed
                // maps.
                int hash = trophyName.GetStableHashCode();
                _characterPrefabByTrophyHash[hash] = prefab;
                // The biome is guessed once here from the creature; overrides and custom lists are
                // applied only when queried.
                _biomeByTrophyHash[hash] = InferBiome(character);
                _trophyPrefabByName[trophyName] = trophyPrefab;
            }

            CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] TrophyCatalog built: {_characterByTrophy.Count} trophy->creature mappings.");
        }

        public static bool TryGetCharacterPrefab(string trophyPrefabName, out GameObject characterPrefab)
        {
            characterPrefab = null;
            if (_characterPrefabByTrophyHash == null || string.IsNullOrEmpty(trophyPrefabName))
            {
                return false;
            }

            int hash = trophyPrefabName.GetStableHashCode();
            return _characterPrefabByTrophyHash.TryGetValue(hash, out characterPrefab);
        }

        public static bool TryGetTrophyPrefab(string trophyPrefabName, out GameObject trophyPrefab)
        {
            trophyPrefab = null;
            if (_trophyPrefabByName == null || string.IsNullOrEmpty(trophyPrefabName))
            {
                return false;
            }

            // Unlike the hashed maps, this map is searched by exact name using the default
            // case-sensitive string comparison.
            return _trophyPrefabByName.TryGetValue(trophyPrefabName, out trophyPrefab);
        }

        public static Heightmap.Biome GetBiome(string trophyPrefabName)
        {
            if (_biomeByTrophyHash == null || string.IsNullOrEmpty(trophyPrefabName))
            {
                return Heightmap.Biome.None;
            }

            int hash = trophyPrefabName.GetStableHashCode();
            return _biomeByTrophyHash.TryGetValue(hash, out Heightmap.Biome biome)
                ? biome
                : Heightmap.Biome.None;
        }

        public static Heightmap.Biome GetEffectiveBiome(string trophyPrefabName)
        {
            // The override map is checked first and does not need Build; the inferred biome is the
            // fallback. The name is used exactly as given, with no clone suffix stripped here.
            return TrophyBiomeOverrides.Map.TryGetValue(trophyPrefabName, out Heightmap.Biome o)
                ? o
                : GetBiome(trophyPrefabName);
        }

        // The biome(s) this creature's trophy may enter the world in. Precedence: custom biome list
        // (RecipeConfig) > explicit override (TrophyBiomeOverrides) > inferred. The returned
        // value may be a multi-flag set.
        public static Heightmap.Biome AllowedBiomes(string trophyPrefabName)
        {
            // The clone suffix is stripped first, so a live object's name like "TrophyFoo (Clone)"
            // is looked up as "TrophyFoo".
            string name = StripCloneSuffix(trophyPrefabName);
            // A custom entry of None counts as absent, so the lookup falls through to the override
            // and the inferred biome.
            if (RecipeConfig.TryGetBiomes(name, out Heightmap.Biome custom) && custom != Heightmap.Biome.None)
            {
                return custom;
            }

            return GetEffectiveBiome(name);
        }

        // True if the trophy may originate from a world position (or if unknown). Multi-flag
        // spawns pass when ANY of the creature's allowed biomes match.
        public static bool OriginatesAt(string trophyNameOrClone, Vector3 pos)
        {
            Heightmap.Biome want = AllowedBiomes(trophyNameOrClone);
            // None means no source knows a biome, and the check passes rather than blocking.
            if (want == Heightmap.Biome.None)
            {
                return true;
            }

            Heightmap.Biome at = Heightmap.FindBiome(pos);
            // This is a bitwise overlap test: with want = Swamp|BlackForest and the position in
            // BlackForest, the overlap is non-zero and the result is true.
            return (want & at) != 0;
        }

        public static string StripCloneSuffix(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return n;
            }
            // Cuts at the first "(" and trims trailing spaces, so "Foo (Clone)" becomes "Foo". A
            // "(" at index 0, or none at all, leaves the string unchanged.
            int i = n.IndexOf('(');
            return i <= 0 ? n : n.Substring(0, i).TrimEnd();
        }

        public static IEnumerable<string> AllTrophyNames()
        {
            if (_characterByTrophy == null)
            {
                return Enumerable.Empty<string>();
            }
            // Returns the dictionary's key view, not a copy; a later Build creates a new
            // dictionary, so a view already handed out keeps the old names.
            return _characterByTrophy.Keys;
        }

        public static bool TryGetCreatureName(string trophyPrefabName, out string localizedName)
        {
            localizedName = null;
            if (!TryGetCharacterPrefab(trophyPrefabName, out GameObject characterPrefab) || characterPrefab == null)
            {
                return false;
            }

            Character character = characterPrefab.GetComponent<Character>();
            string raw = character != null ? character.m_name : null;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // Falls back to the raw name token when no Localization instance exists.
            localizedName = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
            return true;
        }

        /// <summary>
        /// Guesses a biome from the creature's faction, then refines mixed factions by prefab-name
        /// prefix, compared without regard to case.
        /// </summary>
        private static Heightmap.Biome InferBiome(Character character)
        {
            string name = character != null ? character.name : string.Empty;
            name = name ?? string.Empty;

            // A null character is treated as AnimalsVeg with an empty name, which ends at Meadows.
            Character.Faction faction = character != null ? character.m_faction : Character.Faction.AnimalsVeg;

            switch (faction)
            {
                case Character.Faction.ForestMonsters:
                    return Heightmap.Biome.BlackForest;
                case Character.Faction.MountainMonsters:
                    return Heightmap.Biome.Mountain;
                case Character.Faction.PlainsMonsters:
                    return Heightmap.Biome.Plains;
                case Character.Faction.MistlandsMonsters:
                case Character.Faction.Dverger:
                    return Heightmap.Biome.Mistlands;
                case Character.Faction.SeaMonsters:
                    return Heightmap.Biome.Ocean;
                case Character.Faction.Undead:
                    // Undead names starting with Skeleton or Ghost map to Black Forest; all other
                    // undead map to Swamp.
                    if (name.StartsWith("Skeleton", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Ghost", StringComparison.OrdinalIgnoreCase))
                    {
                        return Heightmap.Biome.BlackForest;
                    }

                    return Heightmap.Biome.Swamp;
                case Character.Faction.Demon:
                    // Surtling names map to Swamp; every other demon maps to Ash Lands.
                    if (name.StartsWith("Surtling", StringComparison.OrdinalIgnoreCase))
                    {
                        return Heightmap.Biome.Swamp;
                    }

                    return Heightmap.Biome.AshLands;
                case Character.Faction.AnimalsVeg:
                    // These prefix groups are tested in order, so a name matching an earlier group
                    // never reaches a later one; an animal matching none of them maps to Meadows.
                    if (name.StartsWith("Wolf", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Fenring", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Ulv", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Bat", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Hatchling", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Drake", StringComparison.OrdinalIgnoreCase))
                    {
                        return Heightmap.Biome.Mountain;
                    }

                    if (name.StartsWith("Lox", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Asksvin", StringComparison.OrdinalIgnoreCase))
                    {
                        // Within this pair, Asksvin names map to Ash Lands and Lox names to
                        // Plains.
                        return name.StartsWith("Asksvin", StringComparison.OrdinalIgnoreCase)
                            ? Heightmap.Biome.AshLands
                            : Heightmap.Biome.Plains;
                    }

                    if (name.StartsWith("Hare", StringComparison.OrdinalIgnoreCase))
                    {
                        return Heightmap.Biome.Mistlands;
                    }

                    return Heightmap.Biome.Meadows;
                // Factions with no case above, such as players or boss factions, also fall back to
                // Meadows.
                default:
                    return Heightmap.Biome.Meadows;
            }
        }
    }
}
