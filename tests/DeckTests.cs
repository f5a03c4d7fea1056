/*
 * Checks the 36-card deck and how a seeded shuffle keeps its cards. It also checks that a deck
 * built from a given list deals from the front of that list, so the last card, read as trump, is
 * drawn last.
 */
using Xunit;

namespace DurakRoyale.Tests;

public class DeckTests
{
    [Fact]
    public void ADeckHoldsTheThirtySixCardsAndDealsFromTheTopKeepingTheTrumpLast()
    {
        var deck = new Deck();
        var names = deck.GetCards().Select(card => card.ShortName).ToList();
        Assert.Equal(36, names.Distinct().Count());
        Assert.Contains("6♣", names);
        Assert.Contains("10♥", names);
        Assert.Contains("A♠", names);
        Assert.DoesNotContain(deck.GetCards(), card => card.Rank < Rank.Six || card.Rank > Rank.Ace);

        UnityEngine.Random.InitState(3);
        deck.Shuffle();
        // Sorted names are compared because a shuffle must keep every card and only change the
        // order.
        Assert.Equal(names.OrderBy(name => name), deck.GetCards().Select(card => card.ShortName).OrderBy(name => name));
        Assert.NotEqual(names, deck.GetCards().Select(card => card.ShortName));

        var order = new List<Card> { new Card(Suit.Hearts, Rank.Nine), new Card(Suit.Spades, Rank.Ten), new Card(Suit.Diamonds, Rank.Ace) };
        var served = new Deck(order);
        // The last card of the list is the trump, here A♦ from the three-card order.
        Card trump = served.GetCards()[served.Count - 1];
        Assert.Same(order[0], served.DrawCard());
        Assert.Same(order[1], served.DrawCard());
        Assert.Equal(1, served.Count);
        Assert.Same(trump, served.DrawCard());
        Assert.Equal("A♦", trump.ShortName);
    }
}
