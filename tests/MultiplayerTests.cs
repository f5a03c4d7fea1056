/*
 * Tests rooms and server matches. The game client plays as the account "alice", while the other
 * accounts use Api clients against the same server. StartMatch creates a public room through the
 * client's dialogs, joins the others through the API, and starts the match. The two-player test
 * then loops on the server's match state. When it is another player's turn, BotMove acts through
 * the API. When it is the client's turn, it plays through the screen and waits for the match
 * version to rise as proof the move was accepted. The final message decides the coins each account
 * must hold.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace DurakRoyale.Tests;

/// Rooms, a two-player match played to its end, and the compact seats of three players.
/// Alice is the game client; bob and marta call the server directly.
public class MultiplayerTests
{
    /// <summary>
    /// Rank characters from lowest to highest. Ten is written T, so every card is two characters:
    /// the rank, then the suit.
    /// </summary>
    const string Ranks = "6789TJQKA";

    static string Str(JsonElement e, string name) => e.GetProperty(name).GetString();
    static string[] Hand(JsonElement m) => m.GetProperty("hand").EnumerateArray().Select(c => c.GetString()).ToArray();
    static int Coins(Api api) => api.Get("/api/player/profile").GetProperty("coins").GetInt32();
    /// <summary>
    /// A card beats an attack of its own suit only with a higher rank, and any other suit only when
    /// it is trump. For example, 9 against 7 of one suit gives index 3 &gt; 1, so it beats.
    /// </summary>
    static bool Beats(string card, string attack, char trump) =>
        card[1] == attack[1] ? Ranks.IndexOf(card[0]) > Ranks.IndexOf(attack[0]) : card[1] == trump;

    /// <summary>
    /// Single fails the test unless exactly one room has that name.
    /// </summary>
    static JsonElement Room(Api api, string name) =>
        api.Get("/api/rooms").GetProperty("rooms").EnumerateArray().Single(r => Str(r, "name") == name);

    /// <summary>
    /// Each action gets a fresh id and names the version it was based on. The raw response is
    /// returned so a refused action is not a failure.
    /// </summary>
    static HttpResponseMessage Act(Api api, string matchId, long version, string kind, string card = "") =>
        api.Send(HttpMethod.Post, "/api/matches/" + matchId + "/actions",
            new { actionId = Guid.NewGuid().ToString(), expectedVersion = version, kind, card });

    /// Bob's bot: the first hand card the server accepts, else take, else pass.
    static void BotMove(Api bot, string matchId)
    {
        JsonElement m = bot.Get("/api/matches/" + matchId);
        long version = m.GetProperty("version").GetInt64();
        // Every attempt uses the one version read above. Cards are tried in hand order, then take,
        // then pass.
        foreach (var (kind, card) in Hand(m).Select(c => ("play", c)).Append(("take", "")).Append(("pass", "")))
            if (Act(bot, matchId, version, kind, card).IsSuccessStatusCode) return;
        Assert.Fail("the bot found no accepted move:\n" + m);
    }

    /// Alice opens MULTIPLAYER and creates a public room through the dialog; the others join through the API;
    /// alice starts the match. Answers the match id.
    static string StartMatch(Game game, string roomName, params Api[] others)
    {
        game.Do("click MULTIPLAYER", "click CREATE ROOM", "type RoomName " + roomName);
        // One + click for each player beyond the first, so one other leaves the default size and
        // two others make it three.
        for (int i = 1; i < others.Length; i++) game.Do("click +");
        game.Do("click CREATE");
        game.WaitFor(roomName.ToUpperInvariant());
        // The room id and later the match id are read through the first other player's API.
        string roomId = Str(Room(others[0], roomName), "id");
        foreach (Api other in others) other.Post("/api/rooms/" + roomId + "/join", new { password = "" });
        game.WaitFor("button [START MATCH]", 4);
        game.Do("click START MATCH");
        game.WaitFor("card ", 5);
        return Str(Room(others[0], roomName), "matchId");
    }

    [Fact]
    public void HostCreatesPrivateRoomBobJoinsWithPasswordAndTheMatchStarts()
    {
        using var server = new Server();
        var game = new Game(server).Offline();
        game.Do("click PLAY AGAINST AI", "click PRACTICE").WaitFor("button [READY]"); // the match screen is first shown offline
        game.Do("click BACK", "click LOG OUT");
        game.SignIn("alice", "alice123");
        Api bob = server.Login("bob", "bob123");

        game.Do("click MULTIPLAYER", "click CREATE ROOM", "type RoomName ab", "click CREATE");
        // A two-character name is refused at the three-character minimum.
        game.WaitFor("Room name must be at least 3 characters", 1);
        // Slider step 4 gives the 250-coin bet the lobby then shows.
        game.Do("type RoomName Test Room", "click PRIVATE", "type Password secret1", "slide BetSlider 4", "click CREATE");
        string lobby = game.WaitFor("36 CARDS • 250 COINS • PRIVATE", 2);
        Assert.Contains("TEST ROOM", lobby);
        Assert.Contains("button [WAITING FOR PLAYERS] (disabled)", lobby);

        string roomId = Str(Room(bob, "Test Room"), "id");
        HttpResponseMessage wrong = bob.Send(HttpMethod.Post, "/api/rooms/" + roomId + "/join", new { password = "nope" });
        // A wrong room password is answered with 403 and leaves the room without the player.
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        bob.Post("/api/rooms/" + roomId + "/join", new { password = "secret1" });

        // The lobby polls the room, so up to 3.5 seconds are allowed for the joined player to
        // appear.
        lobby = game.WaitFor("BOB", 3.5);
        Assert.Contains("2 / 2 PLAYERS • READY TO START", lobby);
        Assert.Contains("button [START MATCH]", game.Lines);
        game.Do("click START MATCH");
        game.WaitFor("card ", 5);
        Assert.Equal(6, game.HandCards().Count);
        Assert.Contains("alice", game.Lines); // the player's own badge
        // Starting the match reserves the 250-coin stake, taking the account from 5,000 to 4,750.
        Assert.Equal(4750, Coins(bob));
    }

    [Fact]
    public void ClientJoinsPublicAndPrivateRoomsFromTheRoomList()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("alice", "alice123");
        Api marta = server.Login("marta", "marta123");
        server.Login("bob", "bob123").Post("/api/rooms", new { name = "Bob Table", maxPlayers = 2, bet = 50, deckSize = 24, isPrivate = false, password = "" });
        marta.Post("/api/rooms", new { name = "Marta Den", maxPlayers = 3, bet = 10, deckSize = 36, isPrivate = true, password = "open1234" });

        game.Do("click MULTIPLAYER");
        string list = game.WaitFor("Bob Table", 2);
        // The private room is listed as LOCKED.
        Assert.Contains("LOCKED Marta Den", list);

        game.Do("click Room_Marta Den/JOIN");
        Assert.Contains("Enter the room password to join", game.WaitFor("PRIVATE ROOM", 1));
        game.Do("type Password wrong", "click JOIN");
        game.WaitFor("Wrong room password", 2);
        // The leading space still joins, so the client ignores it.
        game.Do("type Password  open1234", "click JOIN"); // typed with a leading space
        string lobby = game.WaitFor("MARTA DEN", 2);
        Assert.Contains("ALICE", lobby);
        Assert.Contains("2 / 3 PLAYERS • WAITING FOR HOST", lobby);

        game.Do("click LEAVE ROOM");
        game.WaitFor("MULTIPLAYER ROOMS", 2);
        // Leaving the room drops its player count back to the creator alone.
        Assert.Equal(1, Room(marta, "Marta Den").GetProperty("playerCount").GetInt32());
        game.WaitFor("button [JOIN]", 3.5); // the list drops the left room only at the next poll
        game.Do("click Room_Bob Table/JOIN");
        lobby = game.WaitFor("BOB TABLE", 2);
        Assert.Contains("24 CARDS • 50 COINS • PUBLIC", lobby);
        Assert.Contains("ALICE", lobby);
        Assert.Contains("BOB", lobby);

        game.Do("click LOG OUT").WaitFor("button [SIGN IN]");
        // Logging out leaves the joined room.
        Assert.Equal(1, Room(marta, "Bob Table").GetProperty("playerCount").GetInt32());
        game.Do("click PLAY OFFLINE", "click MULTIPLAYER");
        // The offline menu lists no room from the account that was signed in.
        Assert.DoesNotContain("Bob Table", game.Screen); // no rooms of the last account
        game.Do("click LOG OUT");

        // the second sign-in polls the room list again
        server.Login("admin", "admin123").Post("/api/rooms", new { name = "Admin Hall", maxPlayers = 2, bet = 10, deckSize = 24, isPrivate = false, password = "" });
        game.SignIn("alice", "alice123").Do("click MULTIPLAYER");
        game.WaitFor("Admin Hall", 3.5);
        game.Do("click Room_Admin Hall/JOIN");
        game.WaitFor("ADMIN HALL", 2);
    }

    [Fact]
    public void TwoPlayerMatchIsPlayedToItsEndAndSettled()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("alice", "alice123");
        Api bob = server.Login("bob", "bob123"), alice = server.Login("alice", "alice123");
        // A 4×4 PNG gives the opponent a picture, so the client can replace its "?" placeholder.
        bob.Upload("/api/player/profile-picture", new UnityEngine.Texture2D(4, 4, UnityEngine.TextureFormat.RGBA32, false).EncodeToPNG());
        string matchId = StartMatch(game, "Duel", bob);
        string path = "/api/matches/" + matchId;
        // The default bet takes 100 of alice's 5,000 coins when the match starts.
        Assert.Equal(4900, Coins(alice));
        for (int i = 0; i < 30 && game.Lines.Contains("?"); i++) game.Session.Wait(.1);
        Assert.DoesNotContain("?", game.Lines); // bob's picture replaced the opponent's "?"

        // emotes both ways
        game.Do("click EMOTES", "click wow");
        game.Session.Wait(.5);
        Assert.Contains(bob.Get(path).GetProperty("emotes").EnumerateArray(), e => Str(e, "emoteId") == "wow" && Str(e, "playerId") == alice.Id);
        bob.Post(path + "/emotes", new { eventId = Guid.NewGuid().ToString(), emoteId = "haha" });
        game.WaitFor("Haha", 2);

        bool refused = false;
        // Up to 300 turns. The loop ends early when the server reports the match completed.
        for (int turn = 0; turn < 300; turn++)
        {
            JsonElement m = alice.Get(path);
            if (Str(m, "status") == "completed") break;
            if (Str(m, "currentPlayerId") != alice.Id) { BotMove(bob, matchId); continue; }

            // One simulated second lets the client poll the state just read before acting on it.
            game.Session.Wait(1); // one poll of the client
            long version = m.GetProperty("version").GetInt64();
            string[] hand = Hand(m);
            // The trump's suit is the second character of its card string.
            char trump = Str(m, "trumpCard")[1];
            switch (Str(m, "phase"))
            {
                case "attack":
                    game.Do("swipe " + hand[0]);
                    break;
                case "defense":
                    var pairs = m.GetProperty("table").EnumerateArray().ToList();
                    string attack = Str(pairs.First(p => Str(p, "defense") == ""), "attack");
                    // A weak card cannot beat the open attack and differs in rank from the first
                    // attack on the table, so the click cannot be read as a transfer.
                    string weak = hand.FirstOrDefault(c => !Beats(c, attack, trump) && c[0] != Str(pairs[0], "attack")[0]);
                    // The refusal is made only once. The loop then continues with the same
                    // unchanged state.
                    if (!refused && weak != null)
                    {
                        game.Do("click " + weak, "key enter");
                        game.WaitFor(weak + " cannot beat " + attack, 2);
                        refused = true;
                        game.Do("click " + weak); // unselect
                        continue;
                    }
                    string beat = hand.FirstOrDefault(c => Beats(c, attack, trump));
                    if (beat != null) game.Do("click " + beat, "key enter");
                    else game.Do("key t");
                    break;
                default:
                    // Any other phase is a pass or a finished turn, both bound to space.
                    game.Do("key space");
                    break;
            }
            // Polls for up to five simulated seconds for the server's version to rise past the one
            // read before the move.
            for (int i = 0; i < 50 && alice.Get(path).GetProperty("version").GetInt64() == version; i++) game.Session.Wait(.1);
            Assert.True(alice.Get(path).GetProperty("version").GetInt64() > version, "alice's move was not accepted:\n" + game.Screen);
        }
        Assert.True(refused, "alice never held a card that could not beat");

        JsonElement end = bob.Get(path);
        Assert.Equal("completed", Str(end, "status"));
        string message = Str(end, "message");
        string screen = game.WaitFor(message, 3);
        Assert.Contains("button [‹ BACK]", screen);
        Assert.DoesNotContain("SURRENDER", screen);
        (int aliceCoins, int bobCoins) = message switch
        {
            "alice is the durak" => (4900, 5100),
            "bob is the durak" => (5100, 4900),
            _ => (5000, 5000)
        };
        Assert.Equal(aliceCoins, Coins(alice));
        Assert.Equal(bobCoins, Coins(bob));
        game.WaitFor("COINS " + aliceCoins.ToString("N0"), 3);

        game.Do("click BACK");
        game.WaitFor("MULTIPLAYER ROOMS", 3);
    }

    [Fact]
    public void ThreePlayersShowCompactSeats()
    {
        using var server = new Server();
        var game = new Game(server).SignIn("alice", "alice123");
        // With two other players StartMatch raises the room to three seats.
        StartMatch(game, "Trio", server.Login("bob", "bob123"), server.Login("marta", "marta123"));
        string screen = game.WaitFor("PLAYERS 3", 3);
        Assert.Contains("bob", screen);
        Assert.Contains("marta", screen);
        Assert.Equal(6, game.HandCards().Count);
    }
}
