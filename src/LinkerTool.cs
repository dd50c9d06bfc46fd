/*
 * Registers a craftable rod item and, while the local player holds it, draws coloured lines from
 * each registered smelter in range to the chest resolved for each of its three link slots. The
 * item is built once, when vanilla prefabs become available, by cloning an existing prefab and
 * stripping its combat and durability stats. When the player hovers a chest, lines whose link id
 * differs from that chest's are drawn faint and thin. DescribeChestUsage counts how many
 * registered smelters link to a given chest in each slot and formats those counts as coloured
 * text.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace SmelterLink
{
    /// <summary>
    /// A held item that reveals links, so a rearranged base can be untangled without touching every
    /// smelter.
    /// </summary>
    internal static class LinkerTool
    {
        public const string PrefabName = "SmelterLinkRod";

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first means the item is only created once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            ItemConfig cfg = new ItemConfig();
            cfg.Name = "Linking Rod";
            cfg.Description = "Reveals smelter storage links. Point at a smelter and press " + LinkMode.KeyName() + " to change them.";
            cfg.CraftingStation = CraftingStations.Workbench;
            cfg.Requirements = new RequirementConfig[]
            {
                new RequirementConfig("Wood", 5, 0, true),
                new RequirementConfig("SurtlingCore", 1, 0, true),
                new RequirementConfig("Resin", 2, 0, true)
            };

            Jotunn.Entities.CustomItem item = new Jotunn.Entities.CustomItem(PrefabName, "Club", cfg);
            // A null ItemDrop means the clone failed, so the rod is skipped rather than registered
            // half built.
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogWarning("Could not clone the base prefab; linker rod unavailable.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            shared.m_damages = new HitData.DamageTypes();
            shared.m_toolTier = 0;

            ItemManager.Instance.AddItem(item);
            Plugin.Log.LogInfo("Registered linker rod.");
        }

        public static bool InHand()
        {
            if (Player.m_localPlayer == null) { return false; }
            ItemDrop.ItemData item = Player.m_localPlayer.GetRightItem();
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;
        }

        public static void Draw()
        {
            if (InHand() == false) { return; }
            if (ZDOMan.instance == null || Registry.Ready == false) { return; }

            Player player = Player.m_localPlayer;
            Vector3 origin = player.transform.position;
            float range = Plugin.ToolRange.Value;
            // Comparing squared distances avoids a square root; the default range of 64 m gives
            // 4096.
            float rangeSq = range * range;
            long focused = FocusedChest(player);

            // The loop runs over a snapshot in a reused list rather than over the registry itself,
            // and allocates no new list each frame.
            Registry.CopyInto(_nearby);
            for (int i = 0; i < _nearby.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(_nearby[i]);
                if (zdo == null || zdo.IsValid() == false) { continue; }
                Vector3 from = zdo.GetPosition() + Vector3.up;
                if ((from - origin).sqrMagnitude > rangeSq) { continue; }

                // Casting 0, 1 and 2 to Slot visits the three link slots.
                for (int index = 0; index < 3; index++)
                {
                    Slot slot = (Slot)index;
                    ZDO target = Links.Resolve(zdo, slot);
                    if (target == null) { continue; }
                    Color colour = Links.Tint(slot);
                    // With no hovered chest, focused is zero and every line gets alpha 0.85 and
                    // width 0.1. Otherwise, lines whose slot points elsewhere drop to 0.12 and
                    // 0.05.
                    bool offFocus = focused != 0 && Links.GetCid(zdo, slot) != focused;
                    colour.a = offFocus ? 0.12f : 0.85f;
                    // Each line starts one metre above the smelter and ends half a metre above the
                    // chest.
                    LinkLines.Add(from, target.GetPosition() + Vector3.up * 0.5f, colour, offFocus ? 0.05f : 0.1f);
                }
            }
        }

        /// <summary>
        /// Which chest the player is pointing at, as a link id, so the rod can show the links
        /// that concern it and fade out the rest.
        ///
        /// Zero when the player is not pointing at a chest.
        /// </summary>
        private static long FocusedChest(Player player)
        {
            GameObject hovered = player.GetHoverObject();
            if (hovered == null) { return 0; }
            Container container = hovered.GetComponentInParent<Container>();
            if (container == null) { return 0; }
            ZDO zdo = Links.ZdoOf(container);
            return zdo == null ? 0 : zdo.GetLong(Links.ChestId, 0);
        }

        /// <summary>
        /// Who is linked to a chest, for the info line on the chest itself.
        /// Null when nothing is linked.
        /// </summary>
        public static string DescribeChestUsage(long chest)
        {
            if (chest == 0 || Registry.Ready == false || ZDOMan.instance == null) { return null; }

            int inputs = 0, fuels = 0, outputs = 0;
            Registry.CopyInto(_usage);
            for (int i = 0; i < _usage.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(_usage[i]);
                if (zdo == null || zdo.IsValid() == false) { continue; }
                // The three tests are independent, so a smelter linking both input and output to
                // this chest counts once in each.
                if (Links.GetCid(zdo, Slot.Input) == chest) { inputs++; }
                if (Links.GetCid(zdo, Slot.Fuel) == chest) { fuels++; }
                if (Links.GetCid(zdo, Slot.Output) == chest) { outputs++; }
            }
            if (inputs == 0 && fuels == 0 && outputs == 0) { return null; }

            List<string> parts = new List<string>();
            if (inputs > 0) { parts.Add(Part(inputs, Slot.Input)); }
            if (fuels > 0) { parts.Add(Part(fuels, Slot.Fuel)); }
            if (outputs > 0) { parts.Add(Part(outputs, Slot.Output)); }
            // For example, two input links and one output link give two coloured parts joined by
            // two spaces, with the fuel part left out.
            return string.Join("  ", parts.ToArray());
        }

        private static string Part(int count, Slot slot)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Links.Tint(slot)) + ">"
                   + count + " " + Links.Label(slot) + "</color>";
        }

        /// <summary>
        /// Draw and DescribeChestUsage each have their own reusable buffer.
        /// </summary>
        private static readonly List<ZDOID> _nearby = new List<ZDOID>();
        private static readonly List<ZDOID> _usage = new List<ZDOID>();
    }
}
