using UnityEngine;

namespace SmelterLink
{
    // A smelter talks to up to three pieces of storage: one for ore, one for fuel and one for its
    // output.
    //
    // Each chest is recorded against the smelter's own ZDO as a 64-bit id the chest writes onto
    // itself.
    internal static class Links
    {
        /// <summary>
        /// This key is written on the chest's ZDO and shared by every smelter that links to that
        /// chest.
        /// </summary>
        public const string ChestId = "slink_cid";

        // Environment facts cached on the smelter for the catch-up simulation.
        public const string HaveRoof = "slink_roof";
        public const string BlockedSmoke = "slink_smoke";
        public const string WindPower = "slink_wind";

        // The keys used by 0.2.0. Only read to report smelters that still carry such links.
        private const string LegacyInput = "slink_in";
        private const string LegacyFuel = "slink_fuel";
        private const string LegacyOutput = "slink_out";

        public static string Label(Slot slot)
        {
            switch (slot)
            {
                case Slot.Input: return "input";
                case Slot.Fuel: return "fuel";
                default: return "output";
            }
        }

        // Input chest blue, fuel chest orange, output chest green.
        public static Color Tint(Slot slot)
        {
            switch (slot)
            {
                case Slot.Input: return new Color(0.35f, 0.75f, 1f);
                case Slot.Fuel: return new Color(1f, 0.6f, 0.2f);
                default: return new Color(0.45f, 0.95f, 0.5f);
            }
        }

        private static string CidKey(Slot slot)
        {
            switch (slot)
            {
                // Per-slot keys differ from ChestId and from the legacy keys, so old and new data
                // never collide on one field.
                case Slot.Input: return "slink_in_cid";
                case Slot.Fuel: return "slink_fuel_cid";
                default: return "slink_out_cid";
            }
        }

        // True when another session owns the ZDO.
        public static bool OwnedByOther(ZDO zdo)
        {
            // A ZDO with no owner does not count as owned by another session.
            return zdo != null && zdo.HasOwner() && !zdo.IsOwner();
        }

        // Takes ownership of a ZDO nobody owns; a ZDO that already has an owner is left alone.
        public static void Claim(ZDO zdo)
        {
            if (zdo == null || zdo.IsOwner()) return;
            // An owner is never taken over here. Writes still go ahead, but without a claim.
            if (zdo.HasOwner()) return;

            zdo.SetOwner(ZDOMan.instance.m_sessionID);
        }

        public static long GetCid(ZDO smelter, Slot slot)
        {
            // 0 means nothing is linked, both for a missing field and for a cleared one.
            return smelter == null ? 0L : smelter.GetLong(CidKey(slot), 0L);
        }

        public static bool HasAny(ZDO zdo)
        {
            return zdo != null
                && (GetCid(zdo, Slot.Input) != 0L
                 || GetCid(zdo, Slot.Fuel) != 0L
                 || GetCid(zdo, Slot.Output) != 0L);
        }

        // Marked under 0.2.0 but not yet under this build. Only used to report such smelters; it is
        // never treated as a real link.
        public static bool HasLegacyOnly(ZDO zdo)
        {
            // Any current link makes legacy fields irrelevant, so a smelter marked again is not
            // reported.
            if (zdo == null || HasAny(zdo)) return false;

            return !zdo.GetZDOID(LegacyInput).IsNone()
                || !zdo.GetZDOID(LegacyFuel).IsNone()
                || !zdo.GetZDOID(LegacyOutput).IsNone();
        }

        // Every chest carries its own id. It is written once, on whichever client sees the chest
        // first, and preserved afterwards, so marking the same chest for input and fuel reuses the
        // same value instead of minting a new one each time.
        public static long EnsureChestId(ZDO chest)
        {
            long existing = chest.GetLong(ChestId, 0L);
            if (existing != 0L)
            {
                // An existing id is registered again so the index learns chests it has not yet
                // scanned.
                ChestIndex.Register(existing, chest.m_uid);
                return existing;
            }

            long id = Utils.GenerateUID();
            // 0 is reserved for "no link", so a generated 0 is replaced by 1.
            if (id == 0L) id = 1L;

            // Unlike Claim, this takes ownership even from another session before writing the id.
            if (!chest.IsOwner()) chest.SetOwner(ZDOMan.instance.m_sessionID);

            chest.Set(ChestId, id);
            ChestIndex.Register(id, chest.m_uid);
            return id;
        }

        // Files the chest's id under the slot on the smelter.
        public static void Set(ZDO smelter, Slot slot, ZDO chest)
        {
            if (smelter == null || chest == null) return;

            // The chest id is ensured before the smelter is touched, so the smelter never stores
            // an id its chest lacks.
            long id = EnsureChestId(chest);
            Claim(smelter);
            smelter.Set(CidKey(slot), id);
        }

        // Writes a zero id rather than removing the field; nothing reads zero as a live link.
        public static void Clear(ZDO smelter, Slot slot)
        {
            if (smelter == null) return;

            Claim(smelter);
            smelter.Set(CidKey(slot), 0L);
        }

        // Null when nothing is linked to that slot, or when the chest cannot be found or is not a
        // container.
        public static ZDO Resolve(ZDO smelter, Slot slot)
        {
            long id = GetCid(smelter, slot);
            if (id == 0L) return null;

            ZDO chest = ChestIndex.Find(id);
            if (chest == null) return null;

            // A chest whose prefab no longer has a Container, for example one replaced by a
            // different piece, counts as unlinked.
            return ContainerIO.PrefabFor(chest) == null ? null : chest;
        }

        public static ZDO ZdoOf(Container container)
        {
            // Returns null for missing, destroyed or not-yet-networked containers.
            if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return null;

            return container.m_nview.GetZDO();
        }

        public static ZDO ZdoOf(Smelter smelter)
        {
            if (smelter == null || smelter.m_nview == null || !smelter.m_nview.IsValid()) return null;

            return smelter.m_nview.GetZDO();
        }
    }
}
