/*
 * Gives bait and trophy drops a Floating component when the FloatInWater setting is on. TryAttach
 * filters each drop, then calls EnsureTemplate, which copies shared static values from the first
 * floating prefab found in ObjectDB. Those values are then written into every new component. Until
 * a template is found, the field defaults below are used, and the search is retried on every later
 * attach.
 */
using UnityEngine;

namespace CreatureBait.Patches
{
    // Makes bait and trophies float in liquid with the same bob vanilla items use, by attaching the game's own
    // Floating component - its settings are copied from an existing floating item so we reuse its exact
    // buoyancy values and effects rather than inventing our own.
    internal static class FloatAttach
    {
        /// <summary>
        /// Set only after a template has been copied; while it is false, EnsureTemplate scans
        /// ObjectDB again on each call.
        /// </summary>
        private static bool _templateResolved;
        private static float _waterLevelOffset = 0f;
        private static float _forceDistance = 1f;
        private static float _force = 0.5f;
        private static float _balanceForceFraction = 0.05f;
        private static float _damping = 0.05f;
        /// <summary>
        /// Null until a template is copied, and the copied value may itself be null; TryAttach puts
        /// an empty EffectList in its place.
        /// </summary>
        private static EffectList _impactEffects;
        private static GameObject _surfaceEffects;

        internal static void TryAttach(ItemDrop drop)
        {
            if (drop == null)
            {
                return;
            }

            CreatureBaitConfig settings = CreatureBaitPlugin.Settings;
            if (settings == null || !settings.FloatInWaterValue)
            {
                return;
            }

            string name = TrophyCatalog.StripCloneSuffix(drop.gameObject.name);
            bool isBait = BaitItems.IsBaitPrefab(name);
            // Trophies are detected by item type rather than by name, so any trophy qualifies,
            // whether or not the catalog knows it.
            bool isTrophy = drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
            if (!isBait && !isTrophy)
            {
                return;
            }

            // Both the Awake and DropItem postfixes call this for the same kind of object, so this
            // check stops a second Floating component from being added.
            if (drop.gameObject.GetComponent<Floating>() != null)
            {
                return;
            }

            EnsureTemplate();
            Floating floating = drop.gameObject.AddComponent<Floating>();
            floating.m_waterLevelOffset = _waterLevelOffset;
            floating.m_forceDistance = _forceDistance;
            floating.m_force = _force;
            floating.m_balanceForceFraction = _balanceForceFraction;
            floating.m_damping = _damping;
            floating.m_impactEffects = _impactEffects ?? new EffectList();
            floating.m_surfaceEffects = _surfaceEffects;
        }

        // Find a vanilla floating item in ObjectDB and copy its Floating settings + effects.
        // Until one is found, the fields above keep their fallback defaults.
        private static void EnsureTemplate()
        {
            if (_templateResolved)
            {
                return;
            }

            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }

            System.Collections.Generic.List<GameObject> items = db.m_items;
            // The first entry in list order that has a Floating component wins; later ones are
            // never looked at.
            for (int i = 0; i < items.Count; i++)
            {
                GameObject go = items[i];
                if (go == null)
                {
                    continue;
                }

                Floating floating = go.GetComponent<Floating>();
                if (floating == null)
                {
                    continue;
                }

                _waterLevelOffset = floating.m_waterLevelOffset;
                _forceDistance = floating.m_forceDistance;
                _force = floating.m_force;
                _balanceForceFraction = floating.m_balanceForceFraction;
                _damping = floating.m_damping;
                _impactEffects = floating.m_impactEffects;
                _surfaceEffects = floating.m_surfaceEffects;
                _templateResolved = true;
                CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Float template from '{go.name}' (force={_force}, dist={_forceDistance}, offset={_waterLevelOffset}).");
                return;
            }

            // Logged on every unsuccessful call, since the resolved flag stays false and the
            // search repeats.
            CreatureBaitPlugin.Log?.LogWarning("[CreatureBait] No vanilla floating prefab found in ObjectDB; using fallback buoyancy values.");
        }
    }
}
