using UnityEngine;

namespace CreatureBait
{
	internal static class StarRoll
	{
		/// <summary>
		/// Roll for a newly baited creature: the level it starts at, from the biome's star
		/// settings in <paramref name="settings"/>. 1 on a disabled ladder (max 0 or non-positive
		/// multiplier). Never returns less than 1.
		/// </summary>
		public static int RollLevel(CreatureBaitConfig settings, Heightmap.Biome biome, Vector3 position)
		{
			if (settings == null)
			{
				return 1;
			}
			(float multiplier, int maxLevels) = settings.StarSettingsFor(biome);
			// A zero max or a non-positive multiplier turns the roll off.
			if (maxLevels <= 0 || multiplier <= 0f)
			{
				return 1;
			}
			// The game's level-up chance at this position, scaled by the biome's multiplier; each
			// roll of 0–100 at or under it adds a level.
			float chance = SpawnSystem.GetLevelUpChance(position, 0f) * multiplier;
			int level = 1;
			// At most maxLevels extra levels: with max 2 the result is 1 to 3, and a chance of 100
			// or more always reaches the cap.
			while (level <= maxLevels && UnityEngine.Random.Range(0f, 100f) <= chance)
			{
				level++;
			}
			return level;
		}
	}
}
