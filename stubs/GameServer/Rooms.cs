// Part of the stand-in for the Durak Royale server: multiplayer rooms and their matches (rules in DurakTable), in memory.
namespace DurakRoyale.GameServer;

sealed class Room
{
    public string Id, Name, Password = "", MatchId = "", Status = "waiting";
    public int MaxPlayers, Bet, DeckSize;
    public bool IsPrivate;
    public List<string> Members = new(); // join order; the first member is the host
}

sealed record EmoteEvent(long Sequence, string PlayerId, string EmoteId);

sealed class Match
{
    public string Id, RoomId;
    public int Bet;
    public List<string> Players;
    public Dictionary<string, string> Names;
    public DurakTable Table;
    public bool Settled;
    public long EmoteSequence;
    public List<EmoteEvent> Emotes = new();
    public HashSet<string> ActionIds = new(), EmoteEventIds = new();
}

public sealed partial class Store
{
    readonly List<Room> rooms = new();
    readonly Dictionary<string, Match> matches = new();

    string NameOf(string accountId) => accounts.TryGetValue(accountId, out var a) ? a.Username : "";
    Room FindRoom(string id) => rooms.FirstOrDefault(r => r.Id == id);
    Room CurrentRoom(string accountId) => rooms.FirstOrDefault(r => r.Status != "completed" && r.Members.Contains(accountId));

    void RemoveMember(string accountId, Func<Room, bool> which)
    {
        foreach (var room in rooms.Where(which).ToList())
        {
            room.Members.Remove(accountId);
            if (room.Members.Count == 0) rooms.Remove(room);
        }
    }

    object RoomJson(Room r, Account me)
    {
        if (matches.TryGetValue(r.MatchId, out var match)) SettleIfDone(match);
        return new
        {
            id = r.Id,
            name = r.Name,
            host = NameOf(r.Members[0]),
            playerCount = r.Members.Count,
            maxPlayers = r.MaxPlayers,
            bet = r.Bet,
            deckSize = r.DeckSize,
            isPrivate = r.IsPrivate,
            isMember = r.Members.Contains(me.Id),
            isHost = r.Members[0] == me.Id,
            matchId = r.MatchId,
            status = r.Status,
            members = r.Members.Select((id, index) => new { id, username = NameOf(id), isHost = index == 0 }).ToArray()
        };
    }

    public object ListRooms(Account me) => new
    {
        rooms = rooms.Where(r => r.Status != "completed" || r.Members.Contains(me.Id)).Select(r => RoomJson(r, me)).ToArray()
    };

    public object CreateRoom(Account me, Req r)
    {
        string name = r.Name?.Trim() ?? "";
        if (name.Length < 3) throw new ApiError(400, "Room name must be at least 3 characters");
        if (r.DeckSize is not (24 or 36)) throw new ApiError(400, "Deck size must be 24 or 36");
        if (r.MaxPlayers < 2 || r.MaxPlayers > (r.DeckSize == 24 ? 4 : 6))
            throw new ApiError(400, "Players must be 2 to 6 (2 to 4 with 24 cards)");
        if (r.Bet < 10 || r.Bet > 1_000_000) throw new ApiError(400, "Bet must be between 10 and 1,000,000 coins");
        string password = r.IsPrivate ? r.Password ?? "" : "";
        if (r.IsPrivate && (password.Length < 4 || password.Length > 32))
            throw new ApiError(400, "Private room password must be 4 to 32 characters");
        if (me.Coins < r.Bet) throw new ApiError(400, "Not enough coins for that bet");
        if (CurrentRoom(me.Id) != null) throw new ApiError(409, "Leave your current room first");
        RemoveMember(me.Id, x => x.Status == "completed");
        var room = new Room
        {
            Id = NewId(), Name = name, MaxPlayers = r.MaxPlayers, Bet = r.Bet, DeckSize = r.DeckSize,
            IsPrivate = r.IsPrivate, Password = password, Members = { me.Id }
        };
        rooms.Add(room);
        return RoomJson(room, me);
    }

    public object JoinRoom(Account me, string roomId, Req r)
    {
        var room = FindRoom(roomId) ?? throw new ApiError(404, "Room not found");
        if (room.Members.Contains(me.Id)) return RoomJson(room, me);
        if (room.Status != "waiting") throw new ApiError(409, "This room has already started");
        if (CurrentRoom(me.Id) != null) throw new ApiError(409, "Leave your current room first");
        if (room.Members.Count >= room.MaxPlayers) throw new ApiError(409, "This room is full");
        if (room.IsPrivate && (r.Password ?? "") != room.Password) throw new ApiError(403, "Wrong room password");
        if (me.Coins < room.Bet) throw new ApiError(400, "Not enough coins for that bet");
        RemoveMember(me.Id, x => x.Status == "completed");
        room.Members.Add(me.Id);
        return RoomJson(room, me);
    }

    public object LeaveRoom(Account me, string roomId)
    {
        var room = FindRoom(roomId);
        if (room == null || !room.Members.Contains(me.Id)) throw new ApiError(404, "You are not in this room");
        RemoveMember(me.Id, x => x == room);
        return null;
    }

    public object Heartbeat(Account me, string roomId)
    {
        var room = FindRoom(roomId);
        if (room == null || !room.Members.Contains(me.Id)) throw new ApiError(404, "You are not in this room");
        return RoomJson(room, me);
    }

    public object StartRoom(Account me, string roomId)
    {
        var room = FindRoom(roomId) ?? throw new ApiError(404, "Room not found");
        if (room.Members[0] != me.Id) throw new ApiError(403, "Only the host can start the match");
        if (room.Status != "waiting") throw new ApiError(409, "This room has already started");
        if (room.Members.Count < 2) throw new ApiError(409, "At least two players are needed");
        var players = room.Members.Select(id => accounts[id]).ToList();
        var poor = players.FirstOrDefault(p => p.Coins < room.Bet);
        if (poor != null) throw new ApiError(409, poor.Username + " does not have enough coins");
        foreach (var p in players) { p.Coins -= room.Bet; Touch(p); }
        var match = new Match
        {
            Id = NewId(), RoomId = room.Id, Bet = room.Bet, Players = room.Members.ToList(),
            Names = players.ToDictionary(p => p.Id, p => p.Username),
            Table = new DurakTable(room.Members.ToList(), room.DeckSize, new Random(), TimeSpan.FromSeconds(30), () => DateTime.UtcNow)
        };
        matches[match.Id] = match;
        room.Status = "active";
        room.MatchId = match.Id;
        return MatchJson(match, me);
    }

    Match MatchFor(Account me, string matchId) =>
        matches.TryGetValue(matchId ?? "", out var m) && m.Players.Contains(me.Id) ? m : throw new ApiError(404, "Match not found");

    string WithNames(Match m, string text)
    {
        text ??= "";
        foreach (var (id, name) in m.Names) text = text.Replace(id, name);
        return text;
    }

    // Once the table completes: the loser's bet goes to the others; without a loser every bet comes back.
    void SettleIfDone(Match m)
    {
        if (m.Settled || !m.Table.Completed) return;
        m.Settled = true;
        string loser = m.Table.LoserId;
        bool draw = string.IsNullOrEmpty(loser);
        foreach (string id in m.Players)
        {
            if (!accounts.TryGetValue(id, out var a)) continue;
            if (draw) { a.Coins += m.Bet; a.Xp += 100; }
            else if (id == loser) { a.Xp += 10; a.Losses++; }
            else { a.Coins += m.Bet + m.Bet / (m.Players.Count - 1); a.Xp += 100; a.Wins++; }
            Touch(a);
        }
        var room = FindRoom(m.RoomId);
        if (room != null) room.Status = "completed";
    }

    object MatchJson(Match m, Account me)
    {
        SettleIfDone(m);
        var t = m.Table;
        int seat = m.Players.IndexOf(me.Id), count = m.Players.Count;
        var opponents = Enumerable.Range(1, count - 1).Select(i => m.Players[(seat + i) % count]).Select(id =>
        {
            accounts.TryGetValue(id, out var a);
            int rank = 1;
            if (a != null) RankOf(a.Xp, out rank, out _, out _);
            return new
            {
                id,
                username = m.Names[id],
                role = a == null ? "DEFAULT" : EffectiveRole(a),
                rank,
                handCount = t.HandCount(id),
                finished = t.IsOut(id),
                selectedCardSkinId = a?.SelectedCardSkinId ?? "default",
                profilePictureId = a?.PictureId ?? ""
            };
        }).ToArray();
        return new
        {
            id = m.Id,
            version = t.Version,
            status = t.Completed ? "completed" : "active",
            phase = t.Phase ?? "",
            message = WithNames(m, t.Message),
            currentPlayerId = t.CurrentPlayerId ?? "",
            attackerId = t.AttackerId ?? "",
            defenderId = t.DefenderId ?? "",
            trumpCard = t.TrumpCard ?? "",
            deckCount = t.DeckCount,
            coins = me.Coins,
            canPass = t.CanPass(me.Id),
            canTake = t.CanTake(me.Id),
            canTransfer = t.CanTransfer(me.Id),
            turnDurationSeconds = t.TurnTime.TotalSeconds,
            turnSecondsRemaining = t.TurnSecondsRemaining,
            hand = t.Hand(me.Id).ToArray(),
            opponents,
            table = t.Table.Select(p => new
            {
                attack = p.Attack ?? "", defense = p.Defense ?? "",
                attackPlayerId = p.AttackPlayerId ?? "", defensePlayerId = p.DefensePlayerId ?? ""
            }).ToArray(),
            emotes = m.Emotes.TakeLast(20).Select(e => new { sequence = e.Sequence, playerId = e.PlayerId, emoteId = e.EmoteId }).ToArray()
        };
    }

    public object GetMatch(Account me, string matchId) => MatchJson(MatchFor(me, matchId), me);

    public object Act(Account me, string matchId, Req r)
    {
        var m = MatchFor(me, matchId);
        if (!string.IsNullOrEmpty(r.ActionId) && m.ActionIds.Contains(r.ActionId)) return MatchJson(m, me);
        if (r.ExpectedVersion < m.Table.Version) throw new ApiError(409, "The table changed - try again");
        string refusal = (r.Kind?.Trim().ToLowerInvariant()) switch
        {
            "play" => m.Table.Play(me.Id, r.Card?.Trim().ToUpperInvariant() ?? ""),
            "take" => m.Table.Take(me.Id),
            "pass" => m.Table.Pass(me.Id),
            _ => "Unknown action"
        };
        if (refusal != null) throw new ApiError(400, WithNames(m, refusal));
        if (!string.IsNullOrEmpty(r.ActionId)) m.ActionIds.Add(r.ActionId);
        return MatchJson(m, me);
    }

    public object Surrender(Account me, string matchId)
    {
        var m = MatchFor(me, matchId);
        string refusal = m.Table.Surrender(me.Id);
        if (refusal != null) throw new ApiError(400, WithNames(m, refusal));
        return MatchJson(m, me);
    }

    public object Emote(Account me, string matchId, Req r)
    {
        var m = MatchFor(me, matchId);
        if (!string.IsNullOrEmpty(r.EventId) && m.EmoteEventIds.Contains(r.EventId)) return MatchJson(m, me);
        string emote = r.EmoteId?.Trim() ?? "";
        if (Find(emote)?.Kind != "emote" || !me.Purchased.Contains(emote)) throw new ApiError(400, "You do not own that emote");
        if (Muted(me.EmoteMutedUntil)) throw new ApiError(403, "Your emotes are muted");
        m.Emotes.Add(new EmoteEvent(++m.EmoteSequence, me.Id, emote));
        if (m.Emotes.Count > 20) m.Emotes.RemoveAt(0);
        if (!string.IsNullOrEmpty(r.EventId)) m.EmoteEventIds.Add(r.EventId);
        return MatchJson(m, me);
    }
}
