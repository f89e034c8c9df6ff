/*
 * Reasons a join request can be refused, stored as one byte.
 */
namespace Room
{
    public enum JoinRoomFaildCause : byte
    {
        NoFreeSeats,
        CantReconnect,
        AccauntUsed
    }
}
