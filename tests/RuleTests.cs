/*
 * Tests the pure rules the job tests depend on: naming of baits, prefabs and recipes, how the
 * trophy catalog picks and widens biomes, and the range of star rolls. Everything runs in the
 * shared world after Host.Reset. A server recipe override is undone in finally, and star settings
 * changed in the last test are cleared by the next reset.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace CreatureBait.Tests
{
    /// <summary>The rules the jobs rest on: naming, catalog biomes, star rolls.</summary>
    [Collection("world")]
    public class RuleTests
    {
        public RuleTests() => Host.Reset();

        /// <summary>
        /// Without a trophy word the name gets " (Bait)" appended, and an empty name gives just
        /// "Bait".
        /// </summary>
        [Theory]
        [InlineData("Boar trophy", "Boar Bait")]
        [InlineData("Wildschwein", "Wildschwein (Bait)")]
        [InlineData("", "Bait")]
        public void BaitDisplayNameReplacesTheFirstTrophyWord(string trophy, string bait) =>
            Assert.Equal(bait, BaitNaming.MakeBaitName(trophy));

        [Fact]
        public void PrefabAndRecipeNamesParse()
        {
            Assert.Equal("CreatureBait_NeckBait", BaitItems.MakeBaitPrefabName("TrophyNeck"));
            // The name "Trophy" alone gives "TrophyBait", since nothing follows the prefix that
            // could be kept.
            Assert.Equal("CreatureBait_TrophyBait", BaitItems.MakeBaitPrefabName("Trophy"));
            Assert.Equal("CreatureBait_BoarBait", TrophyCatalog.StripCloneSuffix("CreatureBait_BoarBait (Clone)"));
            // A name that is only the suffix is returned as it is.
            Assert.Equal("(Clone)", TrophyCatalog.StripCloneSuffix("(Clone)"));
            Assert.Equal("TrophyBoar", BaitRecipes.TrophyNameFromRecipe("CreatureBait_Recipe_TrophyBoar@Cauldron"));
            Assert.Equal("TrophyBoar", BaitRecipes.TrophyNameFromRecipe("CreatureBait_Recipe_TrophyBoar"));
            // The recipe prefix is matched case-sensitively, so a lowercase prefix gives null. The
            // station suffix after "@" is optional.
            Assert.Null(BaitRecipes.TrophyNameFromRecipe("creaturebait_recipe_TrophyBoar@Cauldron"));
        }

        [Fact]
        public void CatalogInfersBiomesSkipsBossesAndRecipeBiomesWiden()
        {
            Assert.Equal(Heightmap.Biome.Mountain, TrophyCatalog.GetEffectiveBiome("TrophyWolf"));
            Assert.Equal(Heightmap.Biome.Swamp, TrophyCatalog.GetEffectiveBiome("TrophyDraugr"));
            Assert.Equal(Heightmap.Biome.Plains, TrophyCatalog.GetEffectiveBiome("TrophyDeathsquito"));
            Assert.False(TrophyCatalog.CharacterByTrophy.ContainsKey("TrophyEikthyr"));

            // Biome names are parsed without regard to case, blanks and unknown names are skipped,
            // and the result widens Boar to Meadows plus Swamp.
            RecipeConfig.ApplyServerYaml("Recipes:\n  TrophyBoar:\n    Biomes: meadows, ,Swamp,Nowhere\n");
            try
            {
                // The clone suffix is also stripped when there is no space before it.
                Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.Swamp, TrophyCatalog.AllowedBiomes("TrophyBoar(Clone)"));
                Assert.True(TrophyCatalog.OriginatesAt("TrophyBoar", GameWorld.Ground(2500f, 0f)));
                Assert.False(TrophyCatalog.OriginatesAt("TrophyBoar", GameWorld.Ground(1500f, 0f)));
                Assert.Equal(Heightmap.Biome.Meadows, TrophyCatalog.AllowedBiomes("TrophyNeck"));
                // A trophy the catalog does not know is allowed anywhere.
                Assert.True(TrophyCatalog.OriginatesAt("TrophyUnknown", GameWorld.Ground(1500f, 0f)));
            }
            finally
            {
                RecipeConfig.ResetToLocal();
            }
            // After ResetToLocal, Boar is back to Meadows only.
            Assert.Equal(Heightmap.Biome.Meadows, TrophyCatalog.AllowedBiomes("TrophyBoar"));
        }

        [Fact]
        public void StarRollStaysWithinTheBiomeLadder()
        {
            CreatureBaitConfig settings = CreatureBaitPlugin.Settings;
            Vector3 at = GameWorld.Ground(200f, 0f);
            int[] rolls = Enumerable.Range(0, 200).Select(_ => StarRoll.RollLevel(settings, Heightmap.Biome.Meadows, at)).ToArray();
            // With default settings, 200 Meadows rolls all land between level 1 and 3.
            Assert.All(rolls, level => Assert.InRange(level, 1, 3));

            settings.StarMaxStars[0].Value = 0;
            settings.StarMultiplier[3].Value = 20f;
            // MaxStars 0 at index 0 forces level 1 in Meadows, and multiplier 20 at index 3 makes
            // Mountain always roll its maximum of 3.
            Assert.Equal(1, StarRoll.RollLevel(settings, Heightmap.Biome.Meadows, at));
            Assert.Equal(3, StarRoll.RollLevel(settings, Heightmap.Biome.Mountain, at));
            // With null settings the roll falls back to level 1.
            Assert.Equal(1, StarRoll.RollLevel(null, Heightmap.Biome.Mountain, at));
        }
    }
}
