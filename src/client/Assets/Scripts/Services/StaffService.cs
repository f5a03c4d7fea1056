/*
 * Client calls for staff tools on user accounts: searching, muting, setting a value or role,
 * banning, unbanning and deleting, all sent through PlayerProfileService.SendRaw. Search and
 * SendUser run as coroutines. Their callbacks only store the response text or error string in
 * locals, and after the yield they either pass a non-blank error to onFailure or parse the JSON
 * and call onSuccess. The single-user updates share SendUser, which turns a small request object
 * into a JSON body and expects one StaffUserDto back. Delete expects no user data and only signals
 * success.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public sealed class StaffUserDto
{
    public string id;
    public string username;
    public string role;
    public int rank;
    public int xp;
    public int coins;
    public int diamonds;
    public bool isBanned;
    public bool emoteMuted;
    public bool chatMuted;
}

[Serializable]
public sealed class StaffUserListDto
{
    public StaffUserDto[] users;
}

public static class StaffService
{
    public static IEnumerator Search(bool admin, string query, Action<StaffUserDto[]> onSuccess, Action<string> onFailure)
    {
        string json = null;
        string failure = null;
        string scope = admin ? "/api/admin/users" : "/api/moderation/users";
        // The admin flag picks the admin or moderation user path; the query is URL-escaped, and a
        // null query is sent as an empty query value.
        yield return PlayerProfileService.SendRaw("GET", scope + "?query=" + UnityWebRequest.EscapeURL(query ?? string.Empty), null, request => json = request.downloadHandler.text, error => failure = error);
        // Any non-blank error string from SendRaw ends the call with that message before parsing
        // is attempted.
        if (!string.IsNullOrWhiteSpace(failure)) { onFailure?.Invoke(failure); yield break; }
        try
        {
            var wrapper = JsonUtility.FromJson<StaffUserListDto>(json);
            // JsonUtility reads only JSON objects, so the list arrives as the users field of a
            // wrapper; a null wrapper or missing users gives an empty array rather than null.
            onSuccess?.Invoke(wrapper?.users ?? Array.Empty<StaffUserDto>());
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Could not parse staff search: " + ex.Message);
            onFailure?.Invoke("The server returned an invalid user list.");
        }
    }

    /// <summary>
    /// These Set methods are not iterators: each builds its request object at call time and returns
    /// SendUser's enumerator, which sends nothing until it is run as a coroutine.
    /// </summary>
    public static IEnumerator SetMute(string userId, string kind, int minutes, Action<StaffUserDto> onSuccess, Action<string> onFailure)
    {
        return SendUser("POST", "/api/moderation/users/" + Escape(userId) + "/mute", new MuteRequest { kind = kind, minutes = minutes }, onSuccess, onFailure);
    }

    public static IEnumerator SetValue(string userId, string field, int value, Action<StaffUserDto> onSuccess, Action<string> onFailure)
    {
        return SendUser("POST", "/api/admin/users/" + Escape(userId) + "/value", new ValueRequest { field = field, value = value }, onSuccess, onFailure);
    }

    public static IEnumerator SetRole(string userId, string role, int days, Action<StaffUserDto> onSuccess, Action<string> onFailure)
    {
        return SendUser("POST", "/api/admin/users/" + Escape(userId) + "/role", new RoleRequest { role = role, days = days }, onSuccess, onFailure);
    }

    public static IEnumerator Ban(string userId, string confirmation, string reason, Action<StaffUserDto> onSuccess, Action<string> onFailure)
    {
        return SendUser("POST", "/api/admin/users/" + Escape(userId) + "/ban", new ConfirmRequest { confirmation = confirmation, reason = reason }, onSuccess, onFailure);
    }

    public static IEnumerator Unban(string userId, string confirmation, Action<StaffUserDto> onSuccess, Action<string> onFailure)
    {
        // Unban reuses ConfirmRequest with an empty reason.
        return SendUser("POST", "/api/admin/users/" + Escape(userId) + "/unban", new ConfirmRequest { confirmation = confirmation, reason = string.Empty }, onSuccess, onFailure);
    }

    public static IEnumerator Delete(string userId, string confirmation, string reason, Action onSuccess, Action<string> onFailure)
    {
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new ConfirmRequest { confirmation = confirmation, reason = reason }));
        // Delete skips SendUser: it builds the body at once, ignores the response body on success,
        // and passes onFailure straight to SendRaw.
        return PlayerProfileService.SendRaw("DELETE", "/api/admin/users/" + Escape(userId), body, _ => onSuccess?.Invoke(), onFailure);
    }

    static IEnumerator SendUser(string method, string path, object payload, Action<StaffUserDto> onSuccess, Action<string> onFailure)
    {
        string json = null;
        string failure = null;
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
        yield return PlayerProfileService.SendRaw(method, path, body, request => json = request.downloadHandler.text, error => failure = error);
        if (!string.IsNullOrWhiteSpace(failure)) { onFailure?.Invoke(failure); yield break; }
        try
        {
            var user = JsonUtility.FromJson<StaffUserDto>(json);
            // A null result or one without an id is thrown here so that it reaches the same catch
            // and failure message as unparseable JSON.
            if (user == null || string.IsNullOrWhiteSpace(user.id)) throw new InvalidOperationException("User response was empty.");
            onSuccess?.Invoke(user);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Could not parse staff user: " + ex.Message);
            onFailure?.Invoke("The server returned invalid user details.");
        }
    }

    /// <summary>
    /// Percent-encodes the id so that characters such as '/' or '?' stay inside one path segment;
    /// null is treated as empty.
    /// </summary>
    static string Escape(string value) => UnityWebRequest.EscapeURL(value ?? string.Empty);

    /// <summary>
    /// Field names become the JSON keys of the request bodies.
    /// </summary>
    [Serializable] sealed class MuteRequest { public string kind; public int minutes; }
    [Serializable] sealed class ValueRequest { public string field; public int value; }
    [Serializable] sealed class RoleRequest { public string role; public int days; }
    [Serializable] sealed class ConfirmRequest { public string confirmation; public string reason; }
}
