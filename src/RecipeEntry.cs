namespace CreatureBait;

/// <summary>
/// Per-Bait-recipe configuration: what it costs (trophy + two food items), which crafting
/// stations it can be crafted at, and whether it is registered at all.
/// </summary>
public sealed class RecipeEntry
{
    /// <summary>
    /// Display name of the bait; seeded from the trophy's localized name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Food1 { get; set; } = string.Empty;

    public string Food2 { get; set; } = string.Empty;

    public int Amount1 { get; set; } = 10;

    public int Amount2 { get; set; } = 10;

    /// <summary>
    /// Biome name as text; an empty value is filled from the trophy's effective biome on load.
    /// </summary>
    public string Biomes { get; set; } = string.Empty;

    /// <summary>How many trophies the recipe consumes; 0 or less is reset to 1 on load.</summary>
    public int TrophyAmount { get; set; }

    /// <summary>Comma-separated crafting stations for this recipe (Cauldron, Workbench).
    /// Unknown or missing stations are skipped; the cauldron is the fallback.</summary>
    public string Stations { get; set; } = string.Empty;

    /// <summary>False skips registering this trophy's Bait recipes.</summary>
    public bool Enabled { get; set; } = true;
}
