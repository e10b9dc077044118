using System;
using System.IO;
using System.Linq;
using CreatureBait;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CreatureBait.Tests
{
    /// <summary>The example's world with the plug-in, started once for the whole test run.</summary>
    public sealed class WorldFixture
    {
        public static readonly StringWriter Out = new StringWriter();

        public WorldFixture()
        {
            Console.SetOut(Out);
            GameWorld.Start(Host.NewFolder(), withPlugin: true, isServer: true);
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<WorldFixture>
    {
    }

    /// <summary>Drives the example as its user does, in this process or as a child process.</summary>
    public static class Host
    {
        public static string NewFolder() => Directory.CreateTempSubdirectory("creaturebait-").FullName;

        public static string ConfigDir(string folder) => Path.Combine(folder, "BepInEx", "config");

        /// <summary>Runs the commands in the shared world; returns what they printed.</summary>
        public static string Run(params string[] commands)
        {
            int mark = WorldFixture.Out.GetStringBuilder().Length;
            foreach (string c in commands) Program.Execute(c);
            return WorldFixture.Out.GetStringBuilder().ToString(mark, WorldFixture.Out.GetStringBuilder().Length - mark);
        }

        /// <summary>A fresh start of the example on that game folder, fed the commands on standard input.</summary>
        public static string Child(string folder, params string[] commands)
        {
            using var peer = new Peer(folder);
            foreach (string c in commands) peer.Send(c);
            return peer.WaitFor("Bye.");
        }

        /// <summary>Back to the default settings, with nothing dropped or attracted in the world.</summary>
        public static void Reset()
        {
            foreach (GameObject go in World.Objects.ToArray())
                if (go.GetComponent<ItemDrop>() != null || (go.GetComponent<Character>() != null && go.GetComponent<Player>() == null))
                    ZNetScene.instance.Destroy(go);
            foreach (var entry in new[] { "Enable", "BaitAcclimationTime", "CreatureAttractionCadence", "MinimumAttractionRadius", "BaitLifetimeAttractions",
                "AttractionMultiplier", "MaximumActiveCreatures", "FloatInWater", "AttractedNotificationLocation" })
            {
                var e = GameWorld.Manager.GetComponent<CreatureBaitPlugin>().Config["CreatureBait", entry];
                e.BoxedValue = e.DefaultValue;
            }
            foreach (var e in CreatureBaitPlugin.Settings.StarMultiplier) e.Value = 1f;
            foreach (var e in CreatureBaitPlugin.Settings.StarMaxStars) e.Value = 2;
        }

        public static ItemDrop Drop(string prefab, float x, float z)
        {
            Run($"drop {prefab} {x} {z}");
            return World.Objects.Select(o => o.GetComponent<ItemDrop>()).Last(d => d != null);
        }

        public static ZDO Zdo(ItemDrop drop) => drop.GetComponent<ZNetView>().GetZDO();

        /// <summary>Moves a bait's timer back instead of waiting; the first tick stamps its placement.</summary>
        public static void Age(ItemDrop bait, string key, double seconds)
        {
            for (int i = 0; i < 100 && Zdo(bait).GetLong("CreatureBait_SpawnTime") == 0L; i++) Program.Frame();
            ZDO zdo = Zdo(bait);
            long value = key == "CreatureBait_LastSpawn" && zdo.GetLong(key) == 0L ? DateTimeOffset.UtcNow.UtcTicks : zdo.GetLong(key);
            zdo.Set(key, value - (long)(seconds * TimeSpan.TicksPerSecond));
        }

        public static Character[] Creatures(string prefab) =>
            World.Objects.Where(o => o.name == prefab + "(Clone)").Select(o => o.GetComponent<Character>()).ToArray();
    }
}
