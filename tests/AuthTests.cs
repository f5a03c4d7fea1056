/*
 * Signs in with the seeded accounts and checks the menus each role sees and how sign-in fails. It
 * checks that an expired token sends the player back to sign in, and that the settings, coin
 * exchange, about and quit buttons do what they show. Each test runs its own server. Account
 * profiles are compared with the local offline profile to show that one never overwrites the
 * other.
 */
using UnityEngine;
using Xunit;

namespace DurakRoyale.Tests;

public class AuthTests
{
    [Fact]
    public void EachSeededAccountSignsInWithTheMenusOfItsRole()
    {
        using var server = new Server();
        var game = new Game(server);
        game.SignIn("alice", "alice123");
        Assert.Contains("alice", game.Screen);
        // The account "alice" has neither role menu, "marta" has only the moderator menu, and
        // "admin" has both.
        Assert.DoesNotContain("MOD MENU", game.Screen);
        game.Do("click LOG OUT").WaitFor("button [SIGN IN]");

        game.SignIn("marta", "marta123");
        Assert.Contains("button [MOD MENU]", game.Screen);
        Assert.DoesNotContain("ADMIN MENU", game.Screen);
        game.Do("click LOG OUT");

        game.SignIn("admin", "admin123");
        Assert.Contains("button [MOD MENU]", game.Screen);
        Assert.Contains("button [ADMIN MENU]", game.Screen);

        // The server profile stays out of the local save: offline play shows the local profile again.
        game.Do("click LOG OUT", "click PLAY OFFLINE");
        Assert.Contains("PLAYER", game.Screen);
        // Offline play still shows the default local name and 1,000 coins after an account was
        // signed in.
        Assert.Contains("COINS 1,000", game.Screen);
        Assert.DoesNotContain("admin", game.Screen);
    }

    [Fact]
    public void SignInRefusesEmptyFieldsAndAWrongPassword()
    {
        using var server = new Server();
        var game = new Game(server);
        // Only the username is typed, so the first refusal is for an empty field. The second
        // attempt adds a wrong password.
        game.Do("type Username alice", "click SIGN IN");
        game.WaitFor("Enter your username and password");
        game.Do("type Password nope", "click SIGN IN");
        game.WaitFor("Invalid username or password.");
        Assert.Contains("button [SIGN IN]", game.Screen);
        Assert.DoesNotContain("PLAY AGAINST AI", game.Screen);
    }

    [Fact]
    public void AnExpiredSessionReturnsToTheSignInScreen()
    {
        // The token lives two seconds. Thread.Sleep waits in real time because the server checks
        // expiry on its own clock, not the session's simulated time.
        using var server = new Server(tokenSeconds: 2);
        var game = new Game(server);
        game.SignIn("alice", "alice123");
        Thread.Sleep(2300);
        // The first request after expiry is answered by returning to the sign-in screen.
        game.Do("click MULTIPLAYER");
        game.WaitFor("Your session has expired. Please sign in again.");
        Assert.Contains("button [SIGN IN]", game.Screen);

        // signed in again, the room list is polled again
        server.Login("bob", "bob123").Post("/api/rooms", new { name = "Bob Table", maxPlayers = 2, bet = 50, deckSize = 24, isPrivate = false, password = "" });
        game.Do("type Password alice123", "click SIGN IN", "click MULTIPLAYER");
        // The room list is read again after the new sign-in. A room created while signed out still
        // appears within one second.
        game.WaitFor("Bob Table", 1);
    }

    [Fact]
    public void SettingsCoinExchangeAboutAndQuitDoWhatTheyShow()
    {
        using var server = new Server();
        var game = new Game(server);
        game.SignIn("bob", "bob123");
        game.Do("click SettingsButton");
        game.WaitFor("ROLE DEFAULT");
        Assert.Contains("button [REMOVE PROFILE PICTURE]", game.Screen);
        game.Do("click CLOSE", "click CoinBalance/+", "click 6,000 COINS");
        game.WaitFor("6,000 Coins added");
        game.Do("click CLOSE");
        // The 6,000-coin exchange raises the 5,000-coin balance to 11,000, and the server profile
        // agrees.
        Assert.Contains("COINS 11,000", game.Screen);
        Assert.Contains("DIAMONDS 150", game.Screen);
        Assert.Equal(11000, server.Login("bob", "bob123").Get("/api/player/profile").GetProperty("coins").GetInt32());
        game.Do("click ABOUT");
        Assert.Contains("ABOUT DURAK ROYALE", game.Screen);
        game.Do("click CLOSE", "click LOG OUT", "click PLAY OFFLINE", "click CoinBalance/+", "click 1,000 COINS");
        game.WaitFor("The coin exchange requires a connected account");
        game.Do("click CLOSE", "click CoinBalance/+", "click 1,000 COINS");
        // The short one-second wait checks that the error shows again for the reopened dialog.
        game.WaitFor("The coin exchange requires a connected account", 1); // above the reopened dialog
        game.Do("click CLOSE");
        // The refused offline exchange leaves the local 1,000 coins unchanged.
        Assert.Contains("COINS 1,000", game.Screen);
        game.Do("click QUIT GAME");
        Assert.True(EngineLoop.QuitRequested);
    }
}
