/*
 * Drives the example end to end and checks what the plug-in does to config files, items, recipes,
 * spawning, messages, interaction and floating. StartTests launches a fresh child process per test
 * through Host.Child with an empty folder or a prepared one, then reads the files and console text
 * it leaves. WorldTests share one loaded world, call Host.Reset before each test, and script it
 * with Host.Run commands, Host.Drop and Host.Age. They assert on spawned creatures, ObjectDB state
 * and the printed output. Settings changed inside a test stay until the next reset, so later steps
 * in a test see earlier ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

namespace CreatureBait.Tests
{
    /// <summary>J1-J3: fresh starts of the example as a child process.</summary>
    public class StartTests
    {
        [Fact]
        public void J1_LoadBindsSettingsInRangeAppliesPatchesAndUnloads()
        {
            // Each start gets its own folder, so config files written by one test never leak into
            // another.
            string folder = Host.NewFolder();
            Directory.CreateDirectory(Host.ConfigDir(folder));
            string cfg = Path.Combine(Host.ConfigDir(folder), "jalvalix.creaturebait.cfg");
            // The value 5 for BaitAcclimationTime and the value 9 for MaxStars are deliberately
            // out of range, so the load has something to correct.
            File.WriteAllText(cfg, "[CreatureBait]\nBaitAcclimationTime = 5\n[Stars - 2 Black Forest]\nMaxStars = 9\n");

            // The child runs only the quit command, so the output holds just the load and unload
            // lines.
            string output = Host.Child(folder, "quit");

            Assert.Contains("patches: 10 applied, 0 skipped", output);
            Assert.Contains("v0.5.5 loaded. Enable=True", output);
            Assert.Contains("unloaded.", output);
            string text = File.ReadAllText(cfg);
            // The rewritten file must hold exactly ten section headers: the main CreatureBait
            // section plus the "Stars - N Biome" sections. A header is counted only when it fills
            // a whole line.
            Assert.Equal(10, Regex.Matches(text, @"^\[(CreatureBait|Stars - \d [A-Za-z ]+)\]$", RegexOptions.Multiline).Count);
            // The 5 written above comes back as 30, and the 9 below comes back as 5, so the load
            // pulls bad values back to the edge of the allowed range and saves them.
            Assert.Contains("BaitAcclimationTime = 30", text);
            Assert.Matches(@"\[Stars - 2 Black Forest\][^\[]*MaxStars = 5", text);
        }

        [Fact]
        public void J3_RecipeFileIsSeededSortedAndKeptAsEdited()
        {
            string folder = Host.NewFolder();
            // The first start with an empty folder creates the recipe file from defaults.
            Host.Child(folder, "quit");
            string yml = Path.Combine(Host.ConfigDir(folder), "jalvalix.creaturebait.yml");
            string seeded = File.ReadAllText(yml);
            string[] keys = Regex.Matches(seeded, @"^  (\w+):$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            // The seeded keys come out in a fixed order that is not alphabetical. The legacy test
            // below expects the same order with unknown keys appended.
            Assert.Equal(new[] { "TrophyBoar", "TrophyNeck", "TrophyGreydwarf", "TrophyDraugr", "TrophyWolf", "TrophyDeathsquito" }, keys);
            Assert.Contains("Food2: Cloudberry", seeded);

            // J4 rules through the edited file: disabled, unknown station with a zero amount, missing food.
            string edited = Regex.Replace(seeded, @"(?s)(TrophyBoar:.*?Enabled: )true", "${1}false");
            edited = Regex.Replace(edited, @"(?s)(TrophyGreydwarf:.*?Amount1: )10", "${1}0");
            edited = Regex.Replace(edited, @"(?s)(TrophyGreydwarf:.*?Stations: )Cauldron", "${1}Forge");
            edited = Regex.Replace(edited, @"(?s)(TrophyDraugr:.*?Food2: )Ooze", "${1}Nothing");
            // The appended comment line checks that the next start leaves the user's file exactly
            // as written.
            File.WriteAllText(yml, edited + "# my note\n");

            string output = Host.Child(folder, "list", "quit");

            // Loading an existing, readable file must not rewrite it, even though it holds a
            // disabled entry and invalid values.
            Assert.Equal(edited + "# my note\n", File.ReadAllText(yml));
            Assert.DoesNotContain("recipe CreatureBait_Recipe_TrophyBoar", output);
            Assert.Contains("Unknown crafting station 'Forge'", output);
            // Amount1 was set to 0 and its station changed to an unknown one. The test still
            // expects a Cauldron recipe, with that ingredient at amount 1.
            Assert.Contains("recipe CreatureBait_Recipe_TrophyGreydwarf@Cauldron at $piece_cauldron: 1 TrophyGreydwarf, 1 MushroomYellow, 10 Carrot", output);
            // A Food2 that names no item drops every recipe for that trophy, unlike the Greydwarf
            // case, which keeps its recipe.
            Assert.DoesNotContain("recipe CreatureBait_Recipe_TrophyDraugr", output);
            Assert.Contains("recipe CreatureBait_Recipe_TrophyDeathsquito@Cauldron at $piece_cauldron: 1 TrophyDeathsquito, 10 Barley, 10 Cloudberries", output);
            Assert.Contains("recipe CreatureBait_Recipe_TrophyNeck@Workbench at $piece_workbench", output);
        }

        [Fact]
        public void J3_LegacyFileIsMigratedFilledAndSorted_UnreadableFileReseeded()
        {
            string folder = Host.NewFolder();
            Directory.CreateDirectory(Host.ConfigDir(folder));
            string legacy = Path.Combine(Host.ConfigDir(folder), "CreatureBait.recipes.yml");
            // The legacy file holds two known trophies with partial fields and one unknown key,
            // TrophyFoo, none of which have biomes.
            File.WriteAllText(legacy, "Recipes:\n  TrophyWolf:\n    Name: Old Wolf\n    Food1: Onion\n    Food2: FreezeGland\n    Amount1: 3\n" +
                "  TrophyFoo:\n    Food1: Mushroom\n    Food2: Raspberry\n  TrophyBoar:\n    Food1: Carrot\n    Food2: Raspberry\n");

            Host.Child(folder, "quit");

            // Migration deletes the old file after writing the new one.
            Assert.False(File.Exists(legacy));
            string yml = File.ReadAllText(Path.Combine(Host.ConfigDir(folder), "jalvalix.creaturebait.yml"));
            string[] keys = Regex.Matches(yml, @"^  (\w+):$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            // The six defaults keep their usual order, and the unknown TrophyFoo goes last.
            Assert.Equal(new[] { "TrophyBoar", "TrophyNeck", "TrophyGreydwarf", "TrophyDraugr", "TrophyWolf", "TrophyDeathsquito", "TrophyFoo" }, keys);
            // Missing fields are filled from defaults while the legacy Food1 and Food2 are kept.
            // Name becomes an empty quoted string, not the default name.
            Assert.Matches(@"TrophyBoar:\s+Name: ''\s+Food1: Carrot\s+Food2: Raspberry\s+Amount1: 10\s+Amount2: 10\s+Biomes: Meadows\s+TrophyAmount: 1\s+Stations: Cauldron,Workbench", yml);
            // The legacy Name and Amount1 survive migration, and the biome is filled in from the
            // catalog.
            Assert.Matches(@"(?s)TrophyWolf:\s+Name: Old Wolf.*?Amount1: 3.*?Biomes: Mountain", yml);
            // A trophy the catalog does not know gets Biomes None.
            Assert.Matches(@"(?s)TrophyFoo:.*?Biomes: None", yml);

            string broken = Path.Combine(Host.ConfigDir(folder), "jalvalix.creaturebait.yml");
            // Unparsable YAML makes the next start log a re-seed and write the six defaults again,
            // which loses TrophyFoo.
            File.WriteAllText(broken, "Recipes: [unclosed");
            string output = Host.Child(folder, "quit");
            Assert.Contains("Re-seeding from defaults", output);
            Assert.Equal(6, Regex.Matches(File.ReadAllText(broken), @"^  Trophy\w+:$", RegexOptions.Multiline).Count);
        }
    }

    /// <summary>J2, J4-J8 in the shared world, as the example loads the plug-in.</summary>
    [Collection("world")]
    public class WorldTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test in the shared world starts from
        /// Host.Reset. The "world" collection keeps these classes from running in parallel.
        /// </summary>
        public WorldTests() => Host.Reset();

        [Fact]
        public void J2_EachNonBossTrophyGetsABaitItem()
        {
            string output = Host.Run("list");

            Assert.Contains("bait CreatureBait_BoarBait: <color=#CBE86A>Boar Bait</color> | Drop in the wild to attract Boar. | Misc | icon #CBE86A", output);
            Assert.Contains("bait CreatureBait_WolfBait: <color=#7FD0FF>Wolf Bait</color> | Drop in the wild to attract Wolf. | Misc | icon #7FD0FF", output);
            Assert.Contains("bait CreatureBait_DraugrBait: <color=#A98B5A>Draugr Bait</color>", output);
            Assert.Contains("bait CreatureBait_SerpentBait: <color=#3F8FE0>Serpent Bait</color>", output);
            Assert.DoesNotContain("EikthyrBait", output);
            // Only seven bait lines may appear. The boss trophy checked above gets none.
            Assert.Equal(7, Regex.Matches(output, "^bait ", RegexOptions.Multiline).Count);
            // The original trophy prefab keeps its own name and Trophy item type, so the bait
            // items are separate prefabs and the trophy is left as it was.
            ItemDrop trophy = ObjectDB.instance.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>();
            Assert.Equal("$item_trophy_boar", trophy.m_itemData.m_shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Trophy, trophy.m_itemData.m_shared.m_itemType);
        }

        [Fact]
        public void J4_RecipesAreNotDuplicatedAndNeedACauldron()
        {
            int count = ObjectDB.instance.m_recipes.Count;
            // Eight prefixed recipes exist, because some trophies have a recipe per station, for
            // example Boar at both Cauldron and Workbench.
            Assert.Equal(8, ObjectDB.instance.m_recipes.Count(r => r.name.StartsWith(BaitRecipes.RecipeNamePrefix)));
            Recipe boar = ObjectDB.instance.m_recipes.Single(r => r.name == "CreatureBait_Recipe_TrophyBoar@Workbench");
            Assert.Equal(new[] { "TrophyBoar", "Mushroom", "Raspberry" }, boar.m_resources.Select(r => r.m_resItem.name));
            Assert.Equal("CreatureBait_BoarBait", boar.m_item.name);

            // Copying the database onto itself runs the registration path again, and the recipe
            // count must not grow.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Assert.Equal(count, ObjectDB.instance.m_recipes.Count);

            GameObject cauldron = ZNetScene.instance.m_prefabs.Find(p => p.name == "piece_cauldron");
            // The recipes are cleared and the cauldron prefab removed, so RegisterAll runs with no
            // cauldron in the scene.
            ObjectDB.instance.m_recipes.Clear();
            ZNetScene.instance.m_prefabs.Remove(cauldron);
            try
            {
                BaitRecipes.RegisterAll();
                // Without the cauldron prefab, no bait recipe is registered at all, including the
                // Workbench ones.
                Assert.Empty(ObjectDB.instance.m_recipes);
            }
            finally
            {
                // The finally block puts the prefab back and registers again, so the shared world
                // keeps its full recipe set even if the assertion fails.
                ZNetScene.instance.m_prefabs.Add(cauldron);
                BaitRecipes.RegisterAll();
            }
            Assert.Equal(count, ObjectDB.instance.m_recipes.Count);
        }

        [Fact]
        public void J5_BaitAttractsInBatchesUpToTheCapAndIsConsumed()
        {
            // A Meadows chance multiplier of 20 with MaxStars 1 makes every boar roll exactly
            // level 2, and the cap limits living boars to 5.
            Host.Run("set Stars - 1 Meadows ChanceMultiplier 20", "set Stars - 1 Meadows MaxStars 1", "set CreatureBait MaximumActiveCreatures 5");
            ItemDrop bait = Host.Drop("CreatureBait_BoarBait", 200f, 200f);
            Assert.False(bait.m_autoPickup);
            Assert.NotNull(bait.GetComponent<BaitLureBehaviour>());
            Vector2s zone = ZoneSystem.GetZone(bait.transform.position);

            // Before the acclimation period ends, nothing spawns. The test expects a 60 s
            // countdown elsewhere, so aging SpawnTime by 61 crosses it.
            Host.Run("wait 1.2");
            Assert.Empty(Host.Creatures("Boar"));
            Host.Age(bait, "CreatureBait_SpawnTime", 61);
            Host.Run("wait 1.2");
            Character[] boars = Host.Creatures("Boar");
            Assert.Equal(2, boars.Length);
            foreach (Character boar in boars)
            {
                Vector3 p = boar.transform.position;
                float distance = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(200f, 0f, 200f));
                // Horizontal distance from the drop point must lie between about 12 and 128, with
                // 0.1 tolerance on each bound.
                Assert.InRange(distance, 11.9f, 128.1f);
                Assert.True(ZNetScene.InActiveArea(p, zone));
                Assert.Equal(2, boar.m_level);
            }

            Host.Run("wait 1.2");
            // Another tick without aging LastSpawn gives no new batch, so batches are spaced by
            // the LastSpawn stamp and a 121 s step is enough to pass it.
            Assert.Equal(2, Host.Creatures("Boar").Length);
            Host.Age(bait, "CreatureBait_LastSpawn", 121);
            Host.Run("wait 1.2");
            Assert.Equal(4, Host.Creatures("Boar").Length);
            Host.Age(bait, "CreatureBait_LastSpawn", 121);
            Host.Run("wait 1.2");
            // The third batch would reach 6 but stops at the cap of 5, and the next one adds none.
            Assert.Equal(5, Host.Creatures("Boar").Length);
            Host.Age(bait, "CreatureBait_LastSpawn", 121);
            Host.Run("wait 1.2");
            Assert.Equal(5, Host.Creatures("Boar").Length);

            Host.Run("kill");
            // After all boars are killed, the stored total is set to 9, one short of the lifetime
            // of 10. One more boar spawns and the bait is used up.
            Host.Zdo(bait).Set("CreatureBait_TotalSpawns", 9L);
            Host.Run("wait 1.2");
            Assert.Single(Host.Creatures("Boar"));
            // The comparison uses Unity's overloaded equality, which reports a destroyed object as
            // null.
            Assert.True(bait == null);
        }

        [Fact]
        public void J5_SpotsAvoidWaterAndBasesAndEnableFalseStops()
        {
            ItemDrop lake = Host.Drop("CreatureBait_BoarBait", 500f, 500f);
            ItemDrop neck = Host.Drop("CreatureBait_NeckBait", 500f, 510f);
            Host.Age(lake, "CreatureBait_SpawnTime", 61);
            Host.Age(neck, "CreatureBait_SpawnTime", 61);
            Host.Run("wait 1.2");
            // The Boar bait at this spot finds no spawn point. The Neck bait 10 units away still
            // gets a batch of 2, so the spot search depends on the creature.
            Assert.Empty(Host.Creatures("Boar"));
            Assert.Equal(2, Host.Creatures("Neck").Length);

            Host.Run("set CreatureBait AttractionMultiplier 10");
            ItemDrop atBase = Host.Drop("CreatureBait_BoarBait", 300f, -300f);
            Host.Age(atBase, "CreatureBait_SpawnTime", 61);
            Host.Run("wait 1.2");
            Assert.NotEmpty(Host.Creatures("Boar"));
            // With ten times the attraction, every boar must still spawn more than 30 units from
            // the drop point, measured in 3D against the ground height.
            Assert.All(Host.Creatures("Boar"), b => Assert.True(Vector3.Distance(b.transform.position, GameWorld.Ground(300f, -300f)) > 30f));

            Host.Run("set CreatureBait Enable false");
            ItemDrop off = Host.Drop("CreatureBait_GreydwarfBait", 1500f, 0f);
            // The key holds UTC ticks, so this stamp puts the drop 100 s in the past, well past
            // acclimation.
            Host.Zdo(off).Set("CreatureBait_SpawnTime", DateTimeOffset.UtcNow.UtcTicks - 100 * TimeSpan.TicksPerSecond);
            string output = Host.Run("wait 1.2");
            Assert.Empty(Host.Creatures("Greydwarf"));
            // While Enable is false, the bait neither spawns creatures nor prints status.
            Assert.DoesNotContain("[InWorld]", output);
            Host.Run("set CreatureBait Enable true", "wait 1.2");
            // Turning Enable back on lets the same bait spawn at the next tick.
            // AttractionMultiplier is still 10 from earlier in this test.
            Assert.Equal(6, Host.Creatures("Greydwarf").Length);
        }

        [Fact]
        public void J6_StatusMessagesNearTheBait()
        {
            ItemDrop bait = Host.Drop("CreatureBait_BoarBait", 200f, -100f);
            // The countdown is printed as whole seconds and may already read 59 by the first tick.
            Assert.Matches(@"\[InWorld\] Scent is dispersing\.\.\. (60|59)s", Host.Run("wait 1.2"));
            Host.Age(bait, "CreatureBait_SpawnTime", 61);
            string output = Host.Run("wait 1.2");
            // The "left" count is the lifetime of 10 minus the 2 spawned.
            Assert.Contains("[TopLeft] Bait attracted 2 Boar... 8 left...", output);

            Host.Run("set CreatureBait AttractedNotificationLocation None");
            Host.Age(bait, "CreatureBait_LastSpawn", 121);
            output = Host.Run("wait 1.2");
            Assert.Equal(4, Host.Creatures("Boar").Length);
            // Location None stops the attracted notice, but the spawn still happens, as the count
            // of 4 shows.
            Assert.DoesNotContain("Bait attracted", output);
            Host.Run("set CreatureBait AttractedNotificationLocation Center");
            Host.Age(bait, "CreatureBait_LastSpawn", 121);
            Assert.Contains("[Center] Bait attracted 2 Boar... 4 left...", Host.Run("wait 1.2"));
            // After a 5.2 s wait the in-world line reports progress with the same remaining count.
            Assert.Contains("[InWorld] Attracting...4 left...", Host.Run("wait 5.2"));

            Host.Reset();
            Host.Drop("CreatureBait_BoarBait", 1500f, 100f);
            Assert.Contains("[InWorld] Invalid biome...", Host.Run("wait 1.2"));
            // After the player moves 200 units away from a bait in the wrong biome, no in-world
            // status is shown.
            GameWorld.Player.transform.position = GameWorld.Ground(1700f, 100f);
            Assert.DoesNotContain("[InWorld]", Host.Run("wait 5.2"));

            Host.Reset();
            ItemDrop inside = Host.Drop("CreatureBait_BoarBait", 650f, -650f);
            Host.Age(inside, "CreatureBait_SpawnTime", 61);
            // A bait dropped here is past acclimation yet neither prints status nor spawns.
            Assert.DoesNotContain("[InWorld]", Host.Run("wait 1.2"));
            Assert.Empty(Host.Creatures("Boar"));
        }

        [Fact]
        public void J7_HoldToDiscardInsideTheBiomePickupOutside()
        {
            ItemDrop bait = Host.Drop("CreatureBait_BoarBait", 200f, 300f);
            Assert.False(bait.CanPickup());
            Assert.Contains("[Center] Hold E to discard bait", Host.Run("interact 0"));
            // Two separate 0.3 s holds do not discard the bait, while the single 1 s hold below
            // does.
            Host.Run("interact 0.3", "interact 0.3");
            Assert.True(bait != null);
            Assert.Contains("[Center] Bait discarded", Host.Run("interact 1"));
            Assert.True(bait == null);

            ItemDrop outside = Host.Drop("CreatureBait_BoarBait", 1500f, 300f);
            // Outside an allowed biome the bait behaves as a normal pickup and goes into the
            // player's inventory.
            Assert.True(outside.CanPickup());
            Assert.Contains("[TopLeft] Picked up <color=#CBE86A>Boar Bait</color>", Host.Run("interact 0"));
            Assert.True(outside == null);
            Assert.Contains(GameWorld.Player.m_inventory, i => i.m_dropPrefab.name == "CreatureBait_BoarBait");
        }

        [Fact]
        public void J8_BaitsAndTrophiesFloatWithTheTemplateValues()
        {
            Floating bait = Host.Drop("CreatureBait_WolfBait", 3500f, 0f).GetComponent<Floating>();
            Floating trophy = Host.Drop("TrophyWolf", 3500f, 10f).GetComponent<Floating>();
            // Baits and trophies get a Floating component with these values, but an ordinary item
            // such as Mushroom gets none.
            Assert.Equal(0.8f, bait.m_force);
            Assert.Equal(2f, trophy.m_forceDistance);
            Assert.Equal(0.3f, trophy.m_waterLevelOffset);
            Assert.Null(Host.Drop("Mushroom", 3500f, 20f).GetComponent<Floating>());

            // Turning FloatInWater off affects baits dropped later. Only the new drop is checked.
            Host.Run("set CreatureBait FloatInWater false");
            Assert.Null(Host.Drop("CreatureBait_WolfBait", 3500f, 30f).GetComponent<Floating>());
        }
    }
}
