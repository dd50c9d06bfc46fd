/*
 * Sets up the plugin: binds the configuration, registers the rod, applies the Harmony patches and
 * starts a repeating background pass. Each frame, Update advances marking mode and redraws link
 * lines between LinkLines.Begin and End, adding the rod's lines before marking mode's. Every
 * TickInterval seconds, the coroutine resets the registry when no world is loaded and rebuilds it
 * once one is. On the server only, it then walks each registered smelter the game is not
 * simulating itself, feeding fuel and ore from linked chests, flushing output and optionally
 * simulating offline production.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SmelterLink
{
    [BepInPlugin(PluginId, "Cytezo's SmelterLink", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "cytezo.smelterlink";
        public const string Version = "0.3.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> LinkKey;
        internal static ConfigEntry<float> TickInterval;
        internal static ConfigEntry<float> MaxCatchupSeconds;
        internal static ConfigEntry<bool> OfflineSmelting;
        internal static ConfigEntry<float> ToolRange;
        internal static ConfigEntry<bool> BlockInputWhileMarking;
        internal static ConfigEntry<bool> CancelMarkingOnDamage;
        internal static ConfigEntry<bool> Verbose;

        private Harmony _harmony;
        private static readonly List<ZDOID> _tickBuffer = new List<ZDOID>();

        private void Awake()
        {
            Log = Logger;

            LinkKey = Config.Bind("General", "LinkKey", new KeyboardShortcut(KeyCode.G), "Look at a smelter and press this to start marking storage; then look at a chest and press it again.");
            TickInterval = Config.Bind("General", "TickInterval", 2f, new ConfigDescription("Seconds between background passes over linked smelters.", new AcceptableValueRange<float>(0.5f, 30f)));
            OfflineSmelting = Config.Bind("General", "OfflineSmelting", true, "Keep linked smelters running while you are away from them. Requires an output chest to be linked.");
            // The upper bound, 7*24*3600, is one week or 604800 seconds; the default of 86400 is
            // one day.
            MaxCatchupSeconds = Config.Bind("General", "MaxCatchupSeconds", 86400f, new ConfigDescription("Most in-game seconds of production a single smelter can catch up at once. Vanilla clamps this to 3600, which is why smelters appear to stall when you travel.", new AcceptableValueRange<float>(60f, 7*24*3600f)));
            ToolRange = Config.Bind("Linker rod", "Range", 64f, new ConfigDescription("How far the linker rod reveals links, in metres.", new AcceptableValueRange<float>(8f, 256f)));
            BlockInputWhileMarking = Config.Bind("Marking", "BlockInputWhileMarking", true, "While marking storage, allow only movement. The marking keys otherwise also trigger hotbar slots, sitting down and the menu.");
            CancelMarkingOnDamage = Config.Bind("Marking", "CancelOnDamage", true, "Stop marking when you take damage.");
            Verbose = Config.Bind("General", "Verbose", false, "Log every transfer.");

            LinkerTool.Register();

            _harmony = new Harmony(PluginId);
            _harmony.PatchAll();

            StartCoroutine(TickLoop());
            Log.LogInfo($"Cytezo's SmelterLink {Version} loaded.");
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
            LinkMode.Shutdown();
            LinkLines.Shutdown();
            // Unpatching by this plugin's id removes only the patches it applied.
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }

        private void Update()
        {
            LinkMode.Update();
            LinkLines.Begin();
            LinkerTool.Draw();
            LinkMode.Draw();
            LinkLines.End();
        }

        private void OnGUI()
        {
            LinkMode.DrawGui();
        }

        private IEnumerator TickLoop()
        {
            while (true)
            {
                // The wait comes first, so the first pass runs one interval after loading, and a
                // changed TickInterval applies from the next wait.
                yield return new WaitForSeconds(TickInterval.Value);
                if (!InWorld())
                {
                    // Leaving the world clears the registry, so it is rebuilt for whichever world
                    // is entered next.
                    if (Registry.Ready) { Registry.Reset(); }
                    continue;
                }
                if (Registry.Ready == false) { Registry.Rebuild(); }
                // Clients still build the registry, which the rod and chest descriptions read, but
                // only the server moves items.
                if (ZNet.instance.IsServer() == false) { continue; }
                // A failing pass is logged and the loop carries on; an exception escaping the
                // coroutine would stop it for good.
                try { Tick(); }
                catch (Exception e) { Log.LogError("Tick failed: " + e); }
            }
        }

        private static bool InWorld()
        {
            // A dedicated server has no local player, so it counts as being in a world without
            // one.
            return ZNet.instance != null && ZDOMan.instance != null && ZNetScene.instance != null && ObjectDB.instance != null && (Player.m_localPlayer != null || ZNet.instance.IsDedicated());
        }

        private static void Tick()
        {
            // Work is done from a snapshot, because smelters can be forgotten partway through the
            // loop.
            Registry.CopyInto(_tickBuffer);

            for (int i = 0; i < _tickBuffer.Count; i++)
            {
                ZDOID id = _tickBuffer[i];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Deleted objects, prefabs without a Smelter and smelters with no links left are
                // all dropped from the registry.
                if (zdo == null || zdo.IsValid() == false) { Registry.Forget(id); continue; }

                Smelter smelter = Registry.PrefabFor(zdo);
                if (smelter == null) { Registry.Forget(id); continue; }

                if (Links.HasAny(zdo) == false) { Registry.Forget(id); continue; }

                /* A smelter the game is already simulating owns its own transfers. */
                if (ZNetScene.instance.m_instances.ContainsKey(zdo)) { continue; }

                /* Another client owns this smelter. */
                if (Links.OwnedByOther(zdo)) { continue; }

                // Fuel and ore go in before output is flushed and before simulation runs, so the
                // simulated pass comes after this tick's feeding.
                int fed = SmelterOps.FeedFuel(zdo, smelter);
                int ores = SmelterOps.FeedOre(zdo, smelter);
                SmelterOps.FlushPendingOutput(zdo, smelter);

                int produced = 0;
                // When OfflineSmelting is off, produced stays zero and the verbose line reports
                // only what was fed.
                if (OfflineSmelting.Value) { produced = SmelterOps.Simulate(zdo, smelter); }

                if (Verbose.Value && (fed > 0 || ores > 0 || produced > 0))
                {
                    // The position is formatted with no decimals to keep the log line short.
                    Log.LogInfo($"{smelter.m_name} @ {zdo.GetPosition().ToString("0")} +{fed} fuel, +{ores} ore, {produced} produced");
                }
            }
        }
    }
}
