/*
 * Provides the test harness. It runs the game server in-process on a loopback port and opens
 * direct API clients for other players. It also drives the player program through a text session
 * in simulated time. Game points the program's static data path and API URL at each test's own
 * folder and server. For that reason test parallelization is disabled for the assembly: two tests
 * at once would share those statics and the PlayerDataStore. Api.Read fails the test on any
 * unsuccessful status, while Send returns the raw response for checks on refused calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using DurakRoyale.GameServer;
using DurakRoyale.Player;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DurakRoyale.Tests;

/// The server stand-in, in-process on a free loopback port.
public sealed class Server : IDisposable
{
    readonly WebApplication app;
    public readonly string Url;

    public Server(double tokenSeconds = 3600)
    {
        // Binding port 0 lets the OS choose a free port. The listener is stopped so the server can
        // bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        // The invariant culture writes a fractional token lifetime with a dot whatever the
        // machine's culture.
        app = GameServerApp.Create(new[] { "--urls", Url, "--token-seconds", tokenSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        app.StartAsync().GetAwaiter().GetResult();
    }

    /// Another player, talking to the server directly.
    public Api Login(string username, string password)
    {
        var http = new HttpClient { BaseAddress = new Uri(Url) };
        JsonElement session = Api.Read(http.PostAsJsonAsync("/api/auth/login", new { username, password }).Result);
        // The bearer token is set as a default header, so every later request from this client is
        // authenticated as that account.
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.GetProperty("accessToken").GetString());
        return new Api(http, session.GetProperty("accountId").GetString());
    }

    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
}

public sealed class Api
{
    readonly HttpClient http;
    public readonly string Id;

    public Api(HttpClient http, string id) { this.http = http; Id = id; }

    public HttpResponseMessage Send(HttpMethod method, string path, object body = null) =>
        http.Send(new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) });

    public JsonElement Get(string path) => Read(Send(HttpMethod.Get, path));

    /// <summary>
    /// Without a body an empty JSON object is still sent.
    /// </summary>
    public JsonElement Post(string path, object body = null) => Read(Send(HttpMethod.Post, path, body ?? new { }));

    public JsonElement Upload(string path, byte[] png) =>
        Read(http.PostAsync(path, new MultipartFormDataContent { { new ByteArrayContent(png), "file", "picture.png" } }).Result);

    public static JsonElement Read(HttpResponseMessage response)
    {
        string text = response.Content.ReadAsStringAsync().Result;
        // The status code and response body form the failure message.
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }
}

/// The game as the player program runs it, in simulated time, against the given server.
public sealed class Game
{
    public readonly Session Session;
    public readonly string DataPath;

    public Game(Server server = null, string dataPath = null)
    {
        // A given data path reuses an earlier save folder, which is how tests restart the program
        // on the same save.
        DataPath = dataPath ?? Directory.CreateTempSubdirectory("durak-test-").FullName;
        Application.persistentDataPath = DataPath;
        // Without a server, requests go to a fixed loopback URL.
        UnityWebRequest.ApiUrlOverride = server?.Url ?? "http://127.0.0.1:9";
        // realTime false means Wait and Frame advance simulated time instead of sleeping.
        Session = new Session(realTime: false);
    }

    public string Screen => Session.Show();

    /// Runs each command as typed at the player, once no request is on its way, refusing one that finds nothing to act on.
    public Game Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            while (EngineLoop.HasPendingWebRequests) Session.Frame(); // as a person waits for the screen to settle
            string output = Session.Execute(command);
            // Output beginning with "nothing", "no " or "unknown", or saying "cannot be clicked",
            // means the command found nothing to act on.
            Assert.True(!output.StartsWith("nothing") && !output.StartsWith("no ") && !output.Contains("cannot be clicked") && !output.StartsWith("unknown"),
                command + ": " + output + "\n" + Screen);
            Session.Wait(.1);
        }
        return this;
    }

    public string WaitFor(string text, double seconds = 20)
    {
        // Checks every 0.1 simulated seconds. The default of 20 seconds allows about 200 checks.
        for (double waited = 0; waited < seconds; waited += .1)
        {
            string screen = Screen;
            if (screen.Contains(text)) return screen;
            Session.Wait(.1);
        }
        // The return after Assert.Fail only satisfies the compiler, because Assert.Fail throws.
        Assert.Fail("\"" + text + "\" never showed:\n" + Screen);
        return null;
    }

    public Game SignIn(string username, string password)
    {
        Do("type Username " + username, "type Password " + password, "click SIGN IN");
        WaitFor("PLAY AGAINST AI");
        return this;
    }

    public Game Offline() => Do("click PLAY OFFLINE");

    public IEnumerable<string> Lines => Screen.Split('\n');

    /// The cards in the player's hand, as shown (9♥, 10♠).
    public List<string> HandCards()
    {
        // Only children of the canvas's PlayerHand that carry a CardView with a card are listed,
        // so the trump beside the deck is left out.
        Transform hand = EngineLoop.Roots.First(root => root.name == "Canvas").transform.Find("PlayerHand");
        return Enumerable.Range(0, hand.childCount).Select(i => hand.GetChild(i).GetComponent<CardView>())
            .Where(view => view != null && view.Card != null).Select(view => view.Card.ShortName).ToList();
    }

    [DllImport("libc", CharSet = CharSet.Ansi)]
    static extern int setenv(string name, string value, int overwrite);

    /// What the open-file dialog stand-in answers as picked (its environment variable, set natively).
    public static void PickFile(string path) => setenv("DURAK_OPEN_FILE", path ?? string.Empty, 1);
}
