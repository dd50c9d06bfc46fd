using System.Collections.Generic;
using UnityEngine;

namespace SmelterLink
{
    /// <summary>
    /// Reads and writes a chest by ZDO, whether or not it is loaded nearby.
    ///
    /// When the chest is loaded, its own <c>Inventory</c> object is used, so the game syncs it and
    /// anything already looking at it stays correct.  When it is unloaded, the item data is
    /// deserialised from the stored bytes, edited, and written back.
    /// </summary>
    internal static class ContainerIO
    {
        /// <summary>
        /// An unloaded chest's parsed inventory, kept while the ZDO's data revision is unchanged,
        /// to skip deserialising the same bytes each tick.
        /// </summary>
        private struct Cached
        {
            public uint Revision;
            public Inventory Inventory;
        }

        private static readonly Dictionary<ZDOID, Cached> _cache = new Dictionary<ZDOID, Cached>();
        private static readonly Dictionary<int, Container> _prefabs = new Dictionary<int, Container>();

        public static void Reset()
        {
            _cache.Clear();
            _prefabs.Clear();
        }

        /// <summary>
        /// The container component on the prefab supplies the size and name needed to rebuild an
        /// inventory for an unloaded chest. Prefabs without one are not cached and are looked up
        /// again each time.
        /// </summary>
        public static Container PrefabFor(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) { return null; }
            int hash = zdo.GetPrefab();
            Container container;
            if (_prefabs.TryGetValue(hash, out container)) { return container; }
            GameObject go = ZNetScene.instance.GetPrefab(hash);
            if (go == null) { return null; }
            container = go.GetComponent<Container>();
            if (container != null) { _prefabs[hash] = container; }
            return container;
        }

        public static Container LiveInstance(ZDO zdo)
        {
            if (ZNetScene.instance == null) { return null; }
            ZNetView view;
            if (ZNetScene.instance.m_instances.TryGetValue(zdo, out view) == false) { return null; }
            return view == null ? null : view.GetComponentInChildren<Container>();
        }

        /// <summary>
        /// Opens a chest for inspection or editing.
        ///
        /// Refuses a chest that is in use, except for a put into a loaded chest this client owns.
        /// </summary>
        public static bool Open(ZDO zdo, bool forPut, out Inventory inventory, out System.Action commit)
        {
            inventory = null;
            commit = null;
            if (zdo == null || zdo.IsValid() == false) { return false; }
            if (Links.OwnedByOther(zdo)) { return false; }

            Container live = LiveInstance(zdo);
            if (live != null)
            {
                // A player may have a loaded chest open; taking from it could pull items out from
                // under them, while adding into a chest this client owns still goes through the
                // game's own inventory.
                if (live.IsInUse() && (forPut == false || zdo.IsOwner() == false)) { return false; }
                inventory = live.GetInventory();
                if (inventory == null) { return false; }
                // Saving through the live container writes the ZDO itself, so the cached copy is
                // discarded rather than updated.
                commit = delegate
                {
                    live.Save();
                    _cache.Remove(zdo.m_uid);
                };
                return true;
            }

            Container prefab = PrefabFor(zdo);
            if (prefab == null) { return false; }
            // Unloaded chests report use only through the ZDO flag.
            if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1) { return false; }

            Cached cached;
            if (_cache.TryGetValue(zdo.m_uid, out cached) && cached.Revision == zdo.DataRevision)
            {
                inventory = cached.Inventory;
            }
            else
            {
                inventory = new Inventory(prefab.m_name, prefab.m_bkg, prefab.m_width, prefab.m_height);
                byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
                if (data != null) { inventory.Load(new ZPackage(data)); }
                _cache[zdo.m_uid] = new Cached { Revision = zdo.DataRevision, Inventory = inventory };
            }

            Inventory toSave = inventory;
            // The cache is refreshed after the write so the new revision matches and the next Open
            // reuses this inventory instead of reparsing.
            commit = delegate
            {
                ZPackage package = new ZPackage();
                toSave.Save(package);
                Links.Claim(zdo);
                zdo.Set(ZDOVars.s_items, package.GetArray());
                _cache[zdo.m_uid] = new Cached { Revision = zdo.DataRevision, Inventory = toSave };
            };
            return true;
        }

        /// <summary>Removes up to <paramref name="want"/> of one prefab. Returns amount removed.</summary>
        public static int Take(ZDO zdo, string prefabName, int want)
        {
            if (want <= 0) { return 0; }
            Inventory inv;
            System.Action commit;
            if (Open(zdo, false, out inv, out commit) == false) { return 0; }

            int removed = 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Walks backwards so removing a stack does not shift the items still to be visited.
            // Example: want 30 from stacks of 20 and 20 takes 20 from the last and 10 from the one
            // before it.
            for (int i = items.Count - 1; i >= 0 && removed < want; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != prefabName) { continue; }
                int take = Mathf.Min(item.m_stack, want - removed);
                inv.RemoveItem(item, take);
                removed += take;
            }
            // Nothing is written when nothing matched, leaving the data revision untouched.
            if (removed > 0) { commit(); }
            return removed;
        }

        /// <summary>Adds items. Returns false, leaving the chest unchanged, when they do not all fit.</summary>
        public static bool Put(ZDO zdo, string prefabName, int amount)
        {
            if (amount <= 0) { return true; }
            if (ObjectDB.instance == null) { return false; }
            GameObject drop = ObjectDB.instance.GetItemPrefab(prefabName);
            if (drop == null) { return false; }
            Inventory inv;
            System.Action commit;
            if (Open(zdo, true, out inv, out commit) == false) { return false; }

            /* Returns false rather than dropping the surplus on the floor. */
            if (inv.CanAddItem(drop, amount) == false) { return false; }

            ItemDrop.ItemData added = inv.AddItem(prefabName, amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            if (added == null) { return false; }
            commit();
            return true;
        }
    }
}
