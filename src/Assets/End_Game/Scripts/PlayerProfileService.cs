/*
 * Runs the player's progression, cosmetic, profile-picture and AI-match calls against a backend as
 * Unity coroutines, and hands each result to success or failure callbacks instead of returning it.
 * Most public methods go through SendJson, which serializes the payload with JsonUtility and
 * parses a typed reply, and SendJson in turn uses SendRaw, which checks AuthSession, attaches the
 * bearer token and timeout, and turns HTTP errors into readable messages. GetCosmeticCatalog fills
 * a shared static catalog cache, TryGetCosmetic reads it, and ClearCachedCatalog empties it.
 * RecoverPendingAiMatch replays a stored match through StartAiMatch and then SettleAiMatch, using
 * PendingAiMatchStore as the record that survives between attempts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Authenticates every request with the current backend session. Progression is
/// always returned by the server; this class never creates or mutates local money,
/// XP, or unlock state.
/// </summary>
public static class PlayerProfileService
{
    /// <summary>
    /// Prefix for every request; each path passed in begins with "/", so the two join with plain
    /// concatenation.
    /// </summary>
    private const string BaseUrl = "https://api.cardgame.example";
    /// <summary>
    /// Applied to each request by PrepareAuthenticated; UnityWebRequest measures this timeout in
    /// seconds.
    /// </summary>
    private const int TimeoutSeconds = 20;
    /// <summary>
    /// SendRaw reports this text when there is no usable session, and ErrorMessage reports it for a
    /// 401 with no readable body, so IsSessionExpiredError recognizes both cases.
    /// </summary>
    public const string SessionExpiredMessage = "Your session has expired. Please sign in again.";
    public const string AccountBlockedMessage = "This account is not permitted to access the service.";

    /// <summary>
    /// Set to true only after a catalog reply has parsed; ClearCachedCatalog sets it back to false.
    /// </summary>
    public static bool HasCosmeticCatalog { get; private set; }

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, including when domain reload is
    /// turned off in the editor, so the static catalog does not carry over between play sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState() => ClearCachedCatalog();

    public static void ClearCachedCatalog()
    {
        catalog.Clear();
        HasCosmeticCatalog = false;
    }

    /// <summary>
    /// Format "D" gives 32 hex digits in hyphenated groups; RecoverPendingAiMatch sends a stored id
    /// of this kind again when it retries a match start.
    /// </summary>
    public static string NewOperationId()
    {
        return Guid.NewGuid().ToString("D");
    }

    /// <summary>
    /// Recognizes definitive authentication failures.
    /// </summary>
    public static bool IsSessionExpiredError(string message)
    {
        // The whole trimmed message must match, so extra text around a known message returns
        // false; a null message trims to null, which equals none of the three strings.
        return string.Equals(message?.Trim(), SessionExpiredMessage, StringComparison.Ordinal)
            || string.Equals(message?.Trim(), AccountBlockedMessage, StringComparison.OrdinalIgnoreCase)
            || string.Equals(message?.Trim(), "This account is banned.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recognizes the server's deliberate economic refusals. Transport/authentication
    /// errors must not be mistaken for these and must preserve the saved recovery match.
    /// </summary>
    public static bool IsDefinitiveAiStartRejection(string message)
    {
        // A missing message becomes empty and matches neither prefix, so a failure without text is
        // never treated as a deliberate refusal.
        string value = message?.Trim() ?? string.Empty;
        return value.StartsWith("Not enough coins", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("stake must be", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank ids return false without a lookup; the cache only holds active entries and compares
    /// keys ignoring case.
    /// </summary>
    public static bool TryGetCosmetic(string id, out CosmeticCatalogItemDto item)
    {
        item = null;
        return !string.IsNullOrWhiteSpace(id)
            && catalog.TryGetValue(id, out item);
    }

    public static IEnumerator GetProfile(
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        return SendJson("GET", "/api/player/profile", null, onSuccess, onFailure);
    }

    /// <summary>
    /// Downloads the server catalog and retains only active entries for later
    /// wardrobe display and selection validation.
    /// </summary>
    public static IEnumerator GetCosmeticCatalog(
        Action<CosmeticCatalogDto> onSuccess,
        Action<string> onFailure)
    {
        // These locals are filled by the callbacks while SendRaw runs; because a Unity coroutine
        // waits on a nested IEnumerator it yields, they are already set when execution continues
        // below.
        string responseText = null;
        string failure = null;

        yield return SendRaw(
            "GET",
            "/api/cosmetics/catalog",
            null,
            request => responseText = request.downloadHandler.text,
            message => failure = message);

        // On a transport or auth failure the method returns before touching the cache, so an
        // earlier catalog stays usable.
        if (!string.IsNullOrWhiteSpace(failure))
        {
            onFailure?.Invoke(failure);
            yield break;
        }

        try
        {
            string json = responseText?.Trim() ?? string.Empty;
            // JsonUtility cannot read a top-level array, so a bare array is wrapped in an object
            // first: [{"id":"a"}] becomes {"items":[{"id":"a"}]}.
            CosmeticCatalogDto response = json.StartsWith("[")
                ? JsonUtility.FromJson<CosmeticCatalogDto>("{\"items\":" + json + "}")
                : JsonUtility.FromJson<CosmeticCatalogDto>(json);
            // A null result or a missing items array is replaced with an empty value, so the loop
            // runs zero times and the call still succeeds with an empty catalog.
            if (response == null) response = new CosmeticCatalogDto();
            if (response.items == null) response.items = Array.Empty<CosmeticCatalogItemDto>();

            // The old entries are cleared only after parsing has worked; null items, inactive
            // items and items with blank ids are skipped, and a later duplicate id (ignoring case)
            // overwrites an earlier one.
            catalog.Clear();
            foreach (var item in response.items)
            {
                if (item != null && item.isActive && !string.IsNullOrWhiteSpace(item.id))
                    catalog[item.id] = item;
            }

            HasCosmeticCatalog = true;
            // onSuccess receives the whole parsed response, inactive items included, even though
            // only active ones were cached.
            onSuccess?.Invoke(response);
        }
        catch (Exception exception)
        {
            // A parse error leaves HasCosmeticCatalog unchanged and reports one fixed message; the
            // exception text goes only to the log.
            Debug.LogWarning("Could not parse cosmetic catalog: " + exception.Message);
            onFailure?.Invoke("The cosmetic catalog response was invalid.");
        }
    }

    public static IEnumerator PurchaseCosmetic(
        string cosmeticId,
        string operationId,
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        return SendJson(
            "POST",
            "/api/player/cosmetics/purchase",
            new PurchaseCosmeticRequest
            {
                cosmeticId = cosmeticId,
                operationId = operationId
            },
            onSuccess,
            onFailure);
    }

    public static IEnumerator ExchangeDiamondsForCoins(
        string offerId,
        string operationId,
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        return SendJson(
            "POST",
            "/api/player/currency/exchange",
            new CurrencyExchangeRequest
            {
                offerId = offerId,
                operationId = operationId
            },
            onSuccess,
            onFailure);
    }

    public static IEnumerator UpdateLoadout(
        string selectedCardSkinId,
        string[] equippedEmoteIds,
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        // Nulls become an empty string and an empty array, so the JSON always has both keys.
        return SendJson(
            "PUT",
            "/api/player/cosmetics/loadout",
            new UpdateLoadoutRequest
            {
                selectedCardSkinId = selectedCardSkinId ?? string.Empty,
                equippedEmoteIds = equippedEmoteIds ?? Array.Empty<string>()
            },
            onSuccess,
            onFailure);
    }

    public static IEnumerator UploadProfilePicture(
        byte[] pngBytes,
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        // This check runs before any request is built, so an empty image reports a failure without
        // contacting the server.
        if (pngBytes == null || pngBytes.Length == 0)
        {
            onFailure?.Invoke("The selected profile picture is empty.");
            yield break;
        }

        var sections = new List<IMultipartFormSection>
        {
            new MultipartFormFileSection("file", pngBytes, "profile-picture.png", "image/png")
        };

        // This path builds its own multipart request instead of calling SendRaw, so the
        // AuthSession state check there is skipped, though PrepareAuthenticated still adds the
        // token; `using` disposes the request when the coroutine ends.
        using var request = UnityWebRequest.Post(BaseUrl + "/api/player/profile-picture", sections);
        PrepareAuthenticated(request);
        yield return request.SendWebRequest();

        if (!Succeeded(request))
        {
            onFailure?.Invoke(ErrorMessage(request));
            yield break;
        }

        ParseProfile(request.downloadHandler.text, onSuccess, onFailure);
    }

    public static IEnumerator DownloadProfilePicture(
        Action<byte[]> onSuccess,
        Action<string> onFailure)
    {
        // Callers get the raw response bytes from the buffer, not the text.
        yield return SendRaw("GET", "/api/player/profile-picture", null, request =>
        {
            onSuccess?.Invoke(request.downloadHandler.data);
        }, onFailure);
    }

    public static IEnumerator DownloadPlayerProfilePicture(
        string playerId,
        Action<byte[]> onSuccess,
        Action<string> onFailure)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            onFailure?.Invoke("The opponent profile could not be identified.");
            yield break;
        }

        // The id is trimmed and URL-escaped so characters such as "/" stay inside one path
        // segment; EscapeURL turns "a b" into "a+b".
        yield return SendRaw(
            "GET",
            "/api/players/" + UnityWebRequest.EscapeURL(playerId.Trim()) + "/profile-picture",
            null,
            request => onSuccess?.Invoke(request.downloadHandler.data),
            onFailure);
    }

    public static IEnumerator DeleteProfilePicture(
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        return SendJson("DELETE", "/api/player/profile-picture", null, onSuccess, onFailure);
    }

    public static IEnumerator StartAiMatch(
        int stake,
        string operationId,
        Action<AiMatchStartResponseDto> onSuccess,
        Action<string> onFailure)
    {
        // A negative stake is clamped, so -5 is sent as 0.
        return SendJson(
            "POST",
            "/api/player/ai-matches/start",
            new StartAiMatchRequest
            {
                stake = Mathf.Max(0, stake),
                operationId = operationId
            },
            onSuccess,
            onFailure);
    }

    public static IEnumerator SettleAiMatch(
        string matchId,
        string outcome,
        AiMatchActionDto[] actions,
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        // A null matchId gives an empty segment, producing ".../ai-matches//settle".
        return SendJson(
            "POST",
            "/api/player/ai-matches/" + UnityWebRequest.EscapeURL(matchId ?? string.Empty) + "/settle",
            new SettleAiMatchRequest
            {
                outcome = outcome ?? string.Empty,
                actions = actions ?? Array.Empty<AiMatchActionDto>()
            },
            onSuccess,
            onFailure);
    }

    /// <summary>
    /// Settles a match that was interrupted by a crash or app closure. A stored
    /// result/action log is submitted with the same match and operation identifiers;
    /// otherwise the unfinished match is closed as a surrender.
    /// </summary>
    public static IEnumerator RecoverPendingAiMatch(
        Action<PlayerProfileDto> onProfile,
        Action<string> onFailure)
    {
        // When nothing is stored the coroutine ends without calling either callback.
        if (!PendingAiMatchStore.TryLoad(out string operationId, out int stake, out string matchId, out string outcome))
            yield break;

        // A stored match with no matchId means the start was never confirmed, so the start is sent
        // again with the same stake and operationId.
        if (string.IsNullOrWhiteSpace(matchId))
        {
            AiMatchStartResponseDto start = null;
            string startFailure = null;
            yield return StartAiMatch(
                stake,
                operationId,
                value => start = value,
                message => startFailure = message);

            // A start counts only if it returns a profile and a matchId and reports no failure.
            if (start == null || start.profile == null || string.IsNullOrWhiteSpace(start.matchId)
                || !string.IsNullOrWhiteSpace(startFailure))
            {
                // Only the server's deliberate refusals clear the stored match; network or auth
                // failures keep it so a later call can try again.
                if (IsDefinitiveAiStartRejection(startFailure)) PendingAiMatchStore.Clear();
                onFailure?.Invoke(string.IsNullOrWhiteSpace(startFailure)
                    ? "The interrupted AI match could not be recovered."
                    : startFailure);
                yield break;
            }

            // The matchId is recorded right after the start succeeds, so if settling fails, a
            // later call skips the start step.
            onProfile?.Invoke(start.profile);
            matchId = start.matchId;
            PendingAiMatchStore.RecordMatch(matchId);
        }

        // A missing outcome becomes a surrender and is saved, so a retry settles with that same
        // outcome.
        if (string.IsNullOrWhiteSpace(outcome))
        {
            outcome = "surrender";
            PendingAiMatchStore.RecordOutcome(outcome);
        }

        PlayerProfileDto settled = null;
        string settleFailure = null;
        // A surrender sends no actions; any other outcome sends the stored action log.
        yield return SettleAiMatch(
            matchId,
            outcome,
            string.Equals(outcome, "surrender", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<AiMatchActionDto>()
                : PendingAiMatchStore.LoadActions(),
            value => settled = value,
            message => settleFailure = message);

        // On failure the store is kept, and the next call resumes at settling with the recorded
        // matchId and outcome.
        if (settled == null || !string.IsNullOrWhiteSpace(settleFailure))
        {
            onFailure?.Invoke(string.IsNullOrWhiteSpace(settleFailure)
                ? "The interrupted AI match result could not be recovered."
                : settleFailure);
            yield break;
        }

        onProfile?.Invoke(settled);
        // The store is cleared only after the settled profile has been passed to onProfile.
        PendingAiMatchStore.Clear();
    }

    private static IEnumerator SendJson<TResponse>(
        string method,
        string path,
        object payload,
        Action<TResponse> onSuccess,
        Action<string> onFailure)
        where TResponse : class
    {
        // A null payload sends no body, and SendRaw then also leaves out the Content-Type header.
        byte[] body = payload == null
            ? null
            : Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));

        string responseText = null;
        string failure = null;
        yield return SendRaw(method, path, body, request =>
        {
            responseText = request.downloadHandler.text;
        }, message => failure = message);

        if (!string.IsNullOrWhiteSpace(failure))
        {
            onFailure?.Invoke(failure);
            yield break;
        }

        // Any exception here, including an empty reply, becomes one generic failure message for
        // the caller.
        try
        {
            TResponse response = JsonUtility.FromJson<TResponse>(responseText);
            if (response == null) throw new InvalidOperationException("Response was empty.");
            // Profiles are normalized here, including the one nested inside an AI match start
            // reply, so callers never see null ids or arrays.
            if (response is PlayerProfileDto profile) Normalize(profile);
            if (response is AiMatchStartResponseDto start && start.profile != null)
                Normalize(start.profile);
            onSuccess?.Invoke(response);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not parse progression response: " + exception.Message);
            onFailure?.Invoke("The server returned an invalid progression response.");
        }
    }

    internal static IEnumerator SendRaw(
        string method,
        string path,
        byte[] body,
        Action<UnityWebRequest> onSuccess,
        Action<string> onFailure)
    {
        // No request is sent unless server profiles are in use and the token is present and not
        // expired; otherwise the caller gets SessionExpiredMessage.
        if (!AuthSession.UsesServerProfile
            || string.IsNullOrWhiteSpace(AuthSession.AccessToken)
            || AuthSession.HasExpired)
        {
            onFailure?.Invoke(SessionExpiredMessage);
            yield break;
        }

        using var request = new UnityWebRequest(BaseUrl + path, method);
        // Content-Type is set only when there is a body, which keeps GET and DELETE requests
        // without one.
        if (body != null)
        {
            request.uploadHandler = new UploadHandlerRaw(body);
            request.SetRequestHeader("Content-Type", "application/json");
        }

        // A buffer handler keeps both text and bytes, so callbacks can read downloadHandler.text
        // or downloadHandler.data.
        request.downloadHandler = new DownloadHandlerBuffer();
        PrepareAuthenticated(request);
        yield return request.SendWebRequest();

        // The callbacks run while the request still exists; `using` disposes it right after, so
        // callbacks must read the response data immediately, as the callers here do.
        if (!Succeeded(request)) onFailure?.Invoke(ErrorMessage(request));
        else onSuccess?.Invoke(request);
    }

    private static void PrepareAuthenticated(UnityWebRequest request)
    {
        request.timeout = TimeoutSeconds;
        request.SetRequestHeader("Authorization", "Bearer " + AuthSession.AccessToken);
        request.SetRequestHeader("Accept", "application/json");
    }

    private static bool Succeeded(UnityWebRequest request)
    {
        // Both the transport result and the status code must pass: 204 with Success succeeds,
        // while 304 fails.
        return request.result == UnityWebRequest.Result.Success
            && request.responseCode >= 200
            && request.responseCode < 300;
    }

    private static void ParseProfile(
        string json,
        Action<PlayerProfileDto> onSuccess,
        Action<string> onFailure)
    {
        try
        {
            PlayerProfileDto profile = JsonUtility.FromJson<PlayerProfileDto>(json);
            if (profile == null) throw new InvalidOperationException("Response was empty.");
            Normalize(profile);
            onSuccess?.Invoke(profile);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Could not parse profile response: " + exception.Message);
            onFailure?.Invoke("The server returned an invalid profile response.");
        }
    }

    private static void Normalize(PlayerProfileDto profile)
    {
        // Null fields become empty strings or arrays, and a null role becomes "DEFAULT".
        profile.id ??= string.Empty;
        profile.username ??= string.Empty;
        profile.role ??= "DEFAULT";
        profile.roleExpiresAt ??= string.Empty;
        profile.profilePictureId ??= string.Empty;
        profile.selectedCardSkinId ??= string.Empty;
        profile.purchasedCosmeticIds ??= Array.Empty<string>();
        profile.equippedEmoteIds ??= Array.Empty<string>();
    }

    private static string ErrorMessage(UnityWebRequest request)
    {
        // The error text is chosen in this order: message, then error, then title from a JSON
        // body; after that come fallbacks based on the status code.
        string body = request.downloadHandler?.text;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                var error = JsonUtility.FromJson<ApiErrorResponse>(body);
                string message = error?.message;
                if (string.IsNullOrWhiteSpace(message)) message = error?.error;
                if (string.IsNullOrWhiteSpace(message)) message = error?.title;
                if (!string.IsNullOrWhiteSpace(message)) return message;
            }
            catch
            {
                // Fall back to a generic message if the server returned non-JSON.
            }
        }

        // Examples: a 401 with an empty body returns SessionExpiredMessage; a 500 with a
        // plain-text body returns "Server request failed (500)."; responseCode 0 means there was
        // no response and gives the connection message.
        if (request.responseCode == 401) return SessionExpiredMessage;
        if (request.responseCode == 413) return "The processed profile picture must be 1 MB or smaller.";
        if (request.responseCode > 0) return "Server request failed (" + request.responseCode + ").";
        return "Could not connect to the Durak Royale server.";
    }

    // Cached after a successful catalog request; cleared on domain reload.
    private static readonly Dictionary<string, CosmeticCatalogItemDto> catalog
        = new Dictionary<string, CosmeticCatalogItemDto>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These request types are serialized by JsonUtility, which writes public fields using their
    /// names as JSON keys, so renaming a field changes what the server receives.
    /// </summary>
    [Serializable]
    private sealed class PurchaseCosmeticRequest
    {
        public string cosmeticId;
        public string operationId;
    }

    [Serializable]
    private sealed class CurrencyExchangeRequest
    {
        public string offerId;
        public string operationId;
    }

    [Serializable]
    private sealed class UpdateLoadoutRequest
    {
        public string selectedCardSkinId;
        public string[] equippedEmoteIds;
    }

    [Serializable]
    private sealed class StartAiMatchRequest
    {
        public int stake;
        public string operationId;
    }

    [Serializable]
    private sealed class SettleAiMatchRequest
    {
        public string outcome;
        public AiMatchActionDto[] actions;
    }

    /// <summary>
    /// JSON keys missing from the body stay null here, which ErrorMessage relies on when it falls
    /// through message, error and title.
    /// </summary>
    [Serializable]
    private sealed class ApiErrorResponse
    {
        public string message;
        public string error;
        public string title;
    }
}
