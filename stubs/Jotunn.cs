// Stand-in for the Jotunn modding library: cloned prefabs and custom items registered in ObjectDB.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
        }

        public GameObject ItemPrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>A copy of the prefab named exactly <paramref name="name"/>, kept out of the world as a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab) =>
            World.Clone(prefab, name, prefab.transform.position, prefab.transform.rotation);
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>False when an item of that prefab name is already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (_items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            _items.Add(customItem);
            return true;
        }

        /// <summary>Puts the item into the current ObjectDB, once.</summary>
        public void RegisterItemInObjectDB(GameObject prefab)
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null && db.GetItemPrefab(prefab.name) == null) db.m_items.Add(prefab);
        }
    }
}
