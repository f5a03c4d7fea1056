/*
 * Defines the UI palette, parsed from hex strings during static initialization, along with spacing
 * and text-size constants and two helpers that style TextMeshPro labels. ConfigureText sets a
 * plain cream, regular-weight base look. ApplyUsernameStyle picks a top-to-bottom gradient from a
 * role string, or resets the label to flat cream for any other role.
 */
using TMPro;
using UnityEngine;

/// Design tokens · Royal dark palette: the visual system.
public static class RoyalTheme
{
    public static readonly Color Ink = Hex("071B16");
    public static readonly Color Deep = Hex("03110E");
    public static readonly Color DeepSoft = Hex("081D18");
    public static readonly Color Green = Hex("0D2B24");
    public static readonly Color GreenLight = Hex("163C32");
    public static readonly Color Mint = Hex("A9DCC9");
    public static readonly Color Gold = Hex("F0B956");
    public static readonly Color GoldDark = Hex("A9782A");
    public static readonly Color Cream = Hex("F4F0E8");
    public static readonly Color Muted = Hex("91A59D");
    public static readonly Color Danger = Hex("A8464F");
    public static readonly Color Hairline = Hex("28483F");
    public static readonly Color Scrim = Hex("020A08");

    /// <summary>
    /// Keeps the RGB channels and replaces only the alpha.
    /// </summary>
    public static Color WithAlpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

    // Primary spacing and type scale used when code creates or redesigns a screen.
    public const float RadiusSmall = 10f, RadiusMedium = 16f, RadiusLarge = 24f;
    public const float SpaceSmall = 8f, Space = 16f, SpaceLarge = 24f, SpaceSection = 40f;
    public const float DisplaySize = 50f, TitleSize = 34f, HeadingSize = 24f, BodySize = 17f, CaptionSize = 13f;

    public static void ConfigureText(TMP_Text text)
    {
        if (text == null) return;
        // Rich text is turned on and character and word spacing are reset to zero, so earlier
        // styling does not carry over.
        text.richText = true;
        text.color = Cream; text.characterSpacing = 0; text.wordSpacing = 0;
        text.fontWeight = FontWeight.Regular;
    }

    public static void ApplyUsernameStyle(TMP_Text text, string role)
    {
        if (text == null) return;
        // Rich text is turned off so tags inside user-chosen names appear literally. The gradient
        // preset is cleared so it cannot override the gradient set below.
        text.richText = false; text.colorGradientPreset = null;
        Color top,bottom;
        // The role is trimmed and upper-cased before matching, so " vip+ " matches "VIP+". A null
        // role yields null and falls to the default case.
        switch (role?.Trim().ToUpperInvariant())
        {
            case "VIP": top=Hex("B4FFCC"); bottom=Hex("25DB65"); break;
            case "VIP+": top=Hex("FFF4B0"); bottom=Hex("FFB31F"); break;
            // Mod and Admin share the red moderator treatment.
            case "MOD": case "ADMIN": top=Hex("FF8585"); bottom=Hex("FF202F"); break;
            default:
                // Member and unknown roles use the default label color instead of
                // inheriting the red profile name gradient from the scene.
                text.enableVertexGradient = false;
                text.colorGradient = new VertexGradient(Color.white);
                text.color = Cream;
                return;
        }
        // A white base color stops the gradient from being tinted. The colors fill top-left,
        // top-right, bottom-left and bottom-right, giving a vertical top-to-bottom blend.
        text.color = Color.white;
        text.colorGradient = new VertexGradient(top,top,bottom,bottom);
        text.enableVertexGradient = true;
    }

    static Color Hex(string value)
    {
        // The '#' prefix is added for ColorUtility, which reads six hex digits as an opaque RGB
        // color.
        ColorUtility.TryParseHtmlString("#" + value, out var color);
        return color;
    }
}
