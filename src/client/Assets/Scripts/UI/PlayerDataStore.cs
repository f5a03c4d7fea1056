/*
 * Keeps the player's profile for the client in two in-memory copies and picks one on each access
 * through AuthSession.UsesServerProfile. The local copy is read lazily from JSON in PlayerPrefs
 * and written back by Save. The server copy is rebuilt from a PlayerProfileDto by
 * ApplyServerProfile. Both copies pass through Normalize, so their lists are non-null, the emote
 * loadout has exactly 12 slots and a card skin is selected. Purchases, skin selection and loadout
 * edits change whichever copy Data returns and then call Save. Profile pictures are split the same
 * way: a PNG file for the local profile, and a sprite cached by id for the server profile.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// The local profile, saved in PlayerPrefs, and the server profile of a signed-in session.
/// A server profile is only held in memory: the local save is never overwritten by it.
public static class PlayerDataStore
{
    const string SaveKey = "DurakRoyale.PlayerData";
    const string AvatarFileName = "ProfileAvatar.png";
    /// <summary>
    /// Normalize pads or trims equippedEmotes to this count, and an empty string marks a free slot
    /// that TryEquipEmote can fill.
    /// </summary>
    const int LoadoutSlots = 12;
    const int MaxAvatarSide = 512;
    const int MaxAvatarBytes = 1024 * 1024;

    /// <summary>
    /// Both are null until Data first reads them, and Data creates and normalizes them on that
    /// first read.
    /// </summary>
    static PlayerData local, server;
    static Sprite localAvatar, serverAvatar;
    /// <summary>
    /// Set once the avatar file has been looked for, so a missing file is not checked again on
    /// every read; localAvatar can stay null while this is true.
    /// </summary>
    static bool localAvatarLoaded;
    /// <summary>
    /// Id of the picture held in serverAvatar; while it is empty, ProfileAvatarSprite never returns
    /// serverAvatar.
    /// </summary>
    static string serverAvatarId = string.Empty;

    /// <summary>
    /// Unity calls this at startup, before the first scene loads, so a profile, sprite or flag left
    /// from an earlier run in the same domain is cleared and rebuilt on demand.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntimeState()
    {
        local = server = null;
        localAvatar = serverAvatar = null;
        localAvatarLoaded = false;
        serverAvatarId = string.Empty;
    }

    /// <summary>
    /// The copy is chosen on each access, so callers see the other profile as soon as the flag
    /// changes. Before ApplyServerProfile runs, the server copy is an empty normalized profile.
    /// </summary>
    public static PlayerData Data => AuthSession.UsesServerProfile
        ? server ??= Normalize(new PlayerData())
        : local ??= Normalize(Load());

    /// <summary>
    /// A selected id that the catalog does not know falls back to the default skin.
    /// </summary>
    public static CardSkinDefinition SelectedCardSkin => CardSkinCatalog.ById(Data.selectedCardSkin) ?? CardSkinCatalog.Default;

    static string AvatarPath => Path.Combine(Application.persistentDataPath, AvatarFileName);

    static PlayerData Load()
    {
        string json = PlayerPrefs.GetString(SaveKey, string.Empty);
        // With no save, or a blank one, a fresh profile is returned, and Data passes it through
        // Normalize to fill in the defaults.
        if (string.IsNullOrWhiteSpace(json))
            return new PlayerData();
        try
        {
            // JSON that cannot be parsed logs a warning and gives a new profile; the next Save
            // then overwrites the unreadable entry.
            return JsonUtility.FromJson<PlayerData>(json) ?? new PlayerData();
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("Could not read the saved profile: " + exception.Message);
            return new PlayerData();
        }
    }

    static PlayerData Normalize(PlayerData data)
    {
        data.ownedEmotes ??= new List<string>();
        // Only a missing skin list gets the default skin; an existing empty list is left empty.
        data.ownedCardSkins ??= new List<string> { CardSkinCatalog.Default.id };
        data.equippedEmotes ??= new List<string>();
        // Null entries become empty strings, so IndexOf(string.Empty) counts them as free slots.
        for (int i = 0; i < data.equippedEmotes.Count; i++)
            data.equippedEmotes[i] ??= string.Empty;
        // For example, 3 saved entries get 9 empty slots appended to reach 12, and 15 entries lose
        // their last 3.
        while (data.equippedEmotes.Count < LoadoutSlots)
            data.equippedEmotes.Add(string.Empty);
        if (data.equippedEmotes.Count > LoadoutSlots)
            data.equippedEmotes.RemoveRange(LoadoutSlots, data.equippedEmotes.Count - LoadoutSlots);
        if (string.IsNullOrEmpty(data.selectedCardSkin))
            data.selectedCardSkin = CardSkinCatalog.Default.id;
        return data;
    }

    public static void Save()
    {
        // Only the local copy is ever written, and if Data has never read it there is nothing to
        // save.
        if (AuthSession.UsesServerProfile || local == null)
            return;
        PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(local));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// A local profile derives its rank from total xp through RankProgression. A server profile
    /// uses the server's fields, clamped so rank stays within 1 to 10 and required is at least 1;
    /// for example, rank 0 with required 0 gives rank 1 and required 1.
    /// </summary>
    public static void GetRankProgress(out int rank, out int progress, out int required)
    {
        if (!AuthSession.UsesServerProfile)
        {
            RankProgression.GetProgress(Data.xp, out rank, out progress, out required);
            return;
        }
        rank = Mathf.Clamp(Data.rank, 1, 10);
        progress = Mathf.Max(0, Data.rankProgressXp);
        required = Mathf.Max(1, Data.rankRequiredXp);
    }

    public static bool Owns(string id) => !string.IsNullOrEmpty(id) && Data.ownedEmotes.Contains(id);

    public static bool OwnsCardSkin(string id) => !string.IsNullOrEmpty(id) && Data.ownedCardSkins.Contains(id);

    /// <summary>
    /// Only the balance of the emote's own currency is checked: Coins spends coins, and any other
    /// currency spends diamonds.
    /// </summary>
    public static bool Buy(EmoteDefinition emote)
    {
        PlayerData data = Data;
        bool paysWithCoins = emote.currency == EmoteCurrency.Coins;
        // For example, with a price of 50 and 40 coins the call returns false and nothing changes;
        // with 50 coins the balance drops to 0.
        if ((paysWithCoins ? data.coins : data.diamonds) < emote.price)
            return false;
        if (paysWithCoins) data.coins -= emote.price;
        else data.diamonds -= emote.price;
        if (!data.ownedEmotes.Contains(emote.id))
            data.ownedEmotes.Add(emote.id);
        // Under a server profile Save returns at once, so the change lives only in the in-memory
        // server copy.
        Save();
        return true;
    }

    public static bool Buy(CardSkinDefinition skin)
    {
        PlayerData data = Data;
        if (data.diamonds < skin.price)
            return false;
        data.diamonds -= skin.price;
        if (!data.ownedCardSkins.Contains(skin.id))
            data.ownedCardSkins.Add(skin.id);
        Save();
        return true;
    }

    public static bool SelectCardSkin(string id)
    {
        // Only an owned, non-empty id can be selected; a false result leaves the current selection
        // in place.
        if (!OwnsCardSkin(id))
            return false;
        Data.selectedCardSkin = id;
        Save();
        return true;
    }

    public static bool IsEmoteEquipped(string id) => !string.IsNullOrEmpty(id) && Data.equippedEmotes.Contains(id);

    public static bool TryEquipEmote(string id)
    {
        // An emote that is already equipped counts as success and does not take a second slot.
        if (IsEmoteEquipped(id))
            return true;
        // The first empty slot is filled. When all 12 slots are taken or the id is not owned,
        // nothing changes.
        int empty = Data.equippedEmotes.IndexOf(string.Empty);
        if (empty < 0 || !Owns(id))
            return false;
        Data.equippedEmotes[empty] = id;
        Save();
        return true;
    }

    public static void UnequipEmote(string id)
    {
        // Clears only the first slot that holds the id; an id that is not equipped is ignored.
        int index = Data.equippedEmotes.IndexOf(id);
        if (index >= 0)
            UnequipEmoteAt(index);
    }

    public static void UnequipEmoteAt(int index)
    {
        // An index out of range is ignored. A cleared slot stays in the list as an empty string,
        // so the list keeps its 12 entries.
        if (index < 0 || index >= Data.equippedEmotes.Count)
            return;
        Data.equippedEmotes[index] = string.Empty;
        Save();
    }

    /// <summary>
    /// Builds a new profile on each call and replaces the server copy as a whole; a null profile
    /// leaves the previous copy in place.
    /// </summary>
    public static void ApplyServerProfile(PlayerProfileDto profile)
    {
        if (profile == null)
            return;
        // A blank role becomes DEFAULT and null strings become empty. A missing skin id is filled
        // with the default skin by Normalize.
        var data = new PlayerData
        {
            playerName = profile.username,
            accountRole = string.IsNullOrWhiteSpace(profile.role) ? "DEFAULT" : profile.role,
            roleExpiresAt = profile.roleExpiresAt ?? string.Empty,
            canSendEmotes = profile.canSendEmotes,
            canSendChat = profile.canSendChat,
            coins = profile.coins,
            diamonds = profile.diamonds,
            xp = profile.xp,
            rank = profile.rank,
            rankProgressXp = profile.rankProgressXp,
            rankRequiredXp = profile.rankRequiredXp,
            profilePictureId = profile.profilePictureId ?? string.Empty,
            selectedCardSkin = profile.selectedCardSkinId,
            ownedEmotes = new List<string>(),
            ownedCardSkins = new List<string>(),
            equippedEmotes = new List<string>(profile.equippedEmoteIds ?? System.Array.Empty<string>()),
            wins = profile.wins,
            losses = profile.losses,
            revision = profile.revision
        };
        // Each purchased id is sorted by catalog: a match in the emote catalog is checked first,
        // then the card skin catalog, and an id found in neither is dropped.
        foreach (string id in profile.purchasedCosmeticIds ?? System.Array.Empty<string>())
        {
            if (EmoteCatalog.ById(id) != null) data.ownedEmotes.Add(id);
            else if (CardSkinCatalog.ById(id) != null) data.ownedCardSkins.Add(id);
        }
        // ownedCardSkins is already a list at this point, so Normalize does not add the default
        // skin to it.
        server = Normalize(data);
    }

    public static Sprite ProfileAvatarSprite
    {
        get
        {
            // The cached sprite is returned only when its id is non-empty and equals the current
            // profilePictureId, so a changed or removed picture gives null until a matching one is
            // cached.
            if (AuthSession.UsesServerProfile)
                return serverAvatar != null && serverAvatarId.Length > 0 && serverAvatarId == Data.profilePictureId ? serverAvatar : null;
            if (!localAvatarLoaded)
            {
                // The flag is set before the read, so a missing or unreadable file is tried only
                // once per run.
                localAvatarLoaded = true;
                if (File.Exists(AvatarPath))
                    localAvatar = CreateSprite(File.ReadAllBytes(AvatarPath), "LocalProfileAvatar");
            }
            return localAvatar;
        }
    }

    public static bool SetProfileAvatar(byte[] bytes, out string error)
    {
        if (!TryPrepareProfileAvatar(bytes, out byte[] pngBytes, out error))
            return false;
        // The folder is created first so that the write cannot fail on a missing directory; any
        // earlier picture file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(AvatarPath));
        File.WriteAllBytes(AvatarPath, pngBytes);
        // The old sprite and its texture are destroyed before the replacement, so they do not stay
        // in memory.
        if (localAvatar != null) { Object.Destroy(localAvatar.texture); Object.Destroy(localAvatar); }
        localAvatar = CreateSprite(pngBytes, "LocalProfileAvatar");
        localAvatarLoaded = true;
        return true;
    }

    /// Crops the image to its centred square, at most 512 pixels a side, as a PNG of at most 1 MB.
    public static bool TryPrepareProfileAvatar(byte[] bytes, out byte[] pngBytes, out string error)
    {
        // The outputs are assigned first, so every return path leaves them set.
        pngBytes = null;
        error = null;
        var source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the 2x2 placeholder texture to the decoded image.
        if (bytes == null || bytes.Length == 0 || !source.LoadImage(bytes))
        {
            Object.Destroy(source);
            error = "The selected image could not be read.";
            return false;
        }
        // For example, a 1200x800 image gives side 800, size 512, left 200 and bottom 0. Each
        // output pixel then samples the source at integer steps of 800/512, picking the nearest
        // pixel.
        int side = Mathf.Min(source.width, source.height);
        int size = Mathf.Min(side, MaxAvatarSide);
        int left = (source.width - side) / 2, bottom = (source.height - side) / 2;
        Color[] pixels = source.GetPixels();
        var square = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                square[y * size + x] = pixels[(bottom + y * side / size) * source.width + left + x * side / size];
        Object.Destroy(source);
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.SetPixels(square);
        texture.Apply();
        // The 1 MB limit is checked after encoding, so it applies to the PNG, not to the uploaded
        // bytes.
        byte[] encoded = texture.EncodeToPNG();
        Object.Destroy(texture);
        if (encoded.Length > MaxAvatarBytes)
        {
            error = "The processed profile picture must be 1 MB or smaller.";
            return false;
        }
        pngBytes = encoded;
        return true;
    }

    public static bool CacheServerProfileAvatar(string id, byte[] bytes, out string error)
    {
        // If the bytes cannot be decoded, the method returns before anything is destroyed, so the
        // earlier cached sprite and id stay in place.
        Sprite sprite = CreateSprite(bytes, "ServerProfileAvatar");
        if (sprite == null)
        {
            error = "The profile picture could not be read.";
            return false;
        }
        error = null;
        if (serverAvatar != null) { Object.Destroy(serverAvatar.texture); Object.Destroy(serverAvatar); }
        serverAvatar = sprite;
        // A null id is stored as empty, which ProfileAvatarSprite treats as having no picture.
        serverAvatarId = id ?? string.Empty;
        return true;
    }

    static Sprite CreateSprite(byte[] bytes, string name)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
        if (bytes == null || bytes.Length == 0 || !texture.LoadImage(bytes))
        {
            Object.Destroy(texture);
            return null;
        }
        // Uses the whole texture with a centred pivot and 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
        sprite.name = name;
        return sprite;
    }
}
