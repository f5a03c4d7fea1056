/*
 * Supplies emote sprites from one of two sources. An emote with its own resource path gets a
 * sprite of its whole texture, cached by emote id. Any other emote gets a square cut from a shared
 * four-by-two atlas, cached by atlas index. Both caches and the atlas reference are reset at
 * startup.
 */
using System.Collections.Generic;
using UnityEngine;

public static class EmoteArt
{
    const int Columns = 4;
    const int Rows = 2;
    static readonly Dictionary<string, Sprite> authored = new Dictionary<string, Sprite>();
    static readonly Dictionary<int, Sprite> sprites = new Dictionary<int, Sprite>();
    static Texture2D atlas;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetPlayModeCache()
    {
        sprites.Clear();
        authored.Clear();
        atlas = null;
    }

    public static Sprite Get(EmoteDefinition emote)
    {
        if (emote == null) return null;

        if (!string.IsNullOrEmpty(emote.resourcePath))
        {
            if (authored.TryGetValue(emote.id, out Sprite art) && art != null) return art;
            Texture2D texture = Resources.Load<Texture2D>(emote.resourcePath);
            // A missing texture is not cached, so a later call tries loading it again.
            if (texture == null) return null;
            art = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            art.name = emote.id;
            authored[emote.id] = art;
            return art;
        }

        if (emote.atlasIndex < 0)
            return null;
        if (sprites.TryGetValue(emote.atlasIndex, out Sprite cached) && cached != null)
            return cached;
        atlas ??= Resources.Load<Texture2D>("UI/PhoneEmojiAtlas");
        if (atlas == null) return null;

        // Cells are numbered row by row from the top left, but texture coordinates start at the
        // bottom, hence the flipped row. With a 1024x600 atlas, index 5 gives row 1, column 1,
        // cell 256x300, square 256, left 256 and y (300-256)*0.75 = 33. A row 0 square sits at 300
        // + 22.
        float cellWidth = atlas.width / (float)Columns;
        float cellHeight = atlas.height / (float)Rows;
        float cellSize = Mathf.Min(cellWidth, cellHeight);
        int row = emote.atlasIndex / Columns;
        int column = emote.atlasIndex % Columns;
        int textureRow = Rows - 1 - row;
        float left = column * cellWidth + (cellWidth - cellSize) * 0.5f;
        float bottom = (cellHeight - cellSize) * (row == 1 ? 0.75f : 0.5f);
        float y = textureRow * cellHeight + bottom;
        Sprite sprite = Sprite.Create(
            atlas,
            new Rect(left, y, cellSize, cellSize),
            new Vector2(0.5f, 0.5f),
            100f);
        sprites[emote.atlasIndex] = sprite;
        return sprite;
    }

    /// <summary>
    /// Exact, case-sensitive match on the message; returns null when no emote has it.
    /// </summary>
    public static EmoteDefinition ByMessage(string message)
    {
        foreach (EmoteDefinition emote in EmoteCatalog.All)
            if (emote.message == message) return emote;
        return null;
    }
}
