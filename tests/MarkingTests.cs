/*
 * Drives the marking flow with simulated key presses. After each press it checks the panel, hover
 * texts, centre messages, the ZDO fields that hold links, and the drawn link lines. Each test
 * builds its own world in a Session, so the order of presses is the whole scenario.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmelterLink.Tests
{
    public class MarkingTests
    {
        [Fact]
        public void MarkingLinksEachChestUnderTheActiveSlot()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject ore = s.Place("chest", 4f, 0f);
                GameObject bars = s.Place("chest", 0f, 12.6f);

                // Pressing G at the smelter's empty-ore switch opens marking with slot 3 (output)
                // already active, as the panel's marker line shows.
                s.Press(KeyCode.G, smelter.GetComponent<Smelter>().m_emptyOreSwitch.gameObject);
                Assert.Equal("Marking storage for Smelter\n   [1] input: not set\n   [2] fuel: not set\n> [3] output: not set", string.Join("\n", Session.Panel().Split('\n').Take(4)));
                Assert.Contains("Set as <color=#73F280>OUTPUT</color> for Smelter", ore.GetComponent<Container>().GetHoverText());

                s.Press(KeyCode.G, bars);
                // The chest is 12.6 away, and the distance is shown rounded to 13m.
                Assert.Equal("OUTPUT set to Chest (13m)", MessageHud.instance.m_centerMessage);
                // The chest gets its own nonzero id, and the smelter stores that same id under its
                // output key, so the link is kept by id.
                long cid = Session.Zdo(bars).GetLong("slink_cid", 0L);
                Assert.NotEqual(0L, cid);
                Assert.Equal(cid, Session.Zdo(smelter).GetLong("slink_out_cid", 0L));
                // Storing a link also sets this flag on the smelter.
                Assert.True(Session.Zdo(smelter).GetBool("slink_roof", false));

                s.Press(KeyCode.Alpha1, ore);
                s.Press(KeyCode.G, ore);
                Assert.Contains("> [1] input: Chest (4m)", Session.Panel());
                Assert.Contains("   [3] output: Chest (13m)", Session.Panel());
                LineRenderer[] lines = Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled).ToArray();
                Assert.Equal(2, lines.Length);
                // Of the two enabled lines, only the active slot's line is fully opaque. It ends
                // 0.5 above the ore chest at width 0.14.
                LineRenderer active = lines.Single(l => l.startColor.a == 1f);
                Assert.Equal(new Vector3(4f, 0.5f, 0f), active.GetPosition(1));
                Assert.Equal(0.14f, active.widthMultiplier);

                s.Press(KeyCode.X, ore);
                // The default of 1 tells a stored 0 apart from a missing key: X writes 0 to the
                // input id rather than removing it.
                Assert.Equal(0L, Session.Zdo(smelter).GetLong("slink_in_cid", 1L));
                Assert.Contains("> [1] input: not set", Session.Panel());
                Assert.Single(Object.FindObjectsOfType<LineRenderer>(), l => l.enabled);
            }
        }

        [Fact]
        public void SessionEndsOnEscapeLookingAwayOrDamageAndIsHeldOffWhileTyping()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject chest = s.Place("chest", 4f, 0f);

                s.Press(KeyCode.G, smelter);
                // While marking, player input is blocked. Escape both ends marking and is kept
                // from opening the game menu.
                Assert.False(s.Player.TakeInput());
                s.Press(KeyCode.Escape, smelter);
                Assert.Equal("", Session.Panel());
                Assert.False(Menu.IsVisible());
                Assert.True(s.Player.TakeInput());

                s.Press(KeyCode.G, smelter);
                // Pressing G with nothing hovered ends marking, the same as looking away.
                s.Press(KeyCode.G, null);
                Assert.Equal("", Session.Panel());

                s.Press(KeyCode.G, smelter);
                // Damage to some other character leaves marking open, and only damage to the
                // player cancels it.
                new GameObject("Boar").AddComponent<Character>().Damage(new HitData());
                Frames.Run(0.1f);
                Assert.NotEqual("", Session.Panel());
                s.Player.Damage(new HitData());
                Frames.Run(0.1f);
                Assert.Equal("", Session.Panel());
                Assert.Equal("Marking cancelled", MessageHud.instance.m_centerMessage);

                s.Press(KeyCode.G, smelter);
                // With chat focused, G at a chest and Escape are both ignored, so no link is
                // written and the panel stays up.
                Chat.instance.m_focused = true;
                s.Press(KeyCode.G, chest);
                Assert.Equal(0L, Session.Zdo(smelter).GetLong("slink_in_cid", 0L));
                s.Press(KeyCode.Escape, chest);
                Assert.NotEqual("", Session.Panel());
            }
        }
    }
}
