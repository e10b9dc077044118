/*
 * Runs the game from the command line, one world frame at a time, taking the player's commands
 * from standard input. A background thread only reads lines into a blocking queue. The main loop
 * runs one frame, then at most one queued command, so the world keeps updating while no input
 * arrives. Commands act through the shared GameWorld objects, ObjectDB and World.Objects. End of
 * input runs quit after the queue is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using CreatureBait;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Starts the stand-in game with the plug-in and takes the player's actions from standard input,
    /// one a line: drop, wait, interact, kill, set, list, quit.
    /// Usage: Example [game folder] [--server port | --connect host:port] [--vanilla]
    /// (--vanilla: the same game without the plug-in).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int server = Array.IndexOf(args, "--server"), connect = Array.IndexOf(args, "--connect");
            // The game folder is the first argument that is not an option and not the value after
            // --server or --connect; it defaults to "game". Example: "--server 2456 saves" skips
            // "2456" and picks "saves".
            string folder = args.Where((a, i) => !a.StartsWith("--") && (server < 0 || i != server + 1) && (connect < 0 || i != connect + 1)).FirstOrDefault() ?? "game";
            // Only a client run (--connect) is not a server; a plain run and --server both are.
            GameWorld.Start(folder, withPlugin: !args.Contains("--vanilla"), isServer: connect < 0);
            if (server >= 0) ZNet.instance.StartServer(int.Parse(args[server + 1]));
            if (connect >= 0)
            {
                // Expects "host:port"; the port must parse as an integer.
                string[] hostPort = args[connect + 1].Split(':');
                ZNet.instance.Connect(hostPort[0], int.Parse(hostPort[1]));
            }

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                // ReadLine returns null at end of input. CompleteAdding then lets the main loop
                // finish once the queue is empty.
                for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                Frame();
                // IsCompleted is true only after CompleteAdding and once every queued line has
                // been taken, so no command is lost before the quit.
                if (lines.IsCompleted) break;
                // TryTake does not wait, so a frame still runs when no line is ready. A quit
                // command ends here with 0 and skips the extra quit below.
                if (lines.TryTake(out string line) && !Execute(line)) return 0;
            }
            Execute("quit");
            return 0;
        }

        /// <summary>One frame of the world loop.</summary>
        public static void Frame()
        {
            World.Update();
            Thread.Sleep(20);
        }

        /// <summary>Runs one command; false once the game has quit.</summary>
        public static bool Execute(string line)
        {
            // Blank lines do nothing and are not echoed.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            Console.WriteLine("> " + line.Trim());
            try
            {
                switch (words[0])
                {
                    // The when guards send a wrong number of words to the default branch, which
                    // prints the usage.
                    case "drop" when words.Length == 4: Drop(words[1], Number(words[2]), Number(words[3])); break;
                    case "wait" when words.Length == 2: Hold(Number(words[1]), null); break;
                    case "interact" when words.Length == 2: Interact(Number(words[1])); break;
                    case "kill": Kill(); break;
                    // The last two words are key and value and everything between is the section,
                    // so sections may contain spaces. Example: "set Bait Spawn Chance 5" gives
                    // section "Bait Spawn", key "Chance", value "5".
                    case "set" when words.Length >= 4: Set(string.Join(" ", words[1..^2]), words[^2], words[^1]); break;
                    case "list": List(); break;
                    case "quit": Quit(); return false;
                    default: Console.WriteLine("Commands: drop <prefab> <x> <z> | wait <seconds> | interact <seconds> | kill | set <section> <key> <value> | list | quit"); break;
                }
            }
            catch (FormatException)
            {
                Console.WriteLine("Not a number in: " + line.Trim());
            }
            return true;
        }

        /// <summary>
        /// Invariant culture, so "2.5" parses the same under any system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Lets the world run for that many seconds, doing <paramref name="each"/> every frame.</summary>
        private static void Hold(float seconds, Func<bool> each)
        {
            // The end is measured in game time, which advances through the frames run below.
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Frame();
                // If each returns false, the wait stops early.
                if (each != null && !each()) return;
            }
        }

        private static void Drop(string prefabName, float x, float z)
        {
            // Only object-database items can be dropped: wood, foods, trophies and whatever the
            // plug-in adds there, not creatures.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                Console.WriteLine($"No item {prefabName}.");
                return;
            }
            Vector3 at = GameWorld.Ground(x, z);
            // The player is moved onto the spot so that interact and kill, which work around the
            // player, act on what was just dropped.
            GameWorld.Player.transform.position = at;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // The prefab's own item data carries no drop prefab, and DropItem instantiates from
            // m_dropPrefab. It must therefore be set on the clone, which also keeps the prefab's
            // data untouched.
            item.m_dropPrefab = prefab;
            ItemDrop drop = ItemDrop.DropItem(item, 1, at, Quaternion.identity);
            Console.WriteLine($"Dropped {drop.name} at {at} ({Heightmap.FindBiome(at)}).");
        }

        /// <summary>Presses the interact key on the nearest dropped item and holds it.</summary>
        private static void Interact(float seconds)
        {
            Vector3 me = GameWorld.Player.transform.position;
            // Nearest item to the player, by straight-line distance including height.
            ItemDrop drop = World.Objects.Select(o => o.GetComponent<ItemDrop>()).Where(d => d != null)
                .OrderBy(d => Vector3.Distance(d.transform.position, me)).FirstOrDefault();
            if (drop == null)
            {
                Console.WriteLine("Nothing to interact with.");
                return;
            }
            // The first call is the key press (repeat false); each later frame sends repeat true
            // for as long as the key is held.
            drop.Interact(GameWorld.Player, false, false);
            // "|| true" keeps the hold going whatever Interact answers. The hold ends when the
            // time runs out or the item is gone, which makes the drop compare to null.
            Hold(seconds, () => drop != null && (drop.Interact(GameWorld.Player, true, false) || true));
        }

        /// <summary>The creatures near the player die.</summary>
        private static void Kill()
        {
            Vector3 me = GameWorld.Player.transform.position;
            // All non-player characters within 200 units. They are collected into an array first,
            // so destroying them does not disturb the enumeration.
            Character[] near = World.Objects.Select(o => o.GetComponent<Character>())
                .Where(c => c != null && !(c is Player) && Vector3.Distance(c.transform.position, me) < 200f).ToArray();
            foreach (Character c in near)
            {
                // Health 0 makes IsDead true for anything that checks it before the object goes.
                // ZNetScene.Destroy also marks its ZDO invalid.
                c.m_health = 0f;
                ZNetScene.instance.Destroy(c.gameObject);
            }
            Console.WriteLine($"Killed {near.Length} creature(s).");
        }

        /// <summary>Changes a setting as the configuration manager does: not while it is read-only.</summary>
        private static void Set(string section, string key, string value)
        {
            // Null under --vanilla, where no plug-in exists, and for a setting that was never
            // bound.
            ConfigEntryBase entry = GameWorld.Manager?.GetComponent<CreatureBaitPlugin>()?.Config[section, key];
            if (entry == null)
            {
                Console.WriteLine($"No setting [{section}] {key}.");
                return;
            }
            // A tag counts as the attributes object when its type has a field named ReadOnly. Only
            // a boxed true blocks the change; false, null or any other value allows it.
            object attributes = entry.Description.Tags.FirstOrDefault(t => t?.GetType().GetField("ReadOnly") != null);
            if (attributes?.GetType().GetField("ReadOnly").GetValue(attributes) is true)
            {
                Console.WriteLine($"[{section}] {key} is read-only (locked by the server).");
                return;
            }
            // Text that does not parse is ignored, and a range clamps the value, so the printed
            // value below can differ from what was typed.
            entry.SetSerializedValue(value);
            Console.WriteLine($"[{section}] {key} = {entry.GetSerializedValue()}");
        }

        private static void List()
        {
            // Only items whose prefab names start with "CreatureBait_" are listed as baits.
            foreach (GameObject item in ObjectDB.instance.m_items.Where(i => i.name.StartsWith("CreatureBait_")))
            {
                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                Sprite icon = shared.m_icons.FirstOrDefault();
                // The colour is the pixel at half the pixel count. For the 8×8 icons that is index
                // 32 of 64.
                string colour = icon == null ? "none" : "#" + ColorUtility.ToHtmlStringRGB(icon.texture.GetPixels()[icon.texture.GetPixels().Length / 2]);
                Console.WriteLine($"bait {item.name}: {shared.m_name} | {shared.m_description} | {shared.m_itemType} | icon {colour}");
            }
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                Console.WriteLine($"recipe {recipe.name} at {recipe.m_craftingStation?.m_name}: " +
                    string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
            foreach (GameObject go in World.Objects)
            {
                if (go.GetComponent<ItemDrop>() is ItemDrop drop)
                    Console.WriteLine($"item {go.name} at {go.transform.position} lure={go.GetComponent<BaitLureBehaviour>() != null} " +
                        $"floating={go.GetComponent<Floating>() != null} autoPickup={drop.m_autoPickup}");
                else if (go.GetComponent<Character>() is Character c && !(c is Player))
                    Console.WriteLine($"creature {go.name} level {c.m_level} at {go.transform.position} ({Heightmap.FindBiome(go.transform.position)})");
            }
        }

        private static void Quit()
        {
            // Works with or without a network. The plug-in's object is removed only when one was
            // created.
            ZNet.instance?.Shutdown();
            if (GameWorld.Manager != null) Object.Destroy(GameWorld.Manager);
            Console.WriteLine("Bye.");
        }
    }
}
