/*
 * Wraps a string-keyed dictionary of recipe entries, empty by default.
 */
using System.Collections.Generic;

namespace CreatureBait;

public sealed class RecipeDocument
{
    public Dictionary<string, RecipeEntry> Recipes { get; set; } = new Dictionary<string, RecipeEntry>();
}
