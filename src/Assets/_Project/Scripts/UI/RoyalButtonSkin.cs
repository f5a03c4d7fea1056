/*
 * Builds UGUI sprites and assigns them to Image and Button components: rounded panels, button
 * backgrounds, chat bubbles, a gold shimmer band and a VIP crown. Each sprite is either drawn
 * pixel by pixel or loaded from Resources. Each Apply method returns early on a null image,
 * creates its sprite on first use into a static field, then sets the sprite, image type and color.
 * Button sprites are cached per kind in a dictionary and rebuilt if the sprite or its texture has
 * been destroyed. Bind attaches a driver that reapplies the skin whenever the button is enabled.
 * AddGoldenShimmer attaches a component that sweeps a masked highlight across the button.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class RoyalButtonSkin
{
    public const float ChatBubbleAspect = 1.7768332f;
    public const float TwoLineChatBubbleAspect = 3f / 2f;
    /// <summary>
    /// Filled by Get. An entry whose sprite or texture was destroyed is removed there and built
    /// again on the next request.
    /// </summary>
    static readonly Dictionary<RoyalButtonKind, Sprite> sprites = new Dictionary<RoyalButtonKind, Sprite>();
    static Sprite emotePanelSprite;
    static Sprite chatBubbleSprite;
    static Sprite twoLineChatBubbleSprite;
    static Sprite lobbyPanelSprite;
    static Sprite lobbyRowSprite;
    static Sprite profilePanelSprite;
    static Sprite avatarFrameSprite;
    static Sprite currencyPanelSprite;
    static Sprite identityGlassSprite;
    static Sprite shimmerSprite;
    static Sprite vipCrownSprite;
    static TMP_FontAsset chatBubbleFont;

    /// Scene references should never survive Exit Play Mode.
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetPlayModeCache()
    {
        // Clearing every cache makes each Apply method build its sprite again on first use in the
        // new play session.
        sprites.Clear();
        emotePanelSprite = null;
        chatBubbleSprite = null;
        twoLineChatBubbleSprite = null;
        lobbyPanelSprite = null;
        lobbyRowSprite = null;
        profilePanelSprite = null;
        avatarFrameSprite = null;
        currencyPanelSprite = null;
        identityGlassSprite = null;
        shimmerSprite = null;
        vipCrownSprite = null;
        chatBubbleFont = null;
    }

    /// <summary>
    /// Loads the bold SDF font once and falls back to TMP's default font asset when the load
    /// returns null. If both are null, nothing is cached and the load is tried again on the next
    /// access.
    /// </summary>
    public static TMP_FontAsset ChatBubbleFont => chatBubbleFont ?? (chatBubbleFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/Roboto-Bold SDF") ?? TMP_Settings.defaultFontAsset);

    public static void ApplyIdentityGlass(Image image)
    {
        if (image == null) return;
        // Created once and shared by every image that receives it, so changing the sprite affects
        // all of them.
        if (identityGlassSprite is null) identityGlassSprite = CreateIdentityGlass();
        image.sprite = identityGlassSprite;
        // The sprite has 18-pixel borders, so sliced mode keeps its 14-pixel corners unscaled
        // while the middle stretches.
        image.type = Image.Type.Sliced;
        image.preserveAspect = false;
    }

    public static void ApplyProfilePanel(Image image)
    {
        if (image == null) return;
        // The sprite is a 120×120 texture with a 20-pixel corner radius and a 1-pixel hairline
        // edge.
        if (profilePanelSprite is null) profilePanelSprite = CreateRoyalPanel(120, 120, 20, 1, RoyalTheme.WithAlpha(RoyalTheme.DeepSoft, .98f), RoyalTheme.WithAlpha(RoyalTheme.DeepSoft, .98f), RoyalTheme.WithAlpha(RoyalTheme.Hairline, .78f), "PremiumPanel");
        ApplySliced(image, profilePanelSprite);
    }

    public static void ApplyAvatarFrame(Image image)
    {
        if (image == null) return;
        // Uses a larger radius (28) and a thicker border (2) than the other panels, with a gold
        // edge.
        if (avatarFrameSprite is null) avatarFrameSprite = CreateRoyalPanel(96, 96, 28, 2, RoyalTheme.Ink, RoyalTheme.Ink, RoyalTheme.WithAlpha(RoyalTheme.Gold, .64f), "PremiumAvatarFrame");
        ApplySliced(image, avatarFrameSprite);
    }

    public static void ApplyCurrencyPanel(Image image)
    {
        if (image == null) return;
        if (currencyPanelSprite is null) currencyPanelSprite = CreateRoyalPanel(96, 48, 12, 1, RoyalTheme.WithAlpha(RoyalTheme.Ink, .94f), RoyalTheme.WithAlpha(RoyalTheme.Ink, .94f), RoyalTheme.WithAlpha(RoyalTheme.Hairline, .78f), "PremiumBalancePanel");
        ApplySliced(image, currencyPanelSprite);
    }

    public static void ApplyVipCrown(Image image)
    {
        // The crown is a drawn shape rather than a stretchable panel, so it uses Simple mode with
        // preserveAspect. Raycasts are turned off so the crown never blocks clicks on elements
        // beneath it.
        if (image == null) return;
        if (vipCrownSprite is null) vipCrownSprite = CreateVipCrown();
        image.sprite = vipCrownSprite;
        image.type = Image.Type.Simple;
        image.preserveAspect = true;
        image.color = Color.white;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Callers must pass a non-null image; each public caller checks for this first. preserveAspect
    /// is left as it was.
    /// </summary>
    static void ApplySliced(Image image, Sprite sprite)
    {
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.color = Color.white;
    }

    public static void ApplyEmotePanel(Image image)
    {
        if (image == null) return;
        // Unity's == check also treats a destroyed sprite as missing, so the tile is built again
        // in that case.
        if (emotePanelSprite == null) emotePanelSprite = CreateEmotePanel();
        image.sprite = emotePanelSprite;
        image.type = Image.Type.Sliced;
        image.color = Color.white;
    }

    /// <summary>
    /// Returns true only when the trimmed text still contains an ordinary space. For example, "gg"
    /// gives false and " good game " gives true. Tabs do not count as spaces.
    /// </summary>
    public static bool NeedsTwoLineChatBubble(string text) =>
        !string.IsNullOrWhiteSpace(text) && text.Trim().Contains(" ");

    public static string FormatChatBubbleText(string text)
    {
        // A null input becomes an empty string, so the result is never null.
        var trimmed = text?.Trim() ?? string.Empty;
        if (!NeedsTwoLineChatBubble(trimmed)) return trimmed;

        // Splits at the first space only: "nice hand mate" becomes "nice\nhand mate".
        var first = trimmed.IndexOf(' ');
        return trimmed.Substring(0, first) + "\n" + trimmed.Substring(first + 1);
    }

    public static void ApplyChatBubble(Image image, bool twoLine = false)
    {
        if (image == null) return;
        // The two-line bubble prefers its own authored texture and falls back to the procedural
        // one-line bubble. CreateChatBubble also tries its authored frame first.
        if (twoLine)
        {
            if (twoLineChatBubbleSprite is null)
                twoLineChatBubbleSprite = CreateAuthoredChatBubble("UI/ChatBubbleTwoLine-v2", "ChatBubbleTwoLineV2") ?? CreateChatBubble();
        }
        else if (chatBubbleSprite is null)
        {
            chatBubbleSprite = CreateChatBubble();
        }

        image.sprite = twoLine ? twoLineChatBubbleSprite : chatBubbleSprite;
        image.type = Image.Type.Simple;
        // Simple mode with preserveAspect scales the bubble uniformly instead of slicing it, so
        // the tail and outline keep their shape.
        image.preserveAspect = true;
        image.color = Color.white;
    }

    public static void ApplyLobbyPanel(Image image, bool row = false)
    {
        if (image == null) return;
        if (row)
        {
            // Rows use a green fill and panels use DeepSoft; both share the hairline edge and are
            // cached separately.
            if (lobbyRowSprite == null) lobbyRowSprite = CreateGlassPanel(true);
            image.sprite = lobbyRowSprite;
        }
        else
        {
            if (lobbyPanelSprite == null) lobbyPanelSprite = CreateGlassPanel(false);
            image.sprite = lobbyPanelSprite;
        }
        image.type = Image.Type.Sliced;
        image.color = Color.white;
    }

    public static void Bind(Button button, RoyalButtonKind kind)
    {
        if (button == null) return;
        // An existing driver is reused, so repeated Bind calls never stack components.
        var driver = button.GetComponent<RoyalButtonSkinDriver>();
        if (driver == null) driver = button.gameObject.AddComponent<RoyalButtonSkinDriver>();
        driver.kind = kind;
        // If the driver was just added to an active object, its OnEnable has already run with the
        // default kind. This explicit call then applies the requested kind.
        Apply(button, kind);
    }
    public static void AddGoldenShimmer(Button button)
    {
        // Returns without adding anything if a shimmer is already attached, so the call can be
        // repeated safely.
        if (button == null || button.GetComponent<RoyalGoldShimmer>() != null) return;
        button.gameObject.AddComponent<RoyalGoldShimmer>();
    }

    internal static Sprite GoldenShimmerSprite()
    {
        // Rebuilt when the sprite or its texture has been destroyed, not only on first use.
        if (shimmerSprite != null && shimmerSprite.texture != null) return shimmerSprite;
        var texture = new Texture2D(64, 4, TextureFormat.RGBA32, false) { name = "GoldenButtonShimmer" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color[64 * 4];
        for (var y = 0; y < 4; y++) for (var x = 0; x < 64; x++)
        {
            // dx is each column's distance from the texture's horizontal center, on a 0 to 1
            // scale. Column 0 gives 0.984 and column 32 gives 0.016.
            var dx = Mathf.Abs(((x + .5f) / 64f) * 2f - 1f);
            // The squared falloff peaks near 0.33 at the center and is almost 0 at the edges.
            // Column 32 gives (0.984)² × 0.34 ≈ 0.33.
            var alpha = Mathf.Pow(1f - dx, 2f) * .34f;
            pixels[y * 64 + x] = new Color(1f, .96f, .72f, alpha);
        }
        texture.SetPixels(pixels); texture.Apply();
        shimmerSprite = Sprite.Create(texture, new Rect(0, 0, 64, 4), new Vector2(.5f, .5f), 100); shimmerSprite.name = "GoldenButtonShimmer"; shimmerSprite.hideFlags = HideFlags.HideAndDontSave;
        return shimmerSprite;
    }

    public static void Apply(Button button, RoyalButtonKind kind)
    {
        if (button == null) return;
        // The button's object must also have an Image. The sprite is drawn white so the Button's
        // color tint alone controls state colors.
        var image = button.GetComponent<Image>(); image.sprite = Get(kind); image.type = Image.Type.Sliced; image.preserveAspect = false; image.color = Color.white;
        button.targetGraphic = image;
        var colors = button.colors;
        colors.normalColor = Color.white;
        // Channels above 1, multiplied onto the white base, brighten the button slightly on hover.
        // The pressed and disabled tints darken it, and disabled also fades it.
        colors.highlightedColor = new Color(1.06f, 1.06f, 1.06f, 1f);
        colors.pressedColor = new Color(.78f, .8f, .79f, 1f);
        colors.selectedColor = new Color(.95f, .98f, .97f, 1f);
        colors.disabledColor = new Color(.43f, .48f, .46f, .62f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = .08f;
        button.colors = colors;
    }

    /// <summary>
    /// Dark text on the gold Primary button; cream text on every other kind.
    /// </summary>
    public static Color LabelColor(RoyalButtonKind kind) { return kind == RoyalButtonKind.Primary ? RoyalTheme.Deep : RoyalTheme.Cream; }

    static Sprite Get(RoyalButtonKind kind)
    {
        if (sprites.TryGetValue(kind, out var cached))
        {
            if (cached != null && cached.texture != null) return cached;
            sprites.Remove(kind);
        }
        var (fill, edge) = Palette(kind);
        // Each kind gets a 96×48 panel with a 13-pixel radius and a 2-pixel edge, named after the
        // kind.
        var sprite = RoyalUiArt.Panel(96, 48, 13, 2, fill, edge, "RoyalButton_" + kind);
        sprites[kind] = sprite;
        return sprite;
    }

    static Sprite CreateEmotePanel()
    {
        return CreateRoyalPanel(80, 80, 12, 1, RoyalTheme.Green, RoyalTheme.Green, RoyalTheme.WithAlpha(RoyalTheme.Hairline, .8f), "PremiumEmoteTile");
    }

    static Sprite CreateChatBubble()
    {
        var authored = CreateAuthoredChatBubble("UI/ChatBubbleFrame-v2", "ChatBubbleFrameV2");
        if (authored != null) return authored;

        // Procedural fallback, used when the authored frame cannot be loaded: a 128×84 texture
        // whose lowest 14 rows hold the tail and whose upper 70 rows hold the rounded body.
        var texture = new Texture2D(128, 84, TextureFormat.RGBA32, false) { name = "ChatBubble" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color[128 * 84];
        var fill = RoyalTheme.Cream;
        var edge = RoyalTheme.WithAlpha(RoyalTheme.Hairline, .55f);
        const int radius = 16;
        const int border = 2;
        const int tailHeight = 14;
        for (var y = 0; y < 84; y++) for (var x = 0; x < 128; x++)
        {
            // Tail pixels satisfy |x−28| ≤ y+2 inside columns 20 to 42. At y=0 that is columns 26
            // to 30; by y=13 it is clipped to 20 to 42. The tail therefore widens toward the body,
            // and it is fill-colored with no edge.
            var tail = y < tailHeight && x >= 20 && x <= 42 && Mathf.Abs(x - 28) <= y + 2;
            if (tail) { pixels[y * 128 + x] = fill; continue; }
            if (y < tailHeight) { pixels[y * 128 + x] = Color.clear; continue; }
            var bodyY = y - tailHeight;
            var bodyHeight = 84 - tailHeight;
            // A positive value means the pixel lies outside the radius-16 rounded body, measured
            // in body coordinates that start above the tail.
            var outside = RoundedDistance(x, bodyY, 128, bodyHeight, radius);
            if (outside > 0f) { pixels[y * 128 + x] = Color.clear; continue; }
            // The second test uses a rectangle inset by 2 pixels with a radius of 14. Pixels
            // inside the body but outside that inner shape form the 2-pixel edge ring.
            pixels[y * 128 + x] = RoundedDistance(x, bodyY, 128, bodyHeight, radius - border, border) > 0f ? edge : fill;
        }
        texture.SetPixels(pixels); texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 128, 84), new Vector2(.5f, .5f), 100); sprite.name = "ChatBubbleSkin"; sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static Sprite CreateAuthoredChatBubble(string resourcePath, string name)
    {
        var texture = Resources.Load<Texture2D>(resourcePath);
        // Returns null when the resource is missing, which tells the caller to use its fallback.
        if (texture == null) return null;

        // Use the whole texture, transparent inset included; no cropping.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
        sprite.name = name; sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static Sprite CreateGlassPanel(bool row)
    {
        var fill = row ? RoyalTheme.WithAlpha(RoyalTheme.Green, .95f) : RoyalTheme.WithAlpha(RoyalTheme.DeepSoft, .96f);
        return RoyalUiArt.Panel(96, 64, 10, 2, fill, RoyalTheme.WithAlpha(RoyalTheme.Hairline, .82f), row ? "LobbyRow" : "LobbyPanel");
    }

    static Sprite CreateIdentityGlass()
    {
        // The texture is a 96×64 rounded rectangle with a radius of 14, filled with Ink at 0.9
        // alpha. Pixels outside the shape are left transparent.
        var texture = new Texture2D(96, 64, TextureFormat.RGBA32, false) { name = "IdentityGlass" }; texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp; texture.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color[96 * 64];
        for (var y = 0; y < 64; y++) for (var x = 0; x < 96; x++)
        {
            var outside = RoundedDistance(x, y, 96, 64, 14);
            pixels[y * 96 + x] = outside <= 0f ? RoyalTheme.WithAlpha(RoyalTheme.Ink, .9f) : Color.clear;
        }
        texture.SetPixels(pixels); texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 96, 64), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.Tight, new Vector4(18, 18, 18, 18)); sprite.name = "IdentityGlassSkin"; sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static Sprite CreateVipCrown()
    {
        var texture = new Texture2D(96, 64, TextureFormat.RGBA32, false) { name = "VipPlusCrown" };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        var points = new[]
        {
            new Vector2(18,9),new Vector2(78,9),new Vector2(75,23),new Vector2(83,50),
            new Vector2(61,36),new Vector2(48,59),new Vector2(35,36),new Vector2(13,50),new Vector2(21,23)
        };
        // Each pixel is tested at its center (x+0.5, y+0.5) against the nine-point crown outline.
        var inside = new bool[96 * 64];
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 96; x++)
                inside[y * 96 + x] = PointInPolygon(new Vector2(x + .5f, y + .5f), points);

        var pixels = new Color[96 * 64];
        var outline = new Color(.52f, .22f, .035f);
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 96; x++)
            {
                var i = y * 96 + x;
                if (!inside[i]) { pixels[i] = Color.clear; continue; }

                // Pixels within 2 of the texture border count as edge. Because of the
                // short-circuit, the neighbor reads below only happen for interior pixels, so i±1
                // and i±96 stay in range. Any inside pixel with an outside neighbor becomes
                // outline.
                var edge = x < 2 || y < 2 || x >= 94 || y >= 62 ||
                    !inside[i - 1] || !inside[i + 1] ||
                    !inside[i - 96] || !inside[i + 96];
                // The value goes from 0 at row 8 to 1 at row 58. Because texture rows start at the
                // bottom, the fill runs from orange at the bottom to yellow at the top.
                var vertical = Mathf.Clamp01((y - 8f) / 50f);
                pixels[i] = edge ? outline : Color.Lerp(new Color(.88f, .43f, .055f), new Color(1f, .84f, .25f), vertical);
            }

        for (var gem = 0; gem < 3; gem++)
        {
            // Three gems centered at x = 34, 48 and 62 on row 18, each a disc of radius 3 (squared
            // distance ≤ 9). They are painted over the fill and outline. The middle gem is Mint
            // and the other two are Cream.
            var center = new Vector2(34 + gem * 14, 18);
            for (var y = 14; y <= 22; y++)
                for (var x = (int)center.x - 4; x <= center.x + 4; x++)
                    if (Vector2.SqrMagnitude(new Vector2(x, y) - center) <= 9f)
                        pixels[y * 96 + x] = gem == 1 ? RoyalTheme.Mint : RoyalTheme.Cream;
        }

        texture.SetPixels(pixels);
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 96, 64), new Vector2(.5f, .5f), 100);
        sprite.name = "VipPlusCrown"; sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static bool PointInPolygon(Vector2 point, Vector2[] polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var pi = polygon[i]; var pj = polygon[j];
            // Even-odd ray cast toward +x: each polygon edge that straddles the point's row and
            // lies to its right flips the result. The straddle test guarantees pi.y ≠ pj.y, so the
            // division never divides by zero.
            if ((pi.y > point.y) != (pj.y > point.y) && point.x < (pj.x - pi.x) * (point.y - pi.y) / (pj.y - pi.y) + pi.x)
                inside = !inside;
        }
        return inside;
    }

    static Sprite CreateRoyalPanel(int width, int height, int radius, int border, Color top, Color bottom, Color edge, string name)
    {
        return RoyalUiArt.Panel(width, height, radius, border, bottom, edge, name);
    }

    internal static float RoundedDistance(int x, int y, int width, int height, int radius, int inset = 0)
    {
        var left = (float)inset; var right = width - 1 - inset; var bottom = (float)inset; var top = height - 1 - inset;
        // Clamps the point into the rectangle shrunk by the radius and returns the distance minus
        // the radius: negative inside, positive outside. With width 128, height 70 and radius 16,
        // point (0,0) clamps to (16,16) and gives about 22.6−16 = 6.6, so it is outside (the cut
        // corner). Point (0,40) gives 0, so it is on the edge.
        var cx = Mathf.Clamp(x, left + radius, right - radius); var cy = Mathf.Clamp(y, bottom + radius, top - radius);
        return Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) - radius;
    }

    static (Color fill, Color edge) Palette(RoyalButtonKind kind)
    {
        switch (kind)
        {
            case RoyalButtonKind.Primary: return (RoyalTheme.Gold, RoyalTheme.Gold);
            case RoyalButtonKind.Action: return (RoyalTheme.GreenLight, RoyalTheme.WithAlpha(RoyalTheme.Mint, .34f));
            case RoyalButtonKind.Shop: return (RoyalTheme.Green, RoyalTheme.WithAlpha(RoyalTheme.Gold, .4f));
            case RoyalButtonKind.Success: return (new Color(.12f,.42f,.29f,1f), RoyalTheme.WithAlpha(RoyalTheme.Mint, .42f));
            case RoyalButtonKind.Danger: return (RoyalTheme.Danger, RoyalTheme.Danger);
            // Any kind without its own case, including ones added later, falls back to the
            // DeepSoft panel look.
            default: return (RoyalTheme.DeepSoft, RoyalTheme.WithAlpha(RoyalTheme.Hairline, .86f));
        }
    }
}

public sealed class RoyalButtonSkinDriver : MonoBehaviour
{
    public RoyalButtonKind kind;
    /// <summary>
    /// Reapplies the kind's sprite and state colors each time the object is enabled. If there is no
    /// Button on the object, Apply returns without doing anything.
    /// </summary>
    void OnEnable() { RoyalButtonSkin.Apply(GetComponent<Button>(), kind); }
}

/// Idle, clipped gold light that reads as polished metal rather than a flat highlight.
public sealed class RoyalGoldShimmer : MonoBehaviour
{
    RectTransform shimmer;
    RectTransform host;
    void Awake()
    {
        // The shimmer is sized and moved relative to the host's rect, so the component must sit on
        // a UI object.
        host = transform as RectTransform;
        // The clip child fills the host and masks with a copy of the host's sprite, with the mask
        // graphic hidden. This limits the shimmer to the button's shape. The host must already
        // have an Image with its sprite set, because the sprite is copied only once, here.
        var clipGo = new GameObject("ShimmerClip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Mask));
        clipGo.transform.SetParent(transform, false);
        // As first sibling, the clip draws before the button's other children, so labels stay on
        // top of the shimmer.
        clipGo.transform.SetAsFirstSibling();
        var clip = clipGo.GetComponent<RectTransform>();
        clip.anchorMin = Vector2.zero; clip.anchorMax = Vector2.one; clip.sizeDelta = Vector2.zero;
        var clipImage = clipGo.GetComponent<Image>();
        clipImage.sprite = GetComponent<Image>().sprite; clipImage.type = Image.Type.Sliced; clipImage.raycastTarget = false;
        clipGo.GetComponent<Mask>().showMaskGraphic = false;

        var go = new GameObject("GoldenShimmer", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(clipGo.transform, false);
        go.transform.SetAsFirstSibling();
        shimmer = go.GetComponent<RectTransform>();
        shimmer.anchorMin = shimmer.anchorMax = new Vector2(.5f, .5f);
        // Tilting the band by −16° makes it sweep diagonally; the oversized height set in Resize
        // keeps it covering the full button height.
        shimmer.localRotation = Quaternion.Euler(0, 0, -16);
        var image = go.GetComponent<Image>();
        image.sprite = RoyalButtonSkin.GoldenShimmerSprite(); image.type = Image.Type.Simple; image.raycastTarget = false;
        Resize();
    }
    void OnRectTransformDimensionsChange() { if (shimmer != null) Resize(); }
    void Resize()
    {
        if (host == null || shimmer == null) return;
        // The band is 24% of the host's width (at least 34 units) and 1.8 times its height. A
        // 200×60 host gives a 48×108 band.
        shimmer.sizeDelta = new Vector2(Mathf.Max(34, host.rect.width * .24f), host.rect.height * 1.8f);
    }
    void Update()
    {
        if (host == null || shimmer == null) return;
        var travel = host.rect.width + shimmer.rect.width;
        // Moves 92 units per second in unscaled time, so the sweep keeps running while the game is
        // paused. The position wraps over the host width plus the band width, centered on the
        // host, so each pass starts and ends fully off the button. For a 200-wide host and a
        // 48-wide band, x runs from −124 to 124, about once every 2.7 s.
        var x = Mathf.Repeat(Time.unscaledTime * 92f, travel) - travel * .5f;
        shimmer.anchoredPosition = new Vector2(x, 0);
    }
}
