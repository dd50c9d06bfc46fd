/*
 * Checks how linked chests feed a smelter and take its product. Fuel and ore move from input
 * chests on a tick, and products go into the output chest or are dropped. It also checks the hover
 * rows on the smelter's switches and how full or in-use chests are handled. Chest contents are
 * read back from their ZDOs through Session.Stacks, so each assertion sees what was saved.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SmelterLink.Tests
{
    public class SmelterTests
    {
        [Fact]
        public void OwnedLinkedSmelterIsFedFuelInWholeUnitsThenOre()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject ore = s.Place("chest", 4f, 0f);
                GameObject coal = s.Place("chest", -4f, 0f);
                s.Link(smelter, KeyCode.Alpha1, ore);
                s.Link(smelter, KeyCode.Alpha2, coal);
                Session.Put(ore, "CopperOre", 15);
                Session.Put(coal, "Coal", 30);
                ZDO zdo = Session.Zdo(smelter);
                // Starting fuel of 4.53 shows that only whole coal is added: 15 coal moves,
                // raising fuel to 19.53 and leaving 15 of the 30 in the chest.
                zdo.Set(ZDOVars.s_fuel, 4.53f);

                s.Run(1.1f);
                Assert.Equal(19.53f, zdo.GetFloat(ZDOVars.s_fuel, 0f), 3);
                Assert.Equal(new[] { 15 }, Session.Stacks(Session.Zdo(coal), "Coal"));
                // Ten ore are queued and 5 stay in the chest, and the queue entry under item9 is
                // CopperOre.
                Assert.Equal(10, zdo.GetInt(ZDOVars.s_queued, 0));
                Assert.Equal("CopperOre", zdo.GetString("item9", ""));
                Assert.Equal(new[] { 5 }, Session.Stacks(Session.Zdo(ore), "CopperOre"));

                GameObject other = s.Place("smelter", 0f, 8f);
                s.Link(other, KeyCode.Alpha1, ore);
                // A smelter whose ZDO belongs to another peer is left alone: nothing is queued and
                // the ore chest keeps 5.
                Session.Zdo(other).SetOwner(12345L);
                s.Run(1.1f);
                Assert.Equal(0, Session.Zdo(other).GetInt(ZDOVars.s_queued, 0));
                Assert.Equal(new[] { 5 }, Session.Stacks(Session.Zdo(ore), "CopperOre"));
            }
        }

        [Fact]
        public void SpawnGoesIntoTheOutputChestOrFallsBackToTheGround()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject bars = s.Place("chest", 4f, 0f);
                Smelter game = smelter.GetComponent<Smelter>();

                game.Spawn("CopperOre", 2);
                // With no output link, the product falls to the ground as a single drop.
                Assert.Single(Object.FindObjectsOfType<ItemDrop>());

                s.Link(smelter, KeyCode.Alpha3, bars);
                game.Spawn("CopperOre", 3);
                // Once linked, spawning 3 copper ore puts 3 Copper, not ore, in the chest and adds
                // no new drop.
                Assert.Equal(new[] { 3 }, Session.Stacks(Session.Zdo(bars), "Copper"));
                Assert.Single(Object.FindObjectsOfType<ItemDrop>());

                game.Spawn("Wood", 3);
                // Spawning wood adds nothing to the Copper count in the output chest.
                Assert.Equal(new[] { 3 }, Session.Stacks(Session.Zdo(bars), "Copper"));
            }
        }

        [Fact]
        public void HoverRowsShowEachSlotsLink()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject ore = s.Place("chest", 4f, 0f);
                Smelter game = smelter.GetComponent<Smelter>();
                s.Link(smelter, KeyCode.Alpha1, ore);

                // Only the input slot is linked. A smelter without an output chest is shown as not
                // running while the player is away.
                Assert.EndsWith("\n<color=#59BFFF>input: Chest (4m)</color>\n[<color=yellow><b>G</b></color>] Change input chest"
                                + "\n<color=#b0b0b0>No output chest — will not run while you are away</color>", game.OnHoverAddOre());
                Assert.EndsWith("\n[<color=yellow><b>G</b></color>] Select fuel chest", game.OnHoverAddFuel());
                Assert.EndsWith("\n[<color=yellow><b>G</b></color>] Select output chest", game.OnHoverEmptyOre());

                s.Link(smelter, KeyCode.Alpha3, ore);
                // Linking the output changes its row from Select to Change.
                Assert.EndsWith("] Change input chest", game.OnHoverAddOre());
                Assert.EndsWith("] Change output chest", game.OnHoverEmptyOre());
            }
        }

        [Fact]
        public void ChestsGiveFromTheLastStackAndTakeOnlyWhatFitsWhole()
        {
            using (Session s = new Session())
            {
                GameObject smelter = s.Place("smelter", 0f, 0f);
                GameObject coal = s.Place("chest", 4f, 0f);
                GameObject bars = s.Place("chest", -4f, 0f);
                s.Link(smelter, KeyCode.Alpha2, coal);
                s.Link(smelter, KeyCode.Alpha3, bars);
                Session.Put(coal, "Coal", 58);
                Session.Put(bars, "Wood", 450);
                Session.Put(bars, "Copper", 45);

                s.Run(1.1f);
                // With fuel starting at 0, 20 coal is taken from 58, leaving 38.
                Assert.Equal(new[] { 38 }, Session.Stacks(Session.Zdo(coal), "Coal"));

                smelter.GetComponent<Smelter>().Spawn("CopperOre", 8);
                // The 8 Copper do not fit whole beside 45 Copper and 450 Wood, so none go in and
                // all 8 drop as one stack.
                Assert.Equal(new[] { 45 }, Session.Stacks(Session.Zdo(bars), "Copper"));
                Assert.Equal(8, Object.FindObjectsOfType<ItemDrop>().Single().m_itemData.m_stack);

                Session.Zdo(coal).Set(ZDOVars.s_inUse, 1);
                Session.Zdo(smelter).Set(ZDOVars.s_fuel, 0f);
                s.Run(1.1f);
                // A coal chest flagged as in use is not drawn from, even with fuel at 0.
                Assert.Equal(new[] { 38 }, Session.Stacks(Session.Zdo(coal), "Coal"));

                Session.Zdo(bars).Set(ZDOVars.s_inUse, 1);
                smelter.GetComponent<Smelter>().Spawn("CopperOre", 5);
                // An output chest flagged as in use still takes 5 Copper, which fit whole, making
                // 50.
                Assert.Equal(new[] { 50 }, Session.Stacks(Session.Zdo(bars), "Copper"));
            }
        }
    }
}
