/*
 * Defines serializable public-field shapes for one multiplayer match snapshot. The snapshot has
 * status, phase and turn data, flags for the actions pass, take and transfer, and a hand and trump
 * given as card strings. It also holds arrays of opponent summaries, table attack/defense pairs
 * and emotes. Players are referred to by id strings throughout, and a field absent from the source
 * JSON keeps its default value.
 */
using System;

[Serializable]
public sealed class MultiplayerMatchDto
{
    public string id;
    public long version;
    public string status;
    public string phase;
    public string message;
    public string currentPlayerId;
    public string attackerId;
    public string defenderId;
    public string trumpCard;
    public int deckCount;
    public int coins;
    public bool canPass;
    public bool canTake;
    public bool canTransfer;
    public float turnDurationSeconds;
    public float turnSecondsRemaining;
    public string[] hand;
    public MultiplayerOpponentDto[] opponents;
    public MultiplayerTablePairDto[] table;
    public MultiplayerEmoteDto[] emotes;
}

[Serializable]
public sealed class MultiplayerOpponentDto
{
    public string id;
    public string username;
    public string role;
    public int rank;
    public int handCount;
    public bool finished;
    public string selectedCardSkinId;
    public string profilePictureId;
}

[Serializable]
public sealed class MultiplayerTablePairDto
{
    public string attack;
    public string defense;
    public string attackPlayerId;
    public string defensePlayerId;
}

[Serializable]
public sealed class MultiplayerEmoteDto
{
    public long sequence;
    public string playerId;
    public string emoteId;
}
