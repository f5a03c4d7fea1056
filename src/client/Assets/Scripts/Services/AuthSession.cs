/*
 * Holds one process-wide sign-in state in static properties. BeginServer fills that state from a
 * server session, while End and BeginOffline reset it to offline with an empty token and account
 * id. SignIn is a coroutine that posts the credentials as JSON. It then either reports a message
 * through onFailure or calls BeginServer with an expiry computed from the response. End also runs
 * when Unity performs its SubsystemRegistration initializers, so the state starts out offline.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// The signed-in account, or an offline session on the local profile.
public static class AuthSession
{
    const string BaseUrl = "https://api.cardgame.example";
    const int TimeoutSeconds = 20;

    public static bool UsesServerProfile { get; private set; }
    public static string AccessToken { get; private set; } = string.Empty;
    public static string AccountId { get; private set; } = string.Empty;
    public static DateTime ExpiresAtUtc { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// This is true for any offline session, so a check of HasExpired alone treats offline and
    /// timed-out sessions alike; a server session expires once UtcNow reaches ExpiresAtUtc.
    /// </summary>
    public static bool HasExpired => !UsesServerProfile || DateTime.UtcNow >= ExpiresAtUtc;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRuntimeState() => End();

    public static void BeginOffline()
    {
        End();
    }

    public static void BeginServer(string accountId, string accessToken, DateTime expiresAtUtc)
    {
        // Null arguments become empty strings, matching the defaults, so these properties are
        // never null.
        AccountId = accountId ?? string.Empty;
        AccessToken = accessToken ?? string.Empty;
        ExpiresAtUtc = expiresAtUtc;
        UsesServerProfile = true;
    }

    public static void End()
    {
        UsesServerProfile = false;
        AccessToken = string.Empty;
        AccountId = string.Empty;
        ExpiresAtUtc = DateTime.MinValue;
    }

    /// Asks the sign-in service for a session and begins it; the failure carries the server's message.
    public static IEnumerator SignIn(string username, string password, Action<string> onFailure)
    {
        var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new SignInRequest { username = username, password = password }));
        using var request = new UnityWebRequest(BaseUrl + "/api/auth/login", "POST");
        request.uploadHandler = new UploadHandlerRaw(body);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = TimeoutSeconds;
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Accept", "application/json");

        yield return request.SendWebRequest();
        string text = request.downloadHandler?.text ?? string.Empty;
        // Transport errors and non-2xx status codes both count as failure.
        if (request.result != UnityWebRequest.Result.Success || request.responseCode < 200 || request.responseCode >= 300)
        {
            string message = null;
            // A body that is not valid JSON makes JsonUtility throw; the empty catch leaves
            // message null, so the fallbacks below apply.
            try { message = JsonUtility.FromJson<ApiError>(text)?.message; }
            catch { }
            // The server's message wins. Otherwise the status code is shown, e.g. a 401 with no
            // readable message gives "Sign-in failed (401).". A responseCode of 0, meaning no HTTP
            // response arrived, gives the connection message.
            onFailure?.Invoke(!string.IsNullOrWhiteSpace(message) ? message
                : request.responseCode > 0 ? "Sign-in failed (" + request.responseCode + ")."
                : "Could not connect to the Durak Royale server.");
            yield break;
        }

        SignInResponse response = null;
        try { response = JsonUtility.FromJson<SignInResponse>(text); }
        catch (Exception ex) { Debug.LogWarning("Could not parse sign-in response: " + ex.Message); }
        if (response == null || string.IsNullOrWhiteSpace(response.accessToken) || string.IsNullOrWhiteSpace(response.accountId))
        {
            onFailure?.Invoke("The server returned an invalid sign-in response.");
            yield break;
        }
        // Expiry is counted from the local UTC clock when the response is handled, e.g.
        // expiresInSeconds 3600 gives one hour from now; 0 gives a session that HasExpired reports
        // at once.
        BeginServer(response.accountId, response.accessToken, DateTime.UtcNow.AddSeconds(response.expiresInSeconds));
    }

    /// <summary>
    /// JsonUtility maps public fields of [Serializable] classes, so these field names are the JSON
    /// keys sent and read.
    /// </summary>
    [Serializable] sealed class SignInRequest { public string username; public string password; }
    [Serializable] sealed class SignInResponse { public string accountId; public string accessToken; public string expiresAt; public long expiresInSeconds; }
    [Serializable] sealed class ApiError { public string message; }
}
