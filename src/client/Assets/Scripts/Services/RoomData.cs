/*
 * Turns room DTOs into read-only view objects. RoomData copies each field of a MultiplayerRoomDto,
 * renaming playerCount and maxPlayers to players and capacity. It replaces null strings with empty
 * ones and wraps every member DTO in a RoomMemberData.
 */
using System;

public sealed class RoomMemberData
{
    public readonly string username;
    public readonly bool isHost;

    public RoomMemberData(MultiplayerRoomMemberDto dto)
    {
        // A null member DTO gives an empty username and isHost false instead of throwing.
        username = dto?.username ?? string.Empty;
        isHost = dto != null && dto.isHost;
    }
}

public sealed class RoomData
{
    public readonly string id;
    public readonly string name;
    public readonly string host;
    public readonly int players;
    public readonly int capacity;
    public readonly int bet;
    public readonly int deckSize;
    public readonly bool isPrivate;
    public readonly bool isMember;
    public readonly bool isHost;
    public readonly string matchId;
    public readonly string status;
    public readonly RoomMemberData[] members;

    /// <summary>
    /// Unlike RoomMemberData, a null dto here throws NullReferenceException at the first field
    /// read.
    /// </summary>
    public RoomData(MultiplayerRoomDto dto)
    {
        id = dto.id ?? string.Empty;
        name = dto.name ?? string.Empty;
        host = dto.host ?? string.Empty;
        players = dto.playerCount;
        capacity = dto.maxPlayers;
        bet = dto.bet;
        deckSize = dto.deckSize;
        isPrivate = dto.isPrivate;
        isMember = dto.isMember;
        isHost = dto.isHost;
        matchId = dto.matchId ?? string.Empty;
        status = dto.status ?? string.Empty;
        // A null members array becomes an empty one, so members is never null; null entries inside
        // it still get a RoomMemberData.
        members = Array.ConvertAll(dto.members ?? Array.Empty<MultiplayerRoomMemberDto>(), member => new RoomMemberData(member));
    }
}
