/*
 * Watches the world act on its own through joined clients: mobs moving, eating and attacking,
 * bosses, bullets and clans, the statue, exception logging, and frame pacing. Tests move players
 * next to chosen mobs or objects, then advance the scene with Scene.Run or Scene.Until. Replies
 * are matched by message type and by ints read at byte offsets. The world is static and shared, so
 * targets are chosen by type, position or order, for example Skip(5) or Last().
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Room.World_;
using Room.World_.Mobs_;
using UnityEngine;
using Xunit;

namespace Room.Tests
{
    /// <summary>What the world does with nobody asking, seen by a joined client.</summary>
    public class WorldTests
    {
        /// <summary>
        /// Matches a message whose int at offset 1 is the mob id and whose int at offset 5 is the
        /// given function number.
        /// </summary>
        private static bool Rpc(Reader r, int mob, int function) => r.IntAt(1) == mob && r.IntAt(5) == function;

        [Fact]
        public void MobsMove()
        {
            using Client a = Client.Player();
            // Takes the sixth friendly mob, so the world needs at least six.
            Mob mob = World.Mobs.Values.OfType<Mob_Friendly>().Skip(5).First();
            a.MoveTo((Vector2)mob.Transform.position + new Vector2(0, 10));
            Vector2? before = SeenInMove(a, mob.ID);
            Scene.Run(12f);
            Vector2? after = SeenInMove(a, mob.ID);
            // A missing sighting on either side fails the test, just as an unchanged position
            // does.
            Assert.True(before.HasValue && after.HasValue && before != after, "the mob moves");
        }

        /// <summary>Where a NoMovePlayer reply puts that mob, if it is in it.</summary>
        private static Vector2? SeenInMove(Client client, int mob)
        {
            // Clearing queued messages first makes Expect(4) pick up the reply to this send, not
            // an older one.
            client.Clear();
            client.Send(7, client.ID);
            Reader move = client.Expect(4);
            move.Skip(24 * move.Int());
            // Each mob entry is 24 bytes: an id, two floats and 12 skipped bytes.
            for (int count = move.Int(); count > 0; count--)
            {
                int id = move.Int();
                Vector2 position = new Vector2(move.Float(), move.Float());
                move.Skip(12);
                if (id == mob)
                    return position;
            }
            // Null when the mob is not listed.
            return null;
        }

        [Fact]
        public void FriendlyMobsEat()
        {
            using Client a = Client.Player();
            var friendly = World.Mobs.Values.OfType<Mob_Friendly>().Select(m => m.ID).ToHashSet();
            // Passes once any friendly mob sends a 12 with value 2 at offset 5.
            a.Expect(12, r => friendly.Contains(r.IntAt(1)) && r.IntAt(5) == 2);
        }

        [Fact]
        public void WolvesAttackAPlayerInViewWithTheirTool()
        {
            using Client a = Client.Player();
            Mob wolf = World.Mobs.Values.OfType<Mob_ShortDistanceAttack>().Last();
            // At 3 units the wolf should send function 1 and hit the player; at 10 units it should
            // send function 0.
            a.MoveTo((Vector2)wolf.Transform.position + new Vector2(3, 0));
            a.Expect(12, r => r.IntAt(1) == wolf.ID && r.IntAt(5) == 1);
            a.Expect(8, r => r.IntAt(1) == a.ID);
            a.MoveTo((Vector2)wolf.Transform.position + new Vector2(10, 0));
            a.Expect(12, r => r.IntAt(1) == wolf.ID && r.IntAt(5) == 0);
        }

        [Fact]
        public void GolemStrikesShootsAndHeals()
        {
            using Client a = Client.Player();
            Mob golem = World.Mobs.Values.OfType<Boss_Golem>().Single();
            a.Send(9, golem.ID, 20, 0f, 0f, 0f, a.ID);
            int hurt = a.Expect(11, r => r.IntAt(1) == golem.ID).IntAt(5);
            // The second 11 for the golem must carry a larger value at offset 5 than the first one
            // did.
            Assert.True(a.Expect(11, r => r.IntAt(1) == golem.ID).IntAt(5) > hurt, "the golem heals");

            a.MoveTo((Vector2)golem.Transform.position + new Vector2(0, 3));
            a.Expect(12, r => r.IntAt(1) == golem.ID && r.IntAt(5) == 1);
            a.Expect(8, r => r.IntAt(1) == a.ID);
            Scene.Until(() =>
            {
                // The target spot is recomputed on every try because the golem can move; Take
                // returns null when nothing matches yet.
                Vector2 away = (Vector2)golem.Transform.position + new Vector2(15, 0);
                a.Send(1, a.ID, away.x, away.y, 0f, 0f, 0f);
                return a.Take(26, r => Rpc(r, golem.ID, 0)) != null;
            }, "the golem's aim");
            // The bullet message carries the golem id at offset 17, 4 at offset 1, and the mob
            // object type in byte 21.
            Reader bullet = a.Expect(22, r => r.IntAt(17) == golem.ID);
            Assert.Equal(4, bullet.IntAt(1));
            Assert.Equal((byte)ObjectType.Mob, bullet.Data[21]);
        }

        [Fact]
        public void GhostVanishesReappearsBesideAPlayerAndHits()
        {
            using Client a = Client.Player();
            Mob ghost = null;
            // Both bounds are exclusive: a ghost at x = 10 does not count.
            Scene.Until(() => (ghost = World.Mobs.Values.OfType<Boss_Ghost>().FirstOrDefault(
                g => g.Transform.position.x is > 10 and < 200 && g.Transform.position.y is > 10 and < 200)) != null, "a ghost in sight");
            a.MoveTo((Vector2)ghost.Transform.position + new Vector2(2, 0));
            a.Expect(26, r => Rpc(r, ghost.ID, 1));
            // The ghost must come back within 4 units of the player, with 20 at offset 9.
            Reader back = a.Expect(26, r => Rpc(r, ghost.ID, 0) && Vector2.Distance(new Vector2(r.FloatAt(13), r.FloatAt(17)), a.Position) < 4f);
            Assert.Equal(20, back.IntAt(9));
            a.Expect(8, r => r.IntAt(1) == a.ID);
            // This match is not filtered by the ghost's id.
            a.Expect(26, r => r.IntAt(5) == 0 && r.FloatAt(25) == 500f && r.FloatAt(29) == 500f);
        }

        [Fact]
        public void BulletsSpareTheOwnersClanAndFlyOnlyTheirDistance()
        {
            using Client owner = Client.Player(), member = Client.Player(), target = Client.Player();
            owner.Send(12, owner.ID, "band");
            // The reply to founding a clan carries the new clan id at offset 13.
            int clan = owner.Expect(15, r => r.IntAt(1) == owner.ID).IntAt(13);
            owner.Send(14, member.ID, clan);
            owner.Expect(17, r => r.IntAt(1) == member.ID);

            Vector2 at = member.Position;
            target.MoveTo(at + new Vector2(0, 4));
            // The shot starts 2 units below the member, and the target stands 4 units above the
            // member.
            owner.Send(19, 0, at.x, at.y - 2, 0f, owner.ID);
            owner.Expect(8, r => r.IntAt(1) == target.ID);
            Assert.False(owner.Gets(8, 0.5f, r => r.IntAt(1) == member.ID), "the clan is spared");

            // The target is now 32 units from the new firing point, 2 units above the member.
            target.MoveTo(at + new Vector2(0, 34));
            owner.Send(19, 0, at.x, at.y + 2, 0f, owner.ID);
            Assert.False(owner.Gets(8, 3f, r => r.IntAt(1) == target.ID || r.IntAt(1) == member.ID), "past its distance");
        }

        [Fact]
        public void BulletsHurtBuildingsEnvironmentAndMobs()
        {
            using Client a = Client.Player();
            // The building stands 5 units above the player, and the shot is fired 3 units below
            // it.
            Vector2 at = a.Position + new Vector3(0, 5);
            a.Send(10, a.ID, 0, at.x, at.y, 0f);
            int building = a.Expect(13, r => r.IntAt(1) == a.ID).IntAt(21);
            a.Send(19, 0, at.x, at.y - 3, 0f, a.ID);
            // The building's 14 message should show 90 at offset 9.
            Assert.Equal(90, a.Expect(14, r => r.IntAt(5) == building).IntAt(9));

            // Resource 1 is used, and the stone must stand alone so the shot from 3 units below
            // reaches it first.
            var stone = World.Environment.Values.First(e => e.ResourceID == 1 && Alone(e.Transform));
            a.Send(19, 0, stone.Transform.position.x, stone.Transform.position.y - 3, 0f, a.ID);
            Assert.Equal(a.ID, a.Expect(5, r => r.IntAt(1) == stone.ID).IntAt(17));

            // The message 11 must name the shooter at offset 21.
            Mob mob = World.Mobs.Values.OfType<Mob_Friendly>().Last(m => Alone(m.Transform));
            a.Send(19, 0, mob.Transform.position.x, mob.Transform.position.y - 2, 0f, a.ID);
            Assert.Equal(a.ID, a.Expect(11, r => r.IntAt(1) == mob.ID).IntAt(21));
        }

        /// <summary>Nothing else stands within 5 units, so a bullet fired from 3 units away hits this first.</summary>
        private static bool Alone(Transform target) => World.Environment.Values.Select(e => e.Transform)
            .Concat(World.Mobs.Values.Select(m => m.Transform))
            .Concat(Server.Players.Values.SelectMany(p => p.Buildings.Values.Select(b => b.Transform).Append(p.Character.Transform)))
            .All(t => t == target || Vector2.Distance(t.position, target.position) >= 5);

        [Fact]
        public void StatueFollowsTheClosestPlayerAndIsReplaced()
        {
            using Client a = Client.Player(), b = Client.Player();
            Scene.Until(() => World.Statues.Count > 0, "a statue");
            // Single requires exactly one statue.
            Statue statue = World.Statues.Values.Single();
            Vector2 at = statue.transform.position;
            a.MoveTo(at + new Vector2(3, 0));
            // The statue first reports a, 3 units away, then b once b stands right on it, and
            // reports -1 when both players have moved elsewhere.
            b.Expect(30, r => r.IntAt(1) == statue.ID && r.IntAt(5) == a.ID);
            b.MoveTo(at);
            b.Expect(30, r => r.IntAt(1) == statue.ID && r.IntAt(5) == b.ID);
            a.MoveTo(Scene.Spot());
            b.MoveTo(Scene.Spot());
            b.Expect(30, r => r.IntAt(1) == statue.ID && r.IntAt(5) == -1);

            // Waits up to 200 for the statue to go, then expects its 31 and a 29 with a higher id.
            Scene.Until(() => !World.Statues.ContainsKey(statue.ID), "the statue's end", 200f);
            b.Expect(31, r => r.IntAt(1) == statue.ID);
            Reader next = b.Expect(29, r => r.IntAt(1) > statue.ID);
            // The message for the new statue is 17 bytes long.
            Assert.Equal(17, next.Data.Length);
            Assert.True(World.Statues.ContainsKey(next.IntAt(1)));
        }

        [Fact]
        public void ExceptionInAFrameIsWrittenDownAndTheServerGoesOn()
        {
            using Client a = Client.Tcp();
            // Existing files are counted first, so only a new file written after the bad send
            // counts.
            int before = Directory.Exists("Exceptions") ? Directory.GetFiles("Exceptions").Length : 0;
            a.Send(0, 1L, "no such skin", 99);
            Scene.Until(() => Directory.Exists("Exceptions") && Directory.GetFiles("Exceptions").Length > before, "the exception's file");
            Assert.Contains(Directory.GetFiles("Exceptions"), f => File.ReadAllText(f).Contains("IndexOutOfRangeException"));
            // A ping still answered afterwards shows the server kept running.
            a.Send(20);
            a.Expect(23);
        }

        [Fact]
        public void LoopKeepsTheTargetFrameRate()
        {
            Scene.Ensure();
            Assert.Equal(60, Application.targetFrameRate);
            Stopwatch clock = Stopwatch.StartNew();
            FrameLoop.Run(30);
            // The lower bound of 29/60 s, about 0.48 s, allows one frame less than 30 frames at 60
            // per second.
            Assert.InRange(clock.Elapsed.TotalSeconds, 29 / 60.0, 2.0);
        }
    }
}
