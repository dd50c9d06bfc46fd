using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SmelterLink
{
    // Harmony patches that feed linked smelters from their chests, route finished products to the
    // output chest and add link information to hover text. Unlinked smelters pass through untouched.
    [HarmonyPatch]
    internal static class Patches
    {
        // Stores the smelter's roof, smoke and wind state on its ZDO for the catch-up simulation.
        // Called on every tick and on marking.
        public static void CacheEnvironment(ZDO zdo)
        {
            ZNetView view;
            // This only works when the smelter is loaded on this client. Otherwise the values
            // cached earlier stay in place.
            if (!ZNetScene.instance.m_instances.TryGetValue(zdo, out view)) return;
            if (view == null) return;

            Smelter smelter = view.GetComponentInChildren<Smelter>();
            if (smelter != null) CacheEnvironment(smelter, zdo);
        }

        private static void CacheEnvironment(Smelter smelter, ZDO zdo)
        {
            zdo.Set(Links.HaveRoof, smelter.m_haveRoof);
            zdo.Set(Links.BlockedSmoke, smelter.m_blockedSmoke);
            // Only windmill-driven smelters store wind. Others leave the field, and catch-up uses
            // 1 for them.
            if (smelter.m_windmill != null) zdo.Set(Links.WindPower, smelter.m_windmill.GetPowerOutput());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static void SmelterTicked(Smelter __instance)
        {
            ZNetView nview = __instance.m_nview;
            // Only the owner feeds the smelter, so two clients never both pull from the same
            // chests for one smelter.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            ZDO zdo = nview.GetZDO();
            if (!Links.HasAny(zdo)) return;

            // Tracking here picks up smelters linked on other clients since the last scan.
            Registry.Track(zdo);
            CacheEnvironment(__instance, zdo);
            // Fuel is fed before ore, matching the order the smelter needs them to start.
            SmelterOps.FeedFuel(zdo, __instance);
            SmelterOps.FeedOre(zdo, __instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        private static bool SmelterSpawn(Smelter __instance, string ore, int stack)
        {
            ZNetView nview = __instance.m_nview;
            // Returning true lets the stock spawn run. This is used whenever the output chest
            // cannot take the batch.
            if (nview == null || !nview.IsValid()) return true;

            ZDO chest = Links.Resolve(nview.GetZDO(), Slot.Output);
            if (chest == null) return true;

            Smelter.ItemConversion conversion = SmelterOps.ConversionFor(__instance, ore);
            if (conversion == null || conversion.m_to == null) return true;

            // A full or missing output chest falls back to the normal drop, so products are never
            // lost.
            if (!ContainerIO.Put(chest, conversion.m_to.gameObject.name, stack)) return true;

            // Same effects the stock spawn plays.
            __instance.m_produceEffects.Create(__instance.transform.position, __instance.transform.rotation);
            // Returning false skips the stock spawn, so the product is not also dropped on the
            // ground.
            return false;
        }

        // Each hover row of the smelter gets the link state of its own slot appended.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        private static void HoverOre(Smelter __instance, ref string __result)
        {
            __result = Append(__instance, __result, Slot.Input);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        private static void HoverFuel(Smelter __instance, ref string __result)
        {
            __result = Append(__instance, __result, Slot.Fuel);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverEmptyOre")]
        private static void HoverEmpty(Smelter __instance, ref string __result)
        {
            __result = Append(__instance, __result, Slot.Output);
        }

        // Appends the linked chest for the slot, or a prompt to select one, to the vanilla text.
        private static string Append(Smelter smelter, string text, Slot slot)
        {
            StringBuilder line = new StringBuilder(text);

            ZNetView nview = smelter.m_nview;
            if (nview == null || !nview.IsValid()) return line.ToString();

            ZDO zdo = nview.GetZDO();
            ZDO chest = Links.Resolve(zdo, slot);

            string keyName = LinkMode.KeyName();
            string slotLabel = Links.Label(slot);
            string colour = ColorUtility.ToHtmlStringRGB(Links.Tint(slot));

            if (chest == null)
            {
                line.Append("\n[<color=yellow><b>");
                line.Append(keyName);
                line.Append("</b></color>] Select ");
                line.Append(slotLabel);
                line.Append(" chest");
                return line.ToString();
            }

            Container prefab = ContainerIO.PrefabFor(chest);
            string name = prefab == null ? "chest" : Localization.instance.Localize(prefab.m_name);
            float distance = Vector3.Distance(zdo.GetPosition(), chest.GetPosition());

            line.Append("\n<color=#");
            line.Append(colour);
            line.Append(">");
            line.Append(slotLabel);
            line.Append(": ");
            line.Append(name);
            line.Append(" (");
            line.Append(distance.ToString("0"));
            line.Append("m)</color>");

            line.Append("\n[<color=yellow><b>");
            line.Append(keyName);
            line.Append("</b></color>] Change ");
            line.Append(slotLabel);
            line.Append(" chest");

            // The away warning is only added to the input and fuel rows, since the output row
            // already says whether a chest is set.
            if (slot == Slot.Output) return line.ToString();

            // Simulate returns at once without an output chest, so nothing advances while the
            // player is away.
            if (Links.Resolve(zdo, Slot.Output) == null)
            {
                line.Append("\n<color=#b0b0b0>No output chest — will not run while you are away</color>");
            }

            return line.ToString();
        }

        // While marking, a chest's hover text offers setting it for the selected slot; with the
        // linking tool in hand it reports which smelter that chest already feeds.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static void HoverContainer(Container __instance, ref string __result)
        {
            // During marking, every chest shows the set prompt and the usage line is left out.
            if (LinkMode.Selecting)
            {
                string slot = Links.Label(LinkMode.ActiveSlot).ToUpper();
                string colour = ColorUtility.ToHtmlStringRGB(Links.Tint(LinkMode.ActiveSlot));

                __result += "\n[<color=yellow><b>" + LinkMode.KeyName() + "</b></color>] Set as <color=#"
                          + colour + ">" + slot + "</color> for " + LinkMode.SmelterName;
                return;
            }

            if (!LinkerTool.InHand()) return;

            ZDO zdo = Links.ZdoOf(__instance);
            if (zdo == null) return;

            // ChestId 0 means this chest was never marked.
            string usage = LinkerTool.DescribeChestUsage(zdo.GetLong(Links.ChestId, 0L));
            __result += usage == null
                ? "\n<color=#808080>Not linked to any smelter</color>"
                : "\nFeeds: " + usage;
        }

        // With blocking enabled, player input is suppressed while a marking selection is in progress.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static void BlockActionsWhileMarking(ref bool __result)
        {
            // A false TakeInput stops movement and actions for the local player while a session is
            // open.
            if (Plugin.BlockInputWhileMarking.Value && LinkMode.Selecting) __result = false;
        }

        // With blocking enabled, the menu's update is skipped while a marking selection is in
        // progress, so the menu still works normally the rest of the time.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), "Update")]
        private static bool BlockMenuWhileMarking()
        {
            return !(Plugin.BlockInputWhileMarking.Value && LinkMode.Selecting);
        }

        // Taking damage cancels marking when that option is enabled.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void CancelMarkingOnDamage(Character __instance)
        {
            if (!Plugin.CancelMarkingOnDamage.Value) return;
            if (!LinkMode.Selecting) return;

            // Damage is patched on Character, so it runs for every creature; only hits on the
            // local player count.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                LinkMode.CancelFromOutside();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void NetShutdown()
        {
            // Caches are cleared on disconnect so ids from one world are never looked up in the
            // next.
            Registry.Reset();
            LinkMode.Shutdown();
        }
    }
}
