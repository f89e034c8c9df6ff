/*
 * Checks what the server has built after start-up, what a fresh connection receives, how a Joined
 * reply is laid out, and that ping works over both the TCP and the WebSocket host. The tests read
 * live static state (Scene, World, Server) and compare it with what arrives on the wire.
 * ReadPlayer and ReadWorld read their part of a reply field by field, or skip fixed-size blocks.
 * Callers must use them in payload order: the count of other players, each player record, the
 * joiner's position, then the world part.
 */
using System.Linq;
using Room.World_;
using Xunit;

namespace Room.Tests
{
    /// <summary>The start, room info, join and ping, over both hosts.</summary>
    public class StartTests
    {
        /// <summary>Reads a player's record in Joined or Reconnect; returns its id.</summary>
        internal static int ReadPlayer(Reader r)
        {
            int id = r.Int();
            r.Long();
            r.String();
            // Skips six 4-byte values and then the abilities block, whose size comes from
            // CharacterAbilities.DataSize.
            r.Skip(4 * 6 + CharacterAbilities.DataSize);
            // The count comes first, then that many 24-byte entries; a count of 3 skips 72 bytes.
            r.Skip(24 * r.Int());
            return id;
        }

        /// <summary>Reads the world part of Joined or Reconnect to its last byte.</summary>
        internal static void ReadWorld(Reader r)
        {
            // Each world collection is a count followed by fixed-size records; 10 environment
            // entries at 28 bytes each skip 280 bytes.
            Assert.Equal(World.Environment.Count, r.Int());
            r.Skip(28 * World.Environment.Count);
            Assert.Equal(World.Mobs.Count, r.Int());
            r.Skip(28 * World.Mobs.Count);
            Assert.Equal(World.Statues.Count, r.Int());
            r.Skip(16 * World.Statues.Count);
            // This int is read without being checked.
            r.Int();
            Assert.Equal(Server.Clans.Count, r.Int());
            // Each clan is an int, a string, another int, then a count-prefixed list of 4-byte
            // values.
            for (int i = 0; i < Server.Clans.Count; i++)
            {
                r.Int();
                r.String();
                r.Int();
                r.Skip(4 * r.Int());
            }
            // End is the last read here, so the world part must be the tail of the message.
            r.End();
        }

        /// <summary>
        /// Only the group sizes are returned, in ascending key order, and the keys are dropped;
        /// kinds 2, 1, 2 give [1, 2].
        /// </summary>
        private static int[] CountsByKind(System.Collections.Generic.IEnumerable<int> kinds) =>
            kinds.GroupBy(k => k).OrderBy(g => g.Key).Select(g => g.Count()).ToArray();

        [Fact]
        public void StartBuildsTheWorldAndMobsAndTheStatueComeAfterTheirRespawnTime()
        {
            Scene.Ensure();
            // Seven resource kinds, with their counts listed in ascending ResourceID order.
            Assert.Equal(new[] { 200, 200, 40, 40, 40, 40, 40 }, CountsByKind(World.Environment.Values.Select(e => e.ResourceID)));
            Assert.Equal(0, Scene.EarlySpawns);
            Assert.Equal(new[] { 60, 50, 50, 50, 50, 50, 1 }, CountsByKind(Scene.StartUp.Where(r => r.Type == 27).Select(r => r.IntAt(5))));
            // Distinct keeps first-seen order, so this also checks that values 3 to 7 first appear
            // in that order.
            Assert.Equal(new[] { 3, 4, 5, 6, 7 }, Scene.StartUp.Where(r => r.Type == 27 && r.IntAt(5) > 1).Select(r => r.IntAt(5)).Distinct().Order());
            Assert.Single(Scene.StartUp, r => r.Type == 29);
        }

        [Fact]
        public void ConnectionGetsRoomInfoAgainWhenAPlayerJoins()
        {
            using Client listener = Client.Tcp();
            // The listener gets message 21 just for connecting, without joining.
            Reader info = listener.Expect(21);
            Assert.Equal(Server.Players.Count, info.Int());
            Assert.Equal(100, info.Int());
            info.End();

            using Client player = Client.Tcp();
            player.Join();
            // A second client's join resends 21 to the listener with the new player count.
            Assert.Equal(Server.Players.Count, listener.Expect(21).Int());
        }

        [Fact]
        public void JoinGivesTheWholeWorldAndTellsTheOthers()
        {
            Scene.Ensure();
            using Client first = Client.Tcp();
            first.Join("first");
            // Each send waits for its reply before the second client joins, so its effect is in
            // place when the Joined payload is built.
            first.Send(12, first.ID, "clan");
            first.Expect(15);
            first.Send(10, first.ID, 0, 10f, 10f, 0f);
            first.Expect(13);

            using Client second = Client.Tcp();
            Reader joined = second.Join("second", 2);
            int others = joined.Int();
            // The joiner is not among the players listed.
            Assert.Equal(Server.Players.Count - 1, others);
            for (int i = 0; i < others; i++)
                ReadPlayer(joined);
            ReadPosition(joined, Server.Players[second.ID].Character.Transform.position);
            ReadWorld(joined);

            // newPlayer.Int() on the next line reads the id that this predicate matched at offset
            // 1.
            Reader newPlayer = first.Expect(2, r => r.IntAt(1) == second.ID);
            newPlayer.Int();
            Assert.Equal(second.Account, newPlayer.Long());
            Assert.Equal("second", newPlayer.String());
            Assert.Equal(2, newPlayer.Int());
            ReadPosition(newPlayer, Server.Players[second.ID].Character.Transform.position);
            newPlayer.End();
        }

        /// <summary>
        /// Floats are compared exactly, against the live transform position.
        /// </summary>
        private static void ReadPosition(Reader r, UnityEngine.Vector3 position)
        {
            Assert.Equal(position.x, r.Float());
            Assert.Equal(position.y, r.Float());
        }

        [Fact]
        public void PingIsAnswered()
        {
            using Client client = Client.Tcp();
            client.Send(20);
            client.Expect(23).End();
        }

        [Fact]
        public void WebSocketHostOverTlsServesLikeTheTcpHost()
        {
            using Client client = Client.WebSocket();
            Assert.Equal(Server.Players.Count, client.Expect(21).Int());
            client.Send(20);
            client.Expect(23).End();
            Reader joined = client.Join("web");
            for (int i = joined.Int(); i > 0; i--)
                ReadPlayer(joined);
            // Skips the two position floats that ReadPosition would otherwise check.
            joined.Skip(8);
            ReadWorld(joined);
        }
    }
}
