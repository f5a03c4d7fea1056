/*
 * Holds a fixed table of 22 emotes built by three factory methods. Six are free chat bubbles whose
 * bubble text is their message. Eight are diamond-priced cats, each with a resource path under
 * "Emotes/". Eight are coin-priced emojis, each with an atlas index from 0 to 7. The static
 * helpers read this table: FreeIds lists the free bubbles, ById finds one emote, and Count counts
 * the priced emotes per currency.
 */
using System.Collections.Generic;

public enum EmoteCurrency { Coins, Diamonds }

/// <summary>
/// An immutable emote entry. atlasIndex is -1 and resourcePath is null wherever the entry does not
/// use them.
/// </summary>
public sealed class EmoteDefinition
{
    public readonly string id;
    public readonly string title;
    public readonly string message;
    public readonly string icon;
    public readonly string bubbleText;
    public readonly int price;
    public readonly EmoteCurrency currency;
    public readonly string resourcePath;
    public readonly int atlasIndex;

    public EmoteDefinition(
        string id,
        string title,
        string message,
        string icon,
        string bubbleText,
        int price,
        EmoteCurrency currency,
        string resourcePath,
        int atlasIndex)
    {
        this.id = id;
        this.title = title;
        this.message = message;
        this.icon = icon;
        this.bubbleText = bubbleText;
        this.price = price;
        this.currency = currency;
        this.resourcePath = resourcePath;
        this.atlasIndex = atlasIndex;
    }

    /// <summary>
    /// The kind of emote is decided by bubble text alone, and only Bubble sets any.
    /// </summary>
    public bool IsChatBubble => !string.IsNullOrEmpty(bubbleText);
}

public static class EmoteCatalog
{
    public static readonly EmoteDefinition[] All =
    {
        Bubble("gg", "Good Game", "Good Game!", "GG"),
        Bubble("well_played", "Well Played", "Well Played!", "WP"),
        Bubble("wow", "Wow", "Wow!", "!"),
        Bubble("good_luck", "Good Luck", "Good Luck!", "GL"),
        Bubble("haha", "Haha", "Haha!", "HA"),
        Bubble("hmm", "Hmm", "Hmm...", "?"),
        Cat("cat_grin", "Grinning Cat", "😸", 30),
        Cat("cat_joy", "Tears of Joy", "😹", 30),
        Cat("cat_love", "Heart Eyes", "😻", 45),
        Cat("cat_smirk", "Smirk Cat", "😼", 45),
        Cat("cat_kiss", "Kissing Cat", "😽", 60),
        Cat("cat_shock", "Weary Cat", "🙀", 60),
        Cat("cat_cry", "Crying Cat", "😿", 75),
        Cat("cat_pout", "Pouting Cat", "😾", 75),
        Phone("emoji_smile", "Big Smile", "😀", 250, 0),
        Phone("emoji_laugh", "Laughing", "😂", 250, 1),
        Phone("emoji_cool", "Cool", "😎", 300, 2),
        Phone("emoji_wink", "Wink", "😉", 300, 3),
        Phone("emoji_think", "Thinking", "🤔", 350, 4),
        Phone("emoji_angry", "Angry", "😡", 350, 5),
        Phone("emoji_sob", "Sobbing", "😭", 400, 6),
        Phone("emoji_fire", "On Fire", "🔥", 500, 7)
    };

    /// <summary>
    /// Yields the ids of bubbles priced at zero; with the table as it stands, that is all six.
    /// </summary>
    public static IEnumerable<string> FreeIds
    {
        get
        {
            foreach (EmoteDefinition emote in All)
                if (emote.IsChatBubble && emote.price == 0)
                    yield return emote.id;
        }
    }

    /// <summary>
    /// A linear, case-sensitive search. A null, empty or unknown id gives null.
    /// </summary>
    public static EmoteDefinition ById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        foreach (EmoteDefinition emote in All)
            if (emote.id == id)
                return emote;
        return null;
    }

    /// <summary>
    /// Chat bubbles are left out even though they carry Coins, so each currency currently counts 8.
    /// </summary>
    public static int Count(EmoteCurrency currency)
    {
        int count = 0;
        foreach (EmoteDefinition emote in All)
            if (!emote.IsChatBubble && emote.currency == currency)
                count++;
        return count;
    }

    /// <summary>
    /// The message doubles as the bubble text. Bubbles are free, carry Coins, and have no path or
    /// atlas index.
    /// </summary>
    static EmoteDefinition Bubble(string id, string title, string message, string icon) =>
        new EmoteDefinition(id, title, message, icon, message, 0, EmoteCurrency.Coins, null, -1);

    /// <summary>
    /// The icon serves as both message and icon. The path is built from the id, as in
    /// "Emotes/cat_grin".
    /// </summary>
    static EmoteDefinition Cat(string id, string title, string icon, int price) =>
        new EmoteDefinition(id, title, icon, icon, null, price, EmoteCurrency.Diamonds, "Emotes/" + id, -1);

    /// <summary>
    /// Coin-priced, with no resource path; the given atlas index picks its picture.
    /// </summary>
    static EmoteDefinition Phone(string id, string title, string icon, int price, int atlasIndex) =>
        new EmoteDefinition(id, title, icon, icon, null, price, EmoteCurrency.Coins, null, atlasIndex);
}
