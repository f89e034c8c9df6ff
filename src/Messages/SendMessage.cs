/*
 * Byte codes naming each message kind, covering joins, player and mob events, buildings, clans,
 * chat and statues.
 */
namespace Room
{
    public enum SendMessageType : byte
    {
        Joined,
        JoinFaild,
        NewPlayer,
        PlayerLeft,
        Move,
        EnvironmentDamage,
        PlayerTool,
        PlayerAnimation,
        PlayerDamage,
        PlayerHeal,
        PlayerRespawn,
        MobDamage,
        MobAnimation,
        CreateBuilding,
        BuildingDamage,
        ClanCreated,
        JoinClan,
        JoinedClan,
        LeaveClan,
        DestroyClan,
        ChatMessage,
        GetRoomSettings,
        CreateBullet,
        GetPing,
        /// <summary>
        /// Earlier members count up from 0 to GetPing at 23, so no member takes 24; the rest follow
        /// from 25 up to Reconnect at 32.
        /// </summary>
        ChangeAbilitys = 25,
        MobRPC,
        SpawnMob,
        SpawnEnvironment,
        SpawnStatue,
        StatueChangeTarget,
        DestroyStatue,
        Reconnect
    }
}
