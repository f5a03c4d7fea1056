/*
 * Drives the main menu's multiplayer rooms, cosmetic purchases and inventory screens, mostly as
 * coroutines that call the room and profile services and then rebuild Unity UI from the results.
 * Room requests share the roomRequestBusy flag, so the join, leave, list and heartbeat calls never
 * overlap, and currentRoomId records which room the player is seated in. While the rooms or lobby
 * page is open, PollRooms refreshes that state every three seconds and launches the match once a
 * member room turns active. Purchases and server loadout changes go through the server profile
 * when AuthSession.UsesServerProfile is set, and through PlayerDataStore otherwise. Each path ends
 * by rebuilding the shop and inventory grids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed partial class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Joins a room and opens its lobby. The result and any error arrive through callbacks, so they
    /// are read only after the service coroutine has finished.
    /// </summary>
    private IEnumerator JoinRoomRequest(RoomData room, string password)
    {
        roomRequestBusy = true;
        MultiplayerRoomDto joined = null;
        string failure = null;
        yield return MultiplayerRoomService.Join(room.id, password, value => joined = value, error => failure = error);
        // The busy flag is cleared before the failure checks, so any early exit below still leaves
        // room requests unblocked.
        roomRequestBusy = false;
        // Session failures are handled by HandleSessionFailure and get no toast here.
        if (HandleSessionFailure(failure))
            yield break;
        // A missing room counts as a failure even when no message came back, and in that case the
        // generic toast is used.
        if (joined == null || !string.IsNullOrWhiteSpace(failure))
        {
            ShowToast(string.IsNullOrWhiteSpace(failure) ? "Could not join that room" : failure);
            yield break;
        }
        // The room is recorded as current before the lobby opens, so heartbeat polling targets it.
        currentRoomId = joined.id;
        if (joinPasswordDialog != null)
            joinPasswordDialog.SetActive(false);
        OpenRoomLobby(new RoomData(joined));
        ShowToast("Joined “" + joined.name + "”");
        // The list is refetched only after roomRequestBusy is cleared, because FetchRooms does
        // nothing while that flag is set.
        yield return FetchRooms();
    }

    /// <summary>
    /// Leaves a room. notify chooses whether a toast confirms it. Callers that navigate away
    /// themselves, such as LeaveThenShowHome, pass false.
    /// </summary>
    private IEnumerator LeaveRoom(string roomId, bool notify)
    {
        if (string.IsNullOrWhiteSpace(roomId))
            yield break;
        roomRequestBusy = true;
        bool left = false;
        string failure = null;
        yield return MultiplayerRoomService.Leave(roomId, () => left = true, error => failure = error);
        roomRequestBusy = false;
        if (HandleSessionFailure(failure))
            yield break;
        // The error toast appears only when the leave was not confirmed and a message exists.
        // Without a message the code carries on as though the leave worked.
        if (!left && !string.IsNullOrWhiteSpace(failure))
        {
            ShowToast(failure);
            yield break;
        }
        // currentRoomId is cleared only if it still names the room that was left, since polling or
        // a join may have changed it while the request ran.
        if (currentRoomId == roomId)
            currentRoomId = string.Empty;
        if (notify)
            ShowToast("Left the room");
        // The list is refetched only while the rooms page is visible, so leaving from other pages
        // makes no extra request.
        if (roomsPage.activeInHierarchy)
            yield return FetchRooms();
    }

    /// <summary>
    /// Back action for the rooms page. Clicks are ignored while a room request runs, so a second
    /// leave cannot start during one already in flight.
    /// </summary>
    private void LeaveRoomsPage()
    {
        if (roomRequestBusy)
            return;
        if (string.IsNullOrWhiteSpace(currentRoomId))
        {
            ShowPage(homePage);
            return;
        }
        StartCoroutine(LeaveThenShowHome());
    }

    /// <summary>
    /// The id is copied before the request, and the page returns home only if currentRoomId ended
    /// up empty. A failed leave keeps the player on the rooms page.
    /// </summary>
    private IEnumerator LeaveThenShowHome()
    {
        string roomId = currentRoomId;
        yield return LeaveRoom(roomId, false);
        if (string.IsNullOrWhiteSpace(currentRoomId))
            ShowPage(homePage);
    }

    /// <summary>
    /// Reloads the full room list and rebuilds membership state from it. It is skipped while
    /// another room request runs or when no server profile is in use.
    /// </summary>
    private IEnumerator FetchRooms()
    {
        if (roomRequestBusy || !AuthSession.UsesServerProfile)
            yield break;
        roomRequestBusy = true;
        // The "refreshing" status shows only while the list is still empty, so periodic polls do
        // not flash over rooms already shown.
        if (roomsStatusText != null && rooms.Count == 0)
        {
            roomsStatusText.gameObject.SetActive(true);
            roomsStatusText.text = "REFRESHING ROOMS...";
        }
        MultiplayerRoomDto[] response = null;
        string failure = null;
        yield return MultiplayerRoomService.List(value => response = value, error => failure = error);
        roomRequestBusy = false;
        if (HandleSessionFailure(failure))
            yield break;
        if (response == null || !string.IsNullOrWhiteSpace(failure))
        {
            if (roomsStatusText != null)
            {
                roomsStatusText.gameObject.SetActive(true);
                roomsStatusText.text = string.IsNullOrWhiteSpace(failure) ? "ROOM SERVICE UNAVAILABLE" : failure.ToUpperInvariant();
            }
            yield break;
        }
        // After a successful response the server's list fully replaces the local one.
        // currentRoomId is reset and then rebuilt from member rooms, so a room the player lost on
        // the server is forgotten here too.
        rooms.Clear();
        currentRoomId = string.Empty;
        RoomData activeMatch = null;
        RoomData waitingRoom = null;
        foreach (MultiplayerRoomDto dto in response)
        {
            if (dto == null)
                continue;
            RoomData room = new RoomData(dto);
            rooms.Add(room);
            if (!room.isMember)
                continue;
            // If the player is a member of several rooms, the last one in response order becomes
            // current.
            currentRoomId = room.id;
            // A member room counts as a running match only when it is "active" and has a matchId.
            // An active room without a matchId matches neither branch.
            if (room.status == "active" && !string.IsNullOrWhiteSpace(room.matchId))
                activeMatch = room;
            else if (room.status == "waiting")
                waitingRoom = room;
        }
        RefreshRooms();
        // On the lobby page, a waiting member room refreshes the lobby. With neither a waiting
        // room nor a running match, the player is sent back to the room list.
        if (roomLobbyPage.activeInHierarchy)
        {
            if (waitingRoom != null)
                RefreshRoomLobby(waitingRoom);
            else if (activeMatch == null)
            {
                lobbyRoom = null;
                ShowPage(roomsPage);
                ShowToast("That room is no longer available");
            }
        }
        // Both branches make the same launch call. Together they limit launching to when either
        // rooms page is visible, and launchingMultiplayer stops a second launch.
        if (activeMatch != null && roomsPage.activeInHierarchy && !launchingMultiplayer)
            LaunchMultiplayer(activeMatch.id, activeMatch.matchId, activeMatch.bet);
        else if (activeMatch != null && roomLobbyPage.activeInHierarchy && !launchingMultiplayer)
            LaunchMultiplayer(activeMatch.id, activeMatch.matchId, activeMatch.bet);
    }

    /// <summary>
    /// Polling loop that runs while the rooms or lobby page is visible. When the player is in a
    /// room, each pass first sends a heartbeat, then may fetch the full list, then waits three
    /// seconds.
    /// </summary>
    private IEnumerator PollRooms()
    {
        while (roomsPage != null && (roomsPage.activeInHierarchy || roomLobbyPage.activeInHierarchy))
        {
            bool receivedHeartbeatSnapshot = false;
            // The heartbeat is skipped while another room request is running, and that pass falls
            // through to FetchRooms, which also returns at once if the flag is still set.
            if (!roomRequestBusy && !string.IsNullOrWhiteSpace(currentRoomId))
            {
                roomRequestBusy = true;
                string heartbeatFailure = null;
                MultiplayerRoomDto heartbeatRoom = null;
                yield return MultiplayerRoomService.Heartbeat(currentRoomId, value => heartbeatRoom = value, error => heartbeatFailure = error);
                roomRequestBusy = false;
                if (HandleSessionFailure(heartbeatFailure))
                    yield break;
                // A heartbeat error that is not a session failure means the player is treated as
                // no longer in that room.
                if (!string.IsNullOrWhiteSpace(heartbeatFailure))
                    currentRoomId = string.Empty;
                else if (heartbeatRoom != null)
                {
                    receivedHeartbeatSnapshot = true;
                    RoomData live = new RoomData(heartbeatRoom);
                    UpsertRoom(live);
                    // The heartbeat snapshot can also show the player is no longer a member, and
                    // then currentRoomId is cleared the same way.
                    currentRoomId = live.isMember ? live.id : string.Empty;
                    if (roomLobbyPage.activeInHierarchy && live.isMember)
                        RefreshRoomLobby(live);
                    // Launching ends the polling coroutine at once, so no further heartbeats or
                    // list fetches are sent for this room.
                    if (live.isMember && live.status == "active" && !string.IsNullOrWhiteSpace(live.matchId) && !launchingMultiplayer)
                    {
                        LaunchMultiplayer(live.id, live.matchId, live.bet);
                        yield break;
                    }
                }
            }
            // On the lobby page, a good heartbeat already refreshed the one room that matters, so
            // the full list is fetched only when the rooms page is visible or no snapshot arrived.
            if (roomsPage.activeInHierarchy || !receivedHeartbeatSnapshot)
                yield return FetchRooms();
            // Realtime wait, so the three-second interval holds even if Time.timeScale is changed.
            yield return new WaitForSecondsRealtime(3f);
        }
        // Reached only when both pages are hidden. Clearing the handle lets BeginRoomPolling start
        // a new loop later.
        roomPollRoutine = null;
    }

    /// <summary>
    /// Replaces the room with the same id in place, keeping its list position, or appends it if
    /// none exists, then redraws the room list.
    /// </summary>
    private void UpsertRoom(RoomData freshRoom)
    {
        if (freshRoom == null)
            return;
        int index = rooms.FindIndex(value => value.id == freshRoom.id);
        if (index >= 0)
            rooms[index] = freshRoom;
        else
            rooms.Add(freshRoom);
        RefreshRooms();
    }

    /// <summary>
    /// Starts polling only if no loop is already recorded, so reopening the rooms page does not
    /// stack loops.
    /// </summary>
    private void BeginRoomPolling()
    {
        if (roomPollRoutine != null)
            return;
        roomPollRoutine = StartCoroutine(PollRooms());
    }

    /// <summary>
    /// Buys an emote. With a server profile the purchase runs as a coroutine and a null emote is
    /// ignored. Otherwise PlayerDataStore.Buy decides locally and its false result is reported as
    /// missing currency.
    /// </summary>
    private void BuyEmote(EmoteDefinition emote)
    {
        if (AuthSession.UsesServerProfile)
        {
            if (emote != null)
                StartCoroutine(PurchaseCosmetic(emote.id, emote.title, false));
            return;
        }
        if (emote == null || !PlayerDataStore.Buy(emote))
        {
            // The currency named follows the emote's local currency field. A null emote falls
            // through to "Diamonds".
            ShowToast("Not enough " + (emote != null && emote.currency == EmoteCurrency.Coins ? "Coins" : "Diamonds"));
            return;
        }
        RefreshCurrency();
        RebuildShop();
        RebuildInventory();
        ShowToast(emote.title + " unlocked!");
    }

    /// <summary>
    /// Card-skin version of BuyEmote. The local failure toast always names Diamonds.
    /// </summary>
    private void BuyCardSkin(CardSkinDefinition skin)
    {
        if (AuthSession.UsesServerProfile)
        {
            if (skin != null)
                StartCoroutine(PurchaseCosmetic(skin.id, skin.title, true));
            return;
        }
        if (skin == null || !PlayerDataStore.Buy(skin))
        {
            ShowToast("Not enough Diamonds");
            return;
        }
        RefreshCurrency();
        RebuildShop();
        RebuildInventory();
        ShowToast(skin.title + " unlocked — equip it in Inventory");
    }

    /// <summary>
    /// Server purchase of one cosmetic. If the purchase response is missing or failed, the profile
    /// is fetched again to check whether the item was bought anyway. Ownership on the server, not
    /// the response, decides success.
    /// </summary>
    private IEnumerator PurchaseCosmetic(string cosmeticId, string displayName, bool isCardSkin)
    {
        // progressionRequestBusy lets only one profile-changing request run at a time, and the
        // player is told to wait instead of queueing.
        if (progressionRequestBusy)
        {
            ShowToast("Please wait for the current profile update");
            yield break;
        }

        progressionRequestBusy = true;
        PlayerProfileDto profile = null;
        string failure = null;
        // A new operation id is made for each call of this coroutine. The recovery branch below
        // does not resend the purchase.
        yield return PlayerProfileService.PurchaseCosmetic(
            cosmeticId,
            PlayerProfileService.NewOperationId(),
            value => profile = value,
            error => failure = error);

        if (HandleSessionFailure(failure))
            yield break;

        // Recovery path: the first error is kept for the toast, and the local state is replaced by
        // a fresh profile if one arrives.
        if (profile == null || !string.IsNullOrWhiteSpace(failure))
        {
            string purchaseFailure = failure;
            profile = null;
            failure = null;
            yield return PlayerProfileService.GetProfile(value => profile = value, error => failure = error);
            if (HandleSessionFailure(failure))
                yield break;
            if (profile != null)
                PlayerDataStore.ApplyServerProfile(profile);

            // Without a fresh profile the item counts as not owned, even if PlayerDataStore
            // already listed it.
            bool owned = profile != null && (isCardSkin
                ? PlayerDataStore.OwnsCardSkin(cosmeticId)
                : PlayerDataStore.Owns(cosmeticId));
            if (!owned)
            {
                progressionRequestBusy = false;
                // The purchase error is preferred. The profile-fetch error is used only when the
                // purchase gave no message.
                string message = !string.IsNullOrWhiteSpace(purchaseFailure) ? purchaseFailure : failure;
                ShowToast(string.IsNullOrWhiteSpace(message) ? "Purchase could not be completed" : message);
                yield break;
            }
        }

        // Reached on a direct success or when recovery found the item owned. In the recovery case
        // the same profile is applied a second time.
        progressionRequestBusy = false;
        // If the session left server-profile mode while the request ran, the result is not
        // applied.
        if (!AuthSession.UsesServerProfile)
            yield break;
        PlayerDataStore.ApplyServerProfile(profile);
        RefreshCurrency();
        RebuildShop();
        RebuildInventory();
        ShowToast(isCardSkin
            ? displayName + " unlocked - equip it in Inventory"
            : displayName + " unlocked!");
    }

    /// <summary>
    /// Rebuilds the three shop lists from the local catalogs. It does nothing until all three
    /// containers exist.
    /// </summary>
    private void RebuildShop()
    {
        if (shopEmoteContent == null || shopSkinContent == null || shopCoinContent == null)
            return;
        ClearUiChildren(shopEmoteContent);
        ClearUiChildren(shopSkinContent);
        ClearUiChildren(shopCoinContent);
        foreach (EmoteDefinition emote in EmoteCatalog.All)
        {
            // Chat-bubble emotes never appear in the shop.
            if (emote.IsChatBubble)
                continue;
            CosmeticCatalogItemDto dto;
            // Once the server catalog has loaded, items it does not list are hidden. Before it
            // loads, or without a server profile, every local item is shown.
            if (AuthSession.UsesServerProfile && PlayerProfileService.HasCosmeticCatalog &&
                !PlayerProfileService.TryGetCosmetic(emote.id, out dto))
                continue;
            // Routing uses the server's currency when one is known: a locally Diamond-priced emote
            // that the server prices in Coins goes to the coin list.
            AddShopEmote(emote, CosmeticCurrency(emote.id, emote.currency) == EmoteCurrency.Coins ? shopCoinContent : shopEmoteContent);
        }
        foreach (CardSkinDefinition skin in CardSkinCatalog.All)
        {
            CosmeticCatalogItemDto dto;
            if (AuthSession.UsesServerProfile && PlayerProfileService.HasCosmeticCatalog &&
                !PlayerProfileService.TryGetCosmetic(skin.id, out dto))
                continue;
            AddShopSkin(skin);
        }
    }

    /// <summary>
    /// Returns the server price when the catalog has the item, clamped so a negative price becomes
    /// 0 (for example -5 gives 0). Otherwise it returns the fallback unchanged.
    /// </summary>
    private static int CosmeticPrice(string id, int fallback)
    {
        CosmeticCatalogItemDto dto;
        return PlayerProfileService.TryGetCosmetic(id, out dto) ? Mathf.Max(0, dto.price) : fallback;
    }

    /// <summary>
    /// Any server currency other than "Coins" in any letter case, including an empty one, maps to
    /// Diamonds. For example "coins" gives Coins and "Gems" gives Diamonds.
    /// </summary>
    private static EmoteCurrency CosmeticCurrency(string id, EmoteCurrency fallback)
    {
        CosmeticCatalogItemDto dto;
        if (!PlayerProfileService.TryGetCosmetic(id, out dto))
            return fallback;
        return string.Equals(dto.currency, "Coins", StringComparison.OrdinalIgnoreCase)
            ? EmoteCurrency.Coins
            : EmoteCurrency.Diamonds;
    }

    /// <summary>
    /// Builds the inventory page once: equipped slots, the active skin panel, a scrolling grid of
    /// owned emotes and a grid of owned skins. The grid fields it stores are what RebuildInventory
    /// later fills.
    /// </summary>
    private void BuildInventory()
    {
        AddPageBackground(inventoryPage, "Backgrounds/MainMenu", 0.42f);
        Text(inventoryPage.transform, "Title", "INVENTORY", new Vector2(0.5f, 1f), new Vector2(0, -45), new Vector2(700, 60), 34, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
        Text(inventoryPage.transform, "Sub", "Choose the emotes and complete card set you take to the table", new Vector2(0.5f, 1f), new Vector2(0, -92), new Vector2(860, 32), 17, TextAlignmentOptions.Center).color = Muted;

        MenuButton(inventoryPage.transform, "‹  BACK", new Vector2(-720, 385), new Vector2(150, 54), PanelLight, () => ShowPage(homePage));

        GameObject equippedPanel = Box(inventoryPage.transform, "EquippedEmotes", new Vector2(0.5f, 0.5f), new Vector2(950, 375), Panel);
        equippedPanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(-410, 102);
        RoyalButtonSkin.ApplyLobbyPanel(equippedPanel.GetComponent<Image>(), false);
        DecoratePanel(equippedPanel);
        TMP_Text matchTitle = Text(equippedPanel.transform, "Title", "MATCH EMOTES", new Vector2(0, 1), new Vector2(125, -31), new Vector2(220, 34), 21, TextAlignmentOptions.Left);
        matchTitle.fontStyle = FontStyles.Bold;
        matchTitle.color = Gold;
        Text(equippedPanel.transform, "Help", "Click an equipped emote to remove it", new Vector2(0, 1), new Vector2(215, -61), new Vector2(400, 26), 14, TextAlignmentOptions.Left).color = Muted;
        // The placeholder count is overwritten by RebuildInventory at the end of this method.
        loadoutCountText = Text(equippedPanel.transform, "Count", "0 / 12", new Vector2(1, 1), new Vector2(-92, -34), new Vector2(145, 30), 15, TextAlignmentOptions.Center);
        loadoutCountText.fontStyle = FontStyles.Bold;
        loadoutCountText.color = Cyan;

        // The 720x264 box fits a 4x3 grid of 12 slots: 20+4×150+3×20+20 = 700 wide and
        // 12+3×72+2×12+12 = 264 high.
        GameObject slotGrid = Box(equippedPanel.transform, "SlotsGrid", new Vector2(0.5f, 0.5f), new Vector2(720, 264), UnityEngine.Color.clear);
        slotGrid.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -39);
        equippedEmoteGrid = slotGrid.GetComponent<RectTransform>();
        GridLayoutGroup slots = slotGrid.AddComponent<GridLayoutGroup>();
        slots.padding = new RectOffset(20, 20, 12, 12);
        slots.cellSize = new Vector2(150, 72);
        slots.spacing = new Vector2(20, 12);
        slots.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        slots.constraintCount = 4;
        slots.childAlignment = TextAnchor.MiddleCenter;

        GameObject skinPanel = Box(inventoryPage.transform, "CardSkin", new Vector2(0.5f, 0.5f), new Vector2(510, 375), Panel);
        skinPanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(535, 102);
        RoyalButtonSkin.ApplyLobbyPanel(skinPanel.GetComponent<Image>(), false);
        DecoratePanel(skinPanel);
        TMP_Text skinTitle = Text(skinPanel.transform, "Title", "CARD SKIN", new Vector2(0, 1), new Vector2(105, -31), new Vector2(180, 34), 21, TextAlignmentOptions.Left);
        skinTitle.fontStyle = FontStyles.Bold;
        skinTitle.color = Gold;
        Text(skinPanel.transform, "Help", "Your active card set", new Vector2(1, 1), new Vector2(-126, -34), new Vector2(210, 28), 14, TextAlignmentOptions.Right).color = Muted;
        GameObject selectedHost = Box(skinPanel.transform, "SelectedSkinContent", new Vector2(0.5f, 0.5f), new Vector2(470, 270), UnityEngine.Color.clear);
        selectedHost.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -39);
        selectedSkinContent = selectedHost.transform;

        GameObject ownedEmotePanel = Box(inventoryPage.transform, "OwnedEmotes", new Vector2(0.5f, 0.5f), new Vector2(1080, 280), Panel);
        ownedEmotePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(-345, -300);
        RoyalButtonSkin.ApplyLobbyPanel(ownedEmotePanel.GetComponent<Image>(), false);
        DecoratePanel(ownedEmotePanel);
        TMP_Text ownedEmotesTitle = Text(ownedEmotePanel.transform, "Title", "OWNED ITEMS  •  EMOTES", new Vector2(0, 1), new Vector2(210, -28), new Vector2(380, 32), 19, TextAlignmentOptions.Left);
        ownedEmotesTitle.fontStyle = FontStyles.Bold;
        ownedEmotesTitle.color = Gold;
        Text(ownedEmotePanel.transform, "Help", "Click to equip  •  Scroll for more", new Vector2(1, 1), new Vector2(-160, -29), new Vector2(280, 26), 13, TextAlignmentOptions.Right).color = Muted;
        // The viewport clips with RectMask2D. Its image takes raycasts so drags on empty space
        // between tiles still scroll.
        GameObject viewport = Box(ownedEmotePanel.transform, "OwnedEmoteViewport", new Vector2(0.5f, 0.5f), new Vector2(1020, 190), UnityEngine.Color.clear);
        viewport.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -28);
        viewport.AddComponent<RectMask2D>();
        viewport.GetComponent<Image>().raycastTarget = true;
        ScrollRect emoteScroll = viewport.AddComponent<ScrollRect>();
        emoteScroll.horizontal = false;
        emoteScroll.scrollSensitivity = 32;
        emoteScroll.movementType = ScrollRect.MovementType.Clamped;
        emoteScroll.viewport = viewport.GetComponent<RectTransform>();

        // The grid is pinned to the viewport's top with a top pivot, and ContentSizeFitter grows
        // its height as rows are added. The vertical-only ScrollRect then pages through rows: 9
        // columns use 6+9×100+8×10+6 = 992 of the 1020 width.
        GameObject ownedEmoteGridObject = Box(viewport.transform, "OwnedEmoteGrid", new Vector2(0.5f, 1f), new Vector2(1020, 190), UnityEngine.Color.clear);
        ownedEmoteGrid = ownedEmoteGridObject.GetComponent<RectTransform>();
        ownedEmoteGrid.pivot = new Vector2(0.5f, 1f);
        emoteScroll.content = ownedEmoteGrid;
        ownedEmoteGridObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        GridLayoutGroup eg = ownedEmoteGridObject.AddComponent<GridLayoutGroup>();
        eg.padding = new RectOffset(6, 6, 6, 6);
        eg.cellSize = new Vector2(100, 82);
        eg.spacing = new Vector2(10, 10);
        eg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        eg.constraintCount = 9;
        eg.childAlignment = TextAnchor.UpperLeft;

        GameObject skinsPanel = Box(inventoryPage.transform, "OwnedSkins", new Vector2(0.5f, 0.5f), new Vector2(500, 280), Panel);
        skinsPanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(570, -300);
        RoyalButtonSkin.ApplyLobbyPanel(skinsPanel.GetComponent<Image>(), false);
        DecoratePanel(skinsPanel);
        TMP_Text skinsTitle = Text(skinsPanel.transform, "Title", "OWNED ITEMS  •  SKINS", new Vector2(0.5f, 1), new Vector2(0, -28), new Vector2(440, 32), 19, TextAlignmentOptions.Center);
        skinsTitle.fontStyle = FontStyles.Bold;
        skinsTitle.color = Gold;
        // Four skin columns use 8+4×101+3×8+8 = 444 of the 446 width, and one 180-high row plus
        // padding fills the 190 height. This grid has no scroll view.
        GameObject ownedSkinGridObject = Box(skinsPanel.transform, "OwnedSkinGrid", new Vector2(0.5f, 0.5f), new Vector2(446, 190), UnityEngine.Color.clear);
        ownedSkinGridObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -28);
        ownedSkinGrid = ownedSkinGridObject.GetComponent<RectTransform>();
        GridLayoutGroup sg = ownedSkinGridObject.AddComponent<GridLayoutGroup>();
        sg.padding = new RectOffset(8, 8, 5, 5);
        sg.cellSize = new Vector2(101, 180);
        sg.spacing = new Vector2(8, 0);
        sg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        sg.constraintCount = 4;
        sg.childAlignment = TextAnchor.UpperLeft;
        RebuildInventory();
    }

    /// <summary>
    /// Redraws the equipped slots, owned emotes and owned skins from PlayerDataStore. It returns
    /// silently if BuildInventory has not yet created the grids.
    /// </summary>
    private void RebuildInventory()
    {
        if (equippedEmoteGrid == null || ownedEmoteGrid == null || ownedSkinGrid == null || selectedSkinContent == null)
            return;
        ClearUiChildren(equippedEmoteGrid);
        ClearUiChildren(ownedEmoteGrid);
        ClearUiChildren(ownedSkinGrid);

        int equippedCount = 0;
        // Always draws exactly 12 slots from equippedEmotes, so that list must hold at least 12
        // entries. An id that EmoteCatalog.ById does not resolve is drawn as an empty slot and is
        // not counted.
        for (int i = 0; i < 12; i++)
        {
            EmoteDefinition equipped = EmoteCatalog.ById(PlayerDataStore.Data.equippedEmotes[i]);
            if (equipped != null)
                equippedCount++;
            AddEquippedEmoteSlot(i, equipped);
        }
        loadoutCountText.text = string.Format("{0} / {1}  EQUIPPED", equippedCount, 12);
        // Owned tiles follow catalog order, not purchase order.
        foreach (EmoteDefinition emote in EmoteCatalog.All)
            if (PlayerDataStore.Owns(emote.id))
                AddOwnedEmoteTile(emote);
        foreach (CardSkinDefinition skin in CardSkinCatalog.All)
            if (PlayerDataStore.OwnsCardSkin(skin.id))
                AddOwnedSkinTile(skin);
        RebuildSelectedSkin();
    }

    /// <summary>
    /// Draws one equipped slot, numbered from 1 for display while slotIndex stays 0-based. An empty
    /// slot only shows a hint when clicked. A filled slot removes its emote when clicked.
    /// </summary>
    private void AddEquippedEmoteSlot(int slotIndex, EmoteDefinition emote)
    {
        GameObject slot = Box(equippedEmoteGrid, "EmoteSlot_" + (slotIndex + 1), new Vector2(0.5f, 0.5f), new Vector2(150, 72), PanelLight);
        RoyalButtonSkin.ApplyEmotePanel(slot.GetComponent<Image>());
        TMP_Text number = Text(slot.transform, "Number", (slotIndex + 1).ToString(), new Vector2(0, 1), new Vector2(13, -10), new Vector2(20, 17), 10, TextAlignmentOptions.Center);
        number.color = Muted;
        number.fontStyle = FontStyles.Bold;

        if (emote == null)
        {
            Text(slot.transform, "Empty", "+", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(70, 58), 27, TextAlignmentOptions.Center).color = RoyalTheme.WithAlpha(Muted, 0.55f);
            MakeTileClickable(slot, () => ShowToast("Choose an owned emote below to fill this slot"));
            return;
        }

        AddEmoteVisual(slot.transform, emote, Vector2.zero, new Vector2(110, 58), 15);
        TMP_Text remove = Text(slot.transform, "Remove", "×", new Vector2(1, 1), new Vector2(-13, -11), new Vector2(22, 20), 15, TextAlignmentOptions.Center);
        remove.color = Gold;
        remove.fontStyle = FontStyles.Bold;
        // An equipped emote the server no longer offers stays in its slot but is marked, so it can
        // still be removed.
        if (!ServerCosmeticAvailable(emote.id))
        {
            TMP_Text warning = Text(slot.transform, "Unavailable", "UNAVAILABLE", new Vector2(0.5f, 0), new Vector2(0, 8), new Vector2(118, 16), 8, TextAlignmentOptions.Center);
            warning.color = RoyalTheme.Danger;
            warning.fontStyle = FontStyles.Bold;
        }
        Outline outline = slot.AddComponent<Outline>();
        outline.effectColor = RoyalTheme.WithAlpha(Gold, 0.55f);
        outline.effectDistance = new Vector2(2, -2);
        // slotIndex is a parameter, so each slot's click handler keeps its own index. With a
        // server profile, a copy of the loadout with that slot blanked is sent along with the
        // current skin, and the local data is left to the update coroutine.
        MakeTileClickable(slot, () =>
        {
            if (AuthSession.UsesServerProfile)
            {
                string[] next = CurrentLoadout();
                next[slotIndex] = string.Empty;
                StartCoroutine(UpdateServerLoadout(CurrentSelectedCardSkin(), next, emote.title + " removed from match emotes"));
                return;
            }
            PlayerDataStore.UnequipEmoteAt(slotIndex);
            RebuildInventory();
            ShowToast(emote.title + " removed from match emotes");
        });
    }

    /// <summary>
    /// Draws one owned-emote tile. Equipped tiles get an IN USE badge and outline, and unavailable
    /// ones are relabelled in red.
    /// </summary>
    private void AddOwnedEmoteTile(EmoteDefinition emote)
    {
        bool selected = PlayerDataStore.IsEmoteEquipped(emote.id);
        bool available = ServerCosmeticAvailable(emote.id);
        GameObject tile = Box(ownedEmoteGrid, "OwnedEmote_" + emote.id, new Vector2(0.5f, 0.5f), new Vector2(100, 82), PanelLight);
        RoyalButtonSkin.ApplyEmotePanel(tile.GetComponent<Image>());
        AddEmoteVisual(tile.transform, emote, new Vector2(0, 8), new Vector2(88, 56), 13);
        TMP_Text label = Text(tile.transform, "Label", emote.title.ToUpperInvariant(), new Vector2(0.5f, 0f), new Vector2(0, 10), new Vector2(92, 17), 9, TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        label.enableAutoSizing = true;
        label.fontSizeMin = 8;
        if (selected)
        {
            GameObject badge = Box(tile.transform, "Equipped", new Vector2(1, 1), new Vector2(48, 17), RoyalTheme.Green);
            badge.GetComponent<RectTransform>().anchoredPosition = new Vector2(-27, -10);
            TMP_Text text = Text(badge.transform, "Label", "IN USE", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(44, 14), 8, TextAlignmentOptions.Center);
            text.fontStyle = FontStyles.Bold;
            text.color = Cyan;
            Outline outline = tile.AddComponent<Outline>();
            outline.effectColor = Cyan;
            outline.effectDistance = new Vector2(2, -2);
        }
        if (!available)
        {
            label.text = "UNAVAILABLE";
            label.color = RoyalTheme.Danger;
        }
        Button button = MakeTileClickable(tile, () => ToggleOwnedEmote(emote));
        // A tile that is unavailable but equipped stays clickable, so clicking it can only
        // unequip. An unavailable unequipped tile cannot be equipped.
        button.interactable = available || selected;
    }

    /// <summary>
    /// Equips or unequips an owned emote. With a server profile the change is built on a copy of
    /// the loadout and sent, and otherwise PlayerDataStore is changed directly.
    /// </summary>
    private void ToggleOwnedEmote(EmoteDefinition emote)
    {
        if (AuthSession.UsesServerProfile)
        {
            string[] next = CurrentLoadout();
            // The equipped position is read from PlayerDataStore, while the edit is applied to the
            // CurrentLoadout copy, so both must use the same slot order.
            int current = PlayerDataStore.Data.equippedEmotes.IndexOf(emote.id);
            string message;
            if (current >= 0)
            {
                next[current] = string.Empty;
                message = emote.title + " removed from match emotes";
            }
            else
            {
                if (!ServerCosmeticAvailable(emote.id))
                {
                    ShowToast(emote.title + " is no longer available for loadouts");
                    return;
                }
                // The emote goes into the first slot holding an empty string. For example, with
                // slots 1–3 filled and slot 4 empty it lands in slot 4. If no such slot is found,
                // the emote is not added.
                int empty = Array.IndexOf(next, string.Empty);
                if (empty < 0)
                {
                    ShowToast("All 12 emote slots are full");
                    return;
                }
                next[empty] = emote.id;
                message = emote.title + " added to match emotes";
            }
            StartCoroutine(UpdateServerLoadout(CurrentSelectedCardSkin(), next, message));
            return;
        }

        // Local path: TryEquipEmote returning false is reported as a full loadout.
        if (PlayerDataStore.IsEmoteEquipped(emote.id))
        {
            PlayerDataStore.UnequipEmote(emote.id);
            RebuildInventory();
            ShowToast(emote.title + " removed from match emotes");
        }
        else if (PlayerDataStore.TryEquipEmote(emote.id))
        {
            RebuildInventory();
            ShowToast(emote.title + " added to match emotes");
        }
        else
            ShowToast("All 12 emote slots are full");
    }
}
