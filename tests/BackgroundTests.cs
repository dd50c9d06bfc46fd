/*
 * Tests the plug-in's background pass over smelters and chests that have been unloaded. Each test
 * places pieces through a Session, often unloads them, and writes ZDO values by hand. It then lets
 * game time pass with Run and checks queued ore, fuel, chest contents and the log. Link pairs a
 * smelter with a chest by a number key: the tests use 1 for ore, 2 for fuel and 3 for output. Each
 * Session sits in a using block, so its world ends with the test.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmelterLink.Tests
{
    public class BackgroundTests
    {
        /// <summary>
        /// Fills item0 to item(n-1) with CopperOre and sets the queued count to n; with 0 only the
        /// count is written.
        /// </summary>
        private static void Queue(ZDO smelter, int ores)
        {
            for (int i = 0; i < ores; i++) { smelter.Set("item" + i, "CopperOre"); }
            smelter.Set(ZDOVars.s_queued, ores);
        }

        [Fact]
        public void FirstPassRebuildsTheRegistryAndWarnsAboutOldLinks()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject chest = s.Place("chest", 4f, 0f);
                s.Link(smelter, KeyCode.Alpha1, chest);
                // This second smelter carries only a bare "slink_in" key. It is counted among the
                // 3 scanned ZDOs but not among the linked smelters, and it is what the 0.2.0
                // warning reports.
                Session.Zdo(s.Place("smelter", 0f, 8f)).Set("slink_in", Session.Zdo(chest).m_uid);

                s.Run(2f);
                Assert.Contains("Scanned 3 ZDOs: 1 linked smelter(s), 1 marked chest(s).", s.Log.ToString());
                Assert.Contains("[Warning:Cytezo's SmelterLink] 1 smelter(s) still carry 0.2.0 links.", s.Log.ToString());
            }
        }

        [Fact]
        public void UnloadedSmelterRunsFromUnloadedChests()
        {
            using (Session s = new Session())
            {
                // Verbose is needed for the per-smelter summary that the last assertion looks for.
                s.Setting("General", "Verbose").BoxedValue = true;
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject ore = s.Place("chest", 4f, 0f);
                GameObject coal = s.Place("chest", -4f, 0f);
                GameObject bars = s.Place("chest", 0f, 6f);
                s.Link(smelter, KeyCode.Alpha1, ore);
                s.Link(smelter, KeyCode.Alpha2, coal);
                s.Link(smelter, KeyCode.Alpha3, bars);
                Session.Put(ore, "CopperOre", 12);
                Session.Put(coal, "Coal", 30);
                // The stub Smelter first updates one second after Awake, so 1.1 seconds lets it
                // record a start time while still loaded.
                s.Run(1.1f);
                ZDO[] pieces = new[] { smelter, ore, coal, bars }.Select(Session.Zdo).ToArray();
                foreach (ZDO piece in pieces) { World.Unload(piece); }

                // 12 ore at 30 seconds each need 360 seconds, so 362 is just enough. The 12 bars
                // burn 2 coal each, 24 of the 30, which leaves 6 in the smelter once both input
                // chests are empty.
                s.Run(362f);
                Assert.Equal(new[] { 12 }, Session.Stacks(pieces[3], "Copper"));
                Assert.Empty(Session.Stacks(pieces[1], "CopperOre"));
                Assert.Empty(Session.Stacks(pieces[2], "Coal"));
                Assert.Equal(6f, pieces[0].GetFloat(ZDOVars.s_fuel, 0f), 2);
                Assert.Equal(0, pieces[0].GetInt(ZDOVars.s_queued, 0));
                Assert.Contains("Smelter @ (0, 0, 0) +0 fuel, +0 ore, 1 produced", s.Log.ToString());
            }
        }

        [Fact]
        public void PendingBatchGoesIntoTheOutputChest()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject bars = s.Place("chest", 4f, 0f);
                s.Link(smelter, KeyCode.Alpha3, bars);
                ZDO zdo = Session.Zdo(smelter);
                World.Unload(zdo);
                zdo.Set(ZDOVars.s_spawnOre, "CopperOre");
                zdo.Set(ZDOVars.s_spawnAmount, 4);

                s.Run(2f);
                Assert.Equal(new[] { 4 }, Session.Stacks(Session.Zdo(bars), "Copper"));
                Assert.Equal(0, zdo.GetInt(ZDOVars.s_spawnAmount, 0));
            }
        }

        [Fact]
        public void DedicatedServerFeedsLinkedSmelters()
        {
            using (Session s = new Session(dedicated: true))
            {
                ZDO smelter = Session.Zdo(s.Place("smelter", 0f, 0f));
                GameObject ore = s.Place("chest", 4f, 0f);
                // The chest and smelter share id 7, with no Link call, and only the smelter is
                // unloaded; the 5 ore must still reach its queue.
                Session.Zdo(ore).Set("slink_cid", 7L);
                smelter.Set("slink_in_cid", 7L);
                Session.Put(ore, "CopperOre", 5);
                World.Unload(smelter);

                s.Run(2f);
                Assert.Equal(5, smelter.GetInt(ZDOVars.s_queued, 0));
                Assert.Empty(Session.Stacks(Session.Zdo(ore), "CopperOre"));
            }
        }

        [Fact]
        public void LeavingTheWorldResetsAndUnloadingThePlugInStopsIt()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                s.Link(smelter, KeyCode.Alpha1, s.Place("chest", 4f, 0f));
                s.Run(2f);
                s.Press(KeyCode.G, smelter);
                Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<LineRenderer>());

                World.Stop();
                World.Start();
                s.Run(0.1f);
                Assert.Equal("", Session.Panel());
                s.Run(2f);
                // Splitting on "Scanned" gives one more part than there are matches, so 2 means
                // one pass per world.
                Assert.Equal(2, s.Log.ToString().Split("Scanned").Length - 1);

                World.Stop();
                UnityEngine.Object.Destroy(s.Plugin.gameObject);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<LineRenderer>());
                World.Start();
                s.Run(4f);
                // Still 2 after another world and 4 seconds, so no pass ran once the plug-in's
                // object was destroyed.
                Assert.Equal(2, s.Log.ToString().Split("Scanned").Length - 1);
            }
        }

        [Fact]
        public void CatchUpIsCappedHaltedSlowedByWindAndStopsAtAFullChest()
        {
            using (Session s = new Session())
            {
                s.Setting("General", "MaxCatchupSeconds").BoxedValue = 60f;
                World.AddPrefab("roofed", () => { Smelter x = World.BuildSmelter(); x.m_requiresRoof = true; return x.gameObject; });
                World.AddPrefab("windmill", () => { Smelter x = World.BuildSmelter(); x.m_windmill = x.gameObject.AddComponent<Windmill>(); return x.gameObject; });
                GameObject bars = s.Place("chest", 0f, -6f);
                GameObject full = s.Place("chest", 0f, 6f);
                Session.Put(full, "Wood", 500);
                string[] kinds = { "smelter", "smelter", "smelter", "roofed", "smelter", "windmill", "smelter" };
                ZDO[] z = new ZDO[kinds.Length];
                for (int i = 0; i < kinds.Length; i++)
                {
                    GameObject smelter = s.Place(kinds[i], i * 3f, 0f);
                    s.Link(smelter, KeyCode.Alpha3, i == 6 ? full : bars);
                    z[i] = Session.Zdo(smelter);
                    World.Unload(z[i]);
                    // These values are written after Unload, so no running Smelter rewrites them.
                    z[i].Set(ZDOVars.s_fuel, i == 1 ? 0f : 20f);
                    Queue(z[i], i == 2 ? 0 : 10);
                }
                z[3].Set("slink_roof", false);
                z[4].Set("slink_smoke", true);
                z[5].Set("slink_wind", 0.5f);
                // The start time is 600 seconds back, far past the 60-second cap, so the cap sets
                // the time each smelter gets.
                long past = (ZNet.instance.GetTime() - TimeSpan.FromSeconds(600)).Ticks;
                foreach (ZDO zdo in z) { zdo.Set(ZDOVars.s_startTime, past); }

                s.Run(2f);
                // A normal smelter gets 60 s at 30 s a bar, so 2 bars and 8 left. Index 1 has no
                // fuel and index 2 has no ore. Roof and smoke halt 3 and 4, and wind 0.5 halves
                // 5's time to one bar. Index 6 outputs to the chest holding 500 Wood and makes
                // nothing. The output chest gets 2 + 1 = 3 Copper in one stack.
                Assert.Equal(new[] { 8, 10, 0, 10, 10, 9, 10 }, z.Select(zdo => zdo.GetInt(ZDOVars.s_queued, 0)).ToArray());
                Assert.Equal(20f, z[2].GetFloat(ZDOVars.s_fuel, 0f));
                Assert.Equal(new[] { 3 }, Session.Stacks(Session.Zdo(bars), "Copper"));
            }
        }
    }
}
