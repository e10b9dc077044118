using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace CreatureBait
{
    /// <summary>
    /// CreatureBait recipes: one YAML document in the BepInEx config folder, keyed by trophy prefab.
    /// Auto-generated from the bundled defaults on first run; admins edit the file directly.
    /// </summary>
    internal static class RecipeConfig
    {
        public const string FileName = "jalvalix.creaturebait.yml";

        // Older locations, checked in order (migrated on first read).
        private static readonly string[] LegacyRelativePaths = new[]
        {
            "CreatureBait.recipes.yml",
            Path.Combine("CreatureBait", "CreatureBait.yml")
        };

        private static RecipeDocument _doc;
        private static string _path;

        // Bumped whenever the recipe source or file path changes; consumers compare it
        // against the last value they saw to know when to rebuild.
        private static int _generation;

        /// <summary>Bumps whenever the recipe source changes (load, save, or server apply).</summary>
        public static int Generation => _generation;

        /// <summary>Server-supplied recipe document, when the server runs CreatureBait. Authoritative for clients.</summary>
        private static RecipeDocument _serverDoc;

        /// <summary>The recipe document in effect — server-supplied when present, otherwise the local file.</summary>
        private static RecipeDocument ActiveDoc => _serverDoc ?? _doc;

        /// <summary>True while the client is using a server-supplied recipe document.</summary>
        public static bool UsingServerConfig => _serverDoc != null;

        /// <summary>
        /// Reads fall back to a fresh empty dictionary when nothing is loaded, so callers never see
        /// null; that dictionary is not stored, so writes to it are lost.
        /// </summary>
        public static IReadOnlyDictionary<string, RecipeEntry> Entries =>
            ActiveDoc?.Recipes ?? new Dictionary<string, RecipeEntry>();

        public static string FilePath => _path;

        /// <summary>
        /// Display ordering: when non-null, Save() rewrites <see cref="_doc"/>.Recipes in this
        /// ascending-by-keys order (dictionary insertion order == YAML emit order), and
        /// <see cref="NeedsReorder"/> reports whether a rewrite would change the current arrangement.
        /// Left null until a comparator is installed; entries then stay in the order the file listed them.
        /// </summary>
        public static Comparison<string> KeyOrder;

        /// <summary>
        /// True when <see cref="KeyOrder"/> is set and the current <see cref="_doc"/> key order
        /// differs from what that comparator would produce — i.e. a Save/ReorderInPlace pass
        /// would change the arrangement.
        /// </summary>
        public static bool NeedsReorder()
        {
            // Zero or one entries cannot be out of order, so the comparator is never called for
            // them.
            if (KeyOrder == null || _doc?.Recipes == null || _doc.Recipes.Count < 2)
                return false;
            // Keys come out in insertion order here, which is the order Save() emits, so comparing
            // with a sorted copy tells whether a rewrite would move anything.
            var current = new List<string>(_doc.Recipes.Keys);
            var sorted = new List<string>(current);
            sorted.Sort(KeyOrder);
            for (int i = 0; i < current.Count; i++)
                if (current[i] != sorted[i]) return true;
            return false;
        }

        /// <summary>Rebuilds <see cref="_doc"/>.Recipes in <see cref="KeyOrder"/> order. No-op when <see cref="KeyOrder"/> is null.</summary>
        private static void ReorderInPlace()
        {
            if (KeyOrder == null || _doc?.Recipes == null || _doc.Recipes.Count < 2) return;
            var keys = new List<string>(_doc.Recipes.Keys);
            keys.Sort(KeyOrder);
            var rebuilt = new Dictionary<string, RecipeEntry>(_doc.Recipes.Count);
            foreach (var key in keys)
                rebuilt[key] = _doc.Recipes[key];
            // A new dictionary is built instead of sorting in place because only a rebuilt
            // Dictionary's insertion order, and so its YAML order, follows the sort.
            _doc.Recipes = rebuilt;
        }

        /// <summary>
        /// Loads the recipe YAML from the config directory, migrating a legacy file first. When the
        /// file is missing or unreadable it is created from <paramref name="seedDefaults"/>; entries
        /// from <paramref name="seedDefaults"/> missing in the file are appended and the file rewritten.
        /// </summary>
        public static RecipeDocument LoadOrSeed(string configDir, IDictionary<string, RecipeEntry> seedDefaults)
        {
            // The path is set before anything can fail, so Save() still has a target after a
            // failed migration or read.
            _path = Path.Combine(configDir, FileName);

            bool dirty = false;

            // Migrate any known legacy recipe file to the current filename.
            try
            {
                // Migration runs only when the current file is absent, so an existing file is
                // never overwritten by a legacy one.
                if (!File.Exists(_path))
                {
                    foreach (var relative in LegacyRelativePaths)
                    {
                        string legacy = Path.Combine(configDir, relative);
                        if (!File.Exists(legacy)) continue;
                        // Only the first legacy file found is moved; the break leaves any later
                        // candidates where they are.
                        File.Move(legacy, _path);
                        CreatureBaitPlugin.Log?.LogInfo(
                            $"[CreatureBait] Migrated recipe config from {relative} to {FileName}.");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed migration is logged and loading carries on; with no file at the new
                // path, defaults are seeded and written there.
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] Recipe config migration failed: {ex.Message}");
            }


            // An already loaded document is kept, so a second call only merges missing defaults
            // and does not re-read edits made on disk.
            if (_doc == null)
            {
                if (File.Exists(_path))
                {
                    try
                    {
                        string yaml = File.ReadAllText(_path);
                        var deserializer = new DeserializerBuilder()
                            .WithNamingConvention(PascalCaseNamingConvention.Instance)
                            .IgnoreUnmatchedProperties()
                            .Build();
                        // An empty or comment-only file deserializes to null, which becomes an
                        // empty document, then gets every default appended below.
                        _doc = deserializer.Deserialize<RecipeDocument>(yaml) ?? new RecipeDocument();
                        // A document with no Recipes key still needs a dictionary, because the
                        // seeding loop and Save() index into it.
                        if (_doc.Recipes == null) _doc.Recipes = new Dictionary<string, RecipeEntry>();
                    }
                    catch (Exception ex)
                    {
                        CreatureBaitPlugin.Log?.LogError($"[CreatureBait] Failed to read {FileName}: {ex.Message}. Re-seeding from defaults.");
                        _doc = new RecipeDocument();
                        // An unreadable file is overwritten from defaults on the Save() below, so
                        // hand edits in it are lost after the error is logged.
                        dirty = true;
                    }
                }
                else
                {
                    _doc = new RecipeDocument();
                    dirty = true;
                }
            }

            if (seedDefaults != null)
            {
                foreach (var kv in seedDefaults)
                {
                    // Only missing keys are added; an entry already in the file, even a disabled
                    // one, keeps its values.
                    if (!_doc.Recipes.ContainsKey(kv.Key))
                    {
                        _doc.Recipes[kv.Key] = kv.Value;
                        dirty = true;
                    }
                }
            }

            // The file is written only when something was added or it had to be created, so an
            // unchanged file keeps its own formatting.
            if (dirty) Save();
            // Bumped even when nothing was written, so caches keyed on the generation always
            // rebuild after a load.
            _generation++;
            return _doc;
        }

        public static void Save()
        {
            // Nothing is written before LoadOrSeed has set both the document and the path.
            if (_doc == null || string.IsNullOrEmpty(_path)) return;
            // The bump comes before the write, so consumers rebuild even if the write then fails.
            _generation++;
            ReorderInPlace(); // keep display order stable across missing-entry appends / new trophies
            try
            {
                var serializer = new SerializerBuilder()
                    .WithNamingConvention(PascalCaseNamingConvention.Instance)
                    .Build();
                string header =
                    "# CreatureBait recipe definitions. Auto-generated on first run; edit freely.\n" +
                    "# Each entry is keyed by the trophy prefab name. 'Name' is display-only.\n" +
                    "# 'Food1'/'Food2' are item prefab ids; 'Amount1'/'Amount2' default to 10.\n" +
                    "# 'TrophyAmount' is how many trophies a craft consumes (default 1).\n" +
                    "# 'Biomes' is a comma-delimited list of biomes the Bait works in\n" +
                    "#   (e.g. 'Meadows,BlackForest'); defaults to the trophy's home biome.\n" +
                    "# 'Stations' is a comma-delimited list of crafting stations\n" +
                    "#   ('Cauldron', 'Workbench'); defaults to Cauldron (+Workbench for Meadows).\n" +
                    "# Set 'Enabled: false' to remove a bait from the Cauldron.\n";
                // The header is written only to the file; SerializeDoc sends clients the YAML
                // without it.
                File.WriteAllText(_path, header + serializer.Serialize(_doc));
                CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Wrote {FileName} ({_doc.Recipes.Count} entries).");
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] Failed to write {FileName}: {ex.Message}");
            }
        }

        public static string GetDisplayName(string trophyName)
        {
            var doc = ActiveDoc;
            if (trophyName != null && doc?.Recipes != null &&
                doc.Recipes.TryGetValue(trophyName, out var entry) && !string.IsNullOrEmpty(entry.Name))
                return entry.Name;
            return null;
        }

        // Per-trophy biome mask cache, invalidated on reload/server-apply via _generation.
        private static readonly Dictionary<string, Heightmap.Biome> _biomeCache = new();
        /// <summary>
        /// Starting at -1 never matches a real generation, so the first lookup always clears and
        /// resyncs the cache.
        /// </summary>
        private static int _biomeCacheGen = -1;

        /// <summary>
        /// Returns the bait's effective <see cref="Heightmap.Biome"/> mask, parsing and caching
        /// the comma-delimited <c>Biomes</c> field per trophy. Returns false (with
        /// <paramref name="biomes"/> = 0) when no override is configured, in which case
        /// callers should fall back to <see cref="TrophyBiomeOverrides"/>'s default map.
        /// </summary>
        public static bool TryGetBiomes(string trophyName, out Heightmap.Biome biomes)
        {
            biomes = 0;
            if (trophyName == null) return false;
            // Any load, save, server apply or reset bumps _generation, which drops every cached
            // mask here, including masks parsed from the server document.
            if (_biomeCacheGen != _generation)
            {
                _biomeCache.Clear();
                _biomeCacheGen = _generation;
            }
            if (_biomeCache.TryGetValue(trophyName, out var cached))
            {
                biomes = cached;
                // A cached 0 means no override, so the fallback answer is cached too and the entry
                // is not parsed again.
                return cached != 0;
            }
            var parsed = ParseBiomes(trophyName);
            _biomeCache[trophyName] = parsed;
            biomes = parsed;
            return parsed != 0;
        }

        private static Heightmap.Biome ParseBiomes(string trophyName)
        {
            var doc = ActiveDoc;
            if (doc?.Recipes == null || !doc.Recipes.TryGetValue(trophyName, out var entry) ||
                entry == null || string.IsNullOrWhiteSpace(entry.Biomes))
                return 0;
            Heightmap.Biome mask = 0;
            // Matching is case-insensitive and empty tokens are skipped, so "meadows, ,Swamp"
            // yields Meadows|Swamp; unknown names are logged and dropped instead of failing the
            // whole entry.
            foreach (var raw in entry.Biomes.Split(','))
            {
                string token = raw.Trim();
                if (token.Length == 0) continue;
                if (Enum.TryParse(token, true, out Heightmap.Biome b)) mask |= b;
                else CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Unknown biome '{token}' in recipe '{trophyName}'; ignoring.");
            }
            return mask;
        }

        /// <summary>Serialise the loaded document to YAML for server-to-client sync.</summary>
        public static string SerializeDoc()
        {
            // The local file's document is sent, never _serverDoc, so a server always shares its
            // own recipes.
            if (_doc == null) return string.Empty;
            try
            {
                var serializer = new SerializerBuilder()
                    .WithNamingConvention(PascalCaseNamingConvention.Instance)
                    .Build();
                return serializer.Serialize(_doc);
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] Failed to serialise recipes for sync: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>Apply a server-supplied recipe YAML in-memory, overriding local recipes until disconnect.</summary>
        public static void ApplyServerYaml(string yaml)
        {
            // An empty payload leaves any server document already adopted in place.
            if (string.IsNullOrWhiteSpace(yaml)) return;
            try
            {
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(PascalCaseNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build();
                var doc = deserializer.Deserialize<RecipeDocument>(yaml) ?? new RecipeDocument();
                if (doc.Recipes == null) doc.Recipes = new Dictionary<string, RecipeEntry>();
                // Only _serverDoc is replaced; the local document and file stay as they were and
                // come back on ResetToLocal.
                _serverDoc = doc;
                _generation++;
                CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Adopted server recipe config ({doc.Recipes.Count} entries).");
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] Failed to apply server recipe config: {ex.Message}");
            }
        }

        /// <summary>Clear server-supplied recipes (call on disconnect) so the client falls back to its local file.</summary>
        public static void ResetToLocal()
        {
            // The bump makes caches such as the biome masks rebuild from the local document.
            _serverDoc = null;
            _generation++;
        }
    }
}
