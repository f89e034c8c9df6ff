using System;
using System.Linq;
using Room.World_;
using Room.World_.Mobs_;
using UnityEngine;
using Xunit;

namespace Room.Tests
{
    /// <summary>What a joined player asks, answered as Server.ExecuteRequest writes it.</summary>
    public class RequestTests
    {
        private static int ReadMoves(Reader move, Func<int, bool> wanted)
        {
            int found = 0;
            for (int list = 0; list < 2; list++)
                for (int count = move.Int(); count > 0; count--)
                {
                    if (wanted(move.Int()))
                        found++;
                    move.Skip(20);
                }
            move.End();
            return found;
        }

        [Fact]
        public void MoveAnswersWithThePlayersAndMobsAround()
        {
            using Client a = Client.Player("a"), b = Client.Player("b");
            Vector2 near = (Vector2)b.Position + new Vector2(3, 4);
            a.Clear();
            a.Send(1, a.ID, near.x, near.y, 90f, 0f, 0f);
            Reader move = a.Expect(4);
            Assert.Equal(1, move.Int());
            Assert.Equal(b.ID, move.Int());
            Assert.Equal(b.Position.x, move.Float());
            move.Skip(16);
            int mobs = move.Int();
            move.Skip(24 * mobs);
            move.End();
            Assert.True(mobs >= World.Mobs.Values.Count(m => m.ResourceID == 7), "the golem is in every move reply");

            b.Clear();
            b.Send(7, b.ID);
            move = b.Expect(4);
            Assert.Equal(1, move.Int());
            Assert.Equal(a.ID, move.Int());
            Assert.Equal(near.x, move.Float());
            Assert.Equal(near.y, move.Float());
            Assert.Equal(90f, move.Float());
            move.Skip(8);
            Assert.Equal(0, move.Int());
            move.End();

            b.Send(1, a.ID, 0f, 0f, 0f, 0f, 0f);
            b.Send(20);
            b.Expect(23);
            Assert.Equal(near, (Vector2)a.Position);
        }

        [Fact]
        public void ToolAnimationsAndChatReachEveryPlayer()
        {
            using Client a = Client.Player(), b = Client.Player();
            a.Send(3, a.ID, 5);
            Assert.Equal(5, b.Expect(6, r => r.IntAt(1) == a.ID).IntAt(5));
            Assert.Equal(5, Server.Players[a.ID].Character.ToolID);
            a.Send(4, a.ID, (byte)3);
            Assert.Equal(6, b.Expect(7, r => r.IntAt(1) == a.ID).Data.Length);
            a.Send(18, 77, 2);
            Assert.Equal(9, b.Expect(12, r => r.IntAt(1) == 77).Data.Length);
            a.Send(17, a.ID, "hello");
            Reader chat = b.Expect(20, r => r.IntAt(1) == a.ID).Skip(4);
            Assert.Equal("hello", chat.String());
            chat.End();
        }

        [Fact]
        public void PlayersAreHurtHealedKilledAndRespawned()
        {
            using Client a = Client.Player(), b = Client.Player();
            int health = Server.Players[b.ID].Character.Health;
            a.Send(5, b.ID, 30, 0f, 0f, 1f, a.ID);
            Reader hurt = a.Expect(8, r => r.IntAt(1) == b.ID);
            Assert.Equal(health - 30, hurt.IntAt(5));
            Assert.Equal(25, hurt.Data.Length);

            b.Send(6, b.ID, 10);
            Assert.Equal(health - 20, a.Expect(9, r => r.IntAt(1) == b.ID).IntAt(5));

            Server.Players[b.ID].Rating = 5;
            int rating = Server.Players[a.ID].Rating;
            a.Send(5, b.ID, 1000, 0f, 0f, 1f, a.ID);
            a.Expect(8, r => r.IntAt(1) == b.ID && r.IntAt(5) <= 0);
            Assert.Equal(0, Server.Players[b.ID].Rating);
            Assert.Equal(rating + 1, Server.Players[a.ID].Rating);
            Assert.False(Server.Players[b.ID].Character.gameObject.activeSelf);
            a.Send(5, b.ID, 10, 0f, 0f, 1f, a.ID);
            Assert.False(a.Gets(8, 0.5f, r => r.IntAt(1) == b.ID), "the dead are not hurt");

            b.Send(8, b.ID);
            Reader respawn = a.Expect(10, r => r.IntAt(1) == b.ID);
            Assert.Equal(13, respawn.Data.Length);
            Assert.Equal(b.Position.x, respawn.FloatAt(5));
            Assert.InRange(b.Position.x, 0f, 389.12f);
            Assert.True(Server.Players[b.ID].Character.gameObject.activeSelf);
            Assert.Equal(health, Server.Players[b.ID].Character.Health);
        }

        [Fact]
        public void EnvironmentIsDamagedAndReplacedWithItsLoot()
        {
            using Client a = Client.Player();
            var tree = World.Environment.Values.First(e => e.ResourceID == 3);
            a.Send(2, tree.ID, 1, 0f, 0f, a.ID);
            Reader hit = a.Expect(5, r => r.IntAt(1) == tree.ID);
            Assert.Equal(tree.Health, hit.IntAt(5));
            Assert.Equal(21, hit.Data.Length);

            a.Send(2, tree.ID, 1000, 0f, 0f, a.ID);
            Reader felled = a.Expect(5, r => r.IntAt(1) == tree.ID).Skip(20);
            Assert.Equal(1, felled.Int());
            Assert.Equal((byte)LootType.WinterWood_x3, felled.Byte());
            Assert.InRange(felled.Int(), 1, 3);
            felled.End();
            Assert.False(World.Environment.ContainsKey(tree.ID));
            Reader spawned = a.Expect(28, r => r.IntAt(1) > tree.ID && r.IntAt(5) == 3);
            Assert.True(World.Environment.ContainsKey(spawned.IntAt(1)));
        }

        [Fact]
        public void MobsAreHurtReactAndComeBackAfterDeath()
        {
            using Client a = Client.Player();
            Mob friendly = World.Mobs.Values.OfType<Mob_Friendly>().First();
            Vector2 beside = (Vector2)friendly.Transform.position + new Vector2(5, 0);
            a.MoveTo(beside);
            a.Send(9, friendly.ID, 1, beside.x, beside.y, 0f, a.ID);
            Reader hit = a.Expect(11, r => r.IntAt(1) == friendly.ID);
            Assert.Equal(friendly.Health, hit.IntAt(5));
            Assert.Equal(25, hit.Data.Length);
            Scene.Run(10f);
            Assert.True(Vector2.Distance(friendly.Transform.position, beside) > 10f, "the friendly mob runs");

            using Client b = Client.Player();
            Mob wolf = World.Mobs.Values.OfType<Mob_ShortDistanceAttack>().First();
            b.MoveTo((Vector2)wolf.Transform.position + new Vector2(0, 5));
            b.Send(9, wolf.ID, 1, 0f, 0f, 0f, b.ID);
            b.Expect(12, r => r.IntAt(1) == wolf.ID && r.IntAt(5) == 1);
            b.Expect(8, r => r.IntAt(1) == b.ID);

            a.Clear();
            a.Send(9, wolf.ID, 10000, 0f, 0f, 0f, a.ID);
            Reader dead = a.Expect(11, r => r.IntAt(1) == wolf.ID).Skip(24);
            Assert.Equal(0, dead.IntAt(5));
            Assert.Equal(0, dead.Int());
            dead.End();
            Assert.False(World.Mobs.ContainsKey(wolf.ID));
            Assert.True(wolf == null, "the dead mob is destroyed");
            Reader back = a.Expect(27, r => r.IntAt(5) == wolf.ResourceID && r.IntAt(1) > wolf.ID);
            Assert.True(World.Mobs.ContainsKey(back.IntAt(1)));
        }

        [Fact]
        public void BuildingsKeepToTheirLimitAndFallWithTheirLoot()
        {
            using Client a = Client.Player();
            Vector2 at = a.Position;
            int[] ids = new int[6];
            for (int i = 0; i < 6; i++)
            {
                a.Send(10, a.ID, 3, at.x, at.y + i, 45f);
                ids[i] = a.Expect(13, r => r.IntAt(1) == a.ID).IntAt(21);
            }
            Assert.Equal(6, ids.Distinct().Count());
            a.Send(10, a.ID, 3, at.x, at.y, 0f);
            Assert.False(a.Gets(13, 0.5f), "no seventh building of that kind");

            a.Send(11, a.ID, ids[0], 40, 0f, 0f, a.ID);
            Assert.Equal(60, a.Expect(14, r => r.IntAt(5) == ids[0]).IntAt(9));
            a.Send(11, a.ID, ids[0], 60, 0f, 0f, a.ID);
            Reader fallen = a.Expect(14, r => r.IntAt(5) == ids[0]).Skip(24);
            Assert.Equal(0, fallen.Int());
            fallen.End();
            Assert.False(Server.Players[a.ID].Buildings.ContainsKey(ids[0]));

            a.Send(10, a.ID, 3, at.x, at.y, 0f);
            a.Expect(13, r => r.IntAt(1) == a.ID);
        }

        [Fact]
        public void ClansAreCreatedJoinedLeftAndDestroyed()
        {
            using Client owner = Client.Player(), joiner = Client.Player(), other = Client.Player();
            owner.Send(12, owner.ID, "wolves");
            Reader created = other.Expect(15, r => r.IntAt(1) == owner.ID).Skip(4);
            Assert.Equal("wolves", created.String());
            int clan = created.Int();
            created.End();

            joiner.Send(13, joiner.ID, clan);
            Assert.Equal(5, owner.Expect(16, r => r.IntAt(1) == joiner.ID).Data.Length);
            Assert.False(other.Gets(16, 0.2f), "only the owner is asked");

            owner.Send(14, joiner.ID, clan);
            other.Expect(17, r => r.IntAt(1) == joiner.ID && r.IntAt(5) == clan);
            owner.Send(14, other.ID, clan);
            other.Expect(17, r => r.IntAt(1) == other.ID);
            Assert.Same(Server.Clans[clan], Server.Players[joiner.ID].Clan);

            joiner.Send(15, joiner.ID);
            other.Expect(18, r => r.IntAt(1) == joiner.ID);
            Assert.Null(Server.Players[joiner.ID].Clan);
            Assert.DoesNotContain(Server.Players[joiner.ID], Server.Clans[clan].Members);

            joiner.Send(14, joiner.ID, clan);
            joiner.Send(16, clan);
            joiner.Send(20);
            joiner.Expect(23);
            Assert.Null(Server.Players[joiner.ID].Clan);
            Assert.True(Server.Clans.ContainsKey(clan), "only the owner accepts and destroys");

            owner.Send(16, clan);
            joiner.Expect(19, r => r.IntAt(1) == clan);
            Assert.False(Server.Clans.ContainsKey(clan));
            Assert.Null(Server.Players[owner.ID].Clan);
            Assert.Null(Server.Players[other.ID].Clan);
        }

        [Fact]
        public void AbilitiesReachEveryoneAndProtectionLowersDamage()
        {
            using Client a = Client.Player(), shooter = Client.Player();
            var abilities = new CharacterAbilities { AdditionalProtection = 4, MultiplierProtection = 0.5f };
            a.Send(21, a.ID, abilities.Serialize());
            Reader sent = shooter.Expect(25, r => r.IntAt(1) == a.ID);
            Assert.Equal(5 + CharacterAbilities.DataSize, sent.Data.Length);
            Assert.Equal(0.5f, Server.Players[a.ID].Character.Abilities.MultiplierProtection);

            int health = Server.Players[a.ID].Character.Health;
            shooter.Send(19, 0, a.Position.x, a.Position.y - 3, 0f, shooter.ID);
            Assert.Equal(health - 3, shooter.Expect(8, r => r.IntAt(1) == a.ID).IntAt(5));
        }

        [Fact]
        public void BulletIsSentToAllAndHurtsWhatItHits()
        {
            using Client a = Client.Player(), b = Client.Player();
            int health = Server.Players[b.ID].Character.Health;
            a.Send(19, 2, b.Position.x - 3, b.Position.y, -90f, a.ID);
            Reader bullet = b.Expect(22, r => r.IntAt(17) == a.ID);
            Assert.Equal(2, bullet.Int());
            bullet.Skip(16);
            Assert.Equal((byte)ObjectType.Player, bullet.Byte());
            bullet.End();
            Assert.Equal(health - 10, a.Expect(8, r => r.IntAt(1) == b.ID).IntAt(5));
        }

        [Fact]
        public void ReconnectWithinAMinuteGetsTheWorldAndLaterIsRefused()
        {
            Client a = Client.Player();
            using Client other = Client.Player(), listener = Client.Tcp();
            a.Dispose();
            Scene.Run(30f);
            using Client again = Client.Tcp();
            again.Send(22, a.ID);
            Reader world = again.Expect(32);
            int players = world.Int();
            Assert.Equal(Server.Players.Count, players);
            Assert.Contains(a.ID, Enumerable.Range(0, players).Select(_ => StartTests.ReadPlayer(world)).ToList());
            StartTests.ReadWorld(world);
            Assert.False(Server.Players[a.ID].disconnected);

            again.Dispose();
            listener.Clear();
            Assert.False(other.Gets(3, 59f, r => r.IntAt(1) == a.ID), "still in the room within the minute");
            other.Expect(3, r => r.IntAt(1) == a.ID);
            Assert.Equal(Server.Players.Count, listener.Expect(21, r => r.IntAt(1) == Server.Players.Count).Int());
            Assert.False(Server.Players.ContainsKey(a.ID));

            using Client late = Client.Tcp();
            late.Send(22, a.ID);
            Assert.Equal(1, late.Expect(1).Byte());
        }

        [Fact]
        public void SecondJoinOfAnAccountEndsTheFirstAndTheRoomHoldsAHundred()
        {
            using Client first = Client.Player(), other = Client.Player(), second = Client.Tcp();
            second.Join("second", 0, first.Account);
            Reader refused = first.Expect(1);
            Assert.Equal((byte)JoinRoomFaildCause.AccauntUsed, refused.Byte());
            refused.End();
            other.Expect(3, r => r.IntAt(1) == first.ID);
            Assert.False(Server.Players.ContainsKey(first.ID));

            var crowd = Enumerable.Range(0, 100 - Server.Players.Count).Select(_ => Client.Tcp()).ToList();
            crowd.ForEach(c => c.Join());
            Assert.Equal(100, Server.Players.Count);
            using Client late = Client.Tcp();
            late.Send(0, 1L, "late", 0);
            Reader full = late.Expect(1);
            Assert.Equal((byte)JoinRoomFaildCause.NoFreeSeats, full.Byte());
            full.End();
            crowd.ForEach(c => c.Dispose());
            Scene.Run(61f);
        }

        [Fact]
        public void UnknownIdsGetNoAnswer()
        {
            using Client a = Client.Player();
            a.Send(2, -5, 10, 0f, 0f, a.ID);
            a.Send(9, -5, 10, 0f, 0f, 0f, a.ID);
            a.Send(11, a.ID, -5, 10, 0f, 0f, a.ID);
            a.Send(10, a.ID, 99, 0f, 0f, 0f);
            a.Send(16, -5);
            a.Send(5, -5, 10, 0f, 0f, 0f, a.ID);
            Assert.False(a.Gets(5, 0.5f, r => r.IntAt(1) == -5) || a.Gets(11, 0, r => r.IntAt(1) == -5) || a.Gets(14, 0, r => r.IntAt(5) == -5)
                         || a.Gets(13, 0) || a.Gets(19, 0, r => r.IntAt(1) == -5) || a.Gets(8, 0, r => r.IntAt(1) == -5));
        }
    }
}
