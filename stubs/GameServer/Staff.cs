// Part of the stand-in for the Durak Royale server: the moderator and administrator actions, in memory.
namespace DurakRoyale.GameServer;

public sealed partial class Store
{
    static readonly string[] Roles = { "DEFAULT", "VIP", "VIP+", "MOD", "ADMIN" };

    static void Require(Account me, bool admin)
    {
        string role = EffectiveRole(me);
        if (admin && role != "ADMIN") throw new ApiError(403, "Administrator access required");
        if (!admin && role is not ("MOD" or "ADMIN")) throw new ApiError(403, "Moderator access required");
    }

    Account Target(string id) => accounts.TryGetValue(id ?? "", out var a) ? a : throw new ApiError(404, "User not found");

    static void Confirm(Account target, Req r, bool needsReason)
    {
        if (r.Confirmation != target.Username) throw new ApiError(400, "Confirmation does not match the username");
        if (needsReason && string.IsNullOrWhiteSpace(r.Reason)) throw new ApiError(400, "A reason is required");
    }

    static object StaffUser(Account a)
    {
        RankOf(a.Xp, out int rank, out _, out _);
        return new
        {
            id = a.Id, username = a.Username, role = EffectiveRole(a), rank, xp = a.Xp, coins = a.Coins, diamonds = a.Diamonds,
            isBanned = a.Banned, emoteMuted = Muted(a.EmoteMutedUntil), chatMuted = Muted(a.ChatMutedUntil)
        };
    }

    public object Search(Account me, bool admin, string query)
    {
        Require(me, admin);
        string q = query?.Trim() ?? "";
        if (q.Length < 2) throw new ApiError(400, "Enter at least two username characters");
        return new
        {
            users = accounts.Values.Where(a => a.Username.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Username, StringComparer.OrdinalIgnoreCase).Take(20).Select(StaffUser).ToArray()
        };
    }

    public object Mute(Account me, string id, Req r)
    {
        Require(me, false);
        var a = Target(id);
        string kind = r.Kind?.Trim().ToLowerInvariant();
        if (kind is not ("emote" or "chat")) throw new ApiError(400, "kind must be emote or chat");
        DateTime? until = r.Minutes switch
        {
            0 => null,
            -1 => DateTime.MaxValue,
            > 0 => DateTime.UtcNow.AddMinutes(r.Minutes),
            _ => throw new ApiError(400, "minutes must be -1 (permanent), 0 (unmute) or a positive number")
        };
        if (kind == "emote") a.EmoteMutedUntil = until; else a.ChatMutedUntil = until;
        Touch(a);
        return StaffUser(a);
    }

    public object SetValue(Account me, string id, Req r)
    {
        Require(me, true);
        var a = Target(id);
        string field = r.Field?.Trim().ToLowerInvariant();
        if (field is not ("xp" or "rank" or "coins" or "diamonds")) throw new ApiError(400, "field must be xp, rank, coins or diamonds");
        if (r.Value < 0) throw new ApiError(400, "The value cannot be negative");
        if (field == "rank" && r.Value is < 1 or > 10) throw new ApiError(400, "Rank must be between 1 and 10");
        switch (field)
        {
            case "xp": a.Xp = r.Value; break;
            case "rank": a.Xp = TotalXpForRank(r.Value); break;
            case "coins": a.Coins = r.Value; break;
            default: a.Diamonds = r.Value; break;
        }
        Touch(a);
        return StaffUser(a);
    }

    public object SetRole(Account me, string id, Req r)
    {
        Require(me, true);
        var a = Target(id);
        string role = r.Role?.Trim().ToUpperInvariant();
        if (!Roles.Contains(role)) throw new ApiError(400, "Role must be DEFAULT, VIP, VIP+, MOD or ADMIN");
        if (role is "VIP" or "VIP+")
        {
            if (r.Days < 1) throw new ApiError(400, "VIP roles need at least 1 day");
            a.RoleExpiresAt = DateTime.UtcNow.AddDays(Math.Min(r.Days, 100_000));
        }
        else a.RoleExpiresAt = null;
        a.Role = role;
        Touch(a);
        return StaffUser(a);
    }

    public object Ban(Account me, string id, Req r)
    {
        Require(me, true);
        var a = Target(id);
        Confirm(a, r, true);
        a.Banned = true;
        a.BanReason = r.Reason.Trim();
        Touch(a);
        return StaffUser(a);
    }

    public object Unban(Account me, string id, Req r)
    {
        Require(me, true);
        var a = Target(id);
        Confirm(a, r, false);
        a.Banned = false;
        a.BanReason = "";
        Touch(a);
        return StaffUser(a);
    }

    public object DeleteAccount(Account me, string id, Req r)
    {
        Require(me, true);
        var a = Target(id);
        Confirm(a, r, true);
        accounts.Remove(a.Id);
        foreach (var token in tokens.Where(t => t.Value.AccountId == a.Id).Select(t => t.Key).ToList()) tokens.Remove(token);
        RemoveMember(a.Id, room => room.Members.Contains(a.Id));
        return new { };
    }
}
