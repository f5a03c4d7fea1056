/*
 * Keeps the draw pile as a list of cards. The parameterless constructor builds one card per suit
 * for each rank from Six to Ace, and the other constructor copies a given order. Shuffle permutes
 * the list in place, and DrawCard removes cards from index 0.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class Deck
{
    readonly List<Card> cards;

    public Deck()
    {
        cards = new List<Card>(36);
        foreach (Suit suit in System.Enum.GetValues(typeof(Suit)))
            for (Rank rank = Rank.Six; rank <= Rank.Ace; rank++)
                cards.Add(new Card(suit, rank));
    }

    public Deck(List<Card> order)
    {
        cards = new List<Card>(order);
    }

    public int Count => cards.Count;

    public void Shuffle()
    {
        for (int i = cards.Count - 1; i > 0; i--)
        {
            // With int arguments Random.Range excludes its maximum, so j runs from 0 to i
            // inclusive, as a Fisher–Yates shuffle needs.
            int j = Random.Range(0, i + 1);
            (cards[i], cards[j]) = (cards[j], cards[i]);
        }
    }

    /// <summary>
    /// Hands out the internal list rather than a copy, so changes to it change the deck.
    /// </summary>
    public List<Card> GetCards() => cards;

    public Card DrawCard()
    {
        if (cards.Count == 0) return null;
        Card card = cards[0];
        cards.RemoveAt(0);
        return card;
    }
}
