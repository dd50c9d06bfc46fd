/*
 * Checks the linking rod item: its stats and recipe, and that it is a copy of the club that leaves
 * the club unchanged. Link lines appear only while the rod is held, and marking still works when
 * the rod cannot be made. The last test checks the per-slot usage counts in chest hover texts, and
 * how lines are limited by distance and dimmed around the hovered object.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmelterLink.Tests
{
    public class RodTests
    {
        /// <summary>
        /// Counts only enabled renderers, so lines that are switched off are not treated as drawn.
        /// </summary>
        private static LineRenderer[] Lines()
        {
            return Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled).ToArray();
        }

        [Fact]
        public void RodIsCraftedFromTheClubAndShowsLinksWhileHeld()
        {
            using (Session s = new Session())
            {
                ItemDrop.ItemData rod = World.Item("SmelterLinkRod").m_itemData;
                Assert.Equal("Linking Rod", rod.m_shared.m_name);
                Assert.Contains("press G", rod.m_shared.m_description);
                Assert.Equal(new object[] { 1, 1f, false, 0f, 0 }, new object[] { rod.m_shared.m_maxStackSize, rod.m_shared.m_weight, rod.m_shared.m_useDurability, rod.m_shared.m_damages.m_blunt, rod.m_shared.m_toolTier });
                ItemDrop.ItemData.SharedData club = World.Item("Club").m_itemData.m_shared;
                // The club keeps its own name, damage and durability, so the rod is a changed copy
                // rather than the club itself.
                Assert.Equal(new object[] { "Club", 12f, true }, new object[] { club.m_name, club.m_damages.m_blunt, club.m_useDurability });
                Recipe recipe = ObjectDB.instance.m_recipes.Single();
                Assert.Equal("piece_workbench", recipe.m_craftingStation);
                Assert.Equal(new[] { "Wood 5", "SurtlingCore 1", "Resin 2" }, recipe.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount));

                s.Link(s.Place("smelter", 0f, 0f), KeyCode.Alpha1, s.Place("chest", 4f, 0f));
                // The link exists after a tick, but no line is drawn until the rod is held in the
                // right hand.
                s.Run(2f);
                Assert.Empty(Lines());
                s.Player.m_rightItem = rod.Clone();
                s.Run(0.1f);
                LineRenderer line = Lines().Single();
                // The line starts 1 above the smelter and ends 0.5 above the chest.
                Assert.Equal(new[] { new Vector3(0f, 1f, 0f), new Vector3(4f, 0.5f, 0f) }, new[] { line.GetPosition(0), line.GetPosition(1) });
                Assert.Equal("59BFFF", ColorUtility.ToHtmlStringRGB(line.startColor));
                s.Player.m_rightItem = null;
                s.Run(0.1f);
                // Taking the rod out of the hand hides the line again on the next frame.
                Assert.Empty(Lines());
            }
        }

        [Fact]
        public void WithoutAClubThereIsNoRodAndMarkingStillWorks()
        {
            // With prefabsReady false, the prefabs-available event is held back so the club can be
            // removed before it fires.
            using (Session s = new Session(prefabsReady: false))
            {
                ObjectDB.instance.m_items.Remove(ObjectDB.instance.GetItemPrefab("Club"));
                Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
                Assert.Contains("[Warning:Cytezo's SmelterLink] Could not clone the base prefab; linker rod unavailable.", s.Log.ToString());
                // Without the club no rod item is registered, yet the G marking below still stores
                // an input link.
                Assert.Null(ObjectDB.instance.GetItemPrefab("SmelterLinkRod"));

                GameObject smelter = s.Place("smelter", 0f, 0f);
                s.Link(smelter, KeyCode.Alpha1, s.Place("chest", 4f, 0f));
                Assert.NotEqual(0L, Session.Zdo(smelter).GetLong("slink_in_cid", 0L));
            }
        }

        [Fact]
        public void UsageCountsEachSlotAndLinesKeepToRangeAndFocus()
        {
            using (Session s = new Session())
            {
                GameObject a = s.Place("smelter", 0f, 5f);
                GameObject b = s.Place("smelter", 0f, -5f);
                GameObject far = s.Place("smelter", 0f, 100f);
                GameObject shared = s.Place("chest", 5f, 0f);
                GameObject coal = s.Place("chest", -5f, 0f);
                GameObject spare = s.Place("chest", 9f, 0f);
                s.Link(a, KeyCode.Alpha1, shared);
                s.Link(a, KeyCode.Alpha3, shared);
                s.Link(b, KeyCode.Alpha1, shared);
                s.Link(b, KeyCode.Alpha2, coal);
                s.Link(far, KeyCode.Alpha3, coal);
                s.Run(2f);
                s.Player.m_rightItem = World.Item("SmelterLinkRod").m_itemData.Clone();

                // The shared chest is input for a and b and output for a, so one chest counts
                // several slots, even two of one smelter.
                Assert.EndsWith("\nFeeds: <color=#59BFFF>2 input</color>  <color=#73F280>1 output</color>", shared.GetComponent<Container>().GetHoverText());
                // The coal chest's output count includes the smelter 100 away, so usage counts are
                // not limited by distance.
                Assert.EndsWith("\nFeeds: <color=#FF9933>1 fuel</color>  <color=#73F280>1 output</color>", coal.GetComponent<Container>().GetHoverText());
                Assert.EndsWith("\n<color=#808080>Not linked to any smelter</color>", spare.GetComponent<Container>().GetHoverText());

                s.Run(0.1f);
                // Five links give four lines, because the link to the far smelter is not drawn.
                Assert.Equal(4, Lines().Length);
                s.Player.m_hovering = shared;
                s.Run(0.1f);
                // Hovering the shared chest dims the one line that does not touch it to below half
                // alpha and width 0.05. The other three lines all end at the shared chest.
                LineRenderer[] faded = Lines().Where(l => l.startColor.a < 0.5f).ToArray();
                Assert.Equal(new Vector3(-5f, 0.5f, 0f), faded.Single().GetPosition(1));
                Assert.Equal(0.05f, faded.Single().widthMultiplier);
                Assert.All(Lines().Except(faded), l => Assert.Equal(new Vector3(5f, 0.5f, 0f), l.GetPosition(1)));
            }
        }
    }
}
