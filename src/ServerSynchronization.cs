using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace CreatureBait
{
    /// <summary>
    /// Server-driven config sync over ZRpc: a version handshake, the settings bundle, the
    /// chunked recipe YAML and admin-forwarded setting edits. A server running the mod pushes
    /// its settings and recipes to validated clients, which adopt them until disconnect.
    /// </summary>
    internal static class ServerSynchronization
    {
        /// <summary>
        /// These RPC names are shared by client and server; a rename on one side alone breaks sync.
        /// </summary>
        private const string RpcConfig = "CreatureBait_Config";
        private const string RpcRecipes = "CreatureBait_RecipesChunk";
        private const string RpcAdmin = "CreatureBait_Admin";

        // Client-only partial-receive buffers for the recipe transfer (reset on every
        // connection so a reconnect always starts clean).
        private static byte[] _recipeBuffer;
        /// <summary>
        /// Bytes written so far; chunks are accepted only at exactly this offset, so they must
        /// arrive in order.
        /// </summary>
        private static int _recipeReceived;
        private static int _recipeTotal;
        private static ZRpc _serverRpc;
        private static bool _suppressChange;

        // Chunk size for the byte[] recipe transfer.
        private const int ChunkBytes = 16 * 1024;

        /// <summary>
        /// Mod-version handshake. Both sides exchange their version string; the server
        /// disconnects clients that did not present a matching version.
        /// </summary>
        private const string RpcVersion = "CreatureBait_Version";

        /// <summary>Server-side: peers whose version matched.</summary>
        private static readonly HashSet<ZRpc> _validatedPeers = new();

        /// <summary>
        /// Handlers are registered per peer connection, before RPC_PeerInfo, so the version answer
        /// can arrive before the server checks it.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class OnNewConnectionPatch
        {
            private static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                if (peer == null || peer.m_rpc == null || __instance == null) return;
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<string>(RpcVersion, OnServerReceiveClientVersion);
                    peer.m_rpc.Register<ZPackage>(RpcAdminConfig, OnAdminConfig);
                    // Server and client each send their own plugin version string.
                    peer.m_rpc.Invoke(RpcVersion, CreatureBaitPlugin.PluginVersion);
                }
                else
                {
                    // Receive state is reset for every connection so leftovers from an earlier
                    // server cannot mix into this transfer.
                    _serverRpc = peer.m_rpc;
                    _serverSentVersion = false;
                    _recipeBuffer = null;
                    _recipeReceived = 0;
                    peer.m_rpc.Register<string>(RpcVersion, OnClientReceiveServerVersion);
                    peer.m_rpc.Register<ZPackage>(RpcConfig, OnServerConfig);
                    peer.m_rpc.Register<ZPackage>(RpcRecipes, OnServerRecipesChunk);
                    peer.m_rpc.Register<bool>(RpcAdmin, OnServerAdminStatus);
                    peer.m_rpc.Invoke(RpcVersion, CreatureBaitPlugin.PluginVersion);
                }
            }
        }

        internal static bool ConnectedToVanillaServer;
        private static bool _serverSentVersion;

        private static void OnServerReceiveClientVersion(ZRpc rpc, string clientVersion)
        {
            // Ordinal, exact comparison: any difference, even in case, counts as a mismatch.
            if (string.Equals(clientVersion, CreatureBaitPlugin.PluginVersion, StringComparison.Ordinal))
            {
                // Only a matching peer is added; a mismatch is just logged here and the disconnect
                // happens in the RPC_PeerInfo prefix.
                _validatedPeers.Add(rpc);
                CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Client presented matching version {clientVersion}.");
                return;
            }
            CreatureBaitPlugin.Log?.LogWarning(
                $"[CreatureBait] Client version '{clientVersion}' != server '{CreatureBaitPlugin.PluginVersion}'; will be disconnected at handshake.");
        }

        private static void OnClientReceiveServerVersion(ZRpc rpc, string serverVersion)
        {
            _serverSentVersion = true;
            // A version packet proves the server runs the mod even when the version differs.
            ConnectedToVanillaServer = false;
            if (!string.Equals(serverVersion, CreatureBaitPlugin.PluginVersion, StringComparison.Ordinal))
            {
                CreatureBaitPlugin.Log?.LogWarning(
                    $"[CreatureBait] Server version '{serverVersion}' != client '{CreatureBaitPlugin.PluginVersion}'; will be disconnected (incompatible version).");
                return;
            }
            CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Server version {serverVersion} matches.");
        }

        private static bool SenderIsAdmin(ZNet net, string host)
        {
            try
            {
                if (_adminListField == null)
                    _adminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
                if (_listContainsId == null)
                    _listContainsId = AccessTools.Method(typeof(ZNet), "ListContainsId");
                var adminList = _adminListField?.GetValue(net);
                if (adminList == null || _listContainsId == null) return false;
                // host is matched against the server's admin list by ZNet's own ListContainsId;
                // any reflection failure counts as not admin.
                return (bool)_listContainsId.Invoke(net, new object[] { adminList, host });
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Admin check failed ({ex.Message}); denying.");
                return false;
            }
        }

        private static void OnServerAdminStatus(ZRpc rpc, bool isAdmin)
        {
            // The client takes this flag from the server as given; the server re-checks admin
            // status on every forwarded edit.
            IsAdmin = isAdmin;
            CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Server reports admin status: {isAdmin}");
            RefreshLockState();
        }

        private static ZNetPeer FindPeerByRpc(ZNet net, ZRpc rpc)
        {
            var list = Peers(net);
            if (list == null) return null;
            foreach (var peer in list)
                if (peer != null && ReferenceEquals(peer.m_rpc, rpc)) return peer;
            return null;
        }

        /// <summary>Reflection read of ZNet.m_peers; shared by peer lookup and broadcast.</summary>
        private static List<ZNetPeer> Peers(ZNet net)
        {
            try
            {
                if (_peersField == null) _peersField = AccessTools.Field(typeof(ZNet), "m_peers");
                return _peersField?.GetValue(net) as List<ZNetPeer>;
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Peer list access failed: {ex.Message}");
                return null;
            }
        }

        private static FieldInfo _adminListField;
        private static FieldInfo _peersField;
        private static MethodInfo _listContainsId;

        internal static bool IsAdmin { get; private set; }

        /// <summary>Server: rejects clients without a matching version. Client: notes whether the server runs the mod.</summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class RpcPeerInfoPatch
        {
            private static bool Prefix(ZRpc rpc, ZNet __instance)
            {
                if (rpc == null || __instance == null) return true;
                if (__instance.IsServer())
                {
                    // The version packet must have arrived before peer info; otherwise the client
                    // is sent ErrorVersion and the vanilla handler is skipped.
                    if (!_validatedPeers.Contains(rpc))
                    {
                        CreatureBaitPlugin.Log?.LogWarning(
                            "[CreatureBait] Disconnecting client without a matching CreatureBait version.");
                        rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                        return false;
                    }
                    return true;
                }
                // Client-side: if no version packet arrived, the server is vanilla (or the
                // mod wasn't loaded there).
                if (!_serverSentVersion)
                {
                    CreatureBaitPlugin.Log?.LogInfo(
                        "[CreatureBait] Server is not running CreatureBait; running local-only (config not synced).");
                    ConnectedToVanillaServer = true;
                    return true;
                }
                ConnectedToVanillaServer = false;
                return true;
            }

            private static void Postfix(ZRpc rpc, ZNet __instance)
            {
                // Server: only validated (version-matching) clients get config, recipes and
                // their admin status.
                if (rpc == null || __instance == null || !__instance.IsServer()) return;
                // Settings, recipes and admin status go in that order to validated peers only,
                // after the vanilla peer-info handling has run.
                if (!_validatedPeers.Contains(rpc)) return;
                try
                {
                    rpc.Invoke(RpcConfig, WriteConfigBundle(CreatureBaitPlugin.Settings));
                    SendRecipes(rpc);
                    var peer = FindPeerByRpc(__instance, rpc);
                    var host = peer?.m_socket?.GetHostName();
                    // A peer whose host name cannot be found is reported as non-admin.
                    bool isAdmin = !string.IsNullOrEmpty(host) && SenderIsAdmin(__instance, host);
                    rpc.Invoke(RpcAdmin, isAdmin);
                }
                catch (Exception ex)
                {
                    CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Server sync push failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Hooks the config file's SettingChanged event so we can react to local
        /// edits — broadcasting on the server, or forwarding to the server from an admin
        /// client. Also refreshes the UI lock state.
        /// </summary>
        public static void HookConfigWatch(BepInEx.Configuration.ConfigFile cfg)
        {
            if (cfg == null) return;
            cfg.SettingChanged += OnConfigChanged;
        }

        // A client admin's setting change is sent to the server on this channel.
        private const string RpcAdminConfig = "CreatureBait_AdminConfig";

        private static void OnConfigChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
        {
            // Set while the server applies an admin's bundle, so the resulting change events do
            // not broadcast once per setting; one broadcast follows explicitly.
            if (_suppressChange) return;
            var s = CreatureBaitPlugin.Settings;
            var net = ZNet.instance;
            if (s == null || net == null)
            {
                RefreshLockState();
                return;
            }
            // The server broadcasts itself; a client admin forwards its edit to the server,
            // where OnAdminConfig re-checks admin status, applies and re-pushes it.
            if (net.IsServer())
                BroadcastConfig();
            else if (_serverRpc != null && IsAdmin)
            {
                try { _serverRpc.Invoke(RpcAdminConfig, WriteConfigBundle(s)); }
                catch (Exception ex)
                { CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Failed to send admin config: {ex.Message}"); }
            }
            RefreshLockState();
        }

        /// <summary>
        /// Update the config UI's lock to match the current admin/server state: locked on a
        /// non-admin client using a server-pushed config.
        /// </summary>
        public static void RefreshLockState()
        {
            var s = CreatureBaitPlugin.Settings;
            if (s == null) return;
            var net = ZNet.instance;
            // Hosts and admins stay unlocked; a client with no connection or no server config is
            // never locked.
            bool shouldLock = net != null && !net.IsServer() && s.UsingServerConfig && !IsAdmin;
            s.SetUiLocked(shouldLock);
        }

        /// <summary>Server-side: a client admin changed the config — validate, adopt, push to all.</summary>
        private static void OnAdminConfig(ZRpc rpc, ZPackage z)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || z == null) return;
            var peer = FindPeerByRpc(net, rpc);
            var host = peer?.m_socket?.GetHostName();
            // Admin status is checked again here from the server's own list; the client's IsAdmin
            // flag is never trusted.
            if (string.IsNullOrEmpty(host) || !SenderIsAdmin(net, host))
            {
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Rejected config change from non-admin peer '{host}'.");
                return;
            }
            var s = CreatureBaitPlugin.Settings;
            if (s == null) return;
            var bundle = ReadConfigBundle(z);
            // The finally clears the flag even when the apply throws, so later edits still fire
            // events.
            _suppressChange = true;
            try
            {
                // Adopt the admin-supplied values as the server's own config, then push
                // them to all peers.
                s.ApplyLocalFromBundle(bundle.Enable, bundle.Acclim, bundle.Cadence, bundle.Radius,
                    bundle.Lifetime, bundle.Multiplier, bundle.MaxActive, bundle.StarMult, bundle.StarMax,
                    bundle.Float);
            }
            finally { _suppressChange = false; }
            CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Admin '{host}' updated server config; broadcasting to all peers.");
            // Also pushes back to the admin who sent the change, so every peer ends up with the
            // same values.
            BroadcastConfig();
        }

        /// <summary>Server → all current clients: push the config to every connected peer.</summary>
        private static void BroadcastConfig()
        {
            var net = ZNet.instance;
            var s = CreatureBaitPlugin.Settings;
            if (net == null || !net.IsServer() || s == null) return;
            try
            {
                var peers = Peers(net);
                if (peers == null) return;
                foreach (var p in peers)
                {
                    var rpc = p?.m_rpc;
                    if (rpc == null) continue;
                    // A new package is built for each peer instead of sharing one between Invoke
                    // calls.
                    rpc.Invoke(RpcConfig, WriteConfigBundle(s));
                }
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Config broadcast failed: {ex.Message}");
            }
        }

        /// <summary>Server → one client: chunked YAML recipe document. An empty document is sent as a single empty chunk.</summary>
        private static void SendRecipes(ZRpc rpc)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(RecipeConfig.SerializeDoc() ?? string.Empty);
            int total = bytes.Length;
            // An empty document is still announced with total 0, and the client ignores it.
            if (total == 0)
            {
                rpc.Invoke(RpcRecipes, NewChunk(0, 0, Array.Empty<byte>()));
                return;
            }
            int chunks = 0;
            // For example 40,000 bytes go as chunks of 16,384, 16,384 and 7,232 at offsets 0,
            // 16,384 and 32,768.
            for (int offset = 0; offset < total; offset += ChunkBytes)
            {
                int size = Math.Min(ChunkBytes, total - offset);
                var slice = new byte[size];
                Array.Copy(bytes, offset, slice, 0, size);
                rpc.Invoke(RpcRecipes, NewChunk(total, offset, slice));
                chunks++;
            }
            CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Pushed recipe config to client: {total} bytes in {chunks} chunk(s).");
        }

        private static ZPackage NewChunk(int total, int offset, byte[] slice)
        {
            var z = new ZPackage();
            z.Write(total);
            z.Write(offset);
            z.Write(slice);
            return z;
        }

        /// <summary>
        /// ZPackage layout for the CreatureBait settings bundle.
        /// Format (must match ReadConfigBundle below — positions are part of the protocol):
        ///   bool  Enable
        ///   int   BaitAcclimationTime (seconds)
        ///   int   CreatureAttractionCadence (seconds)
        ///   float MinimumAttractionRadius (m)
        ///   int   BaitLifetimeAttractions
        ///   int   AttractionMultiplier
        ///   int   MaximumActiveCreatures
        ///   int   StarBiomes.Length          — count of per-biome star slots
        ///   per biome: float StarMultiplier  then int StarMaxStars
        ///   bool  FloatInWater
        /// </summary>
        private static ZPackage WriteConfigBundle(CreatureBaitConfig s)
        {
            var z = new ZPackage();
            if (s == null) return z;
            z.Write(s.Enable.Value);
            z.Write(s.BaitAcclimationTime.Value);
            z.Write(s.CreatureAttractionCadence.Value);
            z.Write(s.MinimumAttractionRadius.Value);
            z.Write(s.BaitLifetimeAttractions.Value);
            z.Write(s.AttractionMultiplier.Value);
            z.Write(s.MaximumActiveCreatures.Value);
            int count = CreatureBaitConfig.StarBiomes.Length;
            // The count is written so the reader can check it before allocating the star arrays.
            z.Write(count);
            for (int i = 0; i < count; i++)
            {
                z.Write(s.StarMultiplier[i].Value);
                z.Write(s.StarMaxStars[i].Value);
            }
            z.Write(s.FloatInWater.Value);
            return z;
        }

        /// <summary>Settings bundle as read off a packet (server-authored or admin-forwarded).</summary>
        private struct ConfigBundle
        {
            public bool Enable;
            public int Acclim;
            public int Cadence;
            public float Radius;
            public int Lifetime;
            public int Multiplier;
            public int MaxActive;
            public float[] StarMult;
            public int[] StarMax;
            public bool Float;
        }
        private static ConfigBundle ReadConfigBundle(ZPackage z)
        {
            // Rewinds, since the package may already have been read or written before this call.
            z.SetPos(0);
            var b = new ConfigBundle
            {
                Enable = z.ReadBool(),
                Acclim = z.ReadInt(),
                Cadence = z.ReadInt(),
                Radius = z.ReadSingle(),
                Lifetime = z.ReadInt(),
                Multiplier = z.ReadInt(),
                MaxActive = z.ReadInt()
            };
            int count = z.ReadInt();
            // A count that is negative or larger than the local biome table throws before any
            // allocation, so a bad packet cannot ask for huge arrays.
            if (count < 0 || count > CreatureBaitConfig.StarBiomes.Length)
                throw new InvalidDataException($"Settings bundle has {count} star slots; expected at most {CreatureBaitConfig.StarBiomes.Length}.");
            b.StarMult = new float[count];
            b.StarMax = new int[count];
            for (int i = 0; i < count; i++)
            {
                b.StarMult[i] = z.ReadSingle();
                b.StarMax[i] = z.ReadInt();
            }
            b.Float = z.ReadBool();
            return b;
        }

        /// <summary>Client receives an authoritative settings payload from the server; adopt it and override local config.</summary>
        private static void OnServerConfig(ZRpc rpc, ZPackage z)
        {
            if (z == null || CreatureBaitPlugin.Settings == null) return;
            // The bundle is read before the server check, so a bad packet throws here even on a
            // server.
            var b = ReadConfigBundle(z);
            // A server never overwrites its own config with the values it just sent.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            CreatureBaitPlugin.Settings.ApplyServer(b.Enable, b.Acclim, b.Cadence, b.Radius,
                b.Lifetime, b.Multiplier, b.MaxActive, b.StarMult, b.StarMax, b.Float);
            CreatureBaitPlugin.Log?.LogInfo(
                $"[CreatureBait] Adopted server config (Enable={b.Enable}, BaitAcclimationTime={b.Acclim}, " +
                $"BaitLifetimeAttractions={b.Lifetime}, AttractionMultiplier={b.Multiplier}, MaximumActiveCreatures={b.MaxActive}, " +
                $"per-biome stars x{b.StarMult.Length}).");
            RefreshLockState();
        }

        /// <summary>Client → reassemble the chunked YAML recipe document into RecipeConfig.ApplyServerYaml.</summary>
        private static void OnServerRecipesChunk(ZRpc rpc, ZPackage z)
        {
            if (z == null) return;
            z.SetPos(0);
            int total = z.ReadInt();
            int offset = z.ReadInt();
            byte[] slice = z.ReadByteArray();
            // A server keeps its own RecipeConfig.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            // An empty document leaves the client's current recipes in place.
            if (total <= 0) return; // server's empty-doc chunk; nothing to apply.
            // A new total or offset 0 restarts the transfer and drops any partial data.
            if (_recipeBuffer == null || _recipeTotal != total || offset == 0)
            {
                // Grow with the data actually received rather than the announced total.
                _recipeBuffer = new byte[Math.Min(total, ChunkBytes)];
                _recipeTotal = total;
                _recipeReceived = 0;
            }
            // A chunk out of order, duplicated or running past total is dropped without advancing;
            // the transfer then waits for a restart at offset 0.
            if (slice != null && offset == _recipeReceived && slice.Length <= total - offset)
            {
                int end = offset + slice.Length;
                if (end > _recipeBuffer.Length)
                    Array.Resize(ref _recipeBuffer, Math.Min(total, Math.Max(end, _recipeBuffer.Length * 2)));
                Array.Copy(slice, 0, _recipeBuffer, offset, slice.Length);
                _recipeReceived = end;
            }
            if (_recipeReceived >= total)
            {
                // Applied only once every byte up to total has been received; the buffer is
                // exactly total long at that point.
                RecipeConfig.ApplyServerYaml(System.Text.Encoding.UTF8.GetString(_recipeBuffer));
                _recipeBuffer = null;
                _recipeReceived = 0;
            }
        }

        /// <summary>Server: a peer that leaves is dropped from the validated set.</summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class DisconnectPatch
        {
            private static void Postfix(ZNetPeer peer)
            {
                if (peer?.m_rpc != null) _validatedPeers.Remove(peer.m_rpc);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            private static void Postfix()
            {
                // Every sync and admin state goes back to local defaults here, so the next session
                // starts unlocked and reading local settings.
                _recipeBuffer = null;
                _recipeReceived = 0;
                _serverRpc = null;
                _validatedPeers.Clear();
                _serverSentVersion = false;
                ConnectedToVanillaServer = false;
                IsAdmin = false;
                CreatureBaitPlugin.Settings?.ResetToLocal();
                RecipeConfig.ResetToLocal();
                RefreshLockState();
            }
        }
    }
}
