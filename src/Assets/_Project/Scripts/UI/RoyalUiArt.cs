/*
 * Gear and Star are 64×64 icons made the first time they are read and cached in static fields.
 * They are rebuilt if the sprite or its texture has been destroyed. Panel builds a new rounded,
 * bordered rectangle each time it is called. The result is nine-sliced so it can stretch without
 * distorting its corners. Icon tests a shape rule once per pixel, using the pixel's distance and
 * angle from the centre.
 */
using UnityEngine;

/// Sprites drawn in code for panels and small icons, so the UI needs no imported art.
public static class RoyalUiArt
{
    /// <summary>
    /// Cached sprites. Alive relies on Unity's null comparison, so a destroyed sprite or texture
    /// counts as missing and is rebuilt.
    /// </summary>
    static Sprite gear, star;

    /// <summary>
    /// A ring from radius 9 to the teeth. Where cos(8·angle) exceeds .25 the radius is 29,
    /// otherwise 23, which gives eight teeth.
    /// </summary>
    public static Sprite Gear => Alive(gear) ? gear : gear = Icon("RoyalGear", (d, angle) =>
        d <= (Mathf.Cos(angle * 8f) > .25f ? 29f : 23f) && d >= 9f);

    public static Sprite Star => Alive(star) ? star : star = Icon("RoyalStar", (d, angle) =>
    {
        // t is 1 at five angles, one straight up (angle π/2), and 0 halfway between them. The
        // radius therefore runs from 30 at each tip down to 12 in each notch.
        float t = (Mathf.Cos(5f * (angle - Mathf.PI * .5f)) + 1f) * .5f;
        return d <= 12f + 18f * t * t;
    });

    public static Sprite Panel(int width, int height, int radius, int border, Color fill, Color edge, string name)
    {
        var texture = NewTexture(width, height, name);
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
        {
            // Pixels where the outer rounded shape's distance is positive are left transparent.
            if (RoyalButtonSkin.RoundedDistance(x, y, width, height, radius, 0) > 0f) { pixels[y * width + x] = Color.clear; continue; }
            // The inner shape is inset by the border width and its radius is reduced by it. Pixels
            // between the two shapes get the edge colour; pixels inside the inner shape get the
            // fill.
            pixels[y * width + x] = RoyalButtonSkin.RoundedDistance(x, y, width, height, Mathf.Max(0, radius - border), border) > 0f ? edge : fill;
        }
        texture.SetPixels(pixels); texture.Apply();
        // The slice border covers the corner radius plus the border. With radius 24 and border 3,
        // 28 pixels on each side stay unstretched.
        float slice = radius + border + 1;
        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
        // HideAndDontSave keeps the sprite out of the hierarchy and out of saved scenes, so Unity
        // does not unload it on its own.
        sprite.name = name; sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static Sprite Icon(string name, System.Func<float, float, bool> inside)
    {
        const int size = 64;
        var texture = NewTexture(size, size, name);
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
        {
            // Measuring from 31.5 puts the centre between the middle pixels, so the 64-pixel shape
            // is symmetric. Atan2 gives radians, zero along +x and growing counter-clockwise.
            float dx = x - 31.5f, dy = y - 31.5f;
            pixels[y * size + x] = inside(Mathf.Sqrt(dx * dx + dy * dy), Mathf.Atan2(dy, dx)) ? RoyalTheme.Cream : Color.clear;
        }
        texture.SetPixels(pixels); texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100f);
        sprite.name = name; sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static Texture2D NewTexture(int width, int height, string name) => new Texture2D(width, height, TextureFormat.RGBA32, false)
    {
        name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
    };

    static bool Alive(Sprite sprite) => sprite != null && sprite.texture != null;
}
