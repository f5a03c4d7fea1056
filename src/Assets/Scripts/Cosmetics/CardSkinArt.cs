/*
 * Turns a card skin's back and front image paths into sprites, loading each texture from Resources
 * once and wrapping the whole texture in a centre-pivoted sprite. A null skin falls back to the
 * catalog default. Sprites are cached by resource path, so skins sharing a path share one sprite.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CardSkinArt
{
    static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetPlayModeCache()
    {
        // Static fields can outlive a play session, so cached sprites are dropped at startup.
        sprites.Clear();
    }

    public static Sprite Get(CardSkinDefinition skin)
    {
        return GetBack(skin);
    }

    public static Sprite GetBack(CardSkinDefinition skin)
    {
        if (skin == null)
            skin = CardSkinCatalog.Default;
        return GetPath(skin.backResourcePath, skin.id + "_Back");
    }

    public static Sprite GetFront(CardSkinDefinition skin)
    {
        if (skin == null)
            skin = CardSkinCatalog.Default;
        return GetPath(skin.frontResourcePath, skin.id + "_Front");
    }

    static Sprite GetPath(string resourcePath, string spriteName)
    {
        if (string.IsNullOrEmpty(resourcePath))
            return null;
        if (sprites.TryGetValue(resourcePath, out Sprite cached))
        {
            // Unity's overloaded null check also matches destroyed objects. An entry whose sprite
            // or texture is gone is dropped and rebuilt below.
            if (cached != null && cached.texture != null)
                return cached;
            sprites.Remove(resourcePath);
        }

        Texture2D texture = Resources.Load<Texture2D>(resourcePath);
        if (texture == null)
            return null;
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            100f);
        sprite.name = spriteName + "_Runtime";
        sprites[resourcePath] = sprite;
        return sprite;
    }
}
