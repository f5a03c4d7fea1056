// Part of the stand-in for the Durak Royale server: the table rules of a multiplayer match.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DurakRoyale.GameServer;

public sealed record TablePair(string Attack, string Defense, string AttackPlayerId, string DefensePlayerId);

public sealed class DurakTable
{
    const string Ranks = "6789TJQKA";
    const string Suits = "CDHS";
    const int HandSize = 6;

    readonly List<string> seats;
    readonly Dictionary<string, List<string>> hands = new(StringComparer.Ordinal);
    readonly HashSet<string> outPlayers = new(StringComparer.Ordinal);
    readonly List<string> deck = new();      // deck[0] is drawn next; the trump card is the last one
    readonly List<TablePair> table = new();
    readonly Func<DateTime> clock;
    readonly char trumpSuit;
    int limit;                                // most attack cards allowed this round
    int passesInRow;                          // throw-in passes since the last card was added
    DateTime turnStart;

    public DurakTable(IReadOnlyList<string> playerIds, int deckSize, Random random, TimeSpan turnTime, Func<DateTime> clock)
    {
        ArgumentNullException.ThrowIfNull(playerIds);
        ArgumentNullException.ThrowIfNull(random);
        ArgumentNullException.ThrowIfNull(clock);
        if (playerIds.Count < 2 || playerIds.Count > 6)
            throw new ArgumentException("A Durak table seats 2 to 6 players.", nameof(playerIds));
        if (playerIds.Any(string.IsNullOrEmpty) || playerIds.Distinct(StringComparer.Ordinal).Count() != playerIds.Count)
            throw new ArgumentException("Player ids must be non-empty and distinct.", nameof(playerIds));
        if (deckSize != 24 && deckSize != 36)
            throw new ArgumentException("The deck has 24 or 36 cards.", nameof(deckSize));
        if (playerIds.Count * HandSize > deckSize)
            throw new ArgumentException($"A {deckSize}-card deck cannot deal six cards to {playerIds.Count} players.", nameof(deckSize));

        this.clock = clock;
        TurnTime = turnTime;
        seats = playerIds.ToList();

        var cards = new List<string>();
        foreach (var suit in Suits)
            for (int r = Ranks.Length - deckSize / 4; r < Ranks.Length; r++)
                cards.Add($"{Ranks[r]}{suit}");
        for (int i = cards.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (cards[i], cards[j]) = (cards[j], cards[i]);
        }

        foreach (var p in seats) hands[p] = new List<string>();
        int dealt = 0;
        for (int round = 0; round < HandSize; round++)
            foreach (var p in seats) hands[p].Add(cards[dealt++]);
        deck.AddRange(cards.Skip(dealt));
        // When dealing uses up the whole deck, the last card dealt is turned up to name the trump.
        TrumpCard = deck.Count > 0 ? deck[^1] : cards[dealt - 1];
        trumpSuit = TrumpCard[1];
        foreach (var p in seats) SortHand(p);

        string first = seats
            .Where(p => hands[p].Any(IsTrump))
            .OrderBy(p => hands[p].Where(IsTrump).Min(RankOf))
            .FirstOrDefault() ?? seats[0];
        StartRound(first);
        Version = 1;
        Message = $"Cards dealt - {first} attacks first";
        turnStart = clock();
    }

    public long Version { get; private set; }
    public bool Completed => Phase == "completed";
    public string LoserId { get; private set; } = "";
    public string Phase { get; private set; } = "attack";
    public string CurrentPlayerId { get; private set; } = "";
    public string AttackerId { get; private set; } = "";
    public string DefenderId { get; private set; } = "";
    public string TrumpCard { get; }
    public int DeckCount => deck.Count;
    public string Message { get; private set; } = "";
    public TimeSpan TurnTime { get; }

    public double TurnSecondsRemaining =>
        Completed ? 0 : Math.Max(0, (TurnTime - (clock() - turnStart)).TotalSeconds);

    public IReadOnlyList<string> Hand(string playerId) =>
        playerId != null && hands.TryGetValue(playerId, out var hand) ? hand.ToArray() : Array.Empty<string>();

    public int HandCount(string playerId) =>
        playerId != null && hands.TryGetValue(playerId, out var hand) ? hand.Count : 0;

    public bool IsOut(string playerId) => playerId != null && outPlayers.Contains(playerId);

    public IReadOnlyList<TablePair> Table => table.ToArray();

    public bool CanPass(string playerId) =>
        !Completed && playerId == CurrentPlayerId && Phase is ("throw-in" or "taking");

    public bool CanTake(string playerId) =>
        !Completed && Phase == "defense" && playerId == CurrentPlayerId && playerId == DefenderId;

    public bool CanTransfer(string playerId) => CanTake(playerId) && TransferTarget() != null;

    // ---- actions ----

    public string Play(string playerId, string card)
    {
        var refusal = CheckTurn(playerId);
        if (refusal != null) return refusal;
        string c = Normalize(card);
        if (c == null || !hands[playerId].Contains(c)) return "You do not hold that card.";

        switch (Phase)
        {
            case "attack":
                table.Add(new TablePair(c, "", playerId, ""));
                hands[playerId].Remove(c);
                Phase = "defense";
                CurrentPlayerId = DefenderId;
                passesInRow = 0;
                return Accept($"{playerId} attacks with {c}");

            case "defense":
            {
                string target = TransferTarget();
                if (target != null && RankOf(c) == RankOf(table[0].Attack))
                {
                    table.Add(new TablePair(c, "", playerId, ""));
                    hands[playerId].Remove(c);
                    AttackerId = playerId;
                    DefenderId = target;
                    CurrentPlayerId = target;
                    limit = Math.Min(HandSize, hands[target].Count);
                    return Accept($"{playerId} transfers with {c}");
                }
                int open = table.FindIndex(t => t.Defense == "");
                string attack = table[open].Attack;
                if (!Beats(c, attack)) return $"{c} cannot beat {attack}.";
                table[open] = table[open] with { Defense = c, DefensePlayerId = playerId };
                hands[playerId].Remove(c);
                if (table.All(t => t.Defense != ""))
                {
                    Phase = "throw-in";
                    CurrentPlayerId = AttackerId;
                    passesInRow = 0;
                }
                return Accept($"{playerId} beats {attack} with {c}");
            }

            default: // "throw-in" or "taking": the current player is a non-defender
            {
                int rank = RankOf(c);
                if (!table.Any(t => RankOf(t.Attack) == rank || (t.Defense != "" && RankOf(t.Defense) == rank)))
                    return "Throw-ins must match a rank on the table.";
                if (table.Count >= limit || hands[DefenderId].Count == 0)
                    return "The attack limit is reached.";
                table.Add(new TablePair(c, "", playerId, ""));
                hands[playerId].Remove(c);
                passesInRow = 0;
                if (Phase == "throw-in")
                {
                    Phase = "defense";
                    CurrentPlayerId = DefenderId;
                }
                return Accept($"{playerId} throws in {c}");
            }
        }
    }

    public string Take(string playerId)
    {
        var refusal = CheckTurn(playerId);
        if (refusal != null) return refusal;
        if (Phase != "defense" || playerId != DefenderId) return "Only the defender can take.";
        Phase = "taking";
        CurrentPlayerId = AttackerId;
        passesInRow = 0;
        return Accept($"{playerId} takes the table");
    }

    public string Pass(string playerId)
    {
        var refusal = CheckTurn(playerId);
        if (refusal != null) return refusal;
        if (Phase is not ("throw-in" or "taking")) return "You cannot pass now.";
        passesInRow++;
        int throwers = seats.Count(p => p != DefenderId && !outPlayers.Contains(p));
        if (passesInRow >= throwers) return Accept(EndRound(defended: Phase == "throw-in"));
        CurrentPlayerId = NextActive(playerId, DefenderId);
        return Accept($"{playerId} passes");
    }

    public string Surrender(string playerId)
    {
        if (Completed) return "The match is over.";
        if (playerId == null || !hands.ContainsKey(playerId)) return "You are not at this table.";
        if (outPlayers.Contains(playerId)) return "You are already out.";
        Complete(playerId);
        return Accept($"{playerId} surrendered");
    }

    // ---- round flow ----

    void StartRound(string attacker)
    {
        AttackerId = attacker;
        DefenderId = NextActive(attacker, attacker);
        limit = Math.Min(HandSize, hands[DefenderId].Count);
        Phase = "attack";
        CurrentPlayerId = attacker;
        passesInRow = 0;
    }

    string EndRound(bool defended)
    {
        string attacker = AttackerId, defender = DefenderId;
        int cardCount = table.Sum(t => t.Defense == "" ? 1 : 2);
        if (!defended)
        {
            foreach (var t in table)
            {
                hands[defender].Add(t.Attack);
                if (t.Defense != "") hands[defender].Add(t.Defense);
            }
            SortHand(defender);
        }
        table.Clear(); // a defended table goes to the discard pile

        foreach (var p in SeatsFrom(attacker).Where(p => p != defender).Append(defender))
            Refill(p);
        foreach (var p in seats)
            if (hands[p].Count == 0 && deck.Count == 0) outPlayers.Add(p);

        var holders = seats.Where(p => !outPlayers.Contains(p)).ToList();
        if (holders.Count <= 1)
        {
            Complete(holders.FirstOrDefault() ?? "");
            return Message;
        }

        string next = defended
            ? (outPlayers.Contains(defender) ? NextActive(defender, defender) : defender)
            : NextActive(defender, defender);
        StartRound(next);
        return defended
            ? $"Round over - {defender} defended"
            : $"Round over - {defender} picked up {cardCount} cards";
    }

    void Complete(string loser)
    {
        Phase = "completed";
        CurrentPlayerId = "";
        LoserId = loser;
        Message = loser == "" ? "Nobody is left holding cards - the match is a draw" : $"{loser} is the durak";
    }

    void Refill(string playerId)
    {
        var hand = hands[playerId];
        while (hand.Count < HandSize && deck.Count > 0)
        {
            hand.Add(deck[0]);
            deck.RemoveAt(0);
        }
        SortHand(playerId);
    }

    string Accept(string message)
    {
        Version++;
        Message = message;
        turnStart = clock();
        return null;
    }

    string CheckTurn(string playerId)
    {
        if (Completed) return "The match is over.";
        if (playerId == null || playerId != CurrentPlayerId) return "It is not your turn.";
        return null;
    }

    // The player who would receive a transfer right now, or null when no transfer is possible.
    string TransferTarget()
    {
        if (Completed || Phase != "defense" || table.Count == 0 || table.Any(t => t.Defense != "")) return null;
        string next = NextActive(DefenderId, DefenderId);
        return next != null && hands[next].Count >= table.Count + 1 ? next : null;
    }

    IEnumerable<string> SeatsFrom(string playerId)
    {
        int start = seats.IndexOf(playerId);
        for (int i = 0; i < seats.Count; i++) yield return seats[(start + i) % seats.Count];
    }

    // The next player after `from` in seat order who is not out and is not `exclude`.
    string NextActive(string from, string exclude) =>
        SeatsFrom(from).Skip(1).FirstOrDefault(p => p != exclude && !outPlayers.Contains(p));

    // ---- cards ----

    static int RankOf(string card) => Ranks.IndexOf(card[0]);
    static int SuitOf(string card) => Suits.IndexOf(card[1]);
    bool IsTrump(string card) => card[1] == trumpSuit;

    bool Beats(string card, string attack) =>
        card[1] == attack[1] ? RankOf(card) > RankOf(attack) : IsTrump(card) && !IsTrump(attack);

    void SortHand(string playerId) =>
        hands[playerId].Sort((a, b) =>
        {
            int byTrump = IsTrump(a).CompareTo(IsTrump(b));
            if (byTrump != 0) return byTrump;
            int bySuit = SuitOf(a).CompareTo(SuitOf(b));
            return bySuit != 0 ? bySuit : RankOf(a).CompareTo(RankOf(b));
        });

    static string Normalize(string card)
    {
        if (card == null) return null;
        string s = card.Trim().ToUpperInvariant();
        if (s.StartsWith("10")) s = "T" + s[2..];
        return s.Length == 2 && Ranks.Contains(s[0]) && Suits.Contains(s[1]) ? s : null;
    }
}
