/*
 * Holds the fixed list of card skins the game offers. Each skin is an immutable record of texts,
 * price, back and front texture paths under Resources, and tint and accent colours. The first
 * entry is the default that other code falls back to, and lookups by id scan the list.
 */
using UnityEngine;

public sealed class CardSkinDefinition
{
    public readonly string id;
    public readonly string title;
    public readonly string description;
    public readonly string backResourcePath;
    public readonly string frontResourcePath;
    public readonly int price;
    public readonly Color backTint;
    public readonly Color frontTint;
    public readonly Color accent;

    /// <summary>
    /// Arguments come in a different order from the fields: price comes before the two resource
    /// paths.
    /// </summary>
    public CardSkinDefinition(
        string id,
        string title,
        string description,
        int price,
        string backResourcePath,
        string frontResourcePath,
        Color backTint,
        Color frontTint,
        Color accent)
    {
        this.id = id;
        this.title = title;
        this.description = description;
        this.price = price;
        this.backResourcePath = backResourcePath;
        this.frontResourcePath = frontResourcePath;
        this.backTint = backTint;
        this.frontTint = frontTint;
        this.accent = accent;
    }
}

public static class CardSkinCatalog
{
    /// <summary>
    /// Order matters, because Default is whichever entry is first. All four skins share one front
    /// path, so CardSkinArt builds a single front sprite for them, named after whichever skin asked
    /// first, e.g. default_Front_Runtime.
    /// </summary>
    public static readonly CardSkinDefinition[] All =
    {
        new CardSkinDefinition(
            "default",
            "Classic Forest",
            "Quiet forest-green signature set",
            0,
            "Art/DurakRoyaleCardBackDefault",
            "Art/DurakRoyaleCardFrontDefault",
            Color.white,
            Color.white,
            RoyalTheme.Gold),
        new CardSkinDefinition(
            "royal_sapphire",
            "Royal Sapphire",
            "Midnight blue geometric set",
            0,
            "Art/DurakRoyaleCardBack",
            "Art/DurakRoyaleCardFrontDefault",
            Color.white,
            Color.white,
            new Color(0.35f, 0.58f, 0.78f, 1)),
        new CardSkinDefinition(
            "emerald_crown",
            "Emerald Crown",
            "Emerald tournament set",
            850,
            "Art/DurakRoyaleCardBackEmerald",
            "Art/DurakRoyaleCardFrontDefault",
            Color.white,
            Color.white,
            new Color(0.35f, 0.76f, 0.58f, 1)),
        new CardSkinDefinition(
            "crimson_velvet",
            "Crimson Velvet",
            "Oxblood collector set",
            900,
            "Art/DurakRoyaleCardBackCrimson",
            "Art/DurakRoyaleCardFrontDefault",
            Color.white,
            Color.white,
            new Color(0.78f, 0.35f, 0.4f, 1))
    };

    public static CardSkinDefinition Default => All[0];

    /// <summary>
    /// Matches ids by case-sensitive ordinal equality and returns the first hit. Null, empty or
    /// unknown ids give null rather than the default, so callers that want a fallback must apply
    /// Default themselves.
    /// </summary>
    public static CardSkinDefinition ById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        foreach (CardSkinDefinition skin in All)
        {
            if (skin.id == id)
                return skin;
        }
        return null;
    }
}
