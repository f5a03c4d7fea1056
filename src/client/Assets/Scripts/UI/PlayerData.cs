/*
 * Holds the player's saved profile with its starting defaults, and converts a total XP count into
 * a rank and the progress within it. The table lists the XP needed to leave each rank from 1 to 9,
 * and rank 10 is the cap.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public sealed class PlayerData
{
    public int coins;
    public int diamonds;
    public int saveVersion;
    public int xp;
    public string playerName;
    public string accountRole;
    public string roleExpiresAt;
    public bool canSendEmotes;
    public bool canSendChat;
    public List<string> ownedEmotes;
    public List<string> equippedEmotes;
    public List<string> ownedCardSkins;
    public string selectedCardSkin;
    public string profilePictureId;
    public int rank;
    public int rankProgressXp;
    public int rankRequiredXp;
    public int wins;
    public int losses;
    public long revision;

    /// <summary>
    /// rankRequiredXp starts at 1000, the first table entry, so a fresh profile with 0 XP matches
    /// what GetProgress(0) reports. The owned and equipped emote lists are separate copies of the
    /// free ids.
    /// </summary>
    public PlayerData()
    {
        coins = 1000;
        saveVersion = 6;
        playerName = "PLAYER";
        accountRole = "DEFAULT";
        roleExpiresAt = string.Empty;
        canSendEmotes = true;
        canSendChat = true;
        ownedEmotes = new List<string>(EmoteCatalog.FreeIds);
        equippedEmotes = new List<string>(EmoteCatalog.FreeIds);
        ownedCardSkins = new List<string> { "default" };
        selectedCardSkin = "default";
        profilePictureId = string.Empty;
        rank = 1;
        rankRequiredXp = 1000;
    }
}

public static class RankProgression
{
    static readonly int[] requirements =
    {
        1000,
        3000,
        8000,
        20000,
        45000,
        90000,
        180000,
        320000,
        550000
    };

    /// <summary>
    /// Subtracts each rank's requirement in turn until the remainder is smaller than the next one.
    /// For example, 5000 XP gives 5000−1000−3000 = 1000, which is below 8000, so the result is rank
    /// 3 with progress 1000 and required 8000. Negative XP counts as 0. From 1,217,000 XP upward,
    /// the result is rank 10 with progress equal to required, a full bar.
    /// </summary>
    public static void GetProgress(int totalXp, out int rank, out int progress, out int required)
    {
        int remaining = Mathf.Max(0, totalXp);
        rank = 1;
        for (int index = 0; index < requirements.Length; index++)
        {
            required = requirements[index];
            if (remaining < required)
            {
                progress = remaining;
                return;
            }

            remaining -= required;
            rank++;
        }

        rank = 10;
        required = requirements[requirements.Length - 1];
        progress = required;
    }

    public static int TotalXpForRank(int rank)
    {
        int total = 0;
        // Sums the first rank−1 requirements, clamped to the table's length. Rank 3 gives
        // 1000+3000 = 4000, any rank of 1 or less gives 0, and any rank from 10 upward gives
        // 1,217,000. The result inverts GetProgress: GetProgress(4000) gives rank 3 with progress
        // 0.
        for (int index = 0; index < Mathf.Clamp(rank - 1, 0, requirements.Length); index++) total += requirements[index];
        return total;
    }
}
