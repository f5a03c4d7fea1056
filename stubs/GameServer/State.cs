// Part of the stand-in for the Durak Royale server: accounts, sign-in, profiles, shop, profile pictures and AI matches, in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DurakRoyale.GameServer;

public sealed class Account
{
    public string Id, Username, Password, Role = "DEFAULT", PictureId = "", SelectedCardSkinId = "default", BanReason = "";
    public DateTime? RoleExpiresAt, EmoteMutedUntil, ChatMutedUntil;
    public int Coins, Diamonds, Xp, Wins, Losses;
    public long Revision = 1;
    public List<string> Purchased = new();
    public string[] Equipped = new string[12];
    public byte[] Picture;
    public bool Banned;
}

public sealed record CatalogItem(string Id, string DisplayName, string Kind, string Currency, int Price, bool IsStarter);

sealed class AiMatch
{
    public string Id, AccountId;
    public int Stake;
    public string[] Deck;
    public bool PlayerAttacks, Settled;
}

sealed class SeedAccount
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string Role { get; set; }
    public int Coins { get; set; }
    public int Diamonds { get; set; }
    public int Xp { get; set; }
}

public sealed partial class Store
{
    public const string SessionExpired = "Your session has expired. Please sign in again.";
    public const string BannedMessage = "This account is banned.";
    public const string PictureTooLarge = "The processed profile picture must be 1 MB or smaller.";
    const int MaxPictureBytes = 1_048_576;
    static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    static readonly int[] RankRequirements = { 1000, 3000, 8000, 20000, 45000, 90000, 180000, 320000, 550000 };
    static readonly string[] FreeEmotes = { "gg", "well_played", "wow", "good_luck", "haha", "hmm" };
    static readonly Dictionary<string, (int Diamonds, int Coins)> Offers = new()
    {
        ["coins_1000"] = (10, 1000), ["coins_6000"] = (50, 6000), ["coins_15000"] = (100, 15000)
    };
    public static readonly CatalogItem[] Catalog =
    {
        new("gg", "Good Game", "emote", "Coins", 0, true),
        new("well_played", "Well Played", "emote", "Coins", 0, true),
        new("wow", "Wow!", "emote", "Coins", 0, true),
        new("good_luck", "Good Luck", "emote", "Coins", 0, true),
        new("haha", "Haha", "emote", "Coins", 0, true),
        new("hmm", "Hmm...", "emote", "Coins", 0, true),
        new("cat_grin", "Grinning Cat", "emote", "Diamonds", 30, false),
        new("cat_joy", "Joyful Cat", "emote", "Diamonds", 30, false),
        new("cat_love", "Loving Cat", "emote", "Diamonds", 45, false),
        new("cat_smirk", "Smirking Cat", "emote", "Diamonds", 45, false),
        new("cat_kiss", "Kissing Cat", "emote", "Diamonds", 60, false),
        new("cat_shock", "Shocked Cat", "emote", "Diamonds", 60, false),
        new("cat_cry", "Crying Cat", "emote", "Diamonds", 75, false),
        new("cat_pout", "Pouting Cat", "emote", "Diamonds", 75, false),
        new("emoji_smile", "Smile", "emote", "Coins", 250, false),
        new("emoji_laugh", "Laugh", "emote", "Coins", 250, false),
        new("emoji_cool", "Cool", "emote", "Coins", 300, false),
        new("emoji_wink", "Wink", "emote", "Coins", 300, false),
        new("emoji_think", "Thinking", "emote", "Coins", 350, false),
        new("emoji_angry", "Angry", "emote", "Coins", 350, false),
        new("emoji_sob", "Sobbing", "emote", "Coins", 400, false),
        new("emoji_fire", "Fire", "emote", "Coins", 500, false),
        new("default", "Classic Forest", "card_skin", "Diamonds", 0, true),
        new("royal_sapphire", "Royal Sapphire", "card_skin", "Diamonds", 0, false),
        new("emerald_crown", "Emerald Crown", "card_skin", "Diamonds", 850, false),
        new("crimson_velvet", "Crimson Velvet", "card_skin", "Diamonds", 900, false)
    };

    readonly Dictionary<string, Account> accounts = new();
    readonly Dictionary<string, (string AccountId, DateTime Expires)> tokens = new();
    readonly HashSet<string> operations = new();
    readonly Dictionary<string, AiMatch> aiMatches = new();
    readonly Dictionary<string, string> aiByOperation = new();
    readonly TimeSpan tokenLifetime;
    readonly Random random = new();

    public Store(string accountsFile, TimeSpan tokenLifetime)
    {
        this.tokenLifetime = tokenLifetime;
        var seeds = JsonSerializer.Deserialize<List<SeedAccount>>(File.ReadAllText(accountsFile), GameServerApp.Json);
        foreach (var seed in seeds)
        {
            var account = new Account
            {
                Id = Guid.NewGuid().ToString("D"),
                Username = seed.Username,
                Password = seed.Password ?? "",
                Role = string.IsNullOrWhiteSpace(seed.Role) ? "DEFAULT" : seed.Role.Trim().ToUpperInvariant(),
                Coins = seed.Coins,
                Diamonds = seed.Diamonds,
                Xp = seed.Xp,
                Purchased = Catalog.Where(i => i.IsStarter).Select(i => i.Id).ToList(),
                Equipped = FreeEmotes.Concat(Enumerable.Repeat("", 6)).ToArray()
            };
            accounts[account.Id] = account;
        }
    }

    static string Iso(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);
    static string NewId() => Guid.NewGuid().ToString("N");
    static void Touch(Account a) => a.Revision++;
    static bool Muted(DateTime? until) => until.HasValue && until.Value > DateTime.UtcNow;
    static CatalogItem Find(string id) => Catalog.FirstOrDefault(i => i.Id == id);
    bool Seen(Account a, string operationId) => !string.IsNullOrWhiteSpace(operationId) && operations.Contains(a.Id + "|" + operationId);
    void Remember(Account a, string operationId) { if (!string.IsNullOrWhiteSpace(operationId)) operations.Add(a.Id + "|" + operationId); }

    static string EffectiveRole(Account a) =>
        a.Role is "VIP" or "VIP+" && a.RoleExpiresAt.HasValue && a.RoleExpiresAt.Value <= DateTime.UtcNow ? "DEFAULT" : a.Role;

    // As RankProgression.GetProgress and TotalXpForRank in the client's PlayerData.cs.
    static void RankOf(int totalXp, out int rank, out int progress, out int required)
    {
        int remaining = Math.Max(0, totalXp);
        rank = 1;
        foreach (int requirement in RankRequirements)
        {
            required = requirement;
            if (remaining < requirement) { progress = remaining; return; }
            remaining -= requirement;
            rank++;
        }
        rank = 10;
        required = RankRequirements[^1];
        progress = required;
    }

    static int TotalXpForRank(int rank) => RankRequirements.Take(Math.Clamp(rank - 1, 0, RankRequirements.Length)).Sum();

    public Account Authenticate(string authorization)
    {
        string token = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization[7..].Trim() : "";
        if (token.Length == 0 || !tokens.TryGetValue(token, out var entry) || entry.Expires <= DateTime.UtcNow
            || !accounts.TryGetValue(entry.AccountId, out var account))
            throw new ApiError(401, SessionExpired);
        if (account.Banned) throw new ApiError(403, BannedMessage);
        return account;
    }

    public object Login(Req r)
    {
        string username = r.Username?.Trim() ?? "";
        var account = accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
        if (account == null || r.Password != account.Password) throw new ApiError(401, "Invalid username or password.");
        if (account.Banned) throw new ApiError(403, BannedMessage);
        DateTime now = DateTime.UtcNow, expires = now + tokenLifetime;
        foreach (var stale in tokens.Where(t => t.Value.Expires <= now).Select(t => t.Key).ToList()) tokens.Remove(stale);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        tokens[token] = (account.Id, expires);
        return new { accountId = account.Id, accessToken = token, expiresAt = Iso(expires), expiresInSeconds = (int)Math.Round(tokenLifetime.TotalSeconds) };
    }

    public object Profile(Account a)
    {
        RankOf(a.Xp, out int rank, out int progress, out int required);
        string role = EffectiveRole(a);
        return new
        {
            id = a.Id,
            username = a.Username,
            role,
            roleExpiresAt = role is "VIP" or "VIP+" && a.RoleExpiresAt.HasValue ? Iso(a.RoleExpiresAt.Value) : "",
            canSendEmotes = !Muted(a.EmoteMutedUntil),
            canSendChat = !Muted(a.ChatMutedUntil),
            coins = a.Coins,
            diamonds = a.Diamonds,
            xp = a.Xp,
            rank,
            rankProgressXp = progress,
            rankRequiredXp = required,
            profilePictureId = a.PictureId ?? "",
            selectedCardSkinId = a.SelectedCardSkinId,
            purchasedCosmeticIds = a.Purchased.ToArray(),
            equippedEmoteIds = a.Equipped.Select(e => e ?? "").ToArray(),
            wins = a.Wins,
            losses = a.Losses,
            revision = a.Revision
        };
    }

    public object CatalogJson() => new
    {
        items = Catalog.Select(i => new
        {
            id = i.Id, displayName = i.DisplayName, kind = i.Kind, currency = i.Currency,
            price = i.Price, isActive = true, isStarter = i.IsStarter
        }).ToArray()
    };

    static void Pay(Account a, string currency, int price)
    {
        if (currency == "Diamonds")
        {
            if (a.Diamonds < price) throw new ApiError(400, "Not enough diamonds");
            a.Diamonds -= price;
        }
        else
        {
            if (a.Coins < price) throw new ApiError(400, "Not enough coins");
            a.Coins -= price;
        }
    }

    public object Purchase(Account a, Req r)
    {
        if (Seen(a, r.OperationId)) return Profile(a);
        var item = Find(r.CosmeticId?.Trim()) ?? throw new ApiError(404, "Unknown cosmetic");
        if (a.Purchased.Contains(item.Id)) throw new ApiError(409, "Already owned");
        Pay(a, item.Currency, item.Price);
        a.Purchased.Add(item.Id);
        Remember(a, r.OperationId);
        Touch(a);
        return Profile(a);
    }

    public object Exchange(Account a, Req r)
    {
        if (Seen(a, r.OperationId)) return Profile(a);
        if (!Offers.TryGetValue(r.OfferId?.Trim() ?? "", out var offer)) throw new ApiError(404, "Unknown exchange offer");
        Pay(a, "Diamonds", offer.Diamonds);
        a.Coins += offer.Coins;
        Remember(a, r.OperationId);
        Touch(a);
        return Profile(a);
    }

    public object Loadout(Account a, Req r)
    {
        if (r.EquippedEmoteIds == null || r.EquippedEmoteIds.Length != 12)
            throw new ApiError(400, "Equip exactly 12 emote slots");
        string skin = r.SelectedCardSkinId?.Trim() ?? "";
        if (Find(skin)?.Kind != "card_skin") throw new ApiError(400, "Unknown card skin " + skin);
        if (!a.Purchased.Contains(skin)) throw new ApiError(400, "You do not own " + skin);
        var slots = new string[12];
        var seen = new HashSet<string>();
        for (int i = 0; i < 12; i++)
        {
            string id = r.EquippedEmoteIds[i]?.Trim() ?? "";
            slots[i] = id;
            if (id.Length == 0) continue;
            if (Find(id)?.Kind != "emote") throw new ApiError(400, "Unknown emote " + id);
            if (!a.Purchased.Contains(id)) throw new ApiError(400, "You do not own " + id);
            if (!seen.Add(id)) throw new ApiError(400, "Duplicate emote " + id);
        }
        a.SelectedCardSkinId = skin;
        a.Equipped = slots;
        Touch(a);
        return Profile(a);
    }

    public object SetPicture(Account a, IFormCollection form)
    {
        var file = form?.Files.GetFile("file") ?? throw new ApiError(400, "Send the picture as a file part named file.");
        using var buffer = new MemoryStream();
        file.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        if (bytes.Length < PngSignature.Length || !bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
            throw new ApiError(400, "The profile picture must be a PNG image.");
        if (bytes.Length > MaxPictureBytes) throw new ApiError(413, PictureTooLarge);
        a.Picture = bytes;
        a.PictureId = NewId();
        Touch(a);
        return Profile(a);
    }

    public object Picture(string accountId) =>
        accounts.TryGetValue(accountId ?? "", out var a) && a.Picture != null ? a.Picture : throw new ApiError(404, "No profile picture");

    public object DeletePicture(Account a)
    {
        a.Picture = null;
        a.PictureId = "";
        Touch(a);
        return Profile(a);
    }

    public object StartAi(Account a, Req r)
    {
        string key = a.Id + "|" + r.OperationId;
        if (!string.IsNullOrWhiteSpace(r.OperationId) && aiByOperation.TryGetValue(key, out string existing))
            return AiStartReply(a, aiMatches[existing]);
        if (r.Stake is not (0 or 100 or 250 or 500)) throw new ApiError(400, "stake must be 0, 100, 250 or 500.");
        if (a.Coins < r.Stake) throw new ApiError(400, "Not enough coins for this stake.");

        const string ranks = "6789TJQKA";
        var deck = "CDHS".SelectMany(suit => ranks.Select(rank => suit.ToString() + rank)).ToArray();
        random.Shuffle(deck);
        // The client deals player 0,2,..,10 and AI 1,3,..,11; the trump is the last card.
        char trump = deck[^1][0];
        int player = 99, ai = 99;
        for (int i = 0; i < 12; i++)
        {
            if (deck[i][0] != trump) continue;
            int value = ranks.IndexOf(deck[i][1]);
            if (i % 2 == 0) player = Math.Min(player, value); else ai = Math.Min(ai, value);
        }
        var match = new AiMatch
        {
            Id = NewId(), AccountId = a.Id, Stake = r.Stake, Deck = deck,
            PlayerAttacks = player == ai ? random.Next(2) == 0 : player < ai
        };
        aiMatches[match.Id] = match;
        if (!string.IsNullOrWhiteSpace(r.OperationId)) aiByOperation[key] = match.Id;
        a.Coins -= r.Stake;
        Touch(a);
        return AiStartReply(a, match);
    }

    object AiStartReply(Account a, AiMatch m) => new
    {
        matchId = m.Id,
        status = m.Settled ? "completed" : "active",
        deckOrder = m.Deck,
        playerAttacks = m.PlayerAttacks,
        profile = Profile(a)
    };

    // Pays as the client's GameManager.SettleMatch.
    public object SettleAi(Account a, string matchId, Req r)
    {
        if (!aiMatches.TryGetValue(matchId ?? "", out var m) || m.AccountId != a.Id) throw new ApiError(404, "Match not found");
        string outcome = r.Outcome?.Trim().ToLowerInvariant();
        if (outcome is not ("win" or "draw" or "loss" or "surrender"))
            throw new ApiError(400, "outcome must be win, draw, loss or surrender");
        if (m.Settled) return Profile(a);
        m.Settled = true;
        a.Coins += m.Stake > 0
            ? outcome switch { "win" => m.Stake * 2, "draw" => m.Stake, _ => 0 }
            : outcome switch { "win" => 250, "draw" => 100, "loss" => 25, _ => 0 };
        a.Xp += outcome switch { "win" => 100, "draw" => 35, "loss" => 10, _ => 0 };
        if (outcome == "win") a.Wins++;
        else if (outcome is "loss" or "surrender") a.Losses++;
        Touch(a);
        return Profile(a);
    }
}
