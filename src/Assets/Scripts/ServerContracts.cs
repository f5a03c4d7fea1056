/*
 * Declares the serializable shapes exchanged with the server for profiles, the cosmetic catalog
 * and AI matches, and keeps a pending AI match in PlayerPrefs so it can be picked up again. Every
 * stored key is scoped by the trimmed account id, and nothing is read or written without one.
 * RecordStart opens a record and wipes older match data; RecordMatch, RecordOutcome and
 * RecordAction add to it, and Clear removes it. TryLoad and LoadActions read it back.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class PlayerProfileDto
{
    public string id;
    public string username;
    public string role;
    public string roleExpiresAt;
    public bool canSendEmotes;
    public bool canSendChat;
    public int coins;
    public int diamonds;
    public int xp;
    public int rank;
    public int rankProgressXp;
    public int rankRequiredXp;
    public string profilePictureId;
    public string selectedCardSkinId;
    public string[] purchasedCosmeticIds;
    public string[] equippedEmoteIds;
    public int wins;
    public int losses;
    public long revision;
}

[Serializable]
public sealed class CosmeticCatalogItemDto
{
    public string id;
    public string displayName;
    public string kind;
    public string currency;
    public int price;
    public bool isActive;
    public bool isStarter;
}

[Serializable]
public sealed class CosmeticCatalogDto
{
    public CosmeticCatalogItemDto[] items;
}

[Serializable]
public sealed class AiMatchStartResponseDto
{
    public string matchId;
    public string status;
    public string[] deckOrder;
    public bool playerAttacks;
    public PlayerProfileDto profile;
}

[Serializable]
public sealed class AiMatchActionDto
{
    public string kind;
    public string card;
}

public static class PendingAiMatchStore
{
    private const string Prefix = "ServerAiMatch.";
    private const string OperationSuffix = ".OperationId";
    private const string StakeSuffix = ".Stake";
    private const string MatchSuffix = ".MatchId";
    private const string OutcomeSuffix = ".Outcome";
    private const string ActionsSuffix = ".Actions";

    /// <summary>
    /// A null account id gives an empty scope, which every public method treats as having no
    /// account.
    /// </summary>
    private static string Scope => AuthSession.AccountId?.Trim() ?? string.Empty;

    /// <summary>
    /// For account abc and StakeSuffix the key is ServerAiMatch.abc.Stake.
    /// </summary>
    private static string Key(string suffix)
    {
        return Prefix + Scope + suffix;
    }

    /// <summary>
    /// Goes through TryLoad, so even this check can rewrite the stored operation id.
    /// </summary>
    public static bool HasPending => TryLoad(out _, out _, out _, out _);

    public static bool TryLoad(
        out string operationId,
        out int stake,
        out string matchId,
        out string outcome)
    {
        operationId = string.Empty;
        stake = 0;
        matchId = string.Empty;
        outcome = string.Empty;
        if (string.IsNullOrWhiteSpace(Scope))
            return false;

        operationId = PlayerPrefs.GetString(Key(OperationSuffix), string.Empty);
        stake = PlayerPrefs.GetInt(Key(StakeSuffix), 0);
        matchId = PlayerPrefs.GetString(Key(MatchSuffix), string.Empty);
        outcome = PlayerPrefs.GetString(Key(OutcomeSuffix), string.Empty);
        // A stored id that parses as a GUID but is written differently, e.g. in upper case or with
        // braces, is rewritten in the lower-case hyphenated D form and saved, so later reads get
        // the same text.
        if (!string.IsNullOrWhiteSpace(operationId) &&
            Guid.TryParse(operationId, out Guid parsed))
        {
            string canonical = parsed.ToString("D");
            if (!string.Equals(operationId, canonical, StringComparison.Ordinal))
            {
                operationId = canonical;
                PlayerPrefs.SetString(Key(OperationSuffix), operationId);
                PlayerPrefs.Save();
            }
        }
        // A record counts as pending when either the operation id or the match id is set; stake
        // and outcome alone are not enough.
        return !string.IsNullOrWhiteSpace(operationId) ||
               !string.IsNullOrWhiteSpace(matchId);
    }

    public static void RecordStart(string operationId, int stake)
    {
        if (string.IsNullOrWhiteSpace(Scope) ||
            string.IsNullOrWhiteSpace(operationId))
            return;

        PlayerPrefs.SetString(Key(OperationSuffix), operationId);
        // Negative stakes are stored as 0.
        PlayerPrefs.SetInt(Key(StakeSuffix), Mathf.Max(0, stake));
        // Match, outcome and actions from an earlier record are removed so they cannot mix with
        // the new operation.
        PlayerPrefs.DeleteKey(Key(MatchSuffix));
        PlayerPrefs.DeleteKey(Key(OutcomeSuffix));
        PlayerPrefs.DeleteKey(Key(ActionsSuffix));
        PlayerPrefs.Save();
    }

    public static void RecordMatch(string matchId)
    {
        if (string.IsNullOrWhiteSpace(Scope) ||
            string.IsNullOrWhiteSpace(matchId))
            return;
        PlayerPrefs.SetString(Key(MatchSuffix), matchId);
        PlayerPrefs.Save();
    }

    public static void RecordOutcome(string outcome)
    {
        if (string.IsNullOrWhiteSpace(Scope) ||
            string.IsNullOrWhiteSpace(outcome))
            return;
        PlayerPrefs.SetString(Key(OutcomeSuffix), outcome);
        PlayerPrefs.Save();
    }

    public static void RecordAction(AiMatchActionDto action)
    {
        if (string.IsNullOrWhiteSpace(Scope) ||
            action == null ||
            string.IsNullOrWhiteSpace(action.kind))
            return;
        // Actions are appended to one string as kind:CARD tokens joined by ';'. A play of 6h
        // followed by a take with no card gives play:6H;take:.
        string kind = action.kind.Trim().ToLowerInvariant();
        string card = action.card?.Trim().ToUpperInvariant() ?? string.Empty;
        string token = kind + ":" + card;
        string current = PlayerPrefs.GetString(Key(ActionsSuffix), string.Empty);
        PlayerPrefs.SetString(
            Key(ActionsSuffix),
            string.IsNullOrWhiteSpace(current) ? token : current + ";" + token);
        PlayerPrefs.Save();
    }

    public static AiMatchActionDto[] LoadActions()
    {
        if (string.IsNullOrWhiteSpace(Scope))
            return Array.Empty<AiMatchActionDto>();
        string raw = PlayerPrefs.GetString(Key(ActionsSuffix), string.Empty);
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<AiMatchActionDto>();
        var actions = new System.Collections.Generic.List<AiMatchActionDto>();
        foreach (string pair in raw.Split(
                     ';',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on the first colon, so the card keeps any later colons. Tokens with no colon
            // or an empty kind are skipped, and a missing card comes back as an empty string.
            int separator = pair.IndexOf(':');
            if (separator < 0) continue;
            string kind = pair.Substring(0, separator).Trim().ToLowerInvariant();
            string card = pair.Substring(separator + 1).Trim().ToUpperInvariant();
            if (kind.Length == 0) continue;
            actions.Add(new AiMatchActionDto { kind = kind, card = card });
        }
        return actions.ToArray();
    }

    public static void Clear()
    {
        // Deletes all five keys of the current account only; records of other accounts stay.
        if (string.IsNullOrWhiteSpace(Scope)) return;
        PlayerPrefs.DeleteKey(Key(OperationSuffix));
        PlayerPrefs.DeleteKey(Key(StakeSuffix));
        PlayerPrefs.DeleteKey(Key(MatchSuffix));
        PlayerPrefs.DeleteKey(Key(OutcomeSuffix));
        PlayerPrefs.DeleteKey(Key(ActionsSuffix));
        PlayerPrefs.Save();
    }
}
