/*
 * Plays single-player matches against the AI through the text screen of a simulated game session,
 * then checks the coins and experience each outcome settles. PlayToTheEnd is the shared driver. It
 * reads the screen each step and acts by which button or status line is shown. It returns flags
 * for the defence moves it managed, so a test can require that each one happened at least once.
 * The server tests run the same driver against a signed-in account and compare the local balance
 * with the profile the server reports.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DurakRoyale.Tests;

public class AiMatchTests
{
    /// <summary>
    /// Picks the first screen line that carries a status keyword, or an empty string when none
    /// does, so the Contains checks below never see null.
    /// </summary>
    static string Status(Game game) => game.Lines.FirstOrDefault(line => Regex.IsMatch(line, "attack|Defend|defend|Opponent|Throw|Pass|Durak|win|Draw|cannot|Sent back|take|Transferred")) ?? string.Empty;

    /// Plays until the match ends: attacks with its first card, passes when it can, and on defence
    /// first tries a card that cannot beat, then a transfer, then takes.
    static (bool refused, bool transferred, bool took, bool passed) PlayToTheEnd(Game game)
    {
        // Each flag turns true at most once and stays true.
        bool refused = false, transferred = false, took = false, passed = false;
        // Capped at 400 steps so a match that never shows the NEW GAME button ends the loop
        // instead of hanging the test.
        for (int step = 0; step < 400 && !game.Screen.Contains("button [NEW GAME"); step++)
        {
            string screen = game.Screen;
            // Skips to the line "TRUMP" and takes the first "card " line after it. Slicing off
            // those five characters gives the short name, which HandCards uses too.
            string trump = screen.Split('\n').SkipWhile(line => line != "TRUMP").FirstOrDefault(line => line.StartsWith("card "));
            // Runs only when the player holds the same card the deck shows as trump and must make
            // a choice. Only then could a click on the deck's card be mistaken for a click on the
            // hand card.
            if (trump != null && game.HandCards().Contains(trump[5..]) && (screen.Contains("button [TAKE [T]]") || Status(game).Contains("choose a card")))
            {
                game.Do("click CardStack/CardViewPrefab(Clone)"); // the trump shown beside the deck is not a card of the hand
                Assert.DoesNotContain("(selected)", game.Screen);
            }
            // A TAKE button means the player is defending.
            if (screen.Contains("button [TAKE [T]]"))
            {
                foreach (string card in game.HandCards())
                {
                    // The first phase clicks each card and presses enter until one is refused. The
                    // refused card is clicked again to unselect it. Without a refusal the loop
                    // goes on to the next card.
                    if (!refused)
                    {
                        game.Do("click " + card, "key enter");
                        if (game.Screen.Contains(card + " cannot beat ")) { refused = true; game.Do("click " + card); break; }
                        continue;
                    }
                    // After a refusal, each card is selected in turn to see whether RESEND is
                    // offered. The second click on the same card unselects it when no transfer was
                    // made.
                    game.Do("click " + card);
                    if (!transferred && game.Screen.Contains("button [RESEND]"))
                    {
                        game.Do("click RESEND");
                        Assert.Contains("cards - opponent must defend them all", game.Screen);
                        transferred = true;
                        break;
                    }
                    game.Do("click " + card);
                }
                // Takes only if the table is still being defended and nothing is left selected.
                if (game.Screen.Contains("button [TAKE [T]]") && !game.Screen.Contains("(selected)"))
                {
                    game.Do("key t");
                    Assert.Contains("You take the table", game.Screen);
                    took = true;
                }
            }
            else if (screen.Contains("button [PASS [SPACE]]") || screen.Contains("button [DONE [SPACE]]"))
            {
                game.Do("key space");
                passed = true;
            }
            else if (Status(game).Contains("your attack", StringComparison.OrdinalIgnoreCase) || Status(game).Contains("choose a card"))
                game.Do("swipe " + game.HandCards()[0]);
            // Simulated time for the AI to answer before the next screen is read.
            game.Session.Wait(.7);
        }
        return (refused, transferred, took, passed);
    }

    [Fact]
    public void AnOfflineMatchIsDealtPlayedToItsEndAndSettledAsTheGameSays()
    {
        var game = new Game().Offline();
        UnityEngine.Random.InitState(2); // a deal in which the player draws the trump
        game.Do("click PLAY AGAINST AI", "click 100").WaitFor("PRESS READY — BET 100 COINS");
        game.Do("click READY");
        // Six cards dealt, a 24-card deck, and 900 coins show that the 100-coin bet leaves the
        // 1,000-coin starting balance at READY.
        Assert.Equal(6, game.HandCards().Count);
        Assert.Contains("TRUMP", game.Screen);
        Assert.Contains("24 CARDS", game.Screen);
        Assert.Contains("COINS 900", game.Screen);

        var (refused, transferred, took, passed) = PlayToTheEnd(game);
        // The screen is passed as the failure message so a missed move can be diagnosed.
        Assert.True(refused && transferred && took && passed, game.Screen);
        string result = game.WaitFor("New Game [R]");
        int coins = PlayerDataStore.Data.coins, xp = PlayerDataStore.Data.xp;
        // Settlement from 900 after the stake: a win pays 200, giving 1,100 coins and 100 xp. A
        // draw returns 100, giving 1,000 coins and 35 xp. A loss keeps 900 and gives 10 xp.
        if (result.Contains("You win! 200 Coins paid out")) Assert.Equal((1100, 100), (coins, xp));
        else if (result.Contains("Draw - 100 Coins returned")) Assert.Equal((1000, 35), (coins, xp));
        else { Assert.Contains("You are the Durak - 100 Coins lost", result); Assert.Equal((900, 10), (coins, xp)); }

        // R deals again and takes the next 100-coin stake at once.
        game.Do("key r");
        Assert.Equal(6, game.HandCards().Count);
        Assert.Equal(coins - 100, PlayerDataStore.Data.coins);
        game.Do("click SURRENDER");
        Assert.Contains("You surrendered - 100 Coins lost", game.Screen);
        // Surrendering changes nothing more, because the stake was already taken when the match
        // was dealt.
        Assert.Equal(coins - 100, PlayerDataStore.Data.coins);
        game.Do("key r");
        Assert.Contains("button [SURRENDER]", game.Screen);
        // A second restart takes another 100, so the balance ends 200 below the settled result.
        Assert.Equal(coins - 200, PlayerDataStore.Data.coins);
    }

    [Fact]
    public void ASwipedTrumpOfTheAttacksRankBeatsItThoughResendIsOffered()
    {
        var game = new Game().Offline();
        game.Do("click PLAY AGAINST AI", "click PRACTICE").WaitFor("button [READY]");
        UnityEngine.Random.InitState(109); // the AI opens with 9♠; hearts are trumps and the player holds 9♥
        game.Do("click READY");
        game.WaitFor("Defend, or Take [T]");
        game.Do("click 9♥");
        Assert.Contains("button [RESEND]", game.Screen);
        // A swipe plays the card as a defence even though RESEND is offered for it, and the move
        // passes to the AI.
        game.Do("swipe 9♥");
        Assert.Contains("Opponent is thinking...", game.Screen);
        Assert.DoesNotContain("9♥", game.HandCards());
    }

    [Fact]
    public void TheTurnTimerSurrendersAutomatically()
    {
        var game = new Game().Offline();
        game.Do("click PLAY AGAINST AI", "click PRACTICE").WaitFor("button [READY]");
        game.Do("click READY");
        // No input is given, so only the turn timer can end the match. Up to 45 simulated seconds
        // are allowed. A practice match loses no stake.
        game.WaitFor("Time expired - automatic surrender - no stake lost", 45);
        Assert.Contains("button [NEW GAME [R]]", game.Screen);
        game.Do("click BACK");
        Assert.Contains("button [PLAY AGAINST AI]", game.Screen);
    }

    [Fact]
    public void AServerMatchReservesTheStakeAtReadyAndSavesItsResult()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("alice", "alice123");
        game.Do("click PLAY AGAINST AI", "click 250").WaitFor("button [READY]");
        // The 250-coin stake is reserved at READY and shown as 4,750 out of 5,000.
        game.Do("click READY").WaitFor("COINS 4,750");
        Api alice = server.Login("alice", "alice123");
        Assert.Equal(4750, alice.Get("/api/player/profile").GetProperty("coins").GetInt32());

        PlayToTheEnd(game);
        string result = game.WaitFor("New Game [R]");
        var profile = alice.Get("/api/player/profile");
        // 5,250 after a win, 5,000 after a draw, and 4,750 after a loss.
        int expected = result.Contains("You win!") ? 5250 : result.Contains("Draw") ? 5000 : 4750;
        Assert.Equal(expected, profile.GetProperty("coins").GetInt32());
        Assert.Equal(expected, PlayerDataStore.Data.coins);
        // Exactly one of win, loss or draw is recorded on the server for the one match.
        Assert.Equal(1, profile.GetProperty("wins").GetInt32() + profile.GetProperty("losses").GetInt32() + (result.Contains("Draw") ? 1 : 0));
    }

    [Fact]
    public void AnInterruptedServerMatchIsFinalizedAtTheNextStart()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("bob", "bob123");
        game.Do("click PLAY AGAINST AI", "click 500").WaitFor("button [READY]");
        game.Do("click READY").WaitFor("COINS 4,500");

        // A new Game on the same data path acts as a restart of the program while the server still
        // holds the match that was begun.
        game = new Game(server, game.DataPath).SignIn("bob", "bob123");
        game.Do("click PLAY AGAINST AI");
        game.WaitFor("Interrupted match finalized. You can start a new match now.");
        var profile = server.Login("bob", "bob123").Get("/api/player/profile");
        Assert.Equal(4500, profile.GetProperty("coins").GetInt32());
        // The interrupted match is settled as a loss, and the stake reserved at READY stays taken.
        Assert.Equal(1, profile.GetProperty("losses").GetInt32());
        game.Do("click PLAY AGAINST AI");
        Assert.Contains("CHOOSE YOUR BET", game.Screen);
    }
}
