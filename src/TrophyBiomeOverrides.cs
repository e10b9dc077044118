/*
 * Holds a fixed lookup from nine trophy prefab names to a single Heightmap biome each; any other
 * trophy name has no entry here.
 */
using System.Collections.Generic;
using static Heightmap;

namespace CreatureBait
{
	internal static class TrophyBiomeOverrides
	{
		/// <summary>
		/// Keys use the default case-sensitive string comparison, so a lookup must match the prefab
		/// name exactly, e.g. "trophydeer" finds nothing.
		/// </summary>
		public static readonly Dictionary<string, Biome> Map = new Dictionary<string, Biome>
		{
			{
				"TrophyDeer",
				Biome.Meadows
			},
			{
				"TrophyBoar",
				Biome.Meadows
			},
			{
				"TrophyNeck",
				Biome.Meadows
			},
			{
				"TrophyFrostTroll",
				Biome.Mountain
			},
			{
				"TrophySGolem",
				Biome.Mountain
			},
			{
				"TrophyGrowth",
				Biome.Plains
			},
			{
				"TrophyBjorn",
				Biome.Plains
			},
			{
				"TrophyBjornUndead",
				Biome.Plains
			},
			{
				"TrophyKvastur",
				Biome.Swamp
			}
		};
	}
}
