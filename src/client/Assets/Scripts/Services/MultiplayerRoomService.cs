/*
 * Defines the room data shapes read from the multiplayer server and a static service whose
 * coroutines list, create, join, leave and heartbeat rooms. Every call goes through Send, which
 * rejects the call up front when AuthSession has no usable token. Otherwise Send issues an
 * authenticated, no-cache request and reports either the finished UnityWebRequest or one
 * user-facing error string. Calls that expect a single room parse through SendRoom or
 * HeartbeatRoutine, which require a non-blank id. List reads the rooms through a wrapper type, and
 * Leave ignores the response body. Nothing is sent until the returned enumerator is driven, for
 * instance by a Unity coroutine.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// JsonUtility fills these public fields by matching JSON keys to field names, so renaming a field
/// changes which key it reads. Unlike match responses, no array here is replaced with an empty one
/// after parsing, so members is used exactly as parsed.
/// </summary>
[Serializable]
public sealed class MultiplayerRoomDto
{
    public string id;
    public string name;
    public string host;
    public int playerCount;
    public int maxPlayers;
    public int bet;
    public int deckSize;
    public bool isPrivate;

    public bool isMember;
    public bool isHost;
    public string matchId;
    public string status;
    public MultiplayerRoomMemberDto[] members;
}

[Serializable]
public sealed class MultiplayerRoomMemberDto
{
    public string id;
    public string username;
    public bool isHost;
}

/// <summary>
/// JsonUtility cannot parse a top-level JSON array, so the list response is read through this
/// object's rooms field.
/// </summary>
[Serializable]
public sealed class MultiplayerRoomListDto
{
    public MultiplayerRoomDto[] rooms;
}

public static class MultiplayerRoomService
{
    const string BaseUrl = "https://api.cardgame.example";
    const int TimeoutSeconds = 20;

    public static IEnumerator List(Action<MultiplayerRoomDto[]> onSuccess, Action<string> onFailure)
    {
        string json = null;
        string failure = null;
        // The tick-count nonce makes each list URL distinct, and the body is null, so no
        // Content-Type is sent.
        yield return Send("GET", "/api/rooms?nonce=" + DateTime.UtcNow.Ticks, null, request => json = request.downloadHandler.text, error => failure = error);
        if (!string.IsNullOrWhiteSpace(failure)) { onFailure?.Invoke(failure); yield break; }
        try
        {
            var wrapper = JsonUtility.FromJson<MultiplayerRoomListDto>(json);
            // A null wrapper or a missing rooms field gives an empty array rather than null.
            onSuccess?.Invoke(wrapper?.rooms ?? Array.Empty<MultiplayerRoomDto>());
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Could not parse multiplayer room list: " + ex.Message);
            onFailure?.Invoke("The server returned an invalid room list.");
        }
    }

    /// <summary>
    /// Name and the numeric settings are sent as given. Only a null password is replaced with an
    /// empty string.
    /// </summary>
    public static IEnumerator Create(string name, int maxPlayers, int bet, int deckSize, bool isPrivate, string password, Action<MultiplayerRoomDto> onSuccess, Action<string> onFailure)
    {
        return SendRoom("POST", "/api/rooms", new CreateRequest
        {
            name = name,
            maxPlayers = maxPlayers,
            bet = bet,
            deckSize = deckSize,
            isPrivate = isPrivate,
            password = password ?? string.Empty
        }, onSuccess, onFailure);
    }

    public static IEnumerator Join(string roomId, string password, Action<MultiplayerRoomDto> onSuccess, Action<string> onFailure)
    {
        // The room id is URL-escaped, with null treated as empty. A null password is sent as an
        // empty string.
        return SendRoom("POST", "/api/rooms/" + UnityWebRequest.EscapeURL(roomId ?? string.Empty) + "/join", new JoinRequest { password = password ?? string.Empty }, onSuccess, onFailure);
    }

    /// <summary>
    /// Leave calls Send directly with a null body and discards the response. onSuccess therefore
    /// takes no arguments and no room parsing happens.
    /// </summary>
    public static IEnumerator Leave(string roomId, Action onSuccess, Action<string> onFailure)
    {
        return Send(
            "DELETE",
            "/api/rooms/" + UnityWebRequest.EscapeURL(roomId ?? string.Empty) + "/members/me",
            null,
            _ => onSuccess?.Invoke(),
            onFailure);
    }

    public static IEnumerator Heartbeat(
        string roomId,
        Action<MultiplayerRoomDto> onSuccess,
        Action<string> onFailure)
    {
        // Returns the iterator without starting it, so the heartbeat request is sent only when the
        // caller drives the enumerator.
        return HeartbeatRoutine(roomId, onSuccess, onFailure);
    }

    static IEnumerator HeartbeatRoutine(
        string roomId,
        Action<MultiplayerRoomDto> onSuccess,
        Action<string> onFailure)
    {
        string json = null;
        string failure = null;
        // The tick-count nonce makes every heartbeat body different, even when it is sent
        // repeatedly for the same room.
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new HeartbeatRequest
        {
            nonce = DateTime.UtcNow.Ticks
        }));

        yield return Send(
            "POST",
            "/api/rooms/" + UnityWebRequest.EscapeURL(roomId ?? string.Empty) + "/heartbeat",
            body,
            request => json = request.downloadHandler?.text,
            error => failure = error);

        if (!string.IsNullOrWhiteSpace(failure))
        {
            onFailure?.Invoke(failure);
            yield break;
        }

        // A blank response counts as success with a null room, so onSuccess callers must handle
        // null. Only non-blank text that does not parse into a room with an id becomes a failure.
        if (string.IsNullOrWhiteSpace(json))
        {
            onSuccess?.Invoke(null);
            yield break;
        }

        try
        {
            var room = JsonUtility.FromJson<MultiplayerRoomDto>(json);
            if (room == null || string.IsNullOrWhiteSpace(room.id))
            {
                throw new InvalidOperationException("Heartbeat room response was empty.");
            }
            onSuccess?.Invoke(room);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Could not parse multiplayer heartbeat: " + ex.Message);
            onFailure?.Invoke("The server returned invalid room details.");
        }
    }

    /// <summary>
    /// The payload is serialized with JsonUtility.ToJson, so it must be a [Serializable] class with
    /// public fields, such as CreateRequest or JoinRequest. The body is never null here, so a JSON
    /// Content-Type is always sent.
    /// </summary>
    static IEnumerator SendRoom(string method, string path, object payload, Action<MultiplayerRoomDto> onSuccess, Action<string> onFailure)
    {
        string json = null;
        string failure = null;
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
        yield return Send(method, path, body, request => json = request.downloadHandler.text, error => failure = error);
        if (!string.IsNullOrWhiteSpace(failure)) { onFailure?.Invoke(failure); yield break; }
        try
        {
            var room = JsonUtility.FromJson<MultiplayerRoomDto>(json);
            // A null result or a blank id throws into the catch, which turns it into the generic
            // invalid-details message.
            if (room == null || string.IsNullOrWhiteSpace(room.id)) throw new InvalidOperationException("Room response was empty.");
            onSuccess?.Invoke(room);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Could not parse multiplayer room: " + ex.Message);
            onFailure?.Invoke("The server returned invalid room details.");
        }
    }

    /// <summary>
    /// Works like the match service's Send: the token check comes first, then 2xx success, then 401
    /// as an expired session, then the server's message, error or title. The only difference is the
    /// room-specific fallback text.
    /// </summary>
    static IEnumerator Send(string method, string path, byte[] body, Action<UnityWebRequest> onSuccess, Action<string> onFailure)
    {
        if (!AuthSession.UsesServerProfile ||
            string.IsNullOrWhiteSpace(AuthSession.AccessToken) ||
            AuthSession.HasExpired)
        {
            onFailure?.Invoke("Your session has expired. Please sign in again.");
            yield break;
        }

        using var request = new UnityWebRequest(BaseUrl + path, method);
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
        // Both the transport result and a 2xx status are required. A protocol-level success with
        // any other status still counts as a failure.
        if (request.result == UnityWebRequest.Result.Success && request.responseCode >= 200 && request.responseCode < 300)
        {
            onSuccess?.Invoke(request);
            yield break;
        }

        if (request.responseCode == 401)
        {
            onFailure?.Invoke("Your session has expired. Please sign in again.");
            yield break;
        }

        string message = null;
        try
        {
            // Any exception while reading the error body is swallowed, so the fallback message
            // below is used instead.
            var error = JsonUtility.FromJson<ApiError>(request.downloadHandler?.text ?? string.Empty);
            message = error?.message;
            if (string.IsNullOrWhiteSpace(message)) message = error?.error;
            if (string.IsNullOrWhiteSpace(message)) message = error?.title;
        }
        catch { }
        onFailure?.Invoke(string.IsNullOrWhiteSpace(message) ? "Could not reach the multiplayer room service." : message);
    }

    /// <summary>
    /// Field names are the JSON keys sent to the server, since JsonUtility serializes public fields
    /// by name.
    /// </summary>
    [Serializable] sealed class CreateRequest { public string name; public int maxPlayers; public int bet; public int deckSize; public bool isPrivate; public string password; }
    [Serializable] sealed class JoinRequest { public string password; }
    [Serializable] sealed class HeartbeatRequest { public long nonce; }
    [Serializable] sealed class ApiError { public string message; public string error; public string title; }
}
