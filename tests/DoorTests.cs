/*
 * Checks that doors opened inside an AutoCloseDoors territory shut on their own, and which doors
 * are left alone. Each test claims a yard reaching 30 m each way from the origin and places doors
 * on the z = 0 line. It opens them as the player, moves him away and advances time at ten frames a
 * second; GetState 1 is open and 0 is shut. The last test also moves door ownership between
 * machine ids to check that the close claims the door and OwnershipHold gives it back.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TerroritySmellatory.Tests
{
    public class DoorTests
    {
        // A territory round the origin that closes doors, made the way the panel makes one.
        private static void ClaimClosing()
        {
            Assert.True(TerritoryClient.Send(RequestOp.Create, new Territory { Name = "Yard", Y = 32f, HalfX = 30f, HalfZ = 30f, Flags = TerritoryFlags.AutoCloseDoors }));
            TestWorld.Frames(1);
            Assert.Single(TerritoryIndex.All);
        }

        // A door built by the player (or, without a Piece, one the world put there) at x on the z = 0 line.
        private static Door DoorAt(Player me, string prefab, float x)
        {
            GameObject proto = ZNetScene.instance.GetPrefab(prefab);
            var at = new Vector3(x, 32f, 0f);
            GameObject go = proto.GetComponent<Piece>() != null ? me.StandInPlacePiece(proto, at, Quaternion.identity) : Object.Instantiate(proto, at, Quaternion.identity);
            return go.GetComponent<Door>();
        }

        // The player steps next to the door and uses it.
        private static void Open(Player me, Door door)
        {
            me.transform.position = door.transform.position + new Vector3(0f, 0f, 1.5f);
            Assert.True(me.StandInInteract(door.gameObject));
            Assert.Equal(1, door.GetState());
        }

        /// <summary>
        /// (0, 32, 20) is still inside the yard but over 20 m from each door on the z = 0 line.
        /// </summary>
        private static void StepAway(Player me) => me.transform.position = new Vector3(0f, 32f, 20f);

        /// <summary>
        /// Ten frames a second, rounded: 2.5 s is 25 frames and 0.8 s is 8.
        /// </summary>
        private static void Seconds(float seconds) => TestWorld.Frames(Mathf.RoundToInt(seconds * 10f));

        [Fact]
        public void A_door_opened_in_a_closing_territory_shuts_after_the_delay_and_one_outside_stays_open()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            ClaimClosing();
            Player me = world.Player;
            Door inside = DoorAt(me, "wood_door", 10f);
            Door outside = DoorAt(me, "wood_door", 80f);

            Open(me, inside);
            Open(me, outside);
            StepAway(me);
            // Nine seconds in the door is still open, and by 11.5 s it has shut, so the delay lies
            // between; the door at x = 80 is beyond the yard's x = 30 edge.
            Seconds(9f);
            Assert.Equal(1, inside.GetState());
            Seconds(2.5f);
            Assert.Equal(0, inside.GetState());
            Assert.Equal(1, outside.GetState());
        }

        [Fact]
        public void A_due_door_waits_while_a_player_stands_within_the_clearance_and_shuts_once_they_step_away()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            ClaimClosing();
            Player me = world.Player;
            Door door = DoorAt(me, "wood_door", 10f);

            Open(me, door);
            // The player stays 1.5 m from the door for 15 s, long past the delay, and it waits;
            // once he is away a single second is enough.
            Seconds(15f);
            Assert.Equal(1, door.GetState());
            StepAway(me);
            Seconds(1f);
            Assert.Equal(0, door.GetState());
        }

        [Fact]
        public void Key_doors_one_way_doors_and_excluded_prefabs_are_never_shut()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            ClaimClosing();
            Player me = world.Player;
            Door key = DoorAt(me, "key_door", 10f);
            Door oneWay = DoorAt(me, "oneway_door", -10f);
            Door window = DoorAt(me, "wood_window", 20f);   // excluded by the default AutoCloseExcludedPrefabs

            me.transform.position = key.transform.position + new Vector3(0f, 0f, 1.5f);
            // The key door does not open to a plain use, only to UseItem with its key.
            Assert.False(me.StandInInteract(key.gameObject));
            Assert.True(key.UseItem(me, key.m_keyItem.m_itemData));
            Open(me, oneWay);
            Open(me, window);
            StepAway(me);
            Seconds(15f);

            Assert.Equal(new[] { 1, 1, 1 }, new[] { key, oneWay, window }.Select(d => d.GetState()));
        }

        [Fact]
        public void A_door_another_machine_owns_is_claimed_for_the_close_and_handed_back_after_three_quarters_of_a_second()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host);
            ClaimClosing();
            Player me = world.Player;
            const long client = 4242, third = 5151;
            Door held = DoorAt(me, "wood_door", 10f);
            Door taken = DoorAt(me, "wood_door", -10f);
            ZDO heldZdo = held.GetComponent<ZNetView>().GetZDO(), takenZdo = taken.GetComponent<ZNetView>().GetZDO();
            Open(me, held);
            Open(me, taken);
            // Ownership passes to another machine after both doors are open, so the close has to
            // take it first.
            heldZdo.SetOwner(client);
            takenZdo.SetOwner(client);
            StepAway(me);

            // Waits up to 150 frames (15 s) for the held door to shut.
            int frames = 0;
            while (held.GetState() != 0 && frames++ < 150) TestWorld.Frames(1);
            Assert.Equal(0, taken.GetState());
            Assert.True(heldZdo.IsOwner());
            Assert.True(OwnershipHold.IsHeld(heldZdo.m_uid));

            // Meanwhile a third machine takes one of them: that one is left with it.
            takenZdo.SetOwner(third);
            // 0.8 s passes the three quarters of a second: the held door goes back to client still
            // shut, and the one the third machine took stays with it.
            Seconds(0.8f);
            Assert.Equal(client, heldZdo.GetOwner());
            Assert.False(OwnershipHold.IsHeld(heldZdo.m_uid));
            Assert.Equal(third, takenZdo.GetOwner());
            Assert.Equal(0, held.GetState());
        }
    }
}
