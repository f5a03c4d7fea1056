/*
 * Wraps the multiplayer server's match endpoints in coroutines that report results through an
 * onSuccess and an onFailure callback. Each public method builds an escaped path and, where
 * needed, a JSON body, then hands off to SendMatch. SendMatch runs Send as a nested coroutine and
 * turns the response text into a MultiplayerMatchDto. Send checks AuthSession before any network
 * work, attaches the bearer token and no-cache headers, and reduces every failure to one
 * user-facing string. Because these are iterator methods, no request is sent until the returned
 * enumerator is driven, for instance by a Unity coroutine.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public static class MultiplayerMatchService
{
    const string BaseUrl = "https://api.cardgame.example";
    const int TimeoutSeconds = 20;

    /// <summary>
    /// Passes an empty array rather than null as the body, so Send still attaches an upload handler
    /// and a Content-Type header to this POST.
    /// </summary>
    public static IEnumerator Start(string roomId, Action<MultiplayerMatchDto> onSuccess, Action<string> onFailure)
    {
        return SendMatch("POST", "/api/rooms/" + Escape(roomId) + "/start", Array.Empty<byte>(), onSuccess, onFailure);
    }

    public static IEnumerator Get(string matchId, Action<MultiplayerMatchDto> onSuccess, Action<string> onFailure)
    {
        // The tick count makes each URL distinct, so a cache keyed on the URL cannot answer with
        // an earlier match state. The body is null, so the GET carries no upload handler or
        // Content-Type.
        return SendMatch("GET", "/api/matches/" + Escape(matchId) + "?nonce=" + DateTime.UtcNow.Ticks, null, onSuccess, onFailure);
    }

    public static IEnumerator Act(string matchId, long expectedVersion, string kind, string card, Action<MultiplayerMatchDto> onSuccess, Action<string> onFailure)
    {
        // Each call gets a fresh hyphenated GUID as actionId, so calling Act again with the same
        // arguments sends a different id. expectedVersion is sent exactly as given, and a null
        // kind or card is sent as an empty string.
        var request = new ActionRequest
        {
            actionId = Guid.NewGuid().ToString("D"),
            expectedVersion = expectedVersion,
            kind = kind ?? string.Empty,
            card = card ?? string.Empty
        };
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
        return SendMatch("POST", "/api/matches/" + Escape(matchId) + "/actions", body, onSuccess, onFailure);
    }

    public static IEnumerator Surrender(string matchId, Action<MultiplayerMatchDto> onSuccess, Action<string> onFailure)
    {
        return SendMatch("POST", "/api/matches/" + Escape(matchId) + "/surrender", Array.Empty<byte>(), onSuccess, onFailure);
    }

    public static IEnumerator SendEmote(string matchId, string emoteId, Action<MultiplayerMatchDto> onSuccess, Action<string> onFailure)
    {
        var request = new EmoteRequest { eventId = Guid.NewGuid().ToString("D"), emoteId = emoteId ?? string.Empty };
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
        return SendMatch("POST", "/api/matches/" + Escape(matchId) + "/emotes", body, onSuccess, onFailure);
    }

    static IEnumerator SendMatch(string method, string path, byte[] body, Action<MultiplayerMatchDto> onSuccess, Action<string> onFailure)
    {
        string json = null;
        string failure = null;
        // Yielding the nested iterator suspends this coroutine until Send completes. The two
        // lambdas copy the outcome into the locals above, so the checks below see the finished
        // result.
        yield return Send(method, path, body, request => json = request.downloadHandler.text, error => failure = error);
        // A non-blank failure from Send ends the call here, so parsing only happens when Send
        // reported success.
        if (!string.IsNullOrWhiteSpace(failure))
        {
            onFailure?.Invoke(failure);
            yield break;
        }

        try
        {
            var match = JsonUtility.FromJson<MultiplayerMatchDto>(json);
            // A null result or one without an id throws into the catch below, which the caller
            // sees as the generic invalid-details message.
            if (match == null || string.IsNullOrWhiteSpace(match.id)) throw new InvalidOperationException("Match response was empty.");
            // Missing arrays are replaced with empty ones, so callers can iterate hand, opponents,
            // table and emotes without null checks.
            match.hand ??= Array.Empty<string>();
            match.opponents ??= Array.Empty<MultiplayerOpponentDto>();
            match.table ??= Array.Empty<MultiplayerTablePairDto>();
            match.emotes ??= Array.Empty<MultiplayerEmoteDto>();
            // The callback runs inside the try, so an exception thrown by onSuccess is also caught
            // and reported through onFailure.
            onSuccess?.Invoke(match);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Could not parse multiplayer match: " + ex.Message);
            onFailure?.Invoke("The server returned invalid match details.");
        }
    }

    static IEnumerator Send(
        string method,
        string path,
        byte[] body,
        Action<UnityWebRequest> onSuccess,
        Action<string> onFailure)
    {
        // With no server profile, a blank token or an expired session, the call fails before any
        // UnityWebRequest is created.
        if (!AuthSession.UsesServerProfile ||
            string.IsNullOrWhiteSpace(AuthSession.AccessToken) ||
            AuthSession.HasExpired)
        {
            onFailure?.Invoke("Your session has expired. Please sign in again.");
            yield break;
        }

        using var request = new UnityWebRequest(BaseUrl + path, method);
        // Only a non-null body gets an upload handler and a JSON Content-Type. An empty array
        // still counts as a body.
        if (body != null)
        {
            request.uploadHandler = new UploadHandlerRaw(body);
            request.SetRequestHeader("Content-Type", "application/json");
        }
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = TimeoutSeconds;
        request.SetRequestHeader("Authorization", "Bearer " + AuthSession.AccessToken);
        request.SetRequestHeader("Accept", "application/json");
        request.SetRequestHeader("Cache-Control", "no-cache, no-store, max-age=0");
        request.SetRequestHeader("Pragma", "no-cache");

        yield return request.SendWebRequest();
        // Both a successful transport result and a 2xx status are required. Any other outcome
        // falls through to the error handling below.
        if (request.result == UnityWebRequest.Result.Success &&
            request.responseCode >= 200 &&
            request.responseCode < 300)
        {
            onSuccess?.Invoke(request);
            yield break;
        }

        // A 401 is always reported as an expired session, whatever the response body says.
        if (request.responseCode == 401)
        {
            onFailure?.Invoke("Your session has expired. Please sign in again.");
            yield break;
        }

        string message = null;
        try
        {
            // Fields are tried in order: message, then error, then title. For example, a body
            // containing only a title of "Bad Request" yields "Bad Request". A parse exception is
            // swallowed, which leaves the fallback text in place.
            var error = JsonUtility.FromJson<ApiError>(request.downloadHandler?.text ?? string.Empty);
            message = error?.message;
            if (string.IsNullOrWhiteSpace(message)) message = error?.error;
            if (string.IsNullOrWhiteSpace(message)) message = error?.title;
        }
        catch
        {
        }

        onFailure?.Invoke(string.IsNullOrWhiteSpace(message) ? "Could not reach the multiplayer match service." : message);
    }

    /// <summary>
    /// A null value becomes an empty segment. For example, a null match id turns the actions path
    /// into "/api/matches//actions".
    /// </summary>
    static string Escape(string value) => UnityWebRequest.EscapeURL(value ?? string.Empty);

    /// <summary>
    /// The public field names become the JSON keys, because JsonUtility serializes public fields by
    /// name.
    /// </summary>
    [Serializable]
    sealed class ActionRequest
    {
        public string actionId;
        public long expectedVersion;
        public string kind;
        public string card;
    }

    [Serializable]
    sealed class EmoteRequest
    {
        public string eventId;
        public string emoteId;
    }

    [Serializable]
    sealed class ApiError
    {
        public string message;
        public string error;
        public string title;
    }
}
