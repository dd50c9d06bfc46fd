/*
 * Keeps a cache from a chest's link id to its ZDOID and repairs it lazily. Find first tries the
 * cached id, but only accepts a ZDO that still exists, is valid and still carries the same link
 * id. A stale entry is dropped, and Rescan then rebuilds the whole map from ZDOMan's loaded
 * objects. Rescan runs at most once every ten seconds unless forced, and Reset clears both the map
 * and that throttle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmelterLink
{
    /// <summary>
    /// Maps a chest's link id to its ZDO, so links resolve without walking every object each time.
    /// </summary>
    internal static class ChestIndex
    {
        private static readonly Dictionary<long, ZDOID> _byCid = new Dictionary<long, ZDOID>();

        public static int Count { get { return _byCid.Count; } }

        private static float _nextScan;

        public static void Reset()
        {
            _byCid.Clear();
            _nextScan = 0f;
        }

        public static void Register(long cid, ZDOID id)
        {
            // Zero is what GetLong returns when no link id is stored, so it is never used as a
            // key.
            if (cid == 0) { return; }
            _byCid[cid] = id;
        }

        public static ZDO Find(long cid)
        {
            if (cid == 0 || ZDOMan.instance == null) { return null; }
            ZDOID id;
            if (_byCid.TryGetValue(cid, out id))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null && zdo.IsValid() && zdo.GetLong(Links.ChestId, 0) == cid) { return zdo; }
                _byCid.Remove(cid);
            }
            Rescan();
            // If the rescan was throttled, the stale entry is already gone, so this returns null
            // until a later scan finds the chest again.
            if (_byCid.TryGetValue(cid, out id) == false) { return null; }
            return ZDOMan.instance.GetZDO(id);
        }

        public static void Rescan(bool force = false)
        {
            if (ZDOMan.instance == null) { return; }
            if (force == false && Time.time < _nextScan) { return; }
            /* Scanning every loaded ZDO is costly, so it is rate limited. */
            _nextScan = Time.time + 10f;
            // Clearing first drops chests that are no longer loaded; if two ZDOs share a link id,
            // the one iterated last wins.
            _byCid.Clear();
            foreach (KeyValuePair<ZDOID, ZDO> pair in ZDOMan.instance.m_objectsByID)
            {
                ZDO zdo = pair.Value;
                if (zdo == null || zdo.IsValid() == false) { continue; }
                long cid = zdo.GetLong(Links.ChestId, 0);
                if (cid != 0) { _byCid[cid] = pair.Key; }
            }
        }
    }
}
