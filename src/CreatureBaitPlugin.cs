/*
 * Plugin entry point: Awake publishes the instance and logger, binds the settings, hooks config
 * watching for server synchronization, and then applies this assembly's Harmony patches, which
 * OnDestroy removes.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace CreatureBait;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]

public sealed class CreatureBaitPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "jalvalix.creaturebait";
    public const string PluginName = "CreatureBait";
    public const string PluginVersion = "0.5.5";

    internal static CreatureBaitPlugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }
    internal static CreatureBaitConfig Settings { get; private set; }

    private Harmony _harmony;

    private void Awake()
    {
        // Set before anything else so that code run by the later steps can already reach Log.
        Instance = this;
        Log = Logger;

        Settings = new CreatureBaitConfig(Config);
        ServerSynchronization.HookConfigWatch(Config);

        _harmony = new Harmony(PluginGuid);
        // Resilient: one target method moving/renaming in a game update must not skip the rest of our patches.
        Patches.ResilientPatcher.ApplyAll(_harmony, typeof(CreatureBaitPlugin).Assembly, Log);

        Log.LogInfo($"[CreatureBait] v{PluginVersion} loaded. Enable={Settings.Enable.Value}");
    }

    private void OnDestroy()
    {
        // UnpatchSelf removes only patches made under this Harmony ID; the null check covers an
        // Awake that never got this far.
        _harmony?.UnpatchSelf();
        _harmony = null;
        Log?.LogInfo("[CreatureBait] unloaded.");
    }
}
