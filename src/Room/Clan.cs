/*
 * Groups players under a name with an optional owner, taking its ID from a counter shared by all
 * clans.
 */
using System.Collections.Generic;

namespace Room
{
    public class Clan
    {
        /// <summary>
        /// Each read returns count and then increments it, consuming a number.
        /// </summary>
        public int GenerateID
        {
            get
            {
                return count++;
            }
        }
        public int ID { get; private set; }
        public static int count;

        public string Name;
        public Player Owner;
        public List<Player> Members;

        public Clan(string name, Player owner)
        {
            ID = GenerateID;
            Name = name;
            if (owner != null)
            {
                Owner = owner;
                Owner.Clan = this;
            }
            Members = new List<Player>();
        }
    }
}
