/*
 * The tests run moderator, admin and ban flows against an in-process `Server`. They act through
 * the game's staff menus and then check the outcome through separate HTTP sessions from
 * `server.Login`. `Status` sends a POST and returns the status code and body text, for requests
 * that are expected to fail. `Staff` reads one user's admin record for before-and-after checks.
 */
using System.Net;
using UnityEngine;
using Xunit;

namespace DurakRoyale.Tests;

public class StaffTests
{
    /// <summary>
    /// The body is read synchronously with `.Result` so the error text can be matched alongside the
    /// status code.
    /// </summary>
    static HttpStatusCode Status(Api api, string path, object body, out string text)
    {
        var response = api.Send(HttpMethod.Post, path, body);
        text = response.Content.ReadAsStringAsync().Result;
        return response.StatusCode;
    }

    /// <summary>
    /// The search can return partial matches, so `Single` keeps only the exact username, and throws
    /// if there are zero or several.
    /// </summary>
    static System.Text.Json.JsonElement Staff(Api admin, string username) =>
        admin.Get("/api/admin/users?query=" + username).GetProperty("users").EnumerateArray().Single(u => u.GetProperty("username").GetString() == username);

    /// The mod menu has "1 HOUR" and "UNMUTE" twice (emote row, then chat row) and `click` reaches only the
    /// top-most (chat) one, so the emote row's button is pressed through the object tree.
    [Fact]
    public void ModeratorMutesAndUnmutesEmotesButIsRefusedAdminActions()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("marta", "marta123");
        // A one-letter query is refused before any results are shown, so "alice" stays off the
        // screen.
        game.Do("click MOD MENU", "type ModSearch a", "click SEARCH");
        game.WaitFor("Enter at least two username characters");
        Assert.DoesNotContain("alice", game.Screen);

        game.Do("type ModSearch al", "click SEARCH");
        game.WaitFor("button [alice [DEFAULT]]");
        game.Do("click alice");
        game.WaitFor("alice • DEFAULT EMOTES: OPEN • CHAT: OPEN");

        game.Do("click 1 HOUR#1");
        game.WaitFor("alice • DEFAULT EMOTES: MUTED • CHAT: OPEN");
        game.WaitFor("EMOTE MUTED");
        // A separate API session for alice confirms that the mute reached the server, not only the
        // menu text.
        var alice = server.Login("alice", "alice123");
        Assert.False(alice.Get("/api/player/profile").GetProperty("canSendEmotes").GetBoolean());
        Assert.True(alice.Get("/api/player/profile").GetProperty("canSendChat").GetBoolean());

        game.Do("click UNMUTE#1");
        game.WaitFor("alice • DEFAULT EMOTES: OPEN • CHAT: OPEN");
        game.WaitFor("EMOTE UNMUTED");
        Assert.True(alice.Get("/api/player/profile").GetProperty("canSendEmotes").GetBoolean());

        var marta = server.Login("marta", "marta123");
        // A moderator gets 403 on both the value write and the admin user search, and alice's
        // unchanged 5,000 coins prove the refused write had no effect.
        Assert.Equal(HttpStatusCode.Forbidden, Status(marta, "/api/admin/users/" + alice.Id + "/value", new { field = "coins", value = 1 }, out string text));
        Assert.Contains("Administrator access required", text);
        Assert.Equal(HttpStatusCode.Forbidden, marta.Send(HttpMethod.Get, "/api/admin/users?query=al").StatusCode);
        Assert.Equal(5000, alice.Get("/api/player/profile").GetProperty("coins").GetInt32());
    }

    [Fact]
    public void AdminSetsCoinsAndVipThenBansOnlyWithTheExactUsername()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("admin", "admin123");
        game.Do("click ADMIN MENU", "type AdminSearch bob", "click CHECK ROLE");
        game.WaitFor("button [bob [DEFAULT]]");
        game.Do("click bob");
        game.WaitFor("bob • DEFAULT • RANK 1");

        // The same Value field is used twice: first as the coin amount, shown back as "4,321",
        // then as the number of VIP days.
        game.Do("type Value 4321", "click SET COINS");
        game.WaitFor("• 4,321 COINS •");
        game.Do("type Value 30", "click VIP");
        game.WaitFor("bob • VIP • RANK 1");
        var profile = server.Login("bob", "bob123").Get("/api/player/profile");
        Assert.Equal(4321, profile.GetProperty("coins").GetInt32());
        Assert.Equal("VIP", profile.GetProperty("role").GetString());
        // The expiry should fall 30 days from now; the 29.9 to 30.1 window allows for time spent
        // during the test.
        double days = (DateTime.Parse(profile.GetProperty("roleExpiresAt").GetString()).ToUniversalTime() - DateTime.UtcNow).TotalDays;
        Assert.InRange(days, 29.9, 30.1);

        var admin = server.Login("admin", "admin123");
        // The confirmation "Bob" differs only in case from "bob", and it is refused, so the match
        // is case-sensitive.
        game.Do("type Reason cheating", "type Confirmation Bob", "click BAN ACCOUNT + IP");
        game.WaitFor("Type the exact username to confirm");
        Assert.False(Staff(admin, "bob").GetProperty("isBanned").GetBoolean());
        Assert.DoesNotContain("BANNED", game.Screen);

        game.Do("type Confirmation bob", "click BAN ACCOUNT + IP");
        game.WaitFor("ACCOUNT AND KNOWN IP ADDRESSES BANNED");
        // After the ban the header still shows role and rank, with "BANNED" added.
        Assert.Contains("bob • VIP • RANK 1", game.Screen);
        Assert.Contains("• BANNED", game.Screen);
        Assert.True(Staff(admin, "bob").GetProperty("isBanned").GetBoolean());

        // the next sign-in starts with no player selected
        game.Do("click LOG OUT").SignIn("admin", "admin123");
        // With no player selected, SET COINS is refused and bob's coins stay at 4,321.
        game.Do("click ADMIN MENU", "type Value 5", "click SET COINS");
        game.WaitFor("Select a player first", 1);
        Assert.Equal(4321, Staff(admin, "bob").GetProperty("coins").GetInt32());
    }

    [Fact]
    public void ABannedPlayerIsSentToTheSignInScreenAndRefused()
    {
        using var server = new Server();
        // This API login serves only to learn bob's id for the ban route.
        string bobId = server.Login("bob", "bob123").Id;
        var game = new Game(server).SignIn("bob", "bob123");
        // The ban is applied on the server while the game session is still signed in, and the next
        // action in the game notices it.
        server.Login("admin", "admin123").Post("/api/admin/users/" + bobId + "/ban", new { confirmation = "bob", reason = "cheating" });

        game.Do("click MULTIPLAYER");
        game.WaitFor("This account is banned.");
        Assert.Contains("button [SIGN IN]", game.Screen);
        Assert.DoesNotContain("PLAY AGAINST AI", game.Screen);

        // Signing in again is refused outright: no "Signing in" text remains and the main menu
        // never appears.
        game.Do("type Username bob", "type Password bob123", "click SIGN IN");
        game.WaitFor("This account is banned.");
        Assert.Contains("button [SIGN IN]", game.Screen);
        Assert.DoesNotContain("Signing in", game.Screen);
        Assert.DoesNotContain("PLAY AGAINST AI", game.Screen);
    }
}
