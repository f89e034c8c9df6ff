/*
 * Runs the game room's network server on Unity's transport layer. Start sets up three channels and
 * opens a UDP host and a WebSocket host. Update then drains every queued transport event each
 * frame and hands data messages to ExecuteRequest, which dispatches on the first byte. All state
 * is static and shared: Listeners, PlayerConnections (packed host/connection key to Player),
 * Players (ID to Player), DisconnectCoroutines and Clans. Each message is read from the one
 * receive buffer and built in the one sendBuffer, or relayed by rewriting the receive buffer, so
 * every message must be sent before the next is built. The public Send* and Spawn* helpers build a
 * message and broadcast it to every entry in Players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Room.World_;
using Room.World_.Building_;
using Room.World_.Environment_;
using Room.World_.Mobs_;
using UnityEngine;
using UnityEngine.Networking;
using Environment = Room.World_.Environment_.Environment;

namespace Room
{
    /// <summary>
    /// Start stores this component in Instance, which static code uses to start and stop the
    /// disconnect coroutines.
    /// </summary>
    public class Server : MonoBehaviour
    {
        /// <summary>
        /// Channel IDs are assigned in Start by AddChannel in the order added; they stay -1 until
        /// Start has run. The reliable channel carries the small control messages and every
        /// broadcast.
        /// </summary>
        public static int ReliableChannel { get; private set; } = -1;
        /// <summary>
        /// Used only for the large Joined and Reconnect snapshots, which can span several 900-byte
        /// fragments.
        /// </summary>
        public static int ReliableFragmentedChannel { get; private set; } = -1;
        /// <summary>
        /// Used only for the Move replies that answer MovePlayer and NoMovePlayer.
        /// </summary>
        public static int UnReliableFragmentedChannel { get; private set; } = -1;
        
        /// <summary>
        /// A Join is refused with NoFreeSeats once Players.Count reaches this value. It is also
        /// reported to listeners in every GetRoomSettings message.
        /// </summary>
        private static int MaxPlayerCount = 100;
        
        /// <summary>
        /// Holds connections that have connected but not joined. Each gets a GetRoomSettings update
        /// whenever the player count changes. An entry is removed when its connection sends Join or
        /// disconnects.
        /// </summary>
        public static List<Listener> Listeners = new List<Listener>();
        /// <summary>
        /// Keyed by IntIntToLong(host, connection), this decides whether a message comes from a
        /// joined player and which one. An entry exists only while the player's connection is live.
        /// </summary>
        public static Dictionary<long, Player> PlayerConnections = new Dictionary<long, Player>();
        /// <summary>
        /// Keyed by Player.ID. It still holds disconnected players during their 60-second grace
        /// period, so broadcasts keep targeting them until DisconnectCoroutine removes them.
        /// </summary>
        public static Dictionary<int, Player> Players = new Dictionary<int, Player>();
        /// <summary>
        /// Holds the pending removal coroutine per player ID. Reconnect accepts an ID only while it
        /// has an entry here.
        /// </summary>
        public static Dictionary<int, Coroutine> DisconnectCoroutines = new Dictionary<int, Coroutine>();

        /// <summary>
        /// Clans by clan ID. A clan is dropped from here when its owner is removed or the owner
        /// destroys it.
        /// </summary>
        public static Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();

        public static Server Instance { get; private set; }
        /// <summary>
        /// Set in Start. Join and Reconnect snapshots send the whole seconds elapsed since then,
        /// modulo 720.
        /// </summary>
        public static DateTime StartTime;

        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Host ID returned by AddHost for the UDP socket. Every event reports the host it arrived
        /// on, and replies go back through that same host.
        /// </summary>
        public static int Host { get; private set; }
        public static int WebHost { get; private set; }
        /// <summary>
        /// Each NetworkTransport.Receive overwrites this 65535-byte buffer. ExecuteRequest reads
        /// its payload at fixed offsets, and many handlers rewrite byte 0 and resend the buffer as
        /// is.
        /// </summary>
        private static byte[] buffer = new byte[65535];
        /// <summary>
        /// Every message builder starts writing at index 0 here. The Join eviction lambda and
        /// DisconnectCoroutine also reuse it, so each message must be sent before another builder
        /// runs.
        /// </summary>
        private static byte[] sendBuffer = new byte[65535];

        /// <summary>
        /// Channels must be added to the config before HostTopology is built from it. World.Init
        /// runs only after both hosts exist. IsInitialized is set last, so Update does nothing
        /// until the whole setup has finished.
        /// </summary>
        void Start()
        {
            Server.Instance = this;
            // Makes number formatting and parsing independent of the machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            NetworkTransport.Init(new GlobalConfig());
            ConnectionConfig config = new ConnectionConfig();
            // Messages on the fragmented channels are split into 900-byte pieces.
            config.FragmentSize = 900;
            ReliableChannel = config.AddChannel(QosType.Reliable);
            ReliableFragmentedChannel = config.AddChannel(QosType.ReliableFragmented);
            UnReliableFragmentedChannel = config.AddChannel(QosType.UnreliableFragmented);
            config.WebSocketReceiveBufferMaxSize = 45000;
            config.UdpSocketReceiveBufferMaxSize = 45000;
            // The SSL paths are set only when all three files exist in the working directory;
            // otherwise they stay unset.
            if (File.Exists("certificate.crt") && File.Exists("ca_bundle.crt") && File.Exists("private.key"))
            {
                config.SSLCertFilePath = "certificate.crt";
                config.SSLCAFilePath = "ca_bundle.crt";
                config.SSLPrivateKeyFilePath = "private.key";
            }

            // Allows up to 1000 default connections per host.
            HostTopology topology = new HostTopology(config, 1000);
            // UDP listens on port 8567 on all interfaces, and WebSockets on port 8568 with the
            // same topology.
            Host = NetworkTransport.AddHost(topology, 8567, "0.0.0.0");
            WebHost = NetworkTransport.AddWebsocketHost(topology, 8568, "0.0.0.0");
            StartTime = DateTime.Now;

            World.Init();
            IsInitialized = true;
        }

        /// <summary>
        /// Loops until Receive returns Nothing, so all queued events are processed within a single
        /// frame.
        /// </summary>
        void Update()
        {
            if (!Server.IsInitialized)
            {
                return;
            }

            NetworkEventType type = NetworkEventType.Nothing;
            do
            {
                int recHost;
                int recConnection;
                int recChannel;
                // recHost tells which of the two hosts the event came from. receiveDataSize and
                // eventError are not read, so handlers rely on the fixed message layouts and not
                // on the received size.
                type = NetworkTransport.Receive(out recHost, out recConnection, out recChannel, Server.buffer,
                    Server.buffer.Length, out var receiveDataSize, out var eventError);
                switch (type)
                {
                    case NetworkEventType.DataEvent:
                        // A data message whose first byte is 117 is dropped without dispatch.
                        if (Server.buffer[0] != 117)
                        {
                            // MovePlayer and NoMovePlayer are kept out of the log.
                            if (Server.buffer[0] != (byte)ReceiveMessageType.MovePlayer && Server.buffer[0] != (byte)ReceiveMessageType.NoMovePlayer)
                            {
                                Debug.Log($"Data: {(ReceiveMessageType)Server.buffer[0]}");
                            }

                            Server.ExecuteRequest((ReceiveMessageType)Server.buffer[0], recHost, recConnection);
                        }

                        break;
                    // A new connection becomes a listener and at once gets GetRoomSettings: type
                    // byte, 4-byte player count, 4-byte max count. With 3 players that is
                    // [type][3,0,0,0][100,0,0,0], 9 bytes in total.
                    case NetworkEventType.ConnectEvent:
                        Debug.Log("Listener Connected");
                        Server.Listeners.Add(new Listener(recHost, recConnection));
                        int index = 0;
                        Server.sendBuffer[index++] = (byte)SendMessageType.GetRoomSettings;
                        index = Server.CopyBuffer(BitConverter.GetBytes(Server.Players.Count), Server.sendBuffer, index);
                        index = Server.CopyBuffer(BitConverter.GetBytes(Server.MaxPlayerCount), Server.sendBuffer, index);
                        Server.Send(Server.sendBuffer, 9, recHost, recConnection, Server.ReliableChannel);
                        break;
                    // Removes every listener entry matching this host and connection.
                    case NetworkEventType.DisconnectEvent:
                        for (int i = 0; i < Server.Listeners.Count; i++)
                        {
                            if (Server.Listeners[i].Host == recHost && Server.Listeners[i].Connection == recConnection)
                            {
                                Server.Listeners.RemoveAt(i);
                            }
                        }
                        
                        // Only the first player on this connection is handled. It is marked
                        // disconnected and dropped from PlayerConnections, so no more messages are
                        // attributed to it. It stays in Players so Reconnect can restore it within
                        // 60 seconds.
                        foreach (Player player in Server.Players.Values)
                        {
                            if (player.Host == recHost && player.Connection == recConnection)
                            {
                                Debug.Log("Player Disconnected");
                                player.disconnected = true;
                                Server.PlayerConnections.Remove(IntIntToLong(player.Host, player.Connection));
                                // The coroutine is stored so that Join or Reconnect can cancel the
                                // pending removal.
                                Server.DisconnectCoroutines[player.ID] = this.StartCoroutine(DisconnectCoroutine(player));
                                break;
                            }
                        }
                        break;
                }
            } while (type != NetworkEventType.Nothing);
        }

        /// <summary>
        /// After a 60-second wait the player is fully removed: taken out of the collections, its
        /// character destroyed and its clan link cleared. If it owned its clan, the whole clan
        /// leaves Clans; otherwise only its membership is removed. The remaining players then get
        /// PlayerLeft, and listeners get the new player count.
        /// </summary>
        private IEnumerator DisconnectCoroutine(Player player)
        {
            // If Join or Reconnect calls StopCoroutine before this wait ends, nothing below runs.
            yield return new WaitForSeconds(60);
            Server.DisconnectCoroutines.Remove(player.ID);
            Server.Players.Remove(player.ID);
            Destroy(player.Character.gameObject);
            if (player.Clan != null)
            {
                if (player.Clan.Owner == player)
                {
                    Clans.Remove(player.Clan.ID);
                }
                else
                {
                    player.Clan.Members.Remove(player);
                }
            }

            // PlayerLeft is 5 bytes: type byte and the player ID at offsets 1 to 4.
            Server.sendBuffer[0] = (byte)SendMessageType.PlayerLeft;
            Server.CopyBuffer(BitConverter.GetBytes(player.ID), Server.sendBuffer, 1);
            foreach (Player pl in Server.Players.Values)
            {
                pl.Send(Server.ReliableChannel, Server.sendBuffer, 5);
            }

            // Players.Count has already dropped, so listeners see the freed seat.
            int index = 0;
            Server.sendBuffer[index++] = (byte)SendMessageType.GetRoomSettings;
            index = Server.CopyBuffer(BitConverter.GetBytes(Server.Players.Count), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(Server.MaxPlayerCount), Server.sendBuffer, index);
            for (int i = 0; i < Server.Listeners.Count; i++)
            {
                Server.Send(Server.sendBuffer, 9, Server.Listeners[i].Host, Server.Listeners[i].Connection, Server.ReliableChannel);
            }
        }

        /// <summary>
        /// Applies damage to a mob from server-side code and broadcasts MobDamage. Layout: [0]
        /// type, [1-4] mob ID, [5-8] new health, [9-12] x, [13-16] y, [17-20] knockback, [21-24]
        /// player ID. That is 25 bytes. If the mob dies, a 4-byte loot count follows, then 5 bytes
        /// per item. Unknown mob IDs send nothing.
        /// </summary>
        public static void SendMobDamage(int id, int damage, Vector2 pos, float knockBackForce, int playerId)
        {
            int index = 0;

            if (World.Mobs.TryGetValue(id, out var mobScript))
            {
                Server.sendBuffer[index++] = (byte)SendMessageType.MobDamage;
                index = Server.CopyBuffer(BitConverter.GetBytes(id), Server.sendBuffer, index);
                // Skips offsets 5 to 8, which are filled with the health once the damage has been
                // clamped.
                index += 4;
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.x), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.y), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(knockBackForce), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(playerId), Server.sendBuffer, index);
                // Health never goes below 0: with health 10 and damage 15, damage becomes 10 and
                // health 0. Negative damage heals, capped at MaxHealth: with health 90, max 100
                // and damage -20, damage becomes -10 and health 100.
                if (mobScript.Health - damage < 0) damage = mobScript.Health;
                if (mobScript.Health - damage > mobScript.MaxHealth)
                    damage = -(mobScript.MaxHealth - mobScript.Health);
                mobScript.Health = mobScript.Health - damage;
                Server.CopyBuffer(BitConverter.GetBytes(mobScript.Health), Server.sendBuffer, 5);
                // If playerId is not a joined player, playerHealth is null when passed to OnDead
                // or OnHit.
                Players.TryGetValue(playerId, out Player player);
                IHealth playerHealth = player?.Character;

                if (mobScript.Health <= 0)
                {
                    Debug.Log($"Mob Destroy {{ID:{id}}}");
                    // Loot entries are appended after the 25-byte header, 1 type byte plus a
                    // 4-byte count each. With 2 items the message is 25 + 4 + 10 = 39 bytes.
                    index = Server.CopyBuffer(BitConverter.GetBytes(mobScript.Loot.Length), Server.sendBuffer, index);
                    for (int i = 0; i < mobScript.Loot.Length; i++)
                    {
                        Server.sendBuffer[index++] = (byte)mobScript.Loot[i].Type;
                        index = Server.CopyBuffer(BitConverter.GetBytes(mobScript.Loot[i].Count), Server.sendBuffer, index);
                    }

                    // The mob leaves World.Mobs first, so later lookups miss it. Unity defers
                    // Object.Destroy to the end of the frame, so mobScript is still usable when
                    // OnDead is called.
                    World.Mobs.Remove(id);
                    UnityEngine.Object.Destroy(mobScript.gameObject);

                    mobScript.OnDead(playerHealth);
                }
                else
                {
                    mobScript.AddKnockback(pos, knockBackForce);
                    mobScript.OnHit(playerHealth);
                }

                // Sent after the loot section so that index covers the whole message.
                foreach (Player pl in Server.Players.Values)
                {
                    pl.Send(Server.ReliableChannel, Server.sendBuffer, index);
                }
            }
        }

        /// <summary>
        /// Applies damage to an environment object and broadcasts EnvironmentDamage. Layout: [0]
        /// type, [1-4] ID, [5-8] new health, [9-16] position, [17-20] player ID, 21 bytes. When
        /// health reaches 0 or less, the loot section follows and a new instance of the same prefab
        /// is spawned.
        /// </summary>
        public static void SendEnvironmentDamage(int id, int damage, Vector2 pos, int playerId)
        {
            int index = 0;

            if (World.Environment.TryGetValue(id, out var environmentScript))
            {
                Server.sendBuffer[index++] = (byte)SendMessageType.EnvironmentDamage;
                index = Server.CopyBuffer(BitConverter.GetBytes(id), Server.sendBuffer, index);
                // Reserves offsets 5 to 8 for the health, which is written after the subtraction.
                index += 4;
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.x), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.y), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(playerId), Server.sendBuffer, index);

                // The damage is not clamped, so health can go below zero before the destroy check.
                environmentScript.Health = environmentScript.Health - damage;
                Server.CopyBuffer(BitConverter.GetBytes(environmentScript.Health), Server.sendBuffer, 5);
                if (environmentScript.Health <= 0)
                {
                    Debug.Log($"Environment Destroy {{ID:{id}}}");
                    index = Server.CopyBuffer(BitConverter.GetBytes(environmentScript.Loot.Length), Server.sendBuffer, index);
                    for (int i = 0; i < environmentScript.Loot.Length; i++)
                    {
                        Server.sendBuffer[index++] = (byte)environmentScript.Loot[i].Type;
                        index = Server.CopyBuffer(BitConverter.GetBytes(environmentScript.Loot[i].Count), Server.sendBuffer, index);
                    }

                    World.Environment.Remove(id);
                    // The prefab is looked up by the destroyed object's ResourceID, so each
                    // destroyed object is replaced by a fresh one of the same kind.
                    Server.SpawnEnvironment(NetworkResources.Environment[environmentScript.ResourceID]);
                    UnityEngine.Object.Destroy(environmentScript.gameObject);
                }

                foreach (Player pl in Server.Players.Values)
                {
                    pl.Send(Server.ReliableChannel, Server.sendBuffer, index);
                }
            }
        }

        /// <summary>
        /// Damages a building found through its owner's Buildings, then broadcasts BuildingDamage.
        /// Layout: [0] type, [1-4] owner ID, [5-8] building ID, [9-12] new health, [13-20]
        /// position, [21-24] player ID, 25 bytes. Loot follows if destroyed. Nothing is sent if the
        /// owner or the building is unknown.
        /// </summary>
        public static void SendBuildingDamage(int ownerID, int id, int damage, Vector2 pos, int playerId)
        {
            int index = 0;
            if (Server.Players.TryGetValue(ownerID, out var owner) &&
                owner.Buildings.TryGetValue(id, out var buildingScript))
            {
                Server.sendBuffer[index++] = (byte)SendMessageType.BuildingDamage;
                index = Server.CopyBuffer(BitConverter.GetBytes(ownerID), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(id), Server.sendBuffer, index);
                // Reserves offsets 9 to 12 for the health; the owner ID pushes it 4 bytes later
                // than in the mob and environment layouts.
                index += 4;
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.x), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.y), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(playerId), Server.sendBuffer, index);
                buildingScript.Health = buildingScript.Health - damage;
                Server.CopyBuffer(BitConverter.GetBytes(buildingScript.Health), Server.sendBuffer, 9);
                if (buildingScript.Health <= 0)
                {
                    index = Server.CopyBuffer(BitConverter.GetBytes(buildingScript.Loot.Length), Server.sendBuffer,
                        index);
                    for (int i = 0; i < buildingScript.Loot.Length; i++)
                    {
                        Server.sendBuffer[index++] = (byte)buildingScript.Loot[i].Type;
                        index = Server.CopyBuffer(BitConverter.GetBytes(buildingScript.Loot[i].Count), Server.sendBuffer, index);
                    }

                    owner.Buildings.Remove(id);
                    // Lowering the per-type count frees a slot under BuildingsMaxCounts, so the
                    // owner can build another of that BuildingID.
                    owner.BuildingsCounts[buildingScript.BuildingID]--;
                    UnityEngine.Object.Destroy(buildingScript.gameObject);
                }

                foreach (Player pl in Server.Players.Values)
                {
                    pl.Send(Server.ReliableChannel, Server.sendBuffer, index);
                }
            }
        }

        /// <summary>
        /// Copies fromBuffer[fromStart..fromEnd) into toBuffer starting at index. It returns index
        /// plus the full length of fromBuffer, whatever fromStart and fromEnd are. For a 4-byte int
        /// written at index 1, it fills offsets 1 to 4 and returns 5, the next write position. A
        /// fromEnd of -1 means the end of the source.
        /// </summary>
        public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
        {
            if (fromEnd == -1)
            {
                fromEnd = fromBuffer.Length;
            }
            for (int i = fromStart; i < fromEnd; i++)
            {
                toBuffer[i + index - fromStart] = fromBuffer[i];
            }
            
            return index + fromBuffer.Length;
        }

        /// <summary>
        /// Join, Reconnect and GetPing are handled for any connection, including plain listeners.
        /// Every other message is handled only when the connection maps to a joined player, the
        /// sender. Payload fields are read from Server.buffer at fixed offsets. Several handlers
        /// accept a message only when the player ID in it equals sender.ID.
        /// </summary>
        public static void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
        {
            // Puts the host in the upper 32 bits and the connection in the lower ones. Host 1 with
            // connection 5 gives 0x0000000100000005.
            long longConnection = IntIntToLong(host, connection);
            // Join layout: [1-8] account ID, [9-12] nickname byte length n, [13..13+n) UTF-8
            // nickname, then a 4-byte skin ID.
            if (msgType.Equals(ReceiveMessageType.Join))
            {
                // A joining connection stops being a listener, so it no longer receives
                // room-setting updates.
                for (int i = 0; i < Server.Listeners.Count; i++)
                {
                    if (Server.Listeners[i].Host == host && Server.Listeners[i].Connection == connection)
                    {
                        Server.Listeners.RemoveAt(i);
                    }
                }
                long accountID = BitConverter.ToInt64(Server.buffer, 1);
                Action onDisconnect = null;
                // An existing player with the same account, or already on this connection, is
                // evicted first. The eviction is wrapped in a lambda and run after the loop,
                // because it removes from Players, and changing a Dictionary during its
                // enumeration throws.
                foreach (Player player in Server.Players.Values)
                {
                    if (player.AccountID == accountID || (player.Host == host && player.Connection == connection))
                    {
                        onDisconnect = () =>
                        {
                            // Cancels any pending grace-period removal so it cannot run later
                            // against a player that is already gone.
                            if (Server.DisconnectCoroutines.TryGetValue(player.ID, out var coroutine))
                            {
                                Instance.StopCoroutine(coroutine);
                                DisconnectCoroutines.Remove(player.ID);
                            }

                            // When the old session is on another connection, that connection is
                            // told JoinFaild/AccauntUsed (2 bytes) before its player is removed.
                            if (host != player.Host || connection != player.Connection)
                            {
                                Server.sendBuffer[0] = (byte)SendMessageType.JoinFaild;
                                Server.sendBuffer[1] = (byte)JoinRoomFaildCause.AccauntUsed;
                                player.Send(Server.ReliableChannel, Server.sendBuffer, 2);
                            }

                            Server.PlayerConnections.Remove(IntIntToLong(player.Host, player.Connection));
                            Server.Players.Remove(player.ID);
                            UnityEngine.Object.Destroy(player.Character.gameObject);
                            if (player.Clan != null)
                            {
                                if (player.Clan.Owner == player)
                                {
                                    Clans.Remove(player.Clan.ID);
                                }
                                else
                                {
                                    player.Clan.Members.Remove(player);
                                }
                            }

                            // Other players learn that the evicted player left, using the same
                            // 5-byte PlayerLeft as DisconnectCoroutine.
                            Server.sendBuffer[0] = (byte)SendMessageType.PlayerLeft;
                            Server.CopyBuffer(BitConverter.GetBytes(player.ID), Server.sendBuffer, 1);
                            foreach (Player pl in Server.Players.Values)
                            {
                                pl.Send(Server.ReliableChannel, Server.sendBuffer, 5);
                            }

                            int index = 0;
                            Server.sendBuffer[index++] = (byte)SendMessageType.GetRoomSettings;
                            index = Server.CopyBuffer(BitConverter.GetBytes(Server.Players.Count), Server.sendBuffer, index);
                            index = Server.CopyBuffer(BitConverter.GetBytes(Server.MaxPlayerCount), Server.sendBuffer, index);
                            for (int i = 0; i < Server.Listeners.Count; i++)
                            {
                                Server.Send(Server.sendBuffer, 9, Server.Listeners[i].Host, Server.Listeners[i].Connection, Server.ReliableChannel);
                            }
                        };
                        break;
                    }
                }

                if (onDisconnect != null)
                {
                    onDisconnect();
                }

                // The seat check comes after eviction, so an account that rejoins frees its own
                // seat first.
                if (Server.Players.Count < MaxPlayerCount)
                {
                    int nickLen = BitConverter.ToInt32(Server.buffer, 9);
                    string nickname = Encoding.UTF8.GetString(Server.buffer, 13, nickLen);
                    int skinId = BitConverter.ToInt32(Server.buffer, 13 + nickLen);
                    // The new player goes into PlayerConnections now but into Players only after
                    // the snapshot is sent. This keeps it out of the snapshot's player list and
                    // out of the NewPlayer broadcast loop.
                    Player player = new Player(connection, host, accountID, nickname, skinId);
                    Server.PlayerConnections.Add(longConnection, player);
                    // messageLength is worked out in advance and passed to Send instead of the
                    // final index, so it must match exactly what is written below. Each field is
                    // assumed to take 4 bytes, except account IDs, which take 8.
                    int nicknamesLength = 0;
                    int buildingsLength = 0;
                    foreach (Player pl in Server.Players.Values)
                    {
                        nicknamesLength += Encoding.UTF8.GetBytes(pl.Nickname).Length;
                        // Each player's building block is a 4-byte count plus 24 bytes per
                        // building: ID, resource ID, health, x, y and rotation.
                        buildingsLength += 4 + 24 * pl.Buildings.Count;
                    }
                    int clanLength = 4;
                    foreach (var clan in Clans.Values)
                    {
                        // Each clan takes ID, name length, owner ID and member count (16 bytes),
                        // plus its UTF-8 name and 4 bytes per member. The initial 4 is the clan
                        // count itself.
                        clanLength += Encoding.UTF8.GetBytes(clan.Name).Length + 4 * clan.Members.Count + 16;
                    }
                    // 33 = type 1 + joiner ID 4 + player count 4 + own x/y 8 + environment, mob
                    // and statue counts 12 + time 4. Each existing player adds 40 fixed bytes (ID
                    // 4, account 8, nickname length 4, health, skin, rating, x, y and tool 4
                    // each), plus ability data and nickname bytes. Example: two players named Ann
                    // and Bob with no buildings and no clans gives 33 + 2·(40+DataSize) + 6 +
                    // World.BufferSize + 8 + 4.
                    int messageLength = 33 + Players.Count * (40 + CharacterAbilities.DataSize) + nicknamesLength + World.BufferSize + buildingsLength + clanLength;
                    int index = 0;
                    Server.sendBuffer[index++] = (byte)SendMessageType.Joined;
                    index = Server.CopyBuffer(BitConverter.GetBytes(player.ID), Server.sendBuffer, index);
                    index = Server.CopyBuffer(BitConverter.GetBytes(Server.Players.Count), Server.sendBuffer, index);

                    // NewPlayer for the players already present: type 1, ID 4, account 8, nickname
                    // length 4, nickname, skin 4, x 4, y 4, so 29 + nickname bytes. A 5-byte
                    // nickname gives 34.
                    byte[] nickBytes = Encoding.UTF8.GetBytes(nickname);
                    byte[] bufferNew = new byte[nickBytes.Length + 29];
                    int newBufferIndex = 0;
                    bufferNew[newBufferIndex++] = (byte)SendMessageType.NewPlayer;
                    newBufferIndex = Server.CopyBuffer(BitConverter.GetBytes(player.ID), bufferNew, newBufferIndex);
                    newBufferIndex = Server.CopyBuffer(BitConverter.GetBytes(player.AccountID), bufferNew, newBufferIndex);
                    newBufferIndex = Server.CopyBuffer(BitConverter.GetBytes(nickBytes.Length), bufferNew, newBufferIndex);
                    newBufferIndex = Server.CopyBuffer(nickBytes, bufferNew, newBufferIndex);
                    newBufferIndex = Server.CopyBuffer(BitConverter.GetBytes(skinId), bufferNew, newBufferIndex);
                    newBufferIndex = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), bufferNew,
                        newBufferIndex);
                    newBufferIndex = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), bufferNew,
                        newBufferIndex);
                    // Each existing player gets NewPlayer inside the same loop that writes that
                    // player's entry into the joiner's snapshot.
                    foreach (Player pl in Server.Players.Values)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(pl.Nickname);
                        index = Server.CopyBuffer(BitConverter.GetBytes(pl.ID), Server.sendBuffer, index);
                        index = Server.CopyBuffer(BitConverter.GetBytes(pl.AccountID), Server.sendBuffer, index);
                        index = Server.CopyBuffer(BitConverter.GetBytes(bytes.Length), Server.sendBuffer, index);
                        index = Server.CopyBuffer(bytes, Server.sendBuffer, index);
                        index = Server.CopyBuffer(BitConverter.GetBytes(pl.Character.Health), Server.sendBuffer, index);
                        index = Server.CopyBuffer(BitConverter.GetBytes(pl.SkinID), Server.sendBuffer, index);
                        index = Server.CopyBuffer(BitConverter.GetBytes(pl.Rating), Server.sendBuffer, index);

                        index = CopyBuffer(BitConverter.GetBytes(pl.Character.Transform.position.x), Server.sendBuffer,
                            index);
                        index = CopyBuffer(BitConverter.GetBytes(pl.Character.Transform.position.y), Server.sendBuffer,
                            index);
                        index = CopyBuffer(BitConverter.GetBytes(pl.Character.ToolID), Server.sendBuffer, index);
                        index = CopyBuffer(pl.Character.Abilities.Serialize(), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(pl.Buildings.Count), Server.sendBuffer, index);
                        foreach (var v in pl.Buildings.Values)
                        {
                            index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(v.Health), Server.sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.x), Server.sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.y), Server.sendBuffer, index);
                            index = CopyBuffer(BitConverter.GetBytes(v.Transform.eulerAngles.z), Server.sendBuffer, index);
                        }

                        pl.Send(Server.ReliableChannel, bufferNew, bufferNew.Length);
                    }

                    // The joiner's own spawn position comes after the player list.
                    index = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), Server.sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), Server.sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(World.Environment.Count), Server.sendBuffer, index);
                    foreach (var v in World.Environment.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.localScale.x), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.x), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.y), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.eulerAngles.z), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Health), Server.sendBuffer, index);
                    }

                    index = CopyBuffer(BitConverter.GetBytes(World.Mobs.Count), Server.sendBuffer, index);
                    foreach (var v in World.Mobs.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.localScale.x), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.x), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.y), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Transform.eulerAngles.z), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.Health), Server.sendBuffer, index);
                    }

                    index = CopyBuffer(BitConverter.GetBytes(World.Statues.Count), Server.sendBuffer, index);
                    foreach (var v in World.Statues.Values)
                    {
                        index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.transform.position.x), Server.sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(v.transform.position.y), Server.sendBuffer, index);
                    }

                    TimeSpan timeSpan = DateTime.Now - Server.StartTime;
                    // The cast binds before the modulo, so whole seconds wrap at 720: 1000 seconds
                    // elapsed are sent as 280.
                    index = CopyBuffer(BitConverter.GetBytes((int)timeSpan.TotalSeconds % 720), Server.sendBuffer, index);

                    index = CopyBuffer(BitConverter.GetBytes(Clans.Count), Server.sendBuffer, index);
                    foreach (var clan in Clans.Values)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(clan.Name);
                        index = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
                        index = CopyBuffer(bytes, sendBuffer, index);
                        // A clan without an owner is sent with owner ID -1.
                        index = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, index);
                        index = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, index);
                        for (int i = 0; i < clan.Members.Count; i++)
                        {
                            index = CopyBuffer(BitConverter.GetBytes(clan.Members[i].ID), sendBuffer, index);
                        }
                    }
                    // The snapshot is the only message sent on the fragmented reliable channel,
                    // sized by messageLength.
                    player.Send(Server.ReliableFragmentedChannel, Server.sendBuffer, messageLength);
                    
                    // Once the player is added, the count sent to listeners includes it.
                    Server.Players.Add(player.ID, player);
                    index = 0;
                    Server.sendBuffer[index++] = (byte)SendMessageType.GetRoomSettings;
                    index = Server.CopyBuffer(BitConverter.GetBytes(Server.Players.Count), Server.sendBuffer, index);
                    index = Server.CopyBuffer(BitConverter.GetBytes(Server.MaxPlayerCount), Server.sendBuffer, index);
                    for (int i = 0; i < Server.Listeners.Count; i++)
                    {
                        Server.Send(Server.sendBuffer, 9, Server.Listeners[i].Host, Server.Listeners[i].Connection, Server.ReliableChannel);
                    }
                }
                else
                {
                    int index = 0;
                    Server.sendBuffer[index++] = (byte)SendMessageType.JoinFaild;
                    Server.sendBuffer[index++] = (byte)JoinRoomFaildCause.NoFreeSeats;
                    Server.Send(Server.sendBuffer, 2, host, connection, Server.ReliableChannel);
                }
            }
            else if (msgType.Equals(ReceiveMessageType.Reconnect))
            {
                int id = BitConverter.ToInt32(Server.buffer, 1);
                if (DisconnectCoroutines.TryGetValue(id, out Coroutine coroutine))
                {
                    DisconnectCoroutines.Remove(id);
                    Instance.StopCoroutine(coroutine);
                    var player = Players[id];
                    // Restores the connection mapping and moves the player to the new host and
                    // connection before the snapshot is sent there.
                    PlayerConnections.Add(longConnection, player);
                    player.ChangeConnection(host, connection);
                    SendReconnect(player);
                }
                else
                {
                    int index = 0;
                    Server.sendBuffer[index++] = (byte)SendMessageType.JoinFaild;
                    Server.sendBuffer[index++] = (byte)JoinRoomFaildCause.CantReconnect;
                    Server.Send(Server.sendBuffer, 2, host, connection, Server.ReliableChannel);
                }
            }
            else if (msgType.Equals(ReceiveMessageType.GetPing))
            {
                Server.sendBuffer[0] = (byte)SendMessageType.GetPing;
                Server.Send(Server.sendBuffer, 1, host, connection, Server.ReliableChannel);
            }

            // From here on, a message is acted on only when its connection belongs to a joined
            // player.
            if (Server.PlayerConnections.TryGetValue(longConnection, out Player sender))
            {
                switch (msgType)
                {
                    case ReceiveMessageType.GetPing:
                        return;
                    // Layout: [1-4] ID, [5-12] position, [13-16] rotation, [17-24] velocity. The
                    // values are applied to the sender's own character, and MovesCount and AllPing
                    // collect the milliseconds between moves. The reply Move lists the other
                    // players, then the mobs, within 30 units, each as ID, x, y, rotation, vx and
                    // vy (24 bytes).
                    case ReceiveMessageType.MovePlayer:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            player.Character.Transform.position = new Vector2(BitConverter.ToSingle(Server.buffer, 5),
                                BitConverter.ToSingle(Server.buffer, 9));
                            player.Character.Rigidbody.velocity = new Vector2(BitConverter.ToSingle(Server.buffer, 17),
                                BitConverter.ToSingle(Server.buffer, 21));
                            player.Character.Transform.eulerAngles = new Vector3(0, 0, BitConverter.ToSingle(Server.buffer, 13));
                            player.HasConnection = true;
                            // AllPing grows by the milliseconds since the previous move. Dividing
                            // it by MovesCount gives the average gap between moves.
                            player.MovesCount++;
                            player.AllPing +=
                                (int)(DateTime.Now - player.lastMoveTime).TotalMilliseconds;
                            player.lastMoveTime = DateTime.Now;
                            float pos_x = player.Character.Transform.position.x;
                            float pos_y = player.Character.Transform.position.y;
                            float dist_x;
                            float dist_y;
                            int index = 0;
                            Server.sendBuffer[index++] = (byte)SendMessageType.Move;
                            int playersLength = 0;
                            // Skips offsets 1 to 4, which get the player count once the loop has
                            // counted it.
                            index = 5;
                            foreach (Player pl in Server.Players.Values)
                            {
                                if(pl.Equals(player)) continue;
                                dist_x = pl.Character.Transform.position.x - pos_x;
                                dist_y = pl.Character.Transform.position.y - pos_y;
                                // Distances are compared squared against 900. An offset of (18,
                                // 24) gives 324 + 576 = 900, which is not below 900, so that
                                // player is left out.
                                if (dist_x * dist_x + dist_y * dist_y < 30 * 30)
                                {
                                    playersLength++;
                                    index = Server.CopyBuffer(BitConverter.GetBytes(pl.ID), Server.sendBuffer, index);
                                    index = Server.CopyBuffer(
                                        BitConverter.GetBytes(pl.Character.Transform.position.x),
                                        Server.sendBuffer, index);
                                    index = Server.CopyBuffer(
                                        BitConverter.GetBytes(pl.Character.Transform.position.y),
                                        Server.sendBuffer, index);
                                    index = Server.CopyBuffer(BitConverter.GetBytes(pl.Character.Transform.eulerAngles.z), Server.sendBuffer, index);
                                    index = Server.CopyBuffer(BitConverter.GetBytes(pl.Character.Rigidbody.velocity.x),
                                        Server.sendBuffer, index);
                                    index = Server.CopyBuffer(
                                        BitConverter.GetBytes(pl.Character.Rigidbody.velocity.y),
                                        Server.sendBuffer, index);
                                }
                               
                            }
                            // Patches the player count into offsets 1 to 4. mobsPos then marks the
                            // 4 bytes reserved for the mob count.
                            CopyBuffer(BitConverter.GetBytes(playersLength), sendBuffer, 1);
                            int mobsPos = index;
                            int mobsLength = 0;
                            index += 4;
                            foreach (Mob mob in World.Mobs.Values)
                            {
                                dist_x = mob.Transform.position.x - pos_x;
                                dist_y = mob.Transform.position.y - pos_y;
                                // Mobs with ResourceID 7 are included at any distance.
                                if (mob.ResourceID.Equals(7) || dist_x * dist_x + dist_y * dist_y < 30 * 30)
                                {
                                    mobsLength++;
                                    index = CopyBuffer(BitConverter.GetBytes(mob.ID), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), Server.sendBuffer, index);
                                }
                            }
                            CopyBuffer(BitConverter.GetBytes(mobsLength), Server.sendBuffer, mobsPos);
                            // The reply goes out only when something is in range, and only to the
                            // sender.
                            if (playersLength + mobsLength > 0)
                                player.Send(UnReliableFragmentedChannel, Server.sendBuffer, index);
                        }

                        break;
                    }

                    // Builds the same Move reply from the sender's current server-side position.
                    // No movement or ping statistics are applied, and there is no ResourceID 7
                    // exception for mobs.
                    case ReceiveMessageType.NoMovePlayer:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            float pos_x = player.Character.Transform.position.x;
                            float pos_y = player.Character.Transform.position.y;
                            float dist_x;
                            float dist_y;
                            int index = 0;
                            Server.sendBuffer[index++] = (byte)SendMessageType.Move;
                            int playersLength = 0;
                            index = 5;
                            foreach (Player pl in Server.Players.Values)
                            {
                                if(pl.Equals(player)) continue;
                                dist_x = pl.Character.Transform.position.x - pos_x;
                                dist_y = pl.Character.Transform.position.y - pos_y;
                                if (dist_x * dist_x + dist_y * dist_y < 30 * 30)
                                {
                                    playersLength++;
                                    index = Server.CopyBuffer(BitConverter.GetBytes(pl.ID), Server.sendBuffer, index);
                                    index = Server.CopyBuffer(
                                        BitConverter.GetBytes(pl.Character.Transform.position.x),
                                        Server.sendBuffer, index);
                                    index = Server.CopyBuffer(
                                        BitConverter.GetBytes(pl.Character.Transform.position.y),
                                        Server.sendBuffer, index);
                                    index = Server.CopyBuffer(BitConverter.GetBytes(pl.Character.Transform.eulerAngles.z), Server.sendBuffer, index);
                                    index = Server.CopyBuffer(BitConverter.GetBytes(pl.Character.Rigidbody.velocity.x),
                                        Server.sendBuffer, index);
                                    index = Server.CopyBuffer(
                                        BitConverter.GetBytes(pl.Character.Rigidbody.velocity.y),
                                        Server.sendBuffer, index);
                                }
                               
                            }
                            CopyBuffer(BitConverter.GetBytes(playersLength), sendBuffer, 1);
                            int mobsPos = index;
                            int mobsLength = 0;
                            index += 4;
                            foreach (Mob mob in World.Mobs.Values)
                            {
                                dist_x = mob.Transform.position.x - pos_x;
                                dist_y = mob.Transform.position.y - pos_y;
                                if (dist_x * dist_x + dist_y * dist_y < 30 * 30)
                                {
                                    mobsLength++;
                                    index = CopyBuffer(BitConverter.GetBytes(mob.ID), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), Server.sendBuffer, index);
                                    index = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), Server.sendBuffer, index);
                                }
                            }
                            CopyBuffer(BitConverter.GetBytes(mobsLength), Server.sendBuffer, mobsPos);
                            if (playersLength + mobsLength > 0)
                                player.Send(UnReliableFragmentedChannel, Server.sendBuffer, index);
                        }

                        break;
                    }
                    // Resends the first 6 received bytes to every player, sender included, with
                    // only the type byte changed. No field is checked.
                    case ReceiveMessageType.PlayerAnimation:
                        Server.buffer[0] = (byte)SendMessageType.PlayerAnimation;
                        foreach (Player target in Server.Players.Values)
                        {
                            target.Send(Server.ReliableChannel, Server.buffer, 6);
                        }

                        break;
                    // Relays the first 9 bytes to every player with the type byte rewritten. No
                    // field is checked.
                    case ReceiveMessageType.MobAnimation:
                        Server.buffer[0] = (byte)SendMessageType.MobAnimation;
                        foreach (Player target in Server.Players.Values)
                        {
                            target.Send(Server.ReliableChannel, Server.buffer, 9);
                        }

                        break;
                    // Layout: [1-4] player ID, [5-8] tool ID. It is stored on the sender's
                    // character and the 9 bytes are relayed. Byte 0 is rewritten before the ID
                    // check, which does not affect the fields read.
                    case ReceiveMessageType.PlayerTool:
                    {
                        Server.buffer[0] = (byte)SendMessageType.PlayerTool;
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            int tool = BitConverter.ToInt32(Server.buffer, 5);
                            player.Character.ToolID = tool;
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 9);
                            }
                        }

                        break;
                    }
                    // Layout: [1-4] resource ID, [5-12] position, [13-16] rotation, [17-20] owner
                    // ID. The bullet is generated only when the owner is the sender.
                    case ReceiveMessageType.CreateBullet:
                    {
                        int index2 = 1;
                        int resourceID = BitConverter.ToInt32(Server.buffer, index2);
                        index2 += 4;
                        float pos_x = BitConverter.ToSingle(Server.buffer, index2);
                        index2 += 4;
                        float pos_y = BitConverter.ToSingle(Server.buffer, index2);
                        index2 += 4;
                        float rotation = BitConverter.ToSingle(Server.buffer, index2);
                        index2 += 4;
                        int ownerID = BitConverter.ToInt32(Server.buffer, index2);
                        index2 += 4;
                        if (ownerID == sender.ID)
                            World.GenerateBullet(resourceID, pos_x, pos_y, rotation, ownerID, ObjectType.Player);
                        break;
                    }
                    // Layout: [1-4] ID, [5-8] damage, which is overwritten in place by the new
                    // health. Offsets 9 to 20 are relayed as received, so the result matches the
                    // 21-byte layout of SendEnvironmentDamage.
                    case ReceiveMessageType.EnvironmentDamage:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (World.Environment.TryGetValue(id, out var environmentScript))
                        {
                            int dam = BitConverter.ToInt32(Server.buffer, 5);
                            environmentScript.Health = environmentScript.Health - dam;
                            Server.CopyBuffer(BitConverter.GetBytes(environmentScript.Health), Server.buffer, 5);
                            int len = 21;
                            if (environmentScript.Health <= 0)
                            {
                                Debug.Log($"Environment Destroy {{ID:{id}}}");
                                // On destruction the loot count goes at offset 21 and the items
                                // from 25. With 3 items, len = 21 + 15 + 4 = 40.
                                len = 21 + environmentScript.Loot.Length * 5 + 4;
                                Server.CopyBuffer(BitConverter.GetBytes(environmentScript.Loot.Length), Server.buffer,
                                    21);
                                int index = 25;
                                for (int i = 0; i < environmentScript.Loot.Length; i++)
                                {
                                    Server.buffer[index++] = (byte)environmentScript.Loot[i].Type;
                                    index = CopyBuffer(BitConverter.GetBytes(environmentScript.Loot[i].Count),
                                        Server.buffer, index);
                                }

                                World.Environment.Remove(id);
                                Server.SpawnEnvironment(NetworkResources.Environment[environmentScript.ResourceID]);
                                UnityEngine.Object.Destroy(environmentScript.gameObject);
                            }

                            Server.buffer[0] = (byte)SendMessageType.EnvironmentDamage;
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, len);
                            }
                        }

                        break;
                    }
                    // Uses the same damage clamp as SendMobDamage. The player at offset 21 gets
                    // credit only if it is the sender; otherwise a null player is passed to OnDead
                    // or OnHit. The base relay is 25 bytes, and 29 + 5 per item with loot.
                    case ReceiveMessageType.MobDamage:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (World.Mobs.TryGetValue(id, out var mobScript))
                        {
                            int damage = BitConverter.ToInt32(Server.buffer, 5);
                            if (mobScript.Health - damage < 0) damage = mobScript.Health;
                            if (mobScript.Health - damage > mobScript.MaxHealth)
                                damage = -(mobScript.MaxHealth - mobScript.Health);
                            mobScript.Health = mobScript.Health - damage;
                            Server.CopyBuffer(BitConverter.GetBytes(mobScript.Health), Server.buffer, 5);
                            int playerID = BitConverter.ToInt32(Server.buffer, 21);
                            Player player = playerID == sender.ID ? sender : null;
                            IHealth playerHealth = player?.Character;
                            int len = 25;
                            int index;
                            if (mobScript.Health <= 0)
                            {
                                Debug.Log($"Mob Destroy {{ID:{id}}}");
                                len = 25 + mobScript.Loot.Length * 5 + 4;
                                Server.CopyBuffer(BitConverter.GetBytes(mobScript.Loot.Length), Server.buffer, 25);
                                index = 29;
                                for (int i = 0; i < mobScript.Loot.Length; i++)
                                {
                                    Server.buffer[index++] = (byte)mobScript.Loot[i].Type;
                                    index = CopyBuffer(BitConverter.GetBytes(mobScript.Loot[i].Count), Server.buffer, index);
                                }

                                World.Mobs.Remove(id);
                                UnityEngine.Object.Destroy(mobScript.gameObject);
                                // On death the broadcast goes out before OnDead, so any message
                                // OnDead builds comes after it.
                                Server.buffer[0] = (byte)SendMessageType.MobDamage;
                                foreach (Player target in Server.Players.Values)
                                {
                                    target.Send(Server.ReliableChannel, Server.buffer, len);
                                }
                                mobScript.OnDead(playerHealth);
                            }
                            else
                            {
                                Server.buffer[0] = (byte)SendMessageType.MobDamage;
                                foreach (Player target in Server.Players.Values)
                                {
                                    target.Send(Server.ReliableChannel, Server.buffer, len);
                                }

                                // Position and knockback are read after the relay. Send does not
                                // change the buffer, so they are still the received values.
                                Vector2 pos;
                                pos.x = BitConverter.ToSingle(Server.buffer, 9);
                                pos.y = BitConverter.ToSingle(Server.buffer, 13);

                                float knockBackForce = BitConverter.ToSingle(Server.buffer, 17);
                                mobScript.AddKnockback(pos, knockBackForce);
                                mobScript.OnHit(playerHealth);
                            }
                        }

                        break;
                    }
                    // Layout: [1-4] target ID, [5-8] damage, which is overwritten by the new
                    // health, [21-24] killer ID. A target already at 0 health or below is ignored.
                    // On death the target is deactivated and its rating reset, and the killer
                    // gains 1 rating only when the killer is the sender.
                    case ReceiveMessageType.PlayerDamage:
                    {
                        Server.buffer[0] = (byte)SendMessageType.PlayerDamage;
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (Players.TryGetValue(id, out Player player) && player.Character.Health > 0)
                        {
                            int damage = BitConverter.ToInt32(Server.buffer, 5);
                            player.Character.Health -= damage;
                            if (player.Character.Health <= 0)
                            {
                                player.Character.gameObject.SetActive(false);
                                player.Rating = 0;
                                int killerID = BitConverter.ToInt32(Server.buffer, 21);
                                if (killerID == sender.ID && Players.TryGetValue(killerID, out Player killer))
                                {
                                    killer.Rating++;
                                }
                            }
                            
                            Server.CopyBuffer(BitConverter.GetBytes(player.Character.Health), Server.buffer, 5);
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 25);
                            }
                        }

                        break;
                    }
                    case ReceiveMessageType.ChatMessage:
                    {
                        Server.buffer[0] = (byte)SendMessageType.ChatMessage;
                        // The text length is read from offsets 5 to 8, and 9 plus that length is
                        // relayed. A 12-byte text gives 21 bytes.
                        int len = BitConverter.ToInt32(Server.buffer, 5) + 9;
                        foreach (Player target in Server.Players.Values)
                        {
                            target.Send(Server.ReliableChannel, Server.buffer, len);
                        }

                        break;
                    }
                    // Layout: [1-4] owner ID, [5-8] building ID, [9-12] damage, which is
                    // overwritten by the new health. The relay is 25 bytes. When destroyed, the
                    // loot count goes at 25 and len is 29 + 5 per item, matching
                    // SendBuildingDamage.
                    case ReceiveMessageType.BuildingDamage:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (Players.TryGetValue(id, out Player player))
                        {
                            int buildId = BitConverter.ToInt32(Server.buffer, 5);
                            int damage = BitConverter.ToInt32(Server.buffer, 9);
                            if (player.Buildings.TryGetValue(buildId, out var buildingScript))
                            {
                                buildingScript.Health = buildingScript.Health - damage;
                                Server.CopyBuffer(BitConverter.GetBytes(buildingScript.Health), Server.buffer, 9);
                                int len = 25;
                                if (buildingScript.Health <= 0)
                                {
                                    len = 29 + 5 * buildingScript.Loot.Length;
                                    int index = 25;
                                    index = Server.CopyBuffer(BitConverter.GetBytes(buildingScript.Loot.Length),
                                        Server.buffer, index);
                                    for (int i = 0; i < buildingScript.Loot.Length; i++)
                                    {
                                        Server.buffer[index++] = (byte)buildingScript.Loot[i].Type;
                                        index = Server.CopyBuffer(
                                            BitConverter.GetBytes(buildingScript.Loot[i].Count), Server.buffer,
                                            index);
                                    }

                                    player.Buildings.Remove(buildId);
                                    player.BuildingsCounts[buildingScript.BuildingID]--;
                                    UnityEngine.Object.Destroy(buildingScript.gameObject);
                                }

                                Server.buffer[0] = (byte)SendMessageType.BuildingDamage;
                                foreach (Player target in Server.Players.Values)
                                {
                                    target.Send(Server.ReliableChannel, Server.buffer, len);
                                }
                            }
                        }

                        break;
                    }
                    // Layout: [1-4] ID, [5-8] amount. The amount is added to the sender's health,
                    // and the 9 bytes are relayed with the new health at offset 5.
                    case ReceiveMessageType.PlayerHeal:
                    {
                        Server.buffer[0] = (byte)SendMessageType.PlayerHeal;
                        int id = BitConverter.ToInt32(Server.buffer, 1);

                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            int health = BitConverter.ToInt32(Server.buffer, 5);
                            player.Character.Health += health;

                            Server.CopyBuffer(BitConverter.GetBytes(player.Character.Health), Server.buffer, 5);
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 9);
                            }
                        }

                        break;
                    }
                    // Layout: [1-4] ID, [5-8] index into NetworkResources.Buildings, [9-16]
                    // position, [17-20] rotation. At the per-type limit the request is dropped
                    // with no reply. Otherwise the new building ID is written at 21 and the 25
                    // bytes are relayed.
                    case ReceiveMessageType.CreateBuilding:
                    {
                        Server.buffer[0] = (byte)SendMessageType.CreateBuilding;
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            int resID = BitConverter.ToInt32(Server.buffer, 5);
                            if (resID < NetworkResources.Buildings.Length)
                            {
                                if (player.BuildingsCounts[NetworkResources.Buildings[resID].BuildingID] >=
                                    player.BuildingsMaxCounts[NetworkResources.Buildings[resID].BuildingID])
                                {
                                    break;
                                }

                                Vector2 pos;
                                pos.x = BitConverter.ToSingle(Server.buffer, 9);
                                pos.y = BitConverter.ToSingle(Server.buffer, 13);
                                float rot = BitConverter.ToSingle(Server.buffer, 17);
                                Building script =
                                    UnityEngine.Object.Instantiate(NetworkResources.Buildings[resID]);
                                // The count is raised before Init, so it already includes this
                                // building.
                                player.BuildingsCounts[script.BuildingID]++;
                                script.Init(pos, rot, player);
                                Server.CopyBuffer(BitConverter.GetBytes(script.ID), Server.buffer, 21);

                                player.Buildings.Add(script.ID, script);
                                foreach (Player target in Server.Players.Values)
                                {
                                    target.Send(Server.ReliableChannel, Server.buffer, 25);
                                }
                            }
                        }

                        break;
                    }
                    // Reactivates the character and restarts it with the health for its skin. It
                    // then relays 13 bytes: ID plus the spawn x at 5 and y at 9, as set by Init.
                    case ReceiveMessageType.PlayerRespawn:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            player.Character.gameObject.SetActive(true);
                            player.Character.Init(id, NetworkResources.SkinHealths[player.SkinID]);
                            Server.buffer[0] = (byte)SendMessageType.PlayerRespawn;
                            Server.CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x),
                                Server.buffer, 5);
                            Server.CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y),
                                Server.buffer, 9);
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 13);
                            }
                        }

                        break;
                    }

                    // Layout: [1-4] player to add, [5-8] clan ID. Only the clan owner can accept.
                    // A player already in Members is skipped with no reply. Otherwise the 9 bytes
                    // are relayed as JoinedClan.
                    case ReceiveMessageType.AcceptClan:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (Players.TryGetValue(id, out Player player))
                        {
                            int clanID = BitConverter.ToInt32(Server.buffer, 5);
                            if (Clans.TryGetValue(clanID, out var clan) && clan.Owner == sender)
                            {
                                if (!clan.Members.Contains(player))
                                {
                                    clan.Members.Add(player);
                                    player.Clan = clan;
                                    Debug.Log($"Accept Clan {{Player:{player.Nickname}}} {{Clan {clan.Name}}}");
                                    Server.buffer[0] = (byte)SendMessageType.JoinedClan;
                                    foreach (Player target in Server.Players.Values)
                                    {
                                        target.Send(Server.ReliableChannel, Server.buffer, 9);
                                    }
                                }
                            }

                        }
                        break;
                    }
                    // Layout: [1-4] sender ID, [5-8] clan ID. The 5-byte request goes only to the
                    // clan owner, and clan membership is not changed here.
                    case ReceiveMessageType.JoinClan:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            int clanID = BitConverter.ToInt32(Server.buffer, 5);
                            if (Clans.TryGetValue(clanID, out var clan))
                            {
                                Debug.Log($"Join Clan {{Player:{player.Nickname}}} {{Clan {Clans[clanID].Name}}}");
                                Server.buffer[0] = (byte)SendMessageType.JoinClan;
                                clan.Owner.Send(Server.ReliableChannel, Server.buffer, 5);
                            }
                        }
                        break;
                    }
                    // Removes the sender from its clan's members and clears its Clan. The 5-byte
                    // LeaveClan is then broadcast.
                    case ReceiveMessageType.LeaveClan:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player) && player.Clan != null)
                        {
                            player.Clan.Members.Remove(player);
                            player.Clan = null;
                            Server.buffer[0] = (byte)SendMessageType.LeaveClan;
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 5);
                            }
                        }
                        break;
                    }
                    // Layout: [1-4] owner ID, [5-8] name length n, [9..9+n) UTF-8 name. The new
                    // clan ID is appended at 9+n and 13+n bytes are relayed: a 5-byte name puts
                    // the ID at 14 to 17, for 18 bytes in all.
                    case ReceiveMessageType.CreateClan:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        int nameLen = BitConverter.ToInt32(Server.buffer, 5);
                        string name = Encoding.UTF8.GetString(Server.buffer, 9, nameLen);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            Clan clan = new Clan(name, player);
                            Clans.Add(clan.ID, clan);
                            Debug.Log($"Creating Clan {{Name:{name}}} {{Owner {player.Nickname}}}");
                            Server.buffer[0] = (byte)SendMessageType.ClanCreated;
                            Server.CopyBuffer(BitConverter.GetBytes(clan.ID), Server.buffer, 9 + nameLen);
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 4 + nameLen + 9);
                            }
                        }
                        break;
                    }
                    // Only the owner can destroy a clan. Everyone gets the 5-byte notice before
                    // the owner's and members' Clan references are cleared and the clan is
                    // removed.
                    case ReceiveMessageType.DestroyClan:
                    {
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (Clans.TryGetValue(id, out Clan clan) && clan.Owner == sender)
                        {
                            Debug.Log($"Destroy Clan: {clan.Name}");
                            Server.buffer[0] = (byte)SendMessageType.DestroyClan;
                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 5);
                            }

                            clan.Owner.Clan = null;
                            for (int i = 0; i < clan.Members.Count; i++)
                            {
                                clan.Members[i].Clan = null;
                            }
                            
                            Clans.Remove(id);
                        }

                        break;
                    }
                    // Ability data starts at offset 5 and is DataSize bytes long. It replaces the
                    // sender's abilities and is relayed as 5 + DataSize bytes.
                    case ReceiveMessageType.ChangeAbilitys:
                    {
                        Server.buffer[0] = (byte)SendMessageType.ChangeAbilitys;
                        int id = BitConverter.ToInt32(Server.buffer, 1);
                        if (id == sender.ID && Players.TryGetValue(id, out Player player))
                        {
                            player.Character.Abilities = CharacterAbilities.Deserialize(Server.buffer, 5);

                            foreach (Player target in Server.Players.Values)
                            {
                                target.Send(Server.ReliableChannel, Server.buffer, 5 + CharacterAbilities.DataSize);
                            }
                        }
                        break;
                    }   
                }
            }
        }

        /// <summary>
        /// CreateBullet is 22 bytes: type 1, resource ID 4, x 4, y 4, rotation 4, owner ID 4, owner
        /// type 1.
        /// </summary>
        public static void SendCreateBullet(int resourceID, float pos_x, float pos_y, float rotation, int ownerID, ObjectType ownerType)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.CreateBullet;
            index = CopyBuffer(BitConverter.GetBytes(resourceID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(pos_x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(pos_y), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(rotation), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(ownerID), sendBuffer, index);
            sendBuffer[index++] = (byte)ownerType;
            foreach (Player target in Server.Players.Values)
            {
                target.Send(ReliableChannel, sendBuffer, index);
            }
        }

        /// <summary>
        /// WrongConnection is ignored, because Players can hold players whose connection is gone,
        /// still inside their grace period. Any other error is logged and the call returns
        /// normally.
        /// </summary>
        public static void Send(byte[] buffer, int count, int host, int connection, int channel)
        {
            NetworkTransport.Send(host, connection, channel, buffer, count, out byte error);
            switch ((NetworkError)error)
            {
                case NetworkError.Ok:
                case NetworkError.WrongConnection:
                    break;
                default:
                    Debug.LogError(error);
                    break;
            }
        }

        /// <summary>
        /// MobAnimation is 9 bytes: type, mob ID, animation ID.
        /// </summary>
        public static void SendMobAnimation(int id, int animation)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.MobAnimation;
            index = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(animation), sendBuffer, index);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }

        /// <summary>
        /// Damages a player from a non-player source and uses the 25-byte PlayerDamage layout with
        /// killer ID -1 at 21. Nothing is sent when the player is unknown or already at 0 health or
        /// below.
        /// </summary>
        public static void SendPlayerDamage(int id, int damage, Vector2 pos, float knockBackForce)
        {
            int index = 0;
            Server.sendBuffer[index++] = (byte)SendMessageType.PlayerDamage;
            index = Server.CopyBuffer(BitConverter.GetBytes(id), Server.sendBuffer, index);
            if (Players.TryGetValue(id, out Player player))
            {
                if (player.Character.Health <= 0) return;
                // Reserves offsets 5 to 8 for the health, written after the damage is applied.
                index += 4;
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.x), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pos.y), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(knockBackForce), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(-1), Server.sendBuffer, index);
                player.Character.Health -= damage;
                if (player.Character.Health <= 0)
                {
                    player.Character.gameObject.SetActive(false);
                    player.Rating = 0;
                    int killerID = -1;
                    if (killerID >= 0 && Players.TryGetValue(killerID, out Player killer))
                    {
                        killer.Rating++;
                    }
                }

                Server.CopyBuffer(BitConverter.GetBytes(player.Character.Health), Server.sendBuffer, 5);
                foreach (Player target in Server.Players.Values)
                {
                    target.Send(Server.ReliableChannel, Server.sendBuffer, index);
                }
            }
        }
        /// <summary>
        /// MobRPC layout: [1-4] mob ID, [5-8] function ID, [9-12] payload length, then the payload
        /// bytes when buf is given. With buf null only the 13-byte header is sent.
        /// </summary>
        public static void SendMobRPC(int id, int funcID, byte[] buf = null, int bufLength = 0)
        {
            int index = 0;
            Server.sendBuffer[index++] = (byte)SendMessageType.MobRPC;
            index = Server.CopyBuffer(BitConverter.GetBytes(id), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(funcID), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(bufLength), Server.sendBuffer, index);
            if (buf != null)
                index = Server.CopyBuffer(buf, Server.sendBuffer, index, 0, bufLength);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }

        /// <summary>
        /// SpawnMob is 29 bytes: type 1, then ID, resource ID, scale, x, y, rotation and health at
        /// 4 bytes each. This is the same entry layout as the mob section of the snapshots.
        /// </summary>
        public static void SendSpawnMob(Mob mob)
        {
            int index = 0;
            Server.sendBuffer[index++] = (byte)SendMessageType.SpawnMob;
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.ID), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.ResourceID), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(mob.Health), Server.sendBuffer, index);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }
        /// <summary>
        /// Waits the prefab's RespawnTime before instantiating it. Registration in World.Mobs and
        /// the broadcast happen in the Init callback, once the mob has its ID.
        /// </summary>
        public static void SpawnMob(Mob mobPref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                UnityEngine.Object.Instantiate(mobPref).Init(mob => { World.Mobs.Add(mob.ID, mob); SendSpawnMob(mob); });
            }, mobPref.RespawnTime);
        }
        /// <summary>
        /// Uses the same 29-byte layout as SendSpawnMob, with the SpawnEnvironment type.
        /// </summary>
        public static void SendSpawnEnvironment(Environment environment)
        {
            int index = 0;
            Server.sendBuffer[index++] = (byte)SendMessageType.SpawnEnvironment;
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.ID), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.ResourceID), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), Server.sendBuffer, index);
            index = Server.CopyBuffer(BitConverter.GetBytes(environment.Health), Server.sendBuffer, index);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }
        
        /// <summary>
        /// Like SpawnMob: delayed by RespawnTime, then registered and broadcast from the Init
        /// callback.
        /// </summary>
        public static void SpawnStatue(Statue statuePref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                UnityEngine.Object.Instantiate(statuePref).Init(statue => { World.Statues.Add(statue.ID, statue); SendSpawnStatue(statue); });
            }, statuePref.RespawnTime);
        }
        
        /// <summary>
        /// SpawnStatue is 17 bytes: type, ID, resource ID, x, y. This matches the statue entry in
        /// the snapshots.
        /// </summary>
        public static void SendSpawnStatue(Statue statue)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.SpawnStatue;
            index = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, index);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }
        
        /// <summary>
        /// StatueChangeTarget is 9 bytes: type, statue ID, player ID.
        /// </summary>
        public static void SendStatueChangeTarget(int statueId, int playerId)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.StatueChangeTarget;
            index = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, index);
            index = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, index);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }
        
        /// <summary>
        /// DestroyStatue is 5 bytes: type and statue ID.
        /// </summary>
        public static void SendDestroyStatue(int statueId)
        {
            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.DestroyStatue;
            index = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, index);
            foreach (Player target in Server.Players.Values)
            {
                target.Send(Server.ReliableChannel, Server.sendBuffer, index);
            }
        }
        
        /// <summary>
        /// Unlike SpawnMob and SpawnStatue, the instance is created at once, with no respawn delay.
        /// </summary>
        public static void SpawnEnvironment(Environment environment)
        {
            UnityEngine.Object.Instantiate(environment).Init(env =>
            { World.Environment.Add(env.ID, env); SendSpawnEnvironment(env); });
        }
        
        /// <summary>
        /// Builds the same snapshot as Join, with two differences. There is no leading player ID or
        /// own position, so the fixed part is 21 = 33 - 4 - 8. The player list includes the
        /// reconnecting player itself, since it stayed in Players. The snapshot goes only to that
        /// player.
        /// </summary>
        public static void SendReconnect(Player player)
        {
            int nicknamesLength = 0;
            int buildingsLength = 0;
            foreach (Player pl in Server.Players.Values)
            {
                nicknamesLength += Encoding.UTF8.GetBytes(pl.Nickname).Length;
                buildingsLength += 4 + 24 * pl.Buildings.Count;
            }

            int clanLength = 4;
            foreach (var clan in Clans.Values)
            {
                clanLength += Encoding.UTF8.GetBytes(clan.Name).Length + 4 * clan.Members.Count + 16;
            }
            // This must stay in step with the fields written below, because Send uses this length
            // and not the final index.
            int messageLength = 21 + Players.Count * (40 + CharacterAbilities.DataSize) + nicknamesLength + World.BufferSize + buildingsLength + clanLength;
            int index = 0;
            Server.sendBuffer[index++] = (byte)SendMessageType.Reconnect;
            index = Server.CopyBuffer(BitConverter.GetBytes(Server.Players.Count), Server.sendBuffer, index);
            foreach (Player pl in Server.Players.Values)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(pl.Nickname);
                index = Server.CopyBuffer(BitConverter.GetBytes(pl.ID), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pl.AccountID), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(bytes.Length), Server.sendBuffer, index);
                index = Server.CopyBuffer(bytes, Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pl.Character.Health), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pl.SkinID), Server.sendBuffer, index);
                index = Server.CopyBuffer(BitConverter.GetBytes(pl.Rating), Server.sendBuffer, index);

                index = CopyBuffer(BitConverter.GetBytes(pl.Character.Transform.position.x), Server.sendBuffer,
                    index);
                index = CopyBuffer(BitConverter.GetBytes(pl.Character.Transform.position.y), Server.sendBuffer,
                    index);
                index = CopyBuffer(BitConverter.GetBytes(pl.Character.ToolID), Server.sendBuffer, index);
                index = CopyBuffer(pl.Character.Abilities.Serialize(), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(pl.Buildings.Count), Server.sendBuffer, index);
                foreach (var v in pl.Buildings.Values)
                {
                    index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(v.Health), Server.sendBuffer, index);
                    index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.x), Server.sendBuffer,
                        index);
                    index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.y), Server.sendBuffer,
                        index);
                    index = CopyBuffer(BitConverter.GetBytes(v.Transform.eulerAngles.z), Server.sendBuffer,
                        index);
                }
            }

            index = CopyBuffer(BitConverter.GetBytes(World.Environment.Count), Server.sendBuffer, index);
            foreach (var v in World.Environment.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.localScale.x), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.x), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.y), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.eulerAngles.z), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Health), Server.sendBuffer, index);
            }

            index = CopyBuffer(BitConverter.GetBytes(World.Mobs.Count), Server.sendBuffer, index);
            foreach (var v in World.Mobs.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.localScale.x), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.x), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.position.y), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Transform.eulerAngles.z), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.Health), Server.sendBuffer, index);
            }

            index = CopyBuffer(BitConverter.GetBytes(World.Statues.Count), Server.sendBuffer, index);
            foreach (var v in World.Statues.Values)
            {
                index = CopyBuffer(BitConverter.GetBytes(v.ID), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.ResourceID), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.transform.position.x), Server.sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(v.transform.position.y), Server.sendBuffer, index);
            }

            TimeSpan timeSpan = DateTime.Now - Server.StartTime;
            index = CopyBuffer(BitConverter.GetBytes((int)timeSpan.TotalSeconds % 720), Server.sendBuffer, index);
            
            index = CopyBuffer(BitConverter.GetBytes(Clans.Count), Server.sendBuffer, index);
            foreach (var clan in Clans.Values)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(clan.Name);
                index = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(bytes.Length), sendBuffer, index);
                index = CopyBuffer(bytes, sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, index);
                index = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, index);
                for (int i = 0; i < clan.Members.Count; i++)
                {
                    index = CopyBuffer(BitConverter.GetBytes(clan.Members[i].ID), sendBuffer, index);
                }
            }
            player.Send(Server.ReliableFragmentedChannel, Server.sendBuffer, messageLength);
        }
        
        /// <summary>
        /// Combines two values into one key, with int1 in the upper 32 bits. Host 1 with connection
        /// 3 gives 4294967299. Keys stay distinct only while int2 is non-negative, since a negative
        /// int2 sign-extends over the upper half.
        /// </summary>
        public static long IntIntToLong(long int1, long int2)
        {
            return (int1 << 32) | int2;
        }
    }
}
