using UnityEngine;

namespace SmelterLink
{
    // The smelter's queue, fuel, output and catch-up, working across three separate chests instead of
    // one shared inventory.
    internal static class SmelterOps
    {
        public static int QueueSize(ZDO zdo)
        {
            // The queue is stored as a count plus fields item0, item1 and so on, with item0 at the
            // head.
            return zdo.GetInt(ZDOVars.s_queued, 0);
        }

        public static string QueuedOre(ZDO zdo)
        {
            return QueueSize(zdo) == 0 ? "" : zdo.GetString(ZDOVars.s_item0, "");
        }

        public static void QueueOre(ZDO zdo, string prefabName)
        {
            int size = QueueSize(zdo);
            // Appends at index = count. With 2 queued, this writes item2 and then sets the count
            // to 3.
            zdo.Set("item" + size, prefabName);
            zdo.Set(ZDOVars.s_queued, size + 1, false);
        }

        public static void RemoveOneOre(ZDO zdo)
        {
            int size = QueueSize(zdo);
            if (size == 0) return;

            // Shifts every item down by one. The last pass reads item{size}, which is past the end
            // and gives "", so the old tail field is emptied.
            for (int i = 0; i < size; i++)
            {
                zdo.Set("item" + i, zdo.GetString("item" + (i + 1), ""));
            }

            zdo.Set(ZDOVars.s_queued, size - 1, false);
        }

        public static Smelter.ItemConversion ConversionFor(Smelter prefab, string oreName)
        {
            for (int i = 0; i < prefab.m_conversion.Count; i++)
            {
                Smelter.ItemConversion c = prefab.m_conversion[i];
                // Items are matched by prefab object name, the same name that goes into the queue
                // and the chests.
                if (c.m_from != null && c.m_from.gameObject.name == oreName) return c;
            }

            return null;
        }

        // Tops the smelter up to its configured maximum from the fuel chest.
        public static int FeedFuel(ZDO zdo, Smelter prefab)
        {
            if (prefab.m_maxFuel <= 0 || prefab.m_fuelItem == null) return 0;

            ZDO chest = Links.Resolve(zdo, Slot.Fuel);
            if (chest == null) return 0;

            // The smelter banks its fuel as a float, so a need that works out to 5.47 units must not
            // be offered at face value or the chest would lose a whole unit that cannot be stored.
            float current = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // With a maximum of 10 and 4.53 held, the need is 5.47, which floors to 5.
            int need = Mathf.FloorToInt(prefab.m_maxFuel - current);
            if (need <= 0) return 0;

            int taken = ContainerIO.Take(chest, prefab.m_fuelItem.gameObject.name, need);
            if (taken <= 0) return taken;

            // Only a smelter this client already owns reaches here — the owner guard in the
            // UpdateSmelter postfix rejects everything else — so this is a direct write.
            Links.Claim(zdo);
            // Only the amount actually taken is added, so a short chest gives a partial top-up.
            zdo.Set(ZDOVars.s_fuel, current + taken);

            return taken;
        }

        // Refills the smelter's ore queue from the input chest using this smelter's conversion table.
        public static int FeedOre(ZDO zdo, Smelter prefab)
        {
            if (prefab.m_maxOre <= 0) return 0;

            ZDO chest = Links.Resolve(zdo, Slot.Input);
            if (chest == null) return 0;

            int queued = QueueSize(zdo);
            int need = prefab.m_maxOre - queued;
            if (need <= 0) return 0;

            int total = 0;

            // The conversion table's order sets priority: earlier ores fill the remaining need
            // first.
            for (int i = 0; i < prefab.m_conversion.Count && need > 0; i++)
            {
                Smelter.ItemConversion conversion = prefab.m_conversion[i];
                if (conversion.m_from == null) continue;

                string oreName = conversion.m_from.gameObject.name;
                int taken = ContainerIO.Take(chest, oreName, need);

                // Only a smelter this client already owns reaches here, so the queue items and the
                // queue count are set directly.
                if (taken > 0)
                {
                    Links.Claim(zdo);

                    // One queue entry is written per unit taken, since the queue holds single
                    // items.
                    for (int n = 0; n < taken; n++) QueueOre(zdo, oreName);
                    need -= taken;
                    total += taken;
                }
            }

            return total;
        }

        // Delivers a pending spawn batch recorded on the smelter into the output chest.
        public static bool FlushPendingOutput(ZDO zdo, Smelter prefab)
        {
            int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            if (amount <= 0) return false;

            ZDO chest = Links.Resolve(zdo, Slot.Output);
            if (chest == null) return false;

            string oreName = zdo.GetString(ZDOVars.s_spawnOre, "");
            Smelter.ItemConversion conversion = ConversionFor(prefab, oreName);
            if (conversion == null || conversion.m_to == null) return false;

            // A failed delivery leaves the pending batch on the smelter to retry later.
            if (!ContainerIO.Put(chest, conversion.m_to.gameObject.name, amount)) return false;

            Links.Claim(zdo);
            // The ore name is cleared together with the amount, so the batch is not delivered
            // twice.
            zdo.Set(ZDOVars.s_spawnOre, "");
            zdo.Set(ZDOVars.s_spawnAmount, 0, false);
            return true;
        }

        // Simulates the time that passed while the owner was away, capped by the configurable limit,
        // delivering products to the output chest. What could not be delivered is left in the queue
        // and the fuel store.
        public static int Simulate(ZDO zdo, Smelter prefab)
        {
            if (prefab.m_secPerProduct <= 0f) return 0;

            ZDO chest = Links.Resolve(zdo, Slot.Output);
            if (chest == null) return 0;

            System.DateTime now = ZNet.instance.GetTime();
            // A missing start time falls back to now, so delta is 0 and nothing is simulated.
            long start = zdo.GetLong(ZDOVars.s_startTime, now.Ticks);
            double delta = (now - new System.DateTime(start)).TotalSeconds;
            if (delta <= 0) return 0;

            Links.Claim(zdo);
            // The start time moves to now before capping, so time beyond the cap is discarded
            // rather than carried over.
            zdo.Set(ZDOVars.s_startTime, now.Ticks);

            float accumulated = zdo.GetFloat(ZDOVars.s_accTime, 0f) + (float)delta;

            float max = Plugin.MaxCatchupSeconds.Value;
            // With a cap of 3600 and five hours away, at most 3600 one-second passes run.
            if (accumulated > max) accumulated = max;

            // The environment as last cached on the smelter.
            bool haveRoof = zdo.GetBool(Links.HaveRoof, true);
            bool blockedSmoke = zdo.GetBool(Links.BlockedSmoke, false);
            // Unity's object-to-bool conversion treats a destroyed windmill as absent.
            float windPower = prefab.m_windmill ? zdo.GetFloat(Links.WindPower, 1f) : 1f;

            int produced = 0;

            // Each pass stands for one second of time.
            while (accumulated >= 1f)
            {
                accumulated -= 1f;

                float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                string ore = QueuedOre(zdo);

                // A halted second still uses up time but does no work and burns no fuel.
                bool halt = (prefab.m_maxFuel != 0 && fuel <= 0f)
                         || (prefab.m_maxOre != 0 && ore == "")
                         || (prefab.m_requiresRoof && !haveRoof)
                         || blockedSmoke;

                if (halt) continue;

                Smelter.ItemConversion conversion = ConversionFor(prefab, ore);
                if (conversion == null || conversion.m_to == null)
                {
                    // The second is given back and the loop stops. The remainder is saved in
                    // s_accTime for the next run.
                    accumulated += 1f;
                    break;
                }

                float work = 1f * windPower;
                float timer = zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) + work;

                // With wind 0.5 and 30 s per product, one product takes 60 passes.
                if (timer >= prefab.m_secPerProduct)
                {
                    // When the output chest is full, the pass is refunded and the ore stays
                    // queued.
                    if (!ContainerIO.Put(chest, conversion.m_to.gameObject.name, 1))
                    {
                        accumulated += 1f;
                        break;
                    }

                    zdo.Set(ZDOVars.s_bakeTimer, 0f);
                    RemoveOneOre(zdo);
                    produced++;
                }
                else
                {
                    zdo.Set(ZDOVars.s_bakeTimer, timer);
                }

                if (prefab.m_maxFuel > 0)
                {
                    // Seconds of work per unit of fuel. With 30 s per product and 2 fuel per
                    // product, drain is 15, so each full-power second burns 1/15 of a unit.
                    float drain = prefab.m_secPerProduct / prefab.m_fuelPerProduct;
                    fuel -= work / drain;
                    // Float residue below 0.0001 is snapped to 0 so the fuel check halts cleanly.
                    if (fuel < 0.0001f) fuel = 0f;
                    zdo.Set(ZDOVars.s_fuel, fuel);
                }
            }

            // The leftover is under one second unless the loop broke early, in which case the
            // unused time is kept.
            zdo.Set(ZDOVars.s_accTime, accumulated);
            return produced;
        }

    }
}
