/*
 * Binds the CreatureBait settings to the BepInEx config file and exposes an effective value for
 * each one, read either from the local entry or from a snapshot stored by ApplyServer. ApplyServer
 * switches every getter that has a snapshot field over to that snapshot until ResetToLocal is
 * called. ApplyLocalFromBundle instead writes values into the local entries. Star settings live in
 * one numbered section per biome, indexed in step with StarBiomes. Every bound setting except the
 * notification location carries a ConfigurationManagerAttributes object, so SetUiLocked can mark
 * them all read-only together.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CreatureBait;

/// <summary>
/// Instance state is the local entries plus the snapshot fields; _usingServer chooses which of the
/// two the getters read.
/// </summary>
internal sealed class CreatureBaitConfig
{
    private const string Section = "CreatureBait";

    /// <summary>
    /// True between ApplyServer and ResetToLocal; while it is set, the getters below ignore the
    /// local entries.
    /// </summary>
    private bool _usingServer;
    private bool _sEnable;
    private int _sBaitAcclimationTime;
    private int _sCreatureAttractionCadence;
    private float _sMinimumAttractionRadius;
    private int _sBaitLifetimeAttractions;
    private int _sAttractionMultiplier;
    private int _sMaximumActiveCreatures;
    private bool _sFloatInWater;
    /// <summary>
    /// These hold the arrays passed to ApplyServer, which may be null or shorter than StarBiomes;
    /// StarSettingsFor falls back to local values in those cases.
    /// </summary>
    private float[] _sStarMultiplier;
    private int[] _sStarMaxStars;

    /// <summary>
    /// Biomes with their own star settings, in the order of their "Stars - N &lt;biome&gt;" sections.
    /// </summary>
    public static readonly Heightmap.Biome[] StarBiomes =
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
    /// Parallel to StarBiomes: index i names section "Stars - {i+1} {label}", so both arrays must
    /// keep the same length and order.
    /// </summary>
    private static readonly string[] StarBiomeLabels =
    {
        "Meadows",
        "Black Forest",
        "Swamp",
        "Mountain",
        "Plains",
        "Mistlands",
        "Ash Lands",
        "Deep North",
        "Ocean",
    };

    /// <summary>
    /// Collects every attribute that NewLock hands out, so SetUiLocked can flip them all at once.
    /// </summary>
    private readonly List<ConfigurationManagerAttributes> _lockable = new List<ConfigurationManagerAttributes>();

    public ConfigEntry<bool> Enable { get; }

    public ConfigEntry<int> BaitAcclimationTime { get; }

    public ConfigEntry<int> CreatureAttractionCadence { get; }

    public ConfigEntry<float> MinimumAttractionRadius { get; }

    public ConfigEntry<int> BaitLifetimeAttractions { get; }

    public ConfigEntry<int> AttractionMultiplier { get; }

    public ConfigEntry<int> MaximumActiveCreatures { get; }

    public ConfigEntry<bool> FloatInWater { get; }

    public ConfigEntry<BaitMessageType> AttractedNotificationLocation { get; }

    public ConfigEntry<float>[] StarMultiplier { get; }

    public ConfigEntry<int>[] StarMaxStars { get; }

    /// <summary>
    /// The AcceptableValueRange bounds make BepInEx clamp stored values; for example, a
    /// BaitLifetimeAttractions of 5 in the file ends up as 10.
    /// </summary>
    public CreatureBaitConfig(ConfigFile cfg)
    {
        Enable = cfg.Bind(Section, "Enable", true, new ConfigDescription("Master toggle. When true, dropped Bait items attract mobs of the trophy's species.", null, NewLock()));
        BaitAcclimationTime = cfg.Bind(Section, "BaitAcclimationTime", 60, new ConfigDescription("Seconds a dropped Bait acclimates before it starts attracting creatures.", new AcceptableValueRange<int>(30, 3600), NewLock()));
        CreatureAttractionCadence = cfg.Bind(Section, "CreatureAttractionCadence", 120, new ConfigDescription("Seconds between attraction events while the Bait is active.", new AcceptableValueRange<int>(60, 3600), NewLock()));
        MinimumAttractionRadius = cfg.Bind(Section, "MinimumAttractionRadius", 12f, new ConfigDescription("Minimum meters from the Bait where creatures are attracted. Clamped at runtime to the simulation's active-area radius.", new AcceptableValueRange<float>(1f, 64f), NewLock()));
        BaitLifetimeAttractions = cfg.Bind(Section, "BaitLifetimeAttractions", 10, new ConfigDescription("Total creatures a single dropped Bait attracts over its lifetime before it is consumed.", new AcceptableValueRange<int>(10, 20), NewLock()));
        AttractionMultiplier = cfg.Bind(Section, "AttractionMultiplier", 2, new ConfigDescription("How many creatures a Bait attracts per attraction event (attracted together). The final batch is capped so lifetime attractions never exceed BaitLifetimeAttractions, at which point the Bait is consumed.", new AcceptableValueRange<int>(1, 20), NewLock()));
        MaximumActiveCreatures = cfg.Bind(Section, "MaximumActiveCreatures", 6, new ConfigDescription("Cap on how many of this Bait's attracted creatures may be alive at once. While that many are alive the Bait pauses (no new attractions) until some die or wander off; it does not count against the lifetime total.", new AcceptableValueRange<int>(1, 20), NewLock()));

        StarMultiplier = new ConfigEntry<float>[StarBiomes.Length];
        StarMaxStars = new ConfigEntry<int>[StarBiomes.Length];
        // Example: i = 1 binds section "Stars - 2 Black Forest", with ChanceMultiplier 1 and
        // MaxStars 2 by default.
        for (int i = 0; i < StarBiomes.Length; i++)
        {
            string section = $"Stars - {i + 1} {StarBiomeLabels[i]}";
            StarMultiplier[i] = cfg.Bind(section, "ChanceMultiplier", 1f, new ConfigDescription($"Multiplier on the vanilla per-step star (level) chance for creatures attracted in {StarBiomeLabels[i]}. 1 = normal world odds (incl. world modifiers); higher makes stars more likely; 0 disables extra stars. Capped by MaxStars.", new AcceptableValueRange<float>(0f, 20f), NewLock()));
            StarMaxStars[i] = cfg.Bind(section, "MaxStars", 2, new ConfigDescription($"Maximum stars a creature attracted in {StarBiomeLabels[i]} may roll (0 = never starred; 2 = vanilla common max).", new AcceptableValueRange<int>(0, 5), NewLock()));
        }

        FloatInWater = cfg.Bind(Section, "FloatInWater", true, new ConfigDescription("When true, dropped Bait items and creature trophies float on water instead of sinking. Applies to items as they spawn or a zone loads; items already dropped update on the next world/zone load. Bait does not have to float to work.", null, NewLock()));

        // Bound with a plain string description and no NewLock, so this setting is not
        // range-checked, not locked by SetUiLocked, and never replaced by a server snapshot.
        AttractedNotificationLocation = cfg.Bind(Section, "AttractedNotificationLocation", BaitMessageType.TopLeft, "Where the 'Bait attracted <n> <creature>... N left...' notice appears when a Bait attracts creatures (None to hide it). The acclimating/attracting status always emanates in-world from the Bait itself and can't be relocated.");
    }

    public bool UsingServerConfig => _usingServer;

    /// <summary>
    /// Each getter switches the whole setting between snapshot and local entry; values are never
    /// mixed within one setting.
    /// </summary>
    public bool EnableValue => _usingServer ? _sEnable : Enable.Value;

    public int BaitAcclimationTimeValue => _usingServer ? _sBaitAcclimationTime : BaitAcclimationTime.Value;

    public int CreatureAttractionCadenceValue => _usingServer ? _sCreatureAttractionCadence : CreatureAttractionCadence.Value;

    public float MinimumAttractionRadiusValue => _usingServer ? _sMinimumAttractionRadius : MinimumAttractionRadius.Value;

    public int BaitLifetimeAttractionsValue => _usingServer ? _sBaitLifetimeAttractions : BaitLifetimeAttractions.Value;

    public int AttractionMultiplierValue => _usingServer ? _sAttractionMultiplier : AttractionMultiplier.Value;

    public int MaximumActiveCreaturesValue => _usingServer ? _sMaximumActiveCreatures : MaximumActiveCreatures.Value;

    public bool FloatInWaterValue => _usingServer ? _sFloatInWater : FloatInWater.Value;

    /// <summary>
    /// Always reads the local entry, even while a server snapshot is active.
    /// </summary>
    public BaitMessageType AttractedNotificationLocationValue => AttractedNotificationLocation.Value;

    /// <summary>Star chance multiplier and max stars for a biome; biomes without their own
    /// section get (1, 2).</summary>
    public (float, int) StarSettingsFor(Heightmap.Biome biome)
    {
        int index = StarIndex(biome);
        if (index < 0)
        {
            return (1f, 2);
        }

        // The snapshot is used only when both arrays exist and cover this index; a 7-entry
        // snapshot, for example, serves Meadows through AshLands, while DeepNorth and Ocean read
        // their local entries even in server mode.
        if (_usingServer && _sStarMultiplier != null && _sStarMaxStars != null
            && index < _sStarMultiplier.Length && index < _sStarMaxStars.Length)
        {
            return (_sStarMultiplier[index], _sStarMaxStars[index]);
        }

        return (StarMultiplier[index].Value, StarMaxStars[index].Value);
    }

    /// <summary>
    /// Linear search by exact enum equality; returns -1 for any biome not in StarBiomes.
    /// </summary>
    private static int StarIndex(Heightmap.Biome biome)
    {
        for (int i = 0; i < StarBiomes.Length; i++)
        {
            if (StarBiomes[i] == biome)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The star arrays are kept by reference, not copied, so later changes the caller makes to them
    /// show through the getters.
    /// </summary>
    public void ApplyServer(bool enable, int baitAcclimationTime, int creatureAttractionCadence, float minimumAttractionRadius,
        int baitLifetimeAttractions, int attractionMultiplier, int maximumActiveCreatures, float[] starMultiplier,
        int[] starMaxStars, bool floatInWater)
    {
        _sEnable = enable;
        _sBaitAcclimationTime = baitAcclimationTime;
        _sCreatureAttractionCadence = creatureAttractionCadence;
        _sMinimumAttractionRadius = minimumAttractionRadius;
        _sBaitLifetimeAttractions = baitLifetimeAttractions;
        _sAttractionMultiplier = attractionMultiplier;
        _sMaximumActiveCreatures = maximumActiveCreatures;
        _sStarMultiplier = starMultiplier;
        _sStarMaxStars = starMaxStars;
        _sFloatInWater = floatInWater;
        _usingServer = true;
    }

    /// <summary>
    /// Only the flag is cleared; the snapshot fields remain but are ignored until the next
    /// ApplyServer overwrites them.
    /// </summary>
    public void ResetToLocal()
    {
        _usingServer = false;
    }

    /// <summary>
    /// Writes into the local entries without touching _usingServer, so while a snapshot is active
    /// these writes do not change what the getters return.
    /// </summary>
    public void ApplyLocalFromBundle(bool enable, int baitAcclimationTime, int creatureAttractionCadence, float minimumAttractionRadius,
        int baitLifetimeAttractions, int attractionMultiplier, int maximumActiveCreatures, float[] starMultiplier,
        int[] starMaxStars, bool floatInWater)
    {
        Enable.Value = enable;
        BaitAcclimationTime.Value = baitAcclimationTime;
        CreatureAttractionCadence.Value = creatureAttractionCadence;
        MinimumAttractionRadius.Value = minimumAttractionRadius;
        BaitLifetimeAttractions.Value = baitLifetimeAttractions;
        AttractionMultiplier.Value = attractionMultiplier;
        MaximumActiveCreatures.Value = maximumActiveCreatures;
        FloatInWater.Value = floatInWater;
        // Star values are skipped entirely if either array is null; otherwise only the first
        // min(9, both lengths) biomes are updated.
        if (starMultiplier != null && starMaxStars != null)
        {
            int count = Math.Min(StarBiomes.Length, Math.Min(starMultiplier.Length, starMaxStars.Length));
            for (int i = 0; i < count; i++)
            {
                StarMultiplier[i].Value = starMultiplier[i];
                StarMaxStars[i].Value = starMaxStars[i];
            }
        }
    }

    /// <summary>
    /// Sets ReadOnly on every attribute that NewLock created, which leaves out the notification
    /// location setting.
    /// </summary>
    public void SetUiLocked(bool locked)
    {
        for (int i = 0; i < _lockable.Count; i++)
        {
            _lockable[i].ReadOnly = locked;
        }
    }

    /// <summary>
    /// Creates a new attribute for each setting and records it in _lockable; it must be called once
    /// per Bind so that each entry can be locked.
    /// </summary>
    private ConfigurationManagerAttributes NewLock() { ConfigurationManagerAttributes a = new ConfigurationManagerAttributes(); _lockable.Add(a); return a; }
}
