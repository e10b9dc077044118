/*
 * Hooks item drops and database setup with Harmony. The ItemDrop Awake and DropItem postfixes pass
 * each new drop to BaitLureAttach and FloatAttach. The CanPickup and Interact patches stop bait
 * from being picked up when the drop sits in its trophy's allowed biome, and hand interaction to
 * the lure behaviour instead. ObjectDB Awake, ObjectDB CopyOtherDB and ZNetScene Awake each try
 * catalog, item and recipe registration. That registration only proceeds once ObjectDB has items
 * and ZNetScene exists, so whichever hook runs when both are ready does the work.
 */
using HarmonyLib;

namespace CreatureBait.Patches
{
    /// <summary>
    /// The empty type array selects the parameterless Awake overload.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Awake", new System.Type[] { })]
    internal static class ItemDropAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            BaitLureAttach.TryAttach(__instance);
            FloatAttach.TryAttach(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion) })]
    internal static class ItemDropDropItemPatch
    {
        // DropItem returns the newly spawned drop, so this postfix works on __result instead of an
        // instance.
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __result)
        {
            BaitLureAttach.TryAttach(__result);
            FloatAttach.TryAttach(__result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "CanPickup", new System.Type[] { typeof(bool) })]
    internal static class ItemDropCanPickupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance, ref bool __result)
        {
            // This postfix can only refuse a pickup: if the game already refused it, the result is
            // left as it is, and nothing the game denied is ever allowed.
            if (!__result || __instance == null)
            {
                return;
            }

            string name = TrophyCatalog.StripCloneSuffix(__instance.gameObject.name);
            if (!BaitItems.IsBaitPrefab(name) || !BaitItems.TryGetTrophyForBait(name, out string trophyName))
            {
                return;
            }

            // If no source gives the trophy a biome, OriginatesAt returns true, so bait for such a
            // trophy is blocked from pickup anywhere. Bait whose trophy maps to Swamp is blocked
            // only while it lies in Swamp.
            if (TrophyCatalog.OriginatesAt(trophyName, __instance.transform.position))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Interact", new System.Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    internal static class ItemDropInteractPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemDrop __instance, Humanoid character, bool repeat, ref bool __result)
        {
            if (__instance == null)
            {
                return true;
            }

            string name = TrophyCatalog.StripCloneSuffix(__instance.gameObject.name);
            if (!BaitItems.IsBaitPrefab(name) || !BaitItems.TryGetTrophyForBait(name, out string trophyName))
            {
                return true;
            }

            if (!TrophyCatalog.OriginatesAt(trophyName, __instance.transform.position))
            {
                return true;
            }

            BaitLureBehaviour behaviour = __instance.GetComponent<BaitLureBehaviour>();
            if (behaviour != null)
            {
                // With a lure behaviour, the press is handed over along with the repeat flag.
                // Without one, the hint appears only on a fresh press by a known character, not on
                // held repeats.
                behaviour.HandleInteract(character, repeat);
            }
            else if (!repeat && character != null)
            {
                character.Message(MessageHud.MessageType.Center, "Hold E to discard bait", 0, null);
            }

            __result = false;
            return false;
        }
    }

    internal static class RecipeRegistration
    {
        /// <summary>
        /// The trigger string is only used for logging and is passed on to EnsureRegistered.
        /// </summary>
        internal static void Try(string trigger)
        {
            // If either precondition is missing, this returns silently; the other hooks try again
            // later.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
            {
                return;
            }

            if (ZNetScene.instance == null)
            {
                return;
            }

            // Build discards and recreates all catalog maps, so each trigger rebuilds the catalog
            // rather than adding to it, before items and recipes are registered.
            TrophyCatalog.Build();
            BaitItems.EnsureRegistered(trigger);
            BaitRecipes.RegisterAll();
            CreatureBaitPlugin.Log?.LogDebug($"[CreatureBait] Recipe registration ran from {trigger}.");
        }
    }

    [HarmonyPatch(typeof(ObjectDB))]
    internal static class ObjectDBPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void Awake_Postfix()
        {
            // Exceptions are caught and logged so that a registration failure does not escape into
            // the game's ObjectDB.Awake; the other two hooks do the same.
            try
            {
                RecipeRegistration.Try("ObjectDB.Awake");
            }
            catch (System.Exception ex)
            {
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] ObjectDB.Awake registration failed: {ex}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("CopyOtherDB")]
        private static void CopyOtherDB_Postfix()
        {
            try
            {
                RecipeRegistration.Try("ObjectDB.CopyOtherDB");
            }
            catch (System.Exception ex)
            {
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] ObjectDB.CopyOtherDB registration failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                RecipeRegistration.Try("ZNetScene.Awake");
            }
            catch (System.Exception ex)
            {
                CreatureBaitPlugin.Log?.LogError($"[CreatureBait] ZNetScene.Awake registration failed: {ex}");
            }
        }
    }
}
