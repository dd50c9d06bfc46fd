/*
 * Loads the plug-in in a Session and checks the default of each setting, that its Harmony patches
 * are in place, and that the periodic scan runs. After the Session is disposed, none of its
 * patches remain.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SmelterLink.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingBindsTheSettingsPatchesTheGameAndStartsTheTickLoop()
        {
            using (Session s = new Session())
            {
                Assert.Equal(KeyCode.G, ((BepInEx.Configuration.KeyboardShortcut)s.Setting("General", "LinkKey").BoxedValue).MainKey);
                Assert.Equal(2f, s.Setting("General", "TickInterval").BoxedValue);
                Assert.Equal(86400f, s.Setting("General", "MaxCatchupSeconds").BoxedValue);
                Assert.Equal(true, s.Setting("General", "OfflineSmelting").BoxedValue);
                Assert.Equal(false, s.Setting("General", "Verbose").BoxedValue);
                Assert.Equal(64f, s.Setting("Linker rod", "Range").BoxedValue);
                Assert.Equal(true, s.Setting("Marking", "BlockInputWhileMarking").BoxedValue);
                Assert.Equal(true, s.Setting("Marking", "CancelOnDamage").BoxedValue);

                Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Smelter), "UpdateSmelter"));
                Assert.Contains(Plugin.PluginId, info.Owners);
                // Ten methods in all carry a patch owned by this plug-in.
                Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginId)));

                // 2.1 seconds of frames passes the 2 second TickInterval, so at least one scan is
                // logged.
                s.Run(2.1f);
                Assert.Contains("Scanned", s.Log.ToString());
            }
            // Outside the using block, disposal has removed every patch owned by the plug-in.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginId));
        }
    }
}
