/*
 * Static ID-keyed registry of the world's environment objects, mobs and statues, with helpers over
 * them. Init populates the world at startup through Server spawn calls. HasAnyCollision tests a
 * circle against registered environments, mobs, player characters and buildings for spawn
 * placement. GenerateBullet announces a bullet to clients before creating it locally.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Room.World_
{
    public class World
    {
        public static Dictionary<int, Environment_.Environment> Environment = new Dictionary<int, Environment_.Environment>();
        public static Dictionary<int, Mobs_.Mob> Mobs = new Dictionary<int, Mobs_.Mob>();
        public static Dictionary<int, Statue> Statues = new Dictionary<int, Statue>();

        /// <summary>
        /// Bytes needed to serialise the world: 28 per environment or mob, 16 per statue, so 10
        /// environments, 5 mobs and 1 statue need 15 * 28 + 16 = 436.
        /// </summary>
        public static int BufferSize { get { return (Environment.Count + Mobs.Count) * 28 + Statues.Count * 16; } }

        /// <summary>
        /// Spawns 40 each of the environments at indices 3 to 7, 200 each at indices 1 and 2, then
        /// 60 + 5 * 50 + 1 = 311 mobs and one statue, all chosen by NetworkResources index.
        /// </summary>
        public static void Init()
        {
            // Spawning environments
            Environment_.Environment tree = NetworkResources.Environment[3];
            for (int i = 0; i < 40; i++)
                Server.SpawnEnvironment(tree);

            Environment_.Environment tree2 = NetworkResources.Environment[4];
            for (int i = 0; i < 40; i++)
                Server.SpawnEnvironment(tree2);

            Environment_.Environment tree3 = NetworkResources.Environment[5];
            for (int i = 0; i < 40; i++)
                Server.SpawnEnvironment(tree3);

            Environment_.Environment tree4 = NetworkResources.Environment[6];
            for (int i = 0; i < 40; i++)
                Server.SpawnEnvironment(tree4);

            Environment_.Environment tree5= NetworkResources.Environment[7];
            for (int i = 0; i < 40; i++)
                Server.SpawnEnvironment(tree5);

            Environment_.Environment stone = NetworkResources.Environment[1];
            for (int i = 0; i < 200; i++)
                Server.SpawnEnvironment(stone);

            Environment_.Environment ironOre = NetworkResources.Environment[2];
            for (int i = 0; i < 200; i++)
                Server.SpawnEnvironment(ironOre);

            // Spawning mobs

            Mobs_.Mob friendly = NetworkResources.Mobs[0];
            for (int i = 0; i < 60; i++)
                Server.SpawnMob(friendly);

            Mobs_.Mob cow = NetworkResources.Mobs[1];
            for (int i = 0; i < 50; i++)
                Server.SpawnMob(cow);

            Mobs_.Mob WolfBrown = NetworkResources.Mobs[3];
            for (int i = 0; i < 50; i++)
                Server.SpawnMob(WolfBrown);

            Mobs_.Mob WolfGrey = NetworkResources.Mobs[4];
            for (int i = 0; i < 50; i++)
                Server.SpawnMob(WolfGrey);

            Mobs_.Mob Bear = NetworkResources.Mobs[5];
            for (int i = 0; i < 50; i++)
                Server.SpawnMob(Bear);

            Mobs_.Mob ghost = NetworkResources.Mobs[6];
            for (int i = 0; i < 50; i++)
                Server.SpawnMob(ghost);

            Mobs_.Mob golem = NetworkResources.Mobs[7];
            for (int i = 0; i < 1; i++)
                Server.SpawnMob(golem);

            Server.SpawnStatue(NetworkResources.Statues[0]);
        }

        /// <summary>
        /// Treats every object as a circle and returns on the first overlap. Cost grows with every
        /// environment, mob, player and building, and the spawn loops call it once per attempt.
        /// </summary>
        public static bool HasAnyCollision(Vector2 pos, float radius)
        {
            foreach (Environment_.Environment env in World.Environment.Values)
                if (World.HasCollision(pos, radius, env.Transform.position, env.Collider.radius))
                    return true;

            foreach (Mobs_.Mob mob in World.Mobs.Values)
                if (World.HasCollision(pos, radius, mob.Transform.position, mob.Collider.radius))
                    return true;

            foreach (Player player in Server.Players.Values)
            {
                if (World.HasCollision(pos, radius, player.Character.Transform.position, player.Character.Collider.radius))
                    return true;
                foreach (Building_.Building building in player.Buildings.Values)
                    if (World.HasCollision(pos, radius, building.Transform.position, building.Collider.radius))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Strict comparison, so circles that just touch do not collide: radii 1 and 2 with centres
        /// 3 apart give 3 &lt; 3, false.
        /// </summary>
        public static bool HasCollision(Vector2 pos1, float radius1, Vector2 pos2, float radius2)
        {
            return Vector2.Distance(pos1, pos2) < (radius1 + radius2);
        }

        /// <summary>
        /// Clients are told first. The prefab is then instantiated at the given position, rotated
        /// that many degrees about z. Init launches it along its up axis with the owner's
        /// collisions ignored.
        /// </summary>
        public static Bullets_.Bullet GenerateBullet(int resourceID, float pos_x, float pos_y, float rotation, int ownerID, ObjectType ownerType)
        {
            Server.SendCreateBullet(resourceID, pos_x, pos_y, rotation, ownerID, ownerType);
            return GameObject.Instantiate(NetworkResources.Bullets[resourceID], new Vector3(pos_x, pos_y), Quaternion.Euler(0, 0, rotation)).Init(ownerID, ownerType);
        }
    }
}
