/*
 * Keeps the set of smelter ZDO ids that hold at least one chest link. Smelter ticks and marking
 * add ids through Track, and Rebuild recomputes the whole set by scanning every ZDO. Reset clears
 * this set, the prefab cache and the container and chest caches together, as on network shutdown.
 * Callers read the set through CopyInto.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmelterLink
{
    // Which smelters carry links, plus a cache of smelter prefabs by prefab hash.
    internal static class Registry
    {
        private static readonly HashSet<ZDOID> _linked = new HashSet<ZDOID>();
        private static readonly Dictionary<int, Smelter> _smelterPrefabs = new Dictionary<int, Smelter>();

        public static bool Ready { get; private set; }
        public static int Count { get { return _linked.Count; } }

        public static void Reset()
        {
            _linked.Clear();
            _smelterPrefabs.Clear();
            ContainerIO.Reset();
            ChestIndex.Reset();
            Ready = false;
        }

        public static Smelter PrefabFor(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null) return null;

            int hash = zdo.GetPrefab();

            Smelter cached;
            // Only non-null results are cached, so a hash whose prefab has no Smelter is looked up
            // again on every call.
            if (_smelterPrefabs.TryGetValue(hash, out cached)) return cached;

            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null) return null;

            cached = prefab.GetComponent<Smelter>();
            if (cached != null) _smelterPrefabs[hash] = cached;
            return cached;
        }

        public static void Track(ZDO zdo)
        {
            if (zdo != null && zdo.IsValid()) _linked.Add(zdo.m_uid);
        }

        public static void Forget(ZDOID id)
        {
            _linked.Remove(id);
        }

        public static void Rebuild()
        {
            // Unlike Reset, the smelter prefab cache is kept here.
            _linked.Clear();
            ContainerIO.Reset();

            // Without managers the set stays empty and Ready keeps its previous value.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;

            ChestIndex.Rescan(true);

            int total = 0;
            int legacy = 0;

            foreach (KeyValuePair<ZDOID, ZDO> entry in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = entry.Value;
                if (zdo == null || !zdo.IsValid()) continue;
                total++;

                // A null here means the ZDO is not a smelter, so chests and other pieces are
                // skipped.
                if (PrefabFor(zdo) == null) continue;

                // A 0.2.0 marking used a different scheme and is not trusted across a reload, so it
                // is reported rather than treated as a live link.
                if (Links.HasAny(zdo))
                {
                    _linked.Add(entry.Key);
                }
                else if (Links.HasLegacyOnly(zdo))
                {
                    legacy++;
                }
            }

            // Ready turns true only after a full scan; Reset is the one place it goes back to
            // false.
            Ready = true;
            Plugin.Log.LogInfo("Scanned " + total + " ZDOs: " + _linked.Count + " linked smelter(s), "
                               + ChestIndex.Count + " marked chest(s).");

            if (legacy > 0)
            {
                Plugin.Log.LogWarning(legacy + " smelter(s) still carry 0.2.0 links. Those were stored in a "
                                      + "form that does not survive a world reload and cannot be converted "
                                      + "safely — mark those smelters again.");
            }
        }

        public static void CopyInto(List<ZDOID> target)
        {
            // The caller gets a copy, so it can iterate it while Track or Forget change the set.
            target.Clear();
            target.AddRange(_linked);
        }
    }
}
