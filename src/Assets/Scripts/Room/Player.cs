/*
 * Holds one room player's identity, network endpoint, character, buildings, building counts and
 * ping statistics. The constructor takes a sequential ID from the shared static counter, creates
 * the character from a resource and initializes it with that ID and the skin's health. Send writes
 * bytes to this player's host and connection unless the player is flagged disconnected, and
 * ChangeConnection rebinds the endpoint and clears that flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Room
{
    public class Player
    {
        /// <summary>
        /// Each read returns the shared count and then increments it, so IDs run 0, 1, 2 across all
        /// players.
        /// </summary>
        public static int GenerateID { get { return count++; } }
        public static int count = 0;

        public int ID { get; private set; }
        public int Host { get; private set; }
        public int Connection { get; private set; }
        public string Nickname;
        public long AccountID;
        public int SkinID;

        public Room.World_.Character Character;
        public Dictionary<int, Room.World_.Building_.Building> Buildings = new Dictionary<int, World_.Building_.Building>();
        public Clan Clan;

        /// <summary>
        /// Caps paired by index with BuildingsCounts below; both arrays have four slots.
        /// </summary>
        public int[] BuildingsMaxCounts = new int[4] { 30, 15, 7, 6 };
        public int[] BuildingsCounts = new int[4] { 0, 0, 0, 0 };
        public bool HasConnection = true;
        public DateTime lastMoveTime;
        public int MovesCount;
        public int AllPing;
        /// <summary>
        /// Mean ping per move: an AllPing of 300 over a MovesCount of 3 gives 100. With no recorded
        /// moves it reports float.MaxValue.
        /// </summary>
        public float Ping
        {
            get
            {
                if (MovesCount != 0)
                    return AllPing / (float)MovesCount;
                else
                    return float.MaxValue;
            }
            // Any assigned value is ignored; both counters are zeroed, which restarts the average.
            set
            {
                MovesCount = 0;
                AllPing = 0;
            }
        }
        public int Rating;

        public Player(int connection, int host, long accountID, string nickname, int skinid)
        {
            ID = GenerateID;
            Host = host;
            Connection = connection;
            AccountID = accountID;
            Nickname = nickname;
            lastMoveTime = DateTime.Now;
            SkinID = skinid;

            Character = MonoBehaviour.Instantiate(NetworkResources.Character);
            // skinid must be a valid index into SkinHealths, or this line throws.
            Character.Init(ID, NetworkResources.SkinHealths[skinid]);
        }

        public bool disconnected = false;

        public void Send(int channel, byte[] buffer, int length)
        {
            // Sends are dropped without notice while disconnected, and transport errors are only
            // logged, not returned.
            if (disconnected)
                return;
            byte error;
            NetworkTransport.Send(Host, Connection, channel, buffer, length, out error);
            if (error != (byte)NetworkError.Ok)
            {
                Debug.LogError(error + " : " + ID + " : " + Host + " : " + Connection);
            }
        }
        public void ChangeConnection(int host, int connection)
        {
            // Clearing the flag lets Send reach the new host and connection again.
            disconnected = false;
            Host = host;
            Connection = connection;
        }
    }
}
