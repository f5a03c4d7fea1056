// Part of the stand-in for the Durak Royale server: start-up, the request wrapper and the HTTP routes.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace DurakRoyale.GameServer;

public static class Program
{
    public static void Main(string[] args) => GameServerApp.Create(args).Run();
}

public static class GameServerApp
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // "VIP+" stays readable
    };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args ?? Array.Empty<string>());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        // Room above the 1 MB picture limit, so an oversized upload reaches the server's own check.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 8 << 20);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 8 << 20);

        string seconds = builder.Configuration["token-seconds"] ?? Environment.GetEnvironmentVariable("DURAK_TOKEN_SECONDS");
        double tokenSeconds = double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed > 0
            ? parsed : 3600;
        string folder = Path.GetDirectoryName(typeof(GameServerApp).Assembly.Location);
        if (string.IsNullOrEmpty(folder)) folder = AppContext.BaseDirectory;
        string accountsFile = builder.Configuration["accounts"] ?? Path.Combine(folder, "accounts.json");

        var store = new Store(accountsFile, TimeSpan.FromSeconds(tokenSeconds));
        var app = builder.Build();
        Routes.Map(app, store);
        return app;
    }
}

public sealed class ApiError : Exception
{
    public int Status { get; }
    public ApiError(int status, string message) : base(message) { Status = status; }
}

// Every request body the client sends, in one shape; each route reads the fields it needs.
public sealed class Req
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string CosmeticId { get; set; }
    public string OfferId { get; set; }
    public string OperationId { get; set; }
    public string SelectedCardSkinId { get; set; }
    public string[] EquippedEmoteIds { get; set; }
    public int Stake { get; set; }
    public string Outcome { get; set; }
    public string Name { get; set; }
    public int MaxPlayers { get; set; }
    public int Bet { get; set; }
    public int DeckSize { get; set; }
    public bool IsPrivate { get; set; }
    public string ActionId { get; set; }
    public long ExpectedVersion { get; set; }
    public string Kind { get; set; }
    public string Card { get; set; }
    public string EventId { get; set; }
    public string EmoteId { get; set; }
    public int Minutes { get; set; }
    public string Field { get; set; }
    public int Value { get; set; }
    public string Role { get; set; }
    public int Days { get; set; }
    public string Confirmation { get; set; }
    public string Reason { get; set; }
}

public sealed class Call
{
    public HttpContext Http;
    public Account Me;
    public byte[] Raw = Array.Empty<byte>();
    public IFormCollection Form;
    Req body;

    public string this[string routeKey] => Http.Request.RouteValues[routeKey] as string ?? "";
    public string Query(string key) => Http.Request.Query[key].ToString();

    public Req Body
    {
        get
        {
            if (body != null) return body;
            if (Raw.Length == 0 || Raw.All(b => b is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t')) return body = new Req();
            try { return body = JsonSerializer.Deserialize<Req>(Raw, GameServerApp.Json) ?? new Req(); }
            catch (JsonException) { throw new ApiError(400, "The request body is not valid JSON."); }
        }
    }
}

static class Routes
{
    public static void Map(WebApplication app, Store s)
    {
        Api(app, s, "POST", "/api/auth/login", c => s.Login(c.Body), auth: false);
        Api(app, s, "GET", "/api/player/profile", c => s.Profile(c.Me));
        Api(app, s, "GET", "/api/cosmetics/catalog", c => s.CatalogJson());
        Api(app, s, "POST", "/api/player/cosmetics/purchase", c => s.Purchase(c.Me, c.Body));
        Api(app, s, "POST", "/api/player/currency/exchange", c => s.Exchange(c.Me, c.Body));
        Api(app, s, "PUT", "/api/player/cosmetics/loadout", c => s.Loadout(c.Me, c.Body));
        Api(app, s, "POST", "/api/player/profile-picture", c => s.SetPicture(c.Me, c.Form));
        Api(app, s, "GET", "/api/player/profile-picture", c => s.Picture(c.Me.Id));
        Api(app, s, "DELETE", "/api/player/profile-picture", c => s.DeletePicture(c.Me));
        Api(app, s, "GET", "/api/players/{id}/profile-picture", c => s.Picture(c["id"]));
        Api(app, s, "POST", "/api/player/ai-matches/start", c => s.StartAi(c.Me, c.Body));
        Api(app, s, "POST", "/api/player/ai-matches/{id}/settle", c => s.SettleAi(c.Me, c["id"], c.Body));

        Api(app, s, "GET", "/api/rooms", c => s.ListRooms(c.Me));
        Api(app, s, "POST", "/api/rooms", c => s.CreateRoom(c.Me, c.Body));
        Api(app, s, "POST", "/api/rooms/{id}/join", c => s.JoinRoom(c.Me, c["id"], c.Body));
        Api(app, s, "DELETE", "/api/rooms/{id}/members/me", c => s.LeaveRoom(c.Me, c["id"]));
        Api(app, s, "POST", "/api/rooms/{id}/heartbeat", c => s.Heartbeat(c.Me, c["id"]));
        Api(app, s, "POST", "/api/rooms/{id}/start", c => s.StartRoom(c.Me, c["id"]));
        Api(app, s, "GET", "/api/matches/{id}", c => s.GetMatch(c.Me, c["id"]));
        Api(app, s, "POST", "/api/matches/{id}/actions", c => s.Act(c.Me, c["id"], c.Body));
        Api(app, s, "POST", "/api/matches/{id}/surrender", c => s.Surrender(c.Me, c["id"]));
        Api(app, s, "POST", "/api/matches/{id}/emotes", c => s.Emote(c.Me, c["id"], c.Body));

        Api(app, s, "GET", "/api/moderation/users", c => s.Search(c.Me, false, c.Query("query")));
        Api(app, s, "GET", "/api/admin/users", c => s.Search(c.Me, true, c.Query("query")));
        Api(app, s, "POST", "/api/moderation/users/{id}/mute", c => s.Mute(c.Me, c["id"], c.Body));
        Api(app, s, "POST", "/api/admin/users/{id}/value", c => s.SetValue(c.Me, c["id"], c.Body));
        Api(app, s, "POST", "/api/admin/users/{id}/role", c => s.SetRole(c.Me, c["id"], c.Body));
        Api(app, s, "POST", "/api/admin/users/{id}/ban", c => s.Ban(c.Me, c["id"], c.Body));
        Api(app, s, "POST", "/api/admin/users/{id}/unban", c => s.Unban(c.Me, c["id"], c.Body));
        Api(app, s, "DELETE", "/api/admin/users/{id}", c => s.DeleteAccount(c.Me, c["id"], c.Body));

        app.MapFallback(context => Write(context, 404, new { message = "Not found" }));
    }

    // Reads the body, then under the one lock authenticates and runs the handler.
    // A handler answers an object (JSON 200), a byte[] (PNG) or null (204).
    static void Api(WebApplication app, Store s, string method, string pattern, Func<Call, object> handler, bool auth = true)
    {
        app.MapMethods(pattern, new[] { method }, async context =>
        {
            int status = 200;
            object result;
            try
            {
                var call = new Call { Http = context };
                if (context.Request.HasFormContentType) call.Form = await context.Request.ReadFormAsync();
                else
                {
                    using var buffer = new MemoryStream();
                    await context.Request.Body.CopyToAsync(buffer);
                    call.Raw = buffer.ToArray();
                }
                lock (s)
                {
                    if (auth) call.Me = s.Authenticate(context.Request.Headers.Authorization.ToString());
                    result = handler(call);
                }
            }
            catch (ApiError e) { status = e.Status; result = new { message = e.Message }; }
            catch (BadHttpRequestException e) when (e.StatusCode == 413)
            { status = 413; result = new { message = Store.PictureTooLarge }; }
            catch (BadHttpRequestException e) { status = e.StatusCode; result = new { message = e.Message }; }
            catch (InvalidDataException e) { status = 400; result = new { message = e.Message }; }
            await Write(context, status, result);
        });
    }

    static async Task Write(HttpContext context, int status, object result)
    {
        context.Response.StatusCode = result == null ? 204 : status;
        context.Response.Headers.CacheControl = "no-store";
        if (result is byte[] png)
        {
            context.Response.ContentType = "image/png";
            await context.Response.Body.WriteAsync(png);
        }
        else if (result != null)
            await context.Response.WriteAsJsonAsync(result, result.GetType(), GameServerApp.Json);
    }
}
