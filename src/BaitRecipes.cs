/*
 * Builds and registers crafting recipes that turn a trophy plus two foods into that trophy's Bait
 * item. RegisterAll makes sure the trophy catalog exists, seeds or loads the per-trophy recipe
 * config, and fills blank or invalid fields in the loaded entries, saving when anything changed.
 * It then looks up the trophy, Bait and food prefabs for each enabled entry and adds one recipe
 * per resolved crafting station to ObjectDB. Each recipe is named so that TrophyNameFromRecipe can
 * recover the trophy. Station lookups go through a token-keyed cache that RegisterAll clears
 * before it resolves any station.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CreatureBait;

/// <summary>
/// Prefab and recipe lookups here read ObjectDB.instance directly, so they only work once
/// RegisterAll's null check has passed.
/// </summary>
internal static class BaitRecipes
{
    /// <summary>Trophy name from a "CreatureBait_Recipe_{Trophy}@{Station}" recipe name; null for
    /// any recipe without that prefix.</summary>
    public static string TrophyNameFromRecipe(string recipeName)
    {
        // The prefix match is ordinal, so a name that uses different casing of the prefix returns
        // null.
        if (string.IsNullOrEmpty(recipeName)
            || !recipeName.StartsWith(RecipeNamePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        string body = recipeName.Substring(RecipeNamePrefix.Length);
        // Example: "CreatureBait_Recipe_TrophyX@Cauldron" leaves the body "TrophyX@Cauldron", and
        // the '@' at index 7 cuts it to "TrophyX"; a body with no '@' is returned whole.
        int at = body.IndexOf('@');
        return at < 0 ? body : body.Substring(0, at);
    }

    /// <summary>
    /// Default foods for the seed, per biome; a trophy whose effective biome is not listed here,
    /// such as DeepNorth or Ocean, gets no seeded entry at all.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, (string Food1, string Food2)> BiomeFoods = new()
    {
        { Heightmap.Biome.Meadows, ("Mushroom", "Raspberry") },
        { Heightmap.Biome.BlackForest, ("MushroomYellow", "Carrot") },
        { Heightmap.Biome.Swamp, ("Turnip", "Ooze") },
        { Heightmap.Biome.Mountain, ("Onion", "FreezeGland") },
        { Heightmap.Biome.Plains, ("Barley", "Cloudberry") },
        { Heightmap.Biome.Mistlands, ("MushroomJotunPuffs", "MushroomMagecap") },
        { Heightmap.Biome.AshLands, ("Vineberry", "MushroomSmokePuff") },
    };

    /// <summary>
    /// Seeded quantity for each of the two foods; BuildSeed writes it into both Amount1 and
    /// Amount2.
    /// </summary>
    private const int SeedFoodAmount = 10;

    /// <summary>
    /// Seeded trophy cost; loaded entries with 0 or less are also raised to 1 during RegisterAll's
    /// backfill.
    /// </summary>
    private const int SeedTrophyAmount = 1;

    /// <summary>
    /// Every recipe this class adds is named prefix + trophy + "@" + station, and
    /// TrophyNameFromRecipe parses the same prefix back off, so the two must stay in step.
    /// </summary>
    public const string RecipeNamePrefix = "CreatureBait_Recipe_";

    /// <summary>
    /// Fixed display names that take precedence over the localized name built from the trophy item.
    /// </summary>
    private static readonly Dictionary<string, string> NameOverrides = new()
    {
        { "TrophyKvastur", "Kvastur Bait" },
    };

    /// <summary>Trophy → (Food1, Food2) overrides of the biome default; an empty slot keeps
    /// that slot's biome default.</summary>
    private static readonly Dictionary<string, (string Food1, string Food2)> FoodOverrides = new()
    {
        { "TrophyAbomination", ("Bloodbag", null) },
    };

    /// <summary>Food prefabs that moved/renamed across versions: try the alias when the
    /// canonical prefab is absent.</summary>
    private static readonly Dictionary<string, string[]> FoodAliases = new()
    {
        { "Cloudberry", new[] { "Cloudberries" } },
        { "MushroomSmokePuff", new[] { "Smokepuff", "MushroomSmokepuff", "Sap" } },
        { "Vineberry", new[] { "VineBerry" } },
    };

    /// <summary>
    /// Case-insensitive keys map each accepted station name to the $piece_* label token that
    /// ResolveStationByToken searches for; the key's own spelling becomes the canonical name used
    /// in recipe names.
    /// </summary>
    private static readonly Dictionary<string, string> StationTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Cauldron", "$piece_cauldron" },
        { "Workbench", "$piece_workbench" },
    };

    /// <summary>
    /// Maps a token to the station found in ZNetScene; only hits are stored, and RegisterAll clears
    /// it before registering so entries from an earlier pass are not reused.
    /// </summary>
    private static readonly Dictionary<string, CraftingStation> _stationCache = new();

    /// <summary>Biome order for the fresh-install recipe list.</summary>
    private static readonly Heightmap.Biome[] BiomeOrder =
    {
        Heightmap.Biome.Meadows,
        Heightmap.Biome.BlackForest,
        Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains,
        Heightmap.Biome.Mistlands,
        Heightmap.Biome.AshLands,
        Heightmap.Biome.DeepNorth,
        Heightmap.Biome.Ocean,
    };

    /// <summary>
    /// Can run more than once: recipes whose name already exists in ObjectDB are skipped, so a
    /// later pass only adds recipes that are still missing.
    /// </summary>
    public static void RegisterAll()
    {
        // Without ObjectDB nothing can be looked up, so the pass returns before touching the
        // config.
        if (ObjectDB.instance == null)
        {
            return;
        }

        // The catalog must be built before the comparer and the seed below, since both ask it for
        // each trophy's effective biome.
        if (!TrophyCatalog.IsReady)
        {
            TrophyCatalog.Build();
        }

        // Recipe list grouped by biome on fresh seeds (custom entries land in their natural biome/A-Z spot).
        RecipeConfig.KeyOrder = CompareByBiomeThenName;

        // The seed is built on every pass, even when a config file already exists, because it is
        // passed to LoadOrSeed along with the config path.
        var defaults = BuildSeed();
        RecipeConfig.LoadOrSeed(BepInEx.Paths.ConfigPath, defaults);

        // Backfill for loaded entries: blank biome or station lists and non-positive trophy
        // amounts get the same defaults the seed would use, and any change marks the file for
        // saving.
        bool migrated = false;
        foreach (KeyValuePair<string, RecipeEntry> pair in RecipeConfig.Entries)
        {
            if (pair.Value == null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(pair.Value.Biomes))
            {
                // Example: a blank Biomes value on a Swamp trophy becomes "Swamp" through the
                // enum's ToString.
                pair.Value.Biomes = TrophyCatalog.GetEffectiveBiome(pair.Key).ToString();
                migrated = true;
            }

            if (pair.Value.TrophyAmount <= 0)
            {
                pair.Value.TrophyAmount = 1;
                migrated = true;
            }

            if (string.IsNullOrWhiteSpace(pair.Value.Stations))
            {
                // Meadows trophies default to "Cauldron,Workbench"; every other biome defaults to
                // "Cauldron".
                pair.Value.Stations = DefaultStationsFor(TrophyCatalog.GetEffectiveBiome(pair.Key));
                migrated = true;
            }
        }

        // Saves only when the backfill changed something or RecipeConfig reports that the stored
        // order differs from KeyOrder.
        if (migrated || RecipeConfig.NeedsReorder())
        {
            RecipeConfig.Save();
        }

        // Gated on the cauldron prefab, NOT the food prefabs: catalog entries for
        // third-party trophies can name prefab foods that don't exist, and skipping the
        // whole registration for that would strip ALL recipes while they're installed.
        // Missing food prefabs skip per-recipe inside the loop.
        _stationCache.Clear();
        // This lookup also fills _stationCache, so later ResolveStations calls reuse the cauldron.
        if (ResolveStationByToken("$piece_cauldron") == null)
        {
            CreatureBaitPlugin.Log?.LogWarning("[CreatureBait] Cauldron not found; recipes not "
                + "registered this pass (YAML written).");
            return;
        }

        // Skips are counted per entry, while registered counts each station recipe, so one Meadows
        // entry can add 2.
        int registered = 0;
        int skipped = 0;
        foreach (KeyValuePair<string, RecipeEntry> pair in RecipeConfig.Entries)
        {
            string trophyName = pair.Key;
            RecipeEntry entry = pair.Value;
            // Disabled entries stay in the config; they are only left out of registration.
            if (entry == null || !entry.Enabled)
            {
                skipped++;
                continue;
            }

            // The config key is the trophy prefab name; an entry whose trophy prefab or ItemDrop
            // is missing is skipped without a log line.
            GameObject trophyPrefab = ObjectDB.instance.GetItemPrefab(trophyName);
            ItemDrop trophyDrop = trophyPrefab != null ? trophyPrefab.GetComponent<ItemDrop>() : null;
            if (trophyDrop == null)
            {
                skipped++;
                continue;
            }

            // Each trophy needs its matching Bait item from BaitItems; without it no recipe is
            // made for that entry.
            if (!BaitItems.TryGetBaitItemDrop(trophyName, out ItemDrop baitDrop) || baitDrop == null)
            {
                skipped++;
                continue;
            }

            // LookupItem falls back to FoodAliases, so a food whose prefab was renamed can still
            // resolve here.
            ItemDrop food1 = LookupItem(entry.Food1);
            ItemDrop food2 = LookupItem(entry.Food2);
            if (food1 == null || food2 == null)
            {
                // Loud-safe: a missing prefab skips the recipe, never the pass.
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Missing food prefab for {trophyName} (food1={entry.Food1}={food1 != null}, food2={entry.Food2}={food2 != null}); skipping.");
                skipped++;
                continue;
            }

            // ResolveStations removes duplicates and falls back to the cauldron, so this loop runs
            // at least once whenever the cauldron can be found.
            foreach ((string canonical, CraftingStation station) in ResolveStations(entry.Stations))
            {
                // Example: trophy "TrophyX" with stations "Cauldron,Workbench" yields
                // "CreatureBait_Recipe_TrophyX@Cauldron" and
                // "CreatureBait_Recipe_TrophyX@Workbench", two separate recipes.
                string recipeName = RecipeNamePrefix + trophyName + "@" + canonical;
                // A recipe from an earlier pass with the same name is left as it is, so config
                // edits to its costs are not applied to it here.
                if (FindExistingRecipe(recipeName) != null)
                {
                    continue;
                }

                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = recipeName;
                recipe.m_item = baitDrop;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_minStationLevel = 1;
                recipe.m_craftingStation = station;
                // Each amount is floored at 1 by Math.Max, so a 0 or negative amount in the config
                // costs 1.
                recipe.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = trophyDrop, m_amount = Math.Max(1, entry.TrophyAmount), m_amountPerLevel = 0, m_recover = false },
                    new Piece.Requirement { m_resItem = food1, m_amount = Math.Max(1, entry.Amount1), m_amountPerLevel = 0, m_recover = false },
                    new Piece.Requirement { m_resItem = food2, m_amount = Math.Max(1, entry.Amount2), m_amountPerLevel = 0, m_recover = false },
                };

                // Added straight to ObjectDB's list; FindExistingRecipe scans that same list on
                // later passes.
                ObjectDB.instance.m_recipes.Add(recipe);
                registered++;
            }
        }

        CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Registered {registered} Bait recipes ({skipped} skipped).");
    }

    /// <summary>
    /// Builds a default entry, keyed by trophy prefab name, for every catalog trophy whose
    /// effective biome has foods in BiomeFoods.
    /// </summary>
    private static Dictionary<string, RecipeEntry> BuildSeed()
    {
        var seed = new Dictionary<string, RecipeEntry>();
        foreach (string trophyName in TrophyCatalog.AllTrophyNames())
        {
            Heightmap.Biome biome = TrophyCatalog.GetEffectiveBiome(trophyName);
            if (!BiomeFoods.TryGetValue(biome, out (string Food1, string Food2) food))
            {
                continue;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(trophyName);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Display name precedence: NameOverrides first, then a localized Bait name from the
            // trophy's shared item name, then the raw trophy name when the prefab is missing.
            string displayName = NameOverrides.TryGetValue(trophyName, out string overridden)
                ? overridden
                : itemDrop != null
                    ? BaitNaming.MakeBaitNameLocalized(itemDrop.m_itemData.m_shared.m_name)
                    : trophyName;

            string food1 = food.Food1;
            string food2 = food.Food2;
            // Overrides apply per slot: TrophyAbomination swaps Food1 for Bloodbag, while Food2
            // keeps its biome's second food because that override slot is null.
            if (FoodOverrides.TryGetValue(trophyName, out (string Food1, string Food2) foodOverride))
            {
                if (!string.IsNullOrEmpty(foodOverride.Food1))
                {
                    food1 = foodOverride.Food1;
                }

                if (!string.IsNullOrEmpty(foodOverride.Food2))
                {
                    food2 = foodOverride.Food2;
                }
            }

            // Assigned through the indexer, so a name the catalog repeats overwrites the earlier
            // entry instead of throwing.
            seed[trophyName] = new RecipeEntry
            {
                Name = displayName,
                Food1 = food1,
                Food2 = food2,
                Amount1 = SeedFoodAmount,
                Amount2 = SeedFoodAmount,
                Biomes = biome.ToString(),
                TrophyAmount = SeedTrophyAmount,
                Stations = DefaultStationsFor(biome),
                Enabled = true,
            };
        }

        return seed;
    }

    /// <summary>
    /// Canonical name first, then aliases. Missing entirely is returned
    /// as null — caller skips that one recipe, never the pass.
    /// </summary>
    private static ItemDrop LookupItem(string prefabName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab != null)
        {
            // When the canonical prefab exists, its ItemDrop component is returned as is; aliases
            // are only tried when the prefab itself is missing.
            return prefab.GetComponent<ItemDrop>();
        }

        string[] aliases;
        if (FoodAliases.TryGetValue(prefabName, out aliases))
        {
            // Aliases are tried in array order and the first existing prefab wins; for
            // MushroomSmokePuff, "Smokepuff" is checked before "MushroomSmokepuff".
            foreach (string alias in aliases)
            {
                GameObject aliasPrefab = ObjectDB.instance.GetItemPrefab(alias);
                if (aliasPrefab != null)
                {
                    CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Food prefab '{prefabName}' not found; using alias '{alias}'.");
                    return aliasPrefab.GetComponent<ItemDrop>();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Linear scan by exact, case-sensitive name; null slots in the list are passed over.
    /// </summary>
    private static Recipe FindExistingRecipe(string recipeName)
    {
        List<Recipe> recipes = ObjectDB.instance.m_recipes;
        for (int i = 0; i < recipes.Count; i++)
        {
            Recipe recipe = recipes[i];
            if (recipe != null && recipe.name == recipeName)
            {
                return recipe;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a station list in config form, which ResolveStations parses later.
    /// </summary>
    private static string DefaultStationsFor(Heightmap.Biome biome)
    {
        return biome == Heightmap.Biome.Meadows
            ? "Cauldron,Workbench"
            : "Cauldron";
    }

    /// <summary>
    /// Position in BiomeOrder; a biome that is not listed ranks int.MaxValue and so sorts after
    /// every listed biome.
    /// </summary>
    private static int BiomeRank(Heightmap.Biome biome)
    {
        int rank = Array.IndexOf(BiomeOrder, biome);
        return rank >= 0 ? rank : int.MaxValue;
    }

    /// <summary>
    /// Example: a Meadows trophy (rank 0) sorts before a Swamp trophy (rank 2); two trophies in the
    /// same biome fall back to case-insensitive ordinal name order.
    /// </summary>
    private static int CompareByBiomeThenName(string a, string b)
    {
        int rankA = BiomeRank(TrophyCatalog.GetEffectiveBiome(a));
        int rankB = BiomeRank(TrophyCatalog.GetEffectiveBiome(b));
        if (rankA != rankB)
        {
            return rankA.CompareTo(rankB);
        }

        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Configured stations in list order; unknown or missing stations are skipped with a log
    /// line. If not one resolves, the vanilla cauldron is the fallback.
    /// </summary>
    private static List<(string Name, CraftingStation Station)> ResolveStations(string stations)
    {
        var resolved = new List<(string, CraftingStation)>();
        if (!string.IsNullOrWhiteSpace(stations))
        {
            // Example: " workbench, CAULDRON, Cauldron " yields Workbench and then Cauldron; the
            // repeated Cauldron is dropped, and the order follows the config text.
            foreach (string source in stations.Split(','))
            {
                string friendly = source.Trim();
                if (friendly.Length == 0)
                {
                    continue;
                }

                string canonical;
                string token;
                if (!TryCanonicalStation(friendly, out canonical, out token))
                {
                    CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Unknown crafting station '{friendly}' in recipe config; ignoring.");
                    continue;
                }

                // Compares canonical names, so repeats with different casing collapse into one
                // recipe.
                if (resolved.Exists(r => r.Item1 == canonical))
                {
                    continue;
                }

                CraftingStation station = ResolveStationByToken(token);
                if (station == null)
                {
                    CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Crafting station '{canonical}' ({token}) not found; skipping it for this recipe.");
                    continue;
                }

                resolved.Add((canonical, station));
            }
        }

        // The fallback also covers entries whose listed stations were all unknown or absent; if
        // the cauldron is absent too, the list stays empty and no recipe is made.
        if (resolved.Count == 0)
        {
            CraftingStation cauldron = ResolveStationByToken("$piece_cauldron");
            if (cauldron != null)
            {
                resolved.Add(("Cauldron", cauldron));
            }
        }

        return resolved;
    }

    /// <summary>
    /// Scans the entries rather than doing a keyed lookup, so the stored key's spelling, not the
    /// caller's, becomes the canonical name.
    /// </summary>
    private static bool TryCanonicalStation(string friendly, out string canonical, out string token)
    {
        foreach (KeyValuePair<string, string> kvp in StationTokens)
        {
            if (string.Equals(kvp.Key, friendly, StringComparison.OrdinalIgnoreCase))
            {
                canonical = kvp.Key;
                token = kvp.Value;
                return true;
            }
        }

        canonical = null;
        token = null;
        return false;
    }

    /// <summary>
    /// Resolved by its $piece_* label token, not its prefab name. Misses aren't cached, so
    /// they retry on the next pass.
    /// </summary>
    private static CraftingStation ResolveStationByToken(string token)
    {
        // A cached station that now compares equal to null under Unity's object equality is
        // treated as a miss and searched for again.
        if (_stationCache.TryGetValue(token, out CraftingStation cached) && cached != null)
        {
            return cached;
        }

        // Without ZNetScene there is nothing to search, and the miss is not cached.
        if (ZNetScene.instance == null)
        {
            return null;
        }

        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            CraftingStation station = prefab.GetComponent<CraftingStation>();
            // Matches on the station's m_name label token; if several prefabs share that token,
            // the first one in m_prefabs wins.
            if (station != null && station.m_name == token)
            {
                _stationCache[token] = station;
                return station;
            }
        }

        return null;
    }
}
