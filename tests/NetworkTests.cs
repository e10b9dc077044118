/*
 * Checks multiplayer behaviour by starting the example as separate server and client processes on
 * loopback ports, and by feeding the client-side sync handlers hand-built packages. Peer owns one
 * child process, collects its standard output on a background thread, and lets a test send console
 * commands and poll for expected text. NetworkTests cover the version handshake, adopting server
 * settings and recipes, falling back to local values on disconnect, and admin-only edits.
 * SyncRuleTests reach private static ServerSynchronization methods by reflection, with ZNet
 * switched to client mode, and always restore local config and server mode afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace CreatureBait.Tests
{
    /// <summary>A server or client: the example as a child process on a loopback port.</summary>
    public sealed class Peer : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public Peer(string folder, params string[] args)
        {
            // Standard input and output are redirected, so commands can be written and lines
            // captured. The child gets the data folder followed by any mode flags.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(folder);
            foreach (string a in args) start.ArgumentList.Add(a);
            _process = Process.Start(start);
            // Output lines arrive on a thread-pool thread, so every access to the builder takes
            // the same lock.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS pick a free port. It is read back and the listener
            // closed, so the child can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>Waits until the output holds the text the given number of times.</summary>
        public string WaitFor(string text, int times = 1)
        {
            // Polls every 100 ms, 300 times, giving about 30 seconds before failing with the full
            // output.
            for (int i = 0; i < 300; i++)
            {
                string output = Output;
                int found = 0;
                // The search restarts one character past each match, so overlapping occurrences
                // count too. For "aa" in "aaa" the count is 2.
                for (int at = output.IndexOf(text, StringComparison.Ordinal); at >= 0; at = output.IndexOf(text, at + 1, StringComparison.Ordinal)) found++;
                if (found >= times) return output;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException($"'{text}' not printed; output:\n{Output}");
        }

        public void Dispose()
        {
            try
            {
                // Sends quit for a clean shutdown. Writing fails with IOException if the child's
                // input pipe is already closed, and that is ignored.
                if (!_process.HasExited) Send("quit");
            }
            catch (IOException)
            {
            }
            // A child that does not exit within 10 seconds is killed, so a hung peer cannot block
            // the test run.
            if (!_process.WaitForExit(10000)) _process.Kill();
            _process.Dispose();
        }
    }

    public class NetworkTests
    {
        [Fact]
        public void J9_HandshakeRefusesAClientWithoutThePluginAndToleratesAVanillaServer()
        {
            int port = Peer.FreePort();
            using (var server = new Peer(Host.NewFolder(), "--server", port.ToString()))
            {
                server.WaitFor("Server listening");
                // A client started with --vanilla is refused by a server that runs the plug-in,
                // and the server logs the reason.
                using var vanilla = new Peer(Host.NewFolder(), "--vanilla", "--connect", $"127.0.0.1:{port}");
                vanilla.WaitFor("[ZNet] Connection failed: ErrorVersion");
                Assert.Contains("Disconnecting client without a matching CreatureBait version", server.Output);
            }

            port = Peer.FreePort();
            using (var server = new Peer(Host.NewFolder(), "--vanilla", "--server", port.ToString()))
            {
                server.WaitFor("Server listening");
                using var client = new Peer(Host.NewFolder(), "--connect", $"127.0.0.1:{port}");
                string output = client.WaitFor("[ZNet] Connected to server");
                // The reverse case connects and keeps working, using local settings, as shown by
                // the default 60 s countdown.
                Assert.Contains("Server is not running CreatureBait; running local-only", output);
                client.Send("drop CreatureBait_BoarBait 200 0");
                Assert.Matches(@"Scent is dispersing\.\.\. (60|59)s", client.WaitFor("Scent is dispersing"));
            }
        }

        [Fact]
        public void J10_ClientRunsOnTheServersSettingsAndRecipesUntilItDisconnects()
        {
            string serverFolder = Host.NewFolder();
            Directory.CreateDirectory(Host.ConfigDir(serverFolder));
            File.WriteAllText(Path.Combine(Host.ConfigDir(serverFolder), "jalvalix.creaturebait.cfg"), "[CreatureBait]\nBaitAcclimationTime = 300\n");
            var yml = new StringBuilder("Recipes:\n  TrophyBoar:\n    Food1: Mushroom\n    Food2: Raspberry\n    Biomes: BlackForest\n");
            // 150 filler entries make the recipe text large enough that the server must send it in
            // several chunks.
            for (int i = 0; i < 150; i++) yml.Append($"  TrophyFiller{i:D3}:\n    Name: A filler entry to make the server's recipe file large\n    Biomes: Plains\n");
            File.WriteAllText(Path.Combine(Host.ConfigDir(serverFolder), "jalvalix.creaturebait.yml"), yml.ToString());
            int port = Peer.FreePort();

            using (var server = new Peer(serverFolder, "--server", port.ToString()))
            {
                server.WaitFor("Server listening");
                using var connected = new Peer(Host.NewFolder(), "--connect", $"127.0.0.1:{port}");
                string output = connected.WaitFor("Server reports admin status: False");
                Assert.Matches(@"Pushed recipe config to client: \d+ bytes in 3 chunk\(s\)", server.WaitFor("Pushed recipe config"));
                Assert.Contains("Adopted server config (Enable=True, BaitAcclimationTime=300,", output);
                // 156 entries means the 151 from the server file plus the five seeded defaults it
                // lacked, since the server's file is filled like a local one.
                Assert.Contains("Adopted server recipe config (156 entries)", output);

                connected.Send("drop CreatureBait_BoarBait 200 0");
                // The server's recipe allows Boar only in BlackForest, so the drop at 200,0
                // reports an invalid biome.
                connected.WaitFor("[InWorld] Invalid biome...");
                connected.Send("drop CreatureBait_BoarBait 1500 0");
                Assert.Matches(@"Scent is dispersing\.\.\. (300|299)s", connected.WaitFor("Scent is dispersing"));

                server.Send("quit");
                connected.WaitFor("[ZNet] Connection to the server lost");
                connected.Send("drop CreatureBait_BoarBait 210 0");
                // Waiting for the longer text "... 6" keeps the earlier 300 s message from
                // satisfying the wait. The adopted values were dropped when the connection was
                // lost.
                Assert.Matches(@"Scent is dispersing\.\.\. (60|59)s", connected.WaitFor("Scent is dispersing... 6"));
            }
        }

        [Fact]
        public void J11_OnlyAdminsEditServerSettingsAndEditsReachEveryClient()
        {
            int port = Peer.FreePort();
            using (var server = new Peer(Host.NewFolder(), "--server", port.ToString()))
            {
                server.WaitFor("Server listening");
                using var player = new Peer(Host.NewFolder(), "--connect", $"127.0.0.1:{port}");
                player.WaitFor("Server reports admin status: False");
                player.Send("set CreatureBait BaitAcclimationTime 40");
                // A client without admin status cannot change a server-synced value locally and is
                // told it is locked.
                player.WaitFor("[CreatureBait] BaitAcclimationTime is read-only (locked by the server).");
            }

            string serverFolder = Host.NewFolder();
            // Listing the loopback address makes every local client an admin, which is why both
            // peers below report True.
            File.WriteAllText(Path.Combine(serverFolder, "adminlist.txt"), "127.0.0.1\n");
            port = Peer.FreePort();
            using (var server = new Peer(serverFolder, "--server", port.ToString()))
            {
                server.WaitFor("Server listening");
                using var admin = new Peer(Host.NewFolder(), "--connect", $"127.0.0.1:{port}");
                using var other = new Peer(Host.NewFolder(), "--connect", $"127.0.0.1:{port}");
                admin.WaitFor("Server reports admin status: True");
                other.WaitFor("Server reports admin status: True");

                admin.Send("set CreatureBait BaitAcclimationTime 40");
                // One admin's edit reaches the other client, and the server saves it to its own
                // cfg file.
                other.WaitFor("Adopted server config (Enable=True, BaitAcclimationTime=40,");
                server.WaitFor("Admin '127.0.0.1' updated server config");
                Assert.Contains("BaitAcclimationTime = 40", File.ReadAllText(Path.Combine(Host.ConfigDir(serverFolder), "jalvalix.creaturebait.cfg")));

                // An edit typed on the server console is pushed to all connected clients as well.
                server.Send("set CreatureBait BaitLifetimeAttractions 15");
                admin.WaitFor("BaitLifetimeAttractions=15");
                other.WaitFor("BaitLifetimeAttractions=15");
            }
        }
    }

    /// <summary>The client's side of the sync, fed packages directly: settings bundle and recipe chunks.</summary>
    [Collection("world")]
    public class SyncRuleTests
    {
        /// <summary>
        /// The sync handlers are private static, so they are found by name and invoked. Any
        /// exception they throw comes back wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(string method, params object[] args) =>
            typeof(ServerSynchronization).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Handlers take a sender and a package. The sender is passed as null here.
        /// </summary>
        private static void Receive(string method, ZPackage pkg) => Call(method, null, pkg);

        private static ZPackage Chunk(int total, int offset, byte[] slice) => (ZPackage)Call("NewChunk", total, offset, slice);

        public SyncRuleTests()
        {
            Host.Reset();
            // Client mode makes the handlers treat packages as coming from a server.
            ZNet.instance.m_isServer = false;
        }

        [Fact]
        public void SettingsBundleRoundTripsAndRefusesABadStarCount()
        {
            CreatureBaitConfig settings = CreatureBaitPlugin.Settings;
            try
            {
                settings.BaitAcclimationTime.Value = 90;
                settings.MinimumAttractionRadius.Value = 20.5f;
                settings.StarMaxStars[4].Value = 4;
                settings.FloatInWater.Value = false;
                // The bundle is written from locally changed values, and Reset then restores the
                // locals. The values read afterwards can only come from the bundle.
                var bundle = (ZPackage)Call("WriteConfigBundle", settings);
                Host.Reset();

                Receive("OnServerConfig", bundle);
                // The adopted values show through the *Value accessors, while the config entry
                // below still holds its local 60, so adopting does not overwrite local settings.
                Assert.Equal((90, 20.5f, false, 10), (settings.BaitAcclimationTimeValue, settings.MinimumAttractionRadiusValue, settings.FloatInWaterValue, settings.BaitLifetimeAttractionsValue));
                // StarMaxStars[4] set to 4 shows up for Plains, with a multiplier of 1.
                Assert.Equal((1f, 4), settings.StarSettingsFor(Heightmap.Biome.Plains));
                Assert.Equal(60, settings.BaitAcclimationTime.Value);
                settings.ResetToLocal();

                var bad = new ZPackage();
                bad.Write(true);
                bad.Write(60);
                bad.Write(120);
                bad.Write(12f);
                bad.Write(10);
                bad.Write(2);
                bad.Write(6);
                // The package mirrors the bundle's leading fields up to a star count of 99, which
                // the reader refuses with InvalidDataException.
                bad.Write(99);
                var ex = Assert.Throws<TargetInvocationException>(() => Receive("OnServerConfig", bad));
                Assert.IsType<InvalidDataException>(ex.InnerException);
                // A refused bundle leaves the client on its local config.
                Assert.False(settings.UsingServerConfig);
            }
            finally
            {
                // The finally block restores local values, server mode and the lock state, so
                // later tests in the shared world start clean.
                settings.ResetToLocal();
                ZNet.instance.m_isServer = true;
                ServerSynchronization.RefreshLockState();
            }
        }

        [Fact]
        public void RecipeChunksOutOfOrderOrRepeatedAreDropped()
        {
            var yml = new StringBuilder("Recipes:\n");
            // 600 entries of this size split into exactly three 16 KiB slices, which the next
            // assertion checks.
            for (int i = 0; i < 600; i++) yml.Append($"  TrophyChunk{i:D3}:\n    Name: Chunked entry number {i}\n    Biomes: Swamp\n");
            byte[] bytes = Encoding.UTF8.GetBytes(yml.ToString());
            byte[][] slices = bytes.Chunk(16 * 1024).ToArray();
            Assert.Equal(3, slices.Length);
            try
            {
                Receive("OnServerRecipesChunk", Chunk(bytes.Length, 0, slices[0]));
                // Offset 32 KiB arrives before 16 KiB, so it is dropped. The same happens to the
                // repeated 16 KiB slice two lines below.
                Receive("OnServerRecipesChunk", Chunk(bytes.Length, 32 * 1024, slices[2]));
                Receive("OnServerRecipesChunk", Chunk(bytes.Length, 16 * 1024, slices[1]));
                Receive("OnServerRecipesChunk", Chunk(bytes.Length, 16 * 1024, slices[1]));
                // After the drops, only 32 KiB has been accepted, so the config is not yet
                // switched.
                Assert.False(RecipeConfig.UsingServerConfig);
                // Sending the last slice again, in order this time, completes the total and
                // applies all 600 entries.
                Receive("OnServerRecipesChunk", Chunk(bytes.Length, 32 * 1024, slices[2]));
                Assert.True(RecipeConfig.UsingServerConfig);
                Assert.Equal(600, RecipeConfig.Entries.Count);
                Assert.Equal(Heightmap.Biome.Swamp, TrophyCatalog.AllowedBiomes("TrophyChunk599"));
            }
            finally
            {
                RecipeConfig.ResetToLocal();
                ZNet.instance.m_isServer = true;
            }
        }
    }
}
