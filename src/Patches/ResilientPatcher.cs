using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CreatureBait.Patches
{
    // Applies harmony patches one class at a time and skips any that throw.
    // Harmony's PatchAll() is all-or-nothing: a single class that fails to patch kills the entire
    // mod load. Vanilla patches are the main fragility (patched methods get renamed/removed between
    // game versions); trying each class gives the mod partial function instead of zero. Skipped classes
    // are logged.
    internal static class ResilientPatcher
    {
        /// <summary>
        /// A class with no patch attributes yields no methods and is counted as neither applied nor
        /// skipped.
        /// </summary>
        internal static void ApplyAll(Harmony harmony, Assembly assembly, ManualLogSource log)
        {
            if (harmony == null || assembly == null)
            {
                return;
            }

            int applied = 0;
            int skipped = 0;
            List<string> skippedNames = null;

            foreach (Type t in AccessTools.GetTypesFromAssembly(assembly))
            {
                try
                {
                    List<MethodInfo> methods = harmony.CreateClassProcessor(t).Patch();
                    if (methods != null && methods.Count > 0)
                    {
                        applied++;
                        log?.LogDebug($"[CreatureBait] patched {t.Name} ({methods.Count} method(s)).");
                    }
                }
                catch (Exception ex)
                {
                    skipped++;
                    // The list is created only on the first failure, so it is non-null whenever
                    // skipped > 0.
                    skippedNames ??= new List<string>();
                    skippedNames.Add(t.Name);
                    log?.LogWarning($"[CreatureBait] SKIP patch class {t.Name}: {ex.Message}");
                }
            }

            if (skipped == 0)
            {
                log?.LogInfo($"[CreatureBait] patches: {applied} applied, 0 skipped.");
            }
            else
            {
                log?.LogWarning($"[CreatureBait] patches: {applied} applied, {skipped} skipped ({string.Join(", ", skippedNames)}). " +
                                $"A skipped patch usually means a Valheim update changed a hooked method; that feature is disabled but the mod is still running.");
            }
        }
    }
}
