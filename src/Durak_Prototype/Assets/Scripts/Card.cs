/// <summary>
/// Models a card of a 36-card deck, six to ace in four suits, and derives its printed labels.
/// ShortName joins the rank label and the suit symbol, as in "10♠" or "Q♦".
/// </summary>
public enum Suit { Clubs, Diamonds, Hearts, Spades }

/// <summary>
/// Six starts at 6, so numeric ranks print their own value.
/// </summary>
public enum Rank { Six = 6, Seven, Eight, Nine, Ten, Jack, Queen, King, Ace }

public sealed class Card
{
    public Suit Suit { get; }
    public Rank Rank { get; }

    public Card(Suit suit, Rank rank)
    {
        Suit = suit;
        Rank = rank;
    }

    public string RankLabel => Rank switch
    {
        Rank.Jack => "J",
        Rank.Queen => "Q",
        Rank.King => "K",
        Rank.Ace => "A",
        _ => ((int)Rank).ToString()
    };

    public string SuitSymbol => Suit switch
    {
        Suit.Clubs => "♣",
        Suit.Diamonds => "♦",
        Suit.Hearts => "♥",
        _ => "♠"
    };

    public bool IsRed => Suit == Suit.Hearts || Suit == Suit.Diamonds;

    /// <summary>
    /// Session.Show prints this name, and HandCard matches against it.
    /// </summary>
    public string ShortName => RankLabel + SuitSymbol;

    public override string ToString() => ShortName;
}
