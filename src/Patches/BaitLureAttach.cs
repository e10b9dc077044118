/*
 * For a drop whose name, with any clone suffix removed, is a bait prefab, turns off auto pickup
 * and adds a BaitLureBehaviour only if one is not already there, so repeated calls leave a single
 * behaviour.
 */
namespace CreatureBait.Patches
{
    internal static class BaitLureAttach
    {
        internal static void TryAttach(ItemDrop drop)
        {
            if (drop == null)
            {
                return;
            }

            string name = TrophyCatalog.StripCloneSuffix(drop.gameObject.name);
            if (!BaitItems.IsBaitPrefab(name))
            {
                return;
            }

            drop.m_autoPickup = false;

            if (drop.gameObject.GetComponent<BaitLureBehaviour>() == null)
            {
                drop.gameObject.AddComponent<BaitLureBehaviour>();
            }
        }
    }
}
