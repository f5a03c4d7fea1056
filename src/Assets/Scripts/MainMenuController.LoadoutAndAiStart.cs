/*
 * Builds the owned card-skin tiles and the selected-skin preview, and changes the equipped skin
 * either locally or through the server profile. It also opens the AI bet dialog, starts the match
 * behind a short loading overlay, and lays out the moderator page. Server-side loadout writes and
 * interrupted-match recovery run as coroutines that check or set the shared progressionRequestBusy
 * flag. Outgoing emote ids are filtered through ServerCosmeticAvailable, which treats every id as
 * available when there is no server profile or no loaded catalog. After a successful server
 * update, the menus are rebuilt from the profile applied to PlayerDataStore.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Builds one 101x180 tile in ownedSkinGrid. The equipped and unavailable states are
    /// independent: an equipped skin missing from the server catalog shows both the SELECTED badge
    /// and the red UNAVAILABLE label, and it cannot be clicked.
    /// </summary>
    private void AddOwnedSkinTile(CardSkinDefinition skin)
    {
        var equipped = PlayerDataStore.Data.selectedCardSkin == skin.id;
        var available = ServerCosmeticAvailable(skin.id);
        var tile = Box(ownedSkinGrid, "OwnedSkin_" + skin.id, new Vector2(.5f, .5f), new Vector2(101, 180), PanelLight);
        RoyalButtonSkin.ApplyEmotePanel(tile.GetComponent<Image>());
        var back = ImageSprite(tile.transform, "Back", CardSkinArt.GetBack(skin), new Vector2(.5f, .5f), new Vector2(0, 17), new Vector2(64, 96));
        back.color = skin.backTint;
        var label = Text(tile.transform, "Label", skin.title.ToUpperInvariant(), new Vector2(.5f, 0), new Vector2(0, 13), new Vector2(92, 25), 10, TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        label.enableAutoSizing = true;
        label.fontSizeMin = 8;
        if (equipped)
        {
            var badge = Text(tile.transform, "Selected", "SELECTED", new Vector2(.5f, 1), new Vector2(0, -10), new Vector2(82, 17), 9, TextAlignmentOptions.Center);
            badge.fontStyle = FontStyles.Bold;
            badge.color = Cyan;
            var outline = tile.AddComponent<Outline>();
            outline.effectColor = skin.accent;
            outline.effectDistance = new Vector2(3, -3);
        }
        // Overwrites the skin title set above, so an unavailable tile no longer shows which skin
        // it is.
        if (!available)
        {
            label.text = "UNAVAILABLE";
            label.color = RoyalTheme.Danger;
        }
        // Disabling the button only blocks the click in the UI; SelectCardSkin repeats the
        // availability check on its own.
        MakeTileClickable(tile, () => SelectCardSkin(skin)).interactable = available;
    }

    /// <summary>
    /// The checks run in order: catalog availability, already equipped, server path, local path.
    /// Each early exit shows a toast except a failed local save. The server path hands over the
    /// current emote loadout so the request carries the full skin-plus-emotes set.
    /// </summary>
    private void SelectCardSkin(CardSkinDefinition skin)
    {
        if (!ServerCosmeticAvailable(skin.id)) { ShowToast(skin.title + " is no longer available for loadouts"); return; }
        if (PlayerDataStore.Data.selectedCardSkin == skin.id) { ShowToast(skin.title + " is already selected"); return; }
        if (AuthSession.UsesServerProfile) { StartCoroutine(UpdateServerLoadout(skin.id, CurrentLoadout(), skin.title + " equipped")); return; }
        // When the local store rejects the change, nothing is rebuilt and no toast is shown.
        if (!PlayerDataStore.SelectCardSkin(skin.id))
            return;
        RebuildInventory();
        ShowToast(skin.title + " equipped");
    }

    /// <summary>
    /// Always returns exactly 12 slots, the length ProfileMatchesLoadout demands. Missing, null and
    /// non-catalog entries become empty strings. Example: equippedEmotes ["a","x","c"] with "x" not
    /// in the catalog yields ["a","","c"] followed by nine empty slots.
    /// </summary>
    private static string[] CurrentLoadout()
    {
        var loadout = new string[12];
        for (var i = 0; i < loadout.Length; i++)
        {
            var value = i < PlayerDataStore.Data.equippedEmotes.Count ? PlayerDataStore.Data.equippedEmotes[i] ?? string.Empty : string.Empty;
            loadout[i] = ServerCosmeticAvailable(value) ? value : string.Empty;
        }
        return loadout;
    }


    /// <summary>
    /// Falls back to the catalog default skin when the stored skin is not in the server catalog. A
    /// blank id counts as available, so it is returned unchanged.
    /// </summary>
    private static string CurrentSelectedCardSkin()
    {
        var selected = PlayerDataStore.Data.selectedCardSkin;
        return ServerCosmeticAvailable(selected) ? selected : CardSkinCatalog.Default.id;
    }

    /// <summary>
    /// True for blank ids (empty slots), for local profiles, and while the catalog has not loaded.
    /// Otherwise an id is available only if the catalog lookup finds it. The looked-up item itself
    /// is not used.
    /// </summary>
    private static bool ServerCosmeticAvailable(string id)
    {
        CosmeticCatalogItemDto discard;
        return string.IsNullOrWhiteSpace(id)
            || !AuthSession.UsesServerProfile
            || !PlayerProfileService.HasCosmeticCatalog
            || PlayerProfileService.TryGetCosmetic(id, out discard);
    }

    /// <summary>
    /// Refuses to start while another profile request holds progressionRequestBusy. The update's
    /// callbacks fill profile and failure, and HandleSessionFailure is checked after each request
    /// before any other handling.
    /// </summary>
    private IEnumerator UpdateServerLoadout(string selectedCardSkinId, string[] equippedEmoteIds, string successMessage)
    {
        if (progressionRequestBusy) { ShowToast("Please wait for the current profile update"); yield break; }
        progressionRequestBusy = true;
        PlayerProfileDto profile = null;
        string failure = null;
        yield return PlayerProfileService.UpdateLoadout(selectedCardSkinId, equippedEmoteIds, value => profile = value, error => failure = error);
        if (HandleSessionFailure(failure)) yield break;
        // A missing profile or an error does not prove the update failed, so the current profile
        // is fetched and compared with what was requested. If it matches, control falls through to
        // the success path as if the update had returned it.
        if (profile == null || !string.IsNullOrWhiteSpace(failure))
        {
            var updateFailure = failure;
            profile = null;
            failure = null;
            yield return PlayerProfileService.GetProfile(value => profile = value, error => failure = error);
            if (HandleSessionFailure(failure)) yield break;
            // The fetched profile is applied even when it does not match, so local data and the
            // rebuilt inventory reflect what the server actually holds.
            if (profile != null) PlayerDataStore.ApplyServerProfile(profile);
            if (profile == null || !ProfileMatchesLoadout(profile, selectedCardSkinId, equippedEmoteIds))
            {
                progressionRequestBusy = false;
                // The update's own error is preferred over the fetch error; a generic message is
                // used when both are blank.
                var message = !string.IsNullOrWhiteSpace(updateFailure) ? updateFailure : failure;
                ShowToast(string.IsNullOrWhiteSpace(message) ? "Loadout could not be updated" : message);
                RebuildInventory();
                yield break;
            }
        }
        progressionRequestBusy = false;
        // If the session stopped using a server profile while the request ran, nothing is applied
        // and no toast is shown.
        if (!AuthSession.UsesServerProfile) yield break;
        // profile is non-null here: either the update returned it or the fetch returned one
        // matching the request.
        PlayerDataStore.ApplyServerProfile(profile);
        RebuildInventory();
        RebuildShop();
        RefreshCurrency();
        ShowToast(successMessage);
    }

    /// <summary>
    /// Compares ordinally and case-sensitively. Both emote arrays must hold exactly 12 entries, and
    /// null entries count as empty, so server ["a", null, ...] matches expected ["a", "", ...] with
    /// the other slots equal.
    /// </summary>
    private static bool ProfileMatchesLoadout(PlayerProfileDto profile, string selectedCardSkinId, string[] equippedEmoteIds)
    {
        if (profile == null || !string.Equals(profile.selectedCardSkinId, selectedCardSkinId, System.StringComparison.Ordinal))
            return false;
        var server = profile.equippedEmoteIds ?? System.Array.Empty<string>();
        var expected = equippedEmoteIds ?? System.Array.Empty<string>();
        if (server.Length != 12 || expected.Length != 12)
            return false;
        for (var i = 0; i < 12; i++)
            if (!string.Equals(server[i] ?? string.Empty, expected[i] ?? string.Empty, System.StringComparison.Ordinal))
                return false;
        return true;
    }
    /// <summary>
    /// Clears the container, then redraws the back and front previews side by side at x -160 and
    /// -68 with labels below them. The title, description, active-status row and hint are stacked
    /// on the right at x 91.
    /// </summary>
    private void RebuildSelectedSkin()
    {
        ClearUiChildren(selectedSkinContent);
        var skin = PlayerDataStore.SelectedCardSkin;

        var backPreview = ImageSprite(selectedSkinContent, "CardBackPreview", CardSkinArt.GetBack(skin),
            new Vector2(.5f, .5f), new Vector2(-160, 15), new Vector2(76, 114));
        backPreview.color = skin.backTint;
        var backOutline = backPreview.gameObject.AddComponent<Outline>();
        backOutline.effectColor = skin.accent;
        backOutline.effectDistance = new Vector2(2, -2);

        var frontPreview = ImageSprite(selectedSkinContent, "CardFrontPreview", CardSkinArt.GetFront(skin),
            new Vector2(.5f, .5f), new Vector2(-68, 15), new Vector2(76, 114));
        frontPreview.color = skin.frontTint;
        var frontOutline = frontPreview.gameObject.AddComponent<Outline>();
        frontOutline.effectColor = skin.accent;
        frontOutline.effectDistance = new Vector2(2, -2);

        var backLabel = Text(selectedSkinContent, "BackLabel", "BACK", new Vector2(.5f, .5f), new Vector2(-160, -52), new Vector2(76, 18), 9, TextAlignmentOptions.Center);
        backLabel.color = Muted;
        var frontLabel = Text(selectedSkinContent, "FrontLabel", "FRONT", new Vector2(.5f, .5f), new Vector2(-68, -52), new Vector2(76, 18), 9, TextAlignmentOptions.Center);
        frontLabel.color = Muted;

        var title = Text(selectedSkinContent, "SkinName", skin.title.ToUpperInvariant(), new Vector2(.5f, .5f),
            new Vector2(91, 50), new Vector2(225, 54), 22, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold;
        title.enableAutoSizing = true;
        title.fontSizeMin = 15;

        var description = Text(selectedSkinContent, "Description", skin.description, new Vector2(.5f, .5f),
            new Vector2(91, 15), new Vector2(225, 42), 14, TextAlignmentOptions.Center);
        description.color = Muted;

        // A transparent box groups the dot and label. Turning off raycastTarget on both keeps them
        // from catching clicks meant for elements underneath.
        var status = Box(selectedSkinContent, "ActiveStatus", new Vector2(.5f, .5f), new Vector2(170, 30), Color.clear);
        status.GetComponent<RectTransform>().anchoredPosition = new Vector2(91, -31);
        status.GetComponent<Image>().raycastTarget = false;
        var dot = Box(status.transform, "Dot", new Vector2(.5f, .5f), new Vector2(9, 9), Cyan);
        dot.GetComponent<RectTransform>().anchoredPosition = new Vector2(-58, 0);
        dot.GetComponent<Image>().raycastTarget = false;
        var statusText = Text(status.transform, "Label", "ACTIVE SKIN", new Vector2(.5f, .5f), new Vector2(10, 0), new Vector2(128, 25), 13, TextAlignmentOptions.Center);
        statusText.fontStyle = FontStyles.Bold;
        statusText.color = Cyan;

        var hint = Text(selectedSkinContent, "Hint", "Choose another owned set below", new Vector2(.5f, .5f),
            new Vector2(91, -72), new Vector2(240, 30), 12, TextAlignmentOptions.Center);
        hint.color = Muted;
    }

    /// <summary>
    /// Adds a Button that tints the tile's own Image; the state colors are multiplied with the
    /// image color. The button is returned so callers can set interactable.
    /// </summary>
    private static Button MakeTileClickable(GameObject tile, UnityEngine.Events.UnityAction action)
    {
        var button = tile.AddComponent<Button>();
        button.onClick.AddListener(action);
        button.targetGraphic = tile.GetComponent<Image>();
        var colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, .93f, .72f, 1f);
        colors.pressedColor = new Color(.72f, .76f, .72f, 1f);
        colors.selectedColor = new Color(.9f, 1f, .94f, 1f);
        button.colors = colors;
        return button;
    }

    /// <summary>
    /// Destroy takes effect only at the end of the frame, so each child is deactivated first to
    /// drop it from view and layout immediately.
    /// </summary>
    private static void ClearUiChildren(Transform parent)
    {
        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            child.SetActive(false);
            Destroy(child);
        }
    }

    /// <summary>
    /// With a server profile and a stored pending AI match, the interrupted match must be finalized
    /// before a new bet dialog opens. While another request is busy, the click does nothing.
    /// </summary>
    private void StartAi()
    {
        if (AuthSession.UsesServerProfile && PendingAiMatchStore.HasPending)
        {
            if (!progressionRequestBusy)
                StartCoroutine(RecoverInterruptedAiMatch());
            return;
        }

        // Any earlier dialog is destroyed so only one bet dialog exists.
        if (betDialog != null)
        {
            betDialog.SetActive(false);
            Destroy(betDialog);
        }
        betDialog = Rect("AiBetShade", menuRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, .78f));
        var panel = Box(betDialog.transform, "AiBetPanel", new Vector2(.5f, .5f), new Vector2(720, 420), Panel);
        RoyalButtonSkin.ApplyProfilePanel(panel.GetComponent<Image>());
        DecoratePanel(panel);

        var title = Text(panel.transform, "Title", "CHOOSE YOUR BET", new Vector2(.5f, 1), new Vector2(0, -46), new Vector2(620, 46), 29, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold;
        title.color = Gold;
        Text(panel.transform, "Sub", "Select the stake for this AI match", new Vector2(.5f, 1), new Vector2(0, -88), new Vector2(600, 30), 16, TextAlignmentOptions.Center).color = Muted;
        Text(panel.transform, "Balance", string.Format("AVAILABLE  {0:N0} COINS", PlayerDataStore.Data.coins), new Vector2(.5f, 1), new Vector2(0, -126), new Vector2(600, 30), 16, TextAlignmentOptions.Center).color = Cyan;

        // Four stakes are laid out 150 units apart at x = -225 + i*150, giving -225, -75, 75 and
        // 225. A stake is affordable when it does not exceed the coin balance, so PRACTICE (0)
        // stays enabled whenever coins are zero or more.
        var bets = new[] { 0, 100, 250, 500 };
        var labels = new[] { "PRACTICE", "100", "250", "500" };
        for (var i = 0; i < bets.Length; i++)
        {
            var bet = bets[i];
            var x = -225 + i * 150;
            var b = MenuButton(panel.transform, labels[i], new Vector2(x, 22), new Vector2(132, 72), bet == 0 ? PanelLight : Gold, () => ChooseAiBet(bet));
            b.name = "Bet_" + bet;
            var affordable = bet <= PlayerDataStore.Data.coins;
            b.interactable = affordable;
            var label = b.GetComponentInChildren<TMP_Text>();
            label.fontSize = bet == 0 ? 16 : 22;
            if (!affordable) label.color = Muted;
            var unit = Text(panel.transform, "BetUnit_" + bet, bet == 0 ? "NO STAKE" : "COINS", new Vector2(.5f, .5f), new Vector2(x, -34), new Vector2(130, 22), 11, TextAlignmentOptions.Center);
            unit.color = affordable ? Muted : RoyalTheme.WithAlpha(Muted, .45f);
        }

        var warning = Text(panel.transform, "Warning", "Stake taken on READY  |  Win pays 2x  |  Draw refunds  |  Loss or surrender forfeits", new Vector2(.5f, .5f), new Vector2(0, -83), new Vector2(650, 30), 14, TextAlignmentOptions.Center);
        warning.color = new Color(1f, .66f, .42f, 1);
        // CANCEL only hides the dialog; the next StartAi destroys and rebuilds it.
        MenuButton(panel.transform, "CANCEL", new Vector2(0, -151), new Vector2(220, 50), PanelLight, () => betDialog.SetActive(false));
        // Moving the shade to the last sibling draws it above the rest of menuRoot.
        betDialog.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Sets the busy flag without checking it, because StartAi only starts this when the flag is
    /// clear. On success the returned profile is applied through
    /// PlayerDataStore.ApplyServerProfile. The flag is cleared before failure handling, so every
    /// exit leaves it cleared.
    /// </summary>
    private IEnumerator RecoverInterruptedAiMatch()
    {
        progressionRequestBusy = true;
        ShowToast("Finalizing your interrupted AI match...");
        string failure = null;
        yield return PlayerProfileService.RecoverPendingAiMatch(PlayerDataStore.ApplyServerProfile, error => failure = error);
        progressionRequestBusy = false;
        if (HandleSessionFailure(failure)) yield break;
        // On failure the match stays pending, and the next StartAi attempts recovery again while
        // PendingAiMatchStore reports it.
        if (!string.IsNullOrWhiteSpace(failure))
        {
            ShowToast("Previous match is still pending: " + failure);
            yield break;
        }
        RefreshCurrency();
        ShowToast("Interrupted match finalized. You can start a new match now.");
    }

    /// <summary>
    /// Negative stakes are clamped to 0. The balance is checked again here because it may have
    /// changed after the dialog was drawn. The bet is configured on gameManager before the loading
    /// sequence starts.
    /// </summary>
    private void ChooseAiBet(int bet)
    {
        bet = Mathf.Max(0, bet);
        if (bet > PlayerDataStore.Data.coins)
        {
            ShowToast("Not enough Coins for that bet");
            return;
        }
        gameManager.ConfigureAiBet(bet);
        if (betDialog != null) betDialog.SetActive(false);
        StartCoroutine(StartAiWithLoading());
    }

    /// <summary>
    /// The overlay is built once and reused. Its children are found by the names "Spinner" and
    /// "Loading", so renaming them breaks the Find calls below.
    /// </summary>
    private IEnumerator StartAiWithLoading()
    {
        if (loadingOverlay == null)
        {
            loadingOverlay = Rect("LoadingOverlay", menuRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(.005f, .018f, .02f, .88f));
            var spinner = Box(loadingOverlay.transform, "Spinner", new Vector2(.5f, .5f), new Vector2(86, 86), new Color(.04f, .18f, .16f, 1f));
            RoyalButtonSkin.ApplyAvatarFrame(spinner.GetComponent<Image>());
            var loadingSuit = Text(spinner.transform, "Suit", "\u2666", new Vector2(.5f, .5f), Vector2.zero, new Vector2(60, 60), 35, TextAlignmentOptions.Center);
            loadingSuit.color = Gold;
            var label = Text(loadingOverlay.transform, "Loading", "LOADING", new Vector2(.5f, .5f), new Vector2(0, -78), new Vector2(360, 44), 22, TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Bold;
            label.characterSpacing = 3;
        }
        loadingOverlay.SetActive(true);
        loadingOverlay.transform.SetAsLastSibling();
        var elapsed = 0f;
        var spinnerTransform = loadingOverlay.transform.Find("Spinner");
        var loadingLabel = loadingOverlay.transform.Find("Loading").GetComponent<TMP_Text>();
        // Runs about 0.85 seconds on unscaled time, so the animation still plays when timeScale is
        // 0. The spinner turns 150 degrees per second clockwise. The dot count is 1 +
        // floor(elapsed*4) % 3: at 0.1s one dot, at 0.3s two, at 0.6s three, and at 0.8s back to
        // one.
        while (elapsed < .85f)
        {
            elapsed += Time.unscaledDeltaTime;
            spinnerTransform.localRotation = Quaternion.Euler(0, 0, -elapsed * 150);
            loadingLabel.text = "LOADING" + new string('.', 1 + Mathf.FloorToInt(elapsed * 4) % 3);
            yield return null;
        }
        // The menu is hidden before gameManager is enabled. Enabling it is the last step, after
        // ChooseAiBet has set the stake.
        loadingOverlay.SetActive(false);
        menuRoot.SetActive(false);
        gameManager.enabled = true;
    }

    /// <summary>
    /// Lays out the moderator page. The search field, results container and selected-player text
    /// are stored in fields for the search and mute handlers to use.
    /// </summary>
    private void BuildModMenu()
    {
        AddPageBackground(modPage, "Backgrounds/MainMenu", .44f);
        Text(modPage.transform, "Title", "MODERATOR MENU", new Vector2(.5f, 1), new Vector2(0, -45), new Vector2(700, 60), 34, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
        Text(modPage.transform, "Sub", "Player communication controls", new Vector2(.5f, 1), new Vector2(0, -92), new Vector2(700, 32), 17, TextAlignmentOptions.Center).color = Muted;
        MenuButton(modPage.transform, "‹  BACK", new Vector2(-720, 385), new Vector2(150, 54), PanelLight, () => ShowPage(homePage));

        var mainPanel = Box(modPage.transform, "ModeratorPanel", new Vector2(.5f, .5f), new Vector2(1320, 650), Panel);
        mainPanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -34);
        RoyalButtonSkin.ApplyLobbyPanel(mainPanel.GetComponent<Image>(), false);
        DecoratePanel(mainPanel);

        modSearchInput = Input(mainPanel.transform, "ModSearch", new Vector2(-385, 252), new Vector2(430, 52), "SEARCH USERNAME");
        MenuButton(mainPanel.transform, "SEARCH", new Vector2(-115, 252), new Vector2(150, 52), Gold, () => SearchStaff(false));
        var resultsLabel = Text(mainPanel.transform, "ResultsLabel", "RESULTS", new Vector2(.5f, .5f), new Vector2(-420, 202), new Vector2(430, 30), 14, TextAlignmentOptions.Left);
        resultsLabel.color = Gold;
        var results = Box(mainPanel.transform, "Results", new Vector2(.5f, .5f), new Vector2(550, 430), RoyalTheme.WithAlpha(RoyalTheme.Deep, .72f));
        results.GetComponent<RectTransform>().anchoredPosition = new Vector2(-300, -38);
        RoyalButtonSkin.ApplyLobbyPanel(results.GetComponent<Image>(), false);
        modResults = results.transform;

        var controls = Box(mainPanel.transform, "Controls", new Vector2(.5f, .5f), new Vector2(650, 520), RoyalTheme.WithAlpha(RoyalTheme.DeepSoft, .82f));
        controls.GetComponent<RectTransform>().anchoredPosition = new Vector2(305, -5);
        RoyalButtonSkin.ApplyLobbyPanel(controls.GetComponent<Image>(), false);
        modSelectedText = Text(controls.transform, "Selected", "SELECT A PLAYER", new Vector2(.5f, 1), new Vector2(0, -58), new Vector2(580, 90), 18, TextAlignmentOptions.Center);
        modSelectedText.fontStyle = FontStyles.Bold;
        var emoteTitle = Text(controls.transform, "EmoteTitle", "EMOTE MUTE", new Vector2(.5f, .5f), new Vector2(0, 110), new Vector2(560, 28), 15, TextAlignmentOptions.Left);
        emoteTitle.color = Gold;
        // The button labels pair 60 with 1 HOUR and 1440 with 24 HOURS. UNMUTE passes 0, and the
        // permanent buttons further down pass -1. Only the second argument, "emote" or "chat",
        // differs between the two rows.
        MenuButton(controls.transform, "1 HOUR", new Vector2(-190, 56), new Vector2(170, 46), PanelLight, () => MuteSelected(false, "emote", 60));
        MenuButton(controls.transform, "24 HOURS", new Vector2(0, 56), new Vector2(170, 46), PanelLight, () => MuteSelected(false, "emote", 1440));
        MenuButton(controls.transform, "UNMUTE", new Vector2(190, 56), new Vector2(170, 46), RoyalTheme.GreenLight, () => MuteSelected(false, "emote", 0));
        var chatTitle = Text(controls.transform, "ChatTitle", "CHAT MUTE  /  READY FOR THE UPCOMING CHAT SYSTEM", new Vector2(.5f, .5f), new Vector2(0, -18), new Vector2(560, 28), 15, TextAlignmentOptions.Left);
        chatTitle.color = Gold;
        MenuButton(controls.transform, "1 HOUR", new Vector2(-190, -72), new Vector2(170, 46), PanelLight, () => MuteSelected(false, "chat", 60));
        MenuButton(controls.transform, "24 HOURS", new Vector2(0, -72), new Vector2(170, 46), PanelLight, () => MuteSelected(false, "chat", 1440));
        MenuButton(controls.transform, "UNMUTE", new Vector2(190, -72), new Vector2(170, 46), RoyalTheme.GreenLight, () => MuteSelected(false, "chat", 0));
        MenuButton(controls.transform, "PERMANENT EMOTE MUTE", new Vector2(-145, -165), new Vector2(260, 48), RoyalTheme.Danger, () => MuteSelected(false, "emote", -1));
        MenuButton(controls.transform, "PERMANENT CHAT MUTE", new Vector2(145, -165), new Vector2(260, 48), RoyalTheme.Danger, () => MuteSelected(false, "chat", -1));
    }
}
