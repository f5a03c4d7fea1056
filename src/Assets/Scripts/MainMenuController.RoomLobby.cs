/*
 * Builds and drives the room lobby page, the room list rows and the shop page, all on widgets made
 * once and then refilled. Room state is shared through `lobbyRoom`, `currentRoomId`,
 * `roomRequestBusy`, `launchingMultiplayer` and `roomPollRoutine`: clicking a list row goes
 * through `HandleRoomAction`, which enters a running match, leaves a finished room, opens the
 * lobby or joins. The lobby's start button runs `StartRoomMatch`, which on success calls
 * `LaunchMultiplayer` to hand the room, match and bet to `gameManager` and hide the menu.
 * `BuildRoomLobby` must run before `RefreshRoomLobby`, which returns early while `roomLobbySlots`
 * is still null, and `BuildShop` makes the grid containers that `RebuildShop` fills.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Creates the lobby widgets once and keeps references to the title, status, rules, slot
    /// container and start button, so later refreshes only rewrite their text and rebuild the
    /// seats.
    /// </summary>
    private void BuildRoomLobby()
    {
        AddPageBackground(roomLobbyPage, "Backgrounds/MainMenu", 0.42f);
        roomLobbyTitle = Text(roomLobbyPage.transform, "Title", "ROOM LOBBY", new Vector2(0.5f, 1f), new Vector2(0, -45), new Vector2(900, 60), 34, TextAlignmentOptions.Center);
        roomLobbyTitle.fontStyle = FontStyles.Bold;
        roomLobbyStatus = Text(roomLobbyPage.transform, "Status", "WAITING FOR PLAYERS", new Vector2(0.5f, 1f), new Vector2(0, -96), new Vector2(900, 34), 17, TextAlignmentOptions.Center);
        roomLobbyStatus.color = Cyan;
        // The button's label is a child `TMP_Text`, so its font size is set through
        // `GetComponentInChildren` after creation.
        MenuButton(roomLobbyPage.transform, "‹  LEAVE ROOM", new Vector2(-685, 385), new Vector2(210, 54), RoyalTheme.Danger, LeaveRoomLobby).GetComponentInChildren<TMP_Text>().fontSize = 16;
        GameObject table = Box(roomLobbyPage.transform, "WaitingTable", new Vector2(0.5f, 0.5f), new Vector2(1120, 590), Panel);
        table.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -35);
        RoyalButtonSkin.ApplyLobbyPanel(table.GetComponent<Image>(), false);
        DecoratePanel(table);
        Text(table.transform, "Prompt", "YOUR TABLE IS OPEN", new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(700, 38), 23, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
        roomLobbyRules = Text(table.transform, "Rules", string.Empty, new Vector2(0.5f, 1f), new Vector2(0, -82), new Vector2(900, 30), 15, TextAlignmentOptions.Center);
        roomLobbyRules.color = Gold;

        // An empty, clear container whose children are destroyed and rebuilt on every
        // `RefreshRoomLobby` call; the seat positions in that method are offsets from its centre.
        GameObject slots = Rect("PlayerSlots", table.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, Color.clear);
        slots.GetComponent<RectTransform>().sizeDelta = new Vector2(1000, 340);
        slots.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 14);
        roomLobbySlots = slots.transform;

        // Starts out disabled with a waiting label; only `RefreshRoomLobby` turns it on, once the
        // host has at least two players in a waiting room.
        roomLobbyStartButton = MenuButton(table.transform, "WAITING FOR PLAYERS", new Vector2(0, -245), new Vector2(360, 62), Gold, StartLobbyMatch);
        roomLobbyStartButton.interactable = false;
    }

    /// <summary>
    /// Opens the lobby only for rooms the player belongs to; a null room or a non-member room is
    /// ignored. It records the room as both `lobbyRoom` and `currentRoomId` before filling and
    /// showing the page.
    /// </summary>
    private void OpenRoomLobby(RoomData room)
    {
        if (room == null || !room.isMember)
            return;
        lobbyRoom = room;
        currentRoomId = room.id;
        RefreshRoomLobby(room);
        ShowPage(roomLobbyPage);
    }

    /// <summary>
    /// Rewrites every lobby widget from one `RoomData` snapshot and can be called repeatedly; it
    /// does nothing until `BuildRoomLobby` has created the slot container.
    /// </summary>
    private void RefreshRoomLobby(RoomData room)
    {
        if (room == null || roomLobbySlots == null)
            return;
        lobbyRoom = room;
        if (roomLobbyTitle != null)
            roomLobbyTitle.text = room.name.ToUpperInvariant();
        if (roomLobbyStatus != null)
        {
            // For example, 1 of 4 players gives "1 / 4 PLAYERS  •  WAITING FOR PLAYERS"; with 2
            // players the host sees "READY TO START" in gold and others see "WAITING FOR HOST" in
            // cyan.
            roomLobbyStatus.text = room.players + " / " + room.capacity + " PLAYERS  •  " +
                (room.players < 2 ? "WAITING FOR PLAYERS" : room.isHost ? "READY TO START" : "WAITING FOR HOST");
            roomLobbyStatus.color = room.players >= 2 && room.isHost ? Gold : Cyan;
        }
        // "N0" formats the bet with the current culture's group separators and no decimals.
        if (roomLobbyRules != null)
            roomLobbyRules.text = room.deckSize + " CARDS  •  " + room.bet.ToString("N0") +
                " COINS  •  " + (room.isPrivate ? "PRIVATE" : "PUBLIC");

        // Seats are laid out in rows of three, 300 units apart and centred per row. With capacity
        // 5 there are 2 rows: row 0 has x = -300, 0, 300 at y = 82; the last row holds 5 - 3 = 2
        // seats at x = -150, 150 and y = -82. With capacity 2 there is one row at y = 0 with x =
        // -150, 150.
        ClearUiChildren(roomLobbySlots);
        int columns = Mathf.Min(3, room.capacity);
        int rows = Mathf.CeilToInt(room.capacity / 3f);
        for (int index = 0; index < room.capacity; index++)
        {
            int row = index / 3;
            // Only the last row can be short, so it centres on its own seat count, while full rows
            // use `columns`.
            int rowColumns = row == rows - 1 ? room.capacity - row * 3 : columns;
            float x = (index % 3 - (rowColumns - 1) * 0.5f) * 300f;
            float y = rows == 1 ? 0f : 82f - row * 164f;
            // The members array can be shorter than the capacity; seats beyond it get no member
            // data.
            RoomMemberData member = index < room.members.Length ? room.members[index] : null;
            // A seat counts as occupied if it has member data or if its index falls under the
            // reported player count, so seats the server counts but does not describe still look
            // taken.
            bool occupied = member != null || index < room.players;
            // Without member data the first seat is treated as the host's seat.
            bool seatIsHost = member != null ? member.isHost : index == 0;
            GameObject seat = Box(roomLobbySlots, "Slot_" + index, new Vector2(0.5f, 0.5f), new Vector2(260, 132), occupied ? PanelLight : RoyalTheme.WithAlpha(RoyalTheme.DeepSoft, 0.72f));
            seat.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
            RoyalButtonSkin.ApplyLobbyPanel(seat.GetComponent<Image>(), occupied);
            // Label priority is: member username, then the room's host name for the host seat,
            // then "PLAYER n" numbered from 1 for other occupied seats, else "OPEN SLOT".
            string label = member != null ? member.username.ToUpperInvariant() : seatIsHost ? room.host.ToUpperInvariant() : occupied ? "PLAYER " + (index + 1) : "OPEN SLOT";
            TMP_Text name = Text(seat.transform, "Player", label, new Vector2(0.5f, 0.5f), new Vector2(0, 13), new Vector2(230, 34), 19, TextAlignmentOptions.Center);
            name.fontStyle = FontStyles.Bold;
            name.color = occupied ? RoyalTheme.Cream : RoyalTheme.WithAlpha(Cyan, 0.7f);
            TMP_Text state = Text(seat.transform, "State", seatIsHost ? "HOST" : occupied ? "CONNECTED" : "WAITING", new Vector2(0.5f, 0.5f), new Vector2(0, -25), new Vector2(220, 26), 12, TextAlignmentOptions.Center);
            state.color = occupied ? Gold : Muted;
        }

        if (roomLobbyStartButton != null)
        {
            TMP_Text label = roomLobbyStartButton.GetComponentInChildren<TMP_Text>();
            // Starting needs three things together: the player is host, at least two players are
            // present and the room status is exactly "waiting". The label explains which side is
            // missing.
            bool canStart = room.isHost && room.players >= 2 && room.status == "waiting";
            roomLobbyStartButton.interactable = canStart;
            if (label != null)
                label.text = canStart ? "START MATCH" : room.isHost ? "WAITING FOR PLAYERS" : "WAITING FOR HOST";
        }
    }

    /// <summary>
    /// Re-checks host rights and player count from `lobbyRoom` and refuses while another room
    /// request is in flight, so repeated clicks start at most one request.
    /// </summary>
    private void StartLobbyMatch()
    {
        if (lobbyRoom != null && lobbyRoom.isHost && lobbyRoom.players >= 2 && !roomRequestBusy)
            StartCoroutine(StartRoomMatch(lobbyRoom));
    }

    /// <summary>
    /// Ignored while a room request is busy.
    /// </summary>
    private void LeaveRoomLobby()
    {
        if (!roomRequestBusy)
            StartCoroutine(LeaveRoomLobbyRoutine());
    }

    /// <summary>
    /// Remembers which room is being left. If `currentRoomId` still holds that id after `LeaveRoom`
    /// finishes, the routine stays on the lobby page; only when the id changed does it drop
    /// `lobbyRoom` and return to the rooms list.
    /// </summary>
    private IEnumerator LeaveRoomLobbyRoutine()
    {
        string leavingRoom = currentRoomId;
        yield return LeaveRoom(leavingRoom, false);
        if (currentRoomId == leavingRoom)
            yield break;
        lobbyRoom = null;
        ShowPage(roomsPage);
    }

    /// <summary>
    /// Rebuilds the whole room list from `rooms`, destroying old rows from the last child backwards
    /// and adding one row per room with its own action button.
    /// </summary>
    private void RefreshRooms()
    {
        if (roomContent == null) return;
        for (int index = roomContent.childCount - 1; index >= 0; index--)
            Destroy(roomContent.GetChild(index).gameObject);
        if (roomsStatusText != null)
        {
            // The status text is visible only for an empty list, and its text is replaced only
            // when no request is running, so a message set during a request stays in place.
            roomsStatusText.gameObject.SetActive(rooms.Count == 0);
            if (rooms.Count == 0 && !roomRequestBusy)
                roomsStatusText.text = "NO ROOMS YET  /  CREATE THE FIRST TABLE";
        }
        foreach (RoomData room in rooms)
        {
            GameObject row = Box(roomContent, "Room_" + room.name, new Vector2(0.5f, 0.5f), new Vector2(1120, 112), PanelLight);
            RoyalButtonSkin.ApplyLobbyPanel(row.GetComponent<Image>(), true);
            LayoutElement layout = row.AddComponent<LayoutElement>();
            layout.preferredHeight = 112;
            Text(row.transform, "Name", (room.isPrivate ? "LOCKED  " : string.Empty) + room.name, new Vector2(0, 0.5f), new Vector2(195, 22), new Vector2(350, 36), 21, TextAlignmentOptions.Left).fontStyle = FontStyles.Bold;
            Text(row.transform, "Host", "HOST  " + room.host, new Vector2(0, 0.5f), new Vector2(195, -20), new Vector2(350, 28), 13, TextAlignmentOptions.Left).color = Muted;
            Text(row.transform, "Rules", room.deckSize + " CARDS  /  " + room.bet.ToString("N0") + " COINS", new Vector2(0.5f, 0.5f), new Vector2(62, 16), new Vector2(280, 28), 14, TextAlignmentOptions.Center).color = Gold;
            Text(row.transform, "Privacy", room.isPrivate ? "PRIVATE" : "PUBLIC", new Vector2(0.5f, 0.5f), new Vector2(62, -18), new Vector2(280, 24), 12, TextAlignmentOptions.Center).color = Muted;
            Text(row.transform, "Players", room.players + " / " + room.capacity + " PLAYERS", new Vector2(1, 0.5f), new Vector2(-260, 0), new Vector2(190, 32), 16, TextAlignmentOptions.Center);
            // A room counts as started once it has a match id; "active" and "completed" only count
            // alongside that id.
            bool started = !string.IsNullOrWhiteSpace(room.matchId);
            bool active = room.status == "active" && started;
            bool completed = room.status == "completed" && started;
            bool full = room.players >= room.capacity;
            bool joinedAnotherRoom = !string.IsNullOrWhiteSpace(currentRoomId) && !room.isMember;
            // Label priority, for example: a member of an active, started room sees ENTER; a
            // member of a completed room sees LEAVE; any other member sees OPEN; non-members see
            // CLOSED, FULL, IN ROOM (when already in another room) or JOIN, in that order.
            string label = active && room.isMember ? "ENTER" : completed && room.isMember ? "LEAVE" :
                room.isMember ? "OPEN" : started ? "CLOSED" : full ? "FULL" : joinedAnotherRoom ? "IN ROOM" : "JOIN";
            // Traced case by case: members get gold, except in a completed room where the LEAVE
            // button is danger red; non-members get gold only when they could join (not full, not
            // started, not in another room), otherwise a dark slate grey.
            Color buttonColor = active && room.isMember ? Gold : !room.isMember || completed ? (!room.isMember || (room.isHost && !completed) ? (!full && !joinedAnotherRoom && !started ? Gold : new Color(0.20f, 0.22f, 0.30f, 1f)) : RoyalTheme.Danger) : Gold;
            // Each button's lambda acts on the room of its own row, since the `foreach` variable
            // is a fresh copy for each iteration.
            Button button = MenuButton(row.transform, label, new Vector2(465, 0), new Vector2(150, 54), buttonColor, () => HandleRoomAction(room));
            // Reduces to: no request busy, and either the player is a member or the room is
            // joinable (not full, not started and the player is in no other room).
            button.interactable = !roomRequestBusy && ((active && room.isMember) || room.isMember || (!room.isMember && !full && !joinedAnotherRoom && !started));
            // This holds in every case but a member's completed room, so only the red LEAVE button
            // keeps its default text colour.
            if ((active && room.isMember) || (room.isMember && !completed) || !room.isMember)
                button.GetComponentInChildren<TMP_Text>().color = Navy;
        }
    }

    /// <summary>
    /// Dispatches a row click, and does nothing while a request is busy or a launch is under way. A
    /// member enters a running match that has a match id, leaves a completed room, and otherwise
    /// opens the lobby; non-members try to join.
    /// </summary>
    private void HandleRoomAction(RoomData room)
    {
        if (room == null || roomRequestBusy || launchingMultiplayer) return;
        if (room.isMember && room.status == "active" && !string.IsNullOrWhiteSpace(room.matchId))
            LaunchMultiplayer(room.id, room.matchId, room.bet);
        else if (room.isMember && room.status == "completed")
            StartCoroutine(LeaveRoom(room.id, true));
        else if (room.isMember)
            OpenRoomLobby(room);
        else
            JoinRoom(room);
    }

    /// <summary>
    /// Holds `roomRequestBusy` for the length of the start request and clears it before any result
    /// is checked, so every exit path releases it. When `HandleSessionFailure` reports true the
    /// routine stops quietly; otherwise a missing match or any error message shows a toast, with a
    /// generic text when the error is blank.
    /// </summary>
    private IEnumerator StartRoomMatch(RoomData room)
    {
        roomRequestBusy = true;
        MultiplayerMatchDto match = null;
        string failure = null;
        yield return MultiplayerMatchService.Start(room.id, value => match = value, error => failure = error);
        roomRequestBusy = false;
        if (HandleSessionFailure(failure))
            yield break;
        if (match == null || !string.IsNullOrWhiteSpace(failure))
        {
            ShowToast(string.IsNullOrWhiteSpace(failure) ? "The match could not be started" : failure);
            yield break;
        }
        LaunchMultiplayer(room.id, match.id, room.bet);
    }

    /// <summary>
    /// Skips the call when a launch is already marked or the match id is blank. Stopping
    /// `roomPollRoutine` halts room polling before play begins. The manager is configured with
    /// room, match and bet before it is enabled, so it holds them once it runs. The flag is set and
    /// cleared within this one call.
    /// </summary>
    private void LaunchMultiplayer(string roomId, string matchId, int bet)
    {
        if (launchingMultiplayer || string.IsNullOrWhiteSpace(matchId))
            return;
        launchingMultiplayer = true;
        if (roomPollRoutine != null)
        {
            StopCoroutine(roomPollRoutine);
            roomPollRoutine = null;
        }
        gameManager.ConfigureMultiplayerMatch(roomId, matchId, bet);
        menuRoot.SetActive(false);
        gameManager.enabled = true;
        launchingMultiplayer = false;
    }

    /// <summary>
    /// Builds the shop page once: a clamped vertical scroll view whose content column stacks four
    /// fixed-height sections, three of which hold grid containers that `RebuildShop` fills at the
    /// end.
    /// </summary>
    private void BuildShop()
    {
        AddPageBackground(shopPage, "Backgrounds/MainMenu", 0.42f);
        GameObject shopHeader = Rect("HeaderBand", shopPage.transform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -125), Vector2.zero, new Color(0.018f, 0.075f, 0.059f, 0.72f));
        shopHeader.GetComponent<Image>().raycastTarget = false;
        Text(shopPage.transform, "Title", "SHOP", new Vector2(0.5f, 1f), new Vector2(0, -45), new Vector2(700, 60), 34, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
        GameObject titleAccent = Box(shopPage.transform, "TitleAccent", new Vector2(0.5f, 1f), new Vector2(34, 2), Gold);
        titleAccent.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -82);
        titleAccent.GetComponent<Image>().raycastTarget = false;
        Text(shopPage.transform, "Sub", "Emotes and complete card sets for your collection", new Vector2(0.5f, 1f), new Vector2(0, -92), new Vector2(760, 32), 17, TextAlignmentOptions.Center).color = Muted;
        RectTransform back = MenuButton(shopPage.transform, "‹  BACK", Vector2.zero, new Vector2(150, 54), PanelLight, () => ShowPage(homePage)).GetComponent<RectTransform>();
        back.anchorMin = back.anchorMax = new Vector2(0, 1);
        back.anchoredPosition = new Vector2(105, -48);
        GameObject viewport = Rect("ShopScrollViewport", shopPage.transform, Vector2.zero, Vector2.one, new Vector2(72, 24), new Vector2(-72, -132), Color.clear);
        RectTransform viewportRect = viewport.GetComponent<RectTransform>();
        // The viewport image must take raycasts so drags over empty space reach the `ScrollRect`;
        // `RectMask2D` clips rows that scroll outside it.
        viewport.GetComponent<Image>().raycastTarget = true;
        viewport.AddComponent<RectMask2D>();
        // The content is anchored across the top with a top pivot, and the `ContentSizeFitter`
        // sets its height to the layout's preferred height, so it grows downward as sections are
        // added.
        GameObject content = new GameObject("ShopScrollContent", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        content.transform.SetParent(viewportRect, false);
        RectTransform contentRect = content.GetComponent<RectTransform>();
        contentRect.anchorMin = new Vector2(0, 1);
        contentRect.anchorMax = new Vector2(1, 1);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;
        contentRect.sizeDelta = Vector2.zero;
        VerticalLayoutGroup stack = content.GetComponent<VerticalLayoutGroup>();
        stack.padding = new RectOffset(10, 10, 8, 34);
        stack.spacing = 22;
        stack.childAlignment = TextAnchor.UpperCenter;
        // The layout group sets child sizes: widths stretch to the column, so the 100 width given
        // to each section box has no effect. Heights come from each section's
        // `LayoutElement.preferredHeight`, and `childForceExpandHeight` is off so sections keep
        // those heights.
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        ScrollRect scroll = viewport.AddComponent<ScrollRect>();
        scroll.viewport = viewportRect;
        scroll.content = contentRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops the content at its edges, with no elastic overscroll.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = true;
        scroll.decelerationRate = 0.12f;
        scroll.scrollSensitivity = 58f;

        GameObject subscriptions = Box(content.transform, "SubscriptionSection", new Vector2(0.5f, 0.5f), new Vector2(100, 420), Panel);
        subscriptions.AddComponent<LayoutElement>().preferredHeight = 420;
        RoyalButtonSkin.ApplyLobbyPanel(subscriptions.GetComponent<Image>(), false);
        DecoratePanel(subscriptions);
        TMP_Text subscriptionsTitle = Text(subscriptions.transform, "Title", "VIP MEMBERSHIPS", new Vector2(0, 1), new Vector2(190, -36), new Vector2(300, 38), 25, TextAlignmentOptions.Left);
        subscriptionsTitle.fontStyle = FontStyles.Bold;
        subscriptionsTitle.color = Gold;
        subscriptionsTitle.enableAutoSizing = true;
        subscriptionsTitle.fontSizeMin = 18;
        subscriptionsTitle.fontSizeMax = 25;
        subscriptionsTitle.textWrappingMode = TextWrappingModes.NoWrap;
        subscriptionsTitle.overflowMode = TextOverflowModes.Ellipsis;
        Text(subscriptions.transform, "Help", "Monthly plans for players who want more from the arena", new Vector2(0, 1), new Vector2(610, -38), new Vector2(520, 30), 16, TextAlignmentOptions.Left).color = Muted;
        AddSubscriptionPlan(subscriptions.transform, "VIP", "€4.99 / MONTH", false, new[] { "GREEN NAME", "XP MULTIPLIER 1.5x", "500 DIAMONDS / BILLING CYCLE" });
        AddSubscriptionPlan(subscriptions.transform, "VIP+", "€9.99 / MONTH", true, new[] { "GOLDEN AVATAR CROWN", "GOLDEN NAME", "XP MULTIPLIER 2x", "1,000 DIAMONDS / BILLING CYCLE" });
        GameObject emotes = Box(content.transform, "EmoteSection", new Vector2(0.5f, 0.5f), new Vector2(100, 500), Panel);
        emotes.AddComponent<LayoutElement>().preferredHeight = 500;
        RoyalButtonSkin.ApplyLobbyPanel(emotes.GetComponent<Image>(), false);
        DecoratePanel(emotes);
        TMP_Text emotesTitle = Text(emotes.transform, "Title", "CAT EMOJIS", new Vector2(0, 1), new Vector2(150, -36), new Vector2(270, 38), 25, TextAlignmentOptions.Left);
        emotesTitle.fontStyle = FontStyles.Bold;
        emotesTitle.color = Gold;
        Text(emotes.transform, "Help", "A cat for every mood at the table", new Vector2(0, 1), new Vector2(510, -38), new Vector2(410, 30), 16, TextAlignmentOptions.Left).color = Muted;
        Text(emotes.transform, "Count", EmoteCatalog.Count(EmoteCurrency.Diamonds) + " ITEMS",
            new Vector2(1, 1), new Vector2(-95, -38), new Vector2(160, 30), 15, TextAlignmentOptions.Right).color = Cyan;
        // A grid of five fixed columns of 315 by 170 cells; `shopEmoteContent` keeps it for
        // `RebuildShop` to fill with the diamond emotes counted in the header above.
        GameObject stickerCatalog = Rect("Items", emotes.transform, Vector2.zero, Vector2.one, new Vector2(26, 24), new Vector2(-26, -82), new Color(0.008f, 0.025f, 0.021f, 0.55f));
        stickerCatalog.AddComponent<GridLayoutGroup>();
        shopEmoteContent = stickerCatalog.GetComponent<RectTransform>();
        GridLayoutGroup grid = stickerCatalog.GetComponent<GridLayoutGroup>();
        grid.padding = new RectOffset(18, 18, 14, 14);
        grid.cellSize = new Vector2(315, 170);
        grid.spacing = new Vector2(15, 15);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 5;

        GameObject cardSkins = Box(content.transform, "CardSkinSection", new Vector2(0.5f, 0.5f), new Vector2(100, 535), Panel);
        cardSkins.AddComponent<LayoutElement>().preferredHeight = 535;
        RoyalButtonSkin.ApplyLobbyPanel(cardSkins.GetComponent<Image>(), false);
        DecoratePanel(cardSkins);
        TMP_Text skinsTitle = Text(cardSkins.transform, "Title", "CARD SKINS", new Vector2(0, 1), new Vector2(125, -36), new Vector2(220, 38), 25, TextAlignmentOptions.Left);
        skinsTitle.fontStyle = FontStyles.Bold;
        skinsTitle.color = Gold;
        Text(cardSkins.transform, "Help", "Every set changes both the front and back", new Vector2(0, 1), new Vector2(470, -38), new Vector2(440, 30), 16, TextAlignmentOptions.Left).color = Muted;
        Text(cardSkins.transform, "Count", CardSkinCatalog.All.Length + " SETS", new Vector2(1, 1), new Vector2(-95, -38), new Vector2(160, 30), 15, TextAlignmentOptions.Right).color = Cyan;
        // Card skin sets are shown two per row in wider 640 by 205 cells; the header count is the
        // length of `CardSkinCatalog.All`.
        GameObject skinCatalog = Rect("Items", cardSkins.transform, Vector2.zero, Vector2.one, new Vector2(26, 24), new Vector2(-26, -82), new Color(0.008f, 0.025f, 0.021f, 0.55f));
        skinCatalog.AddComponent<GridLayoutGroup>();
        shopSkinContent = skinCatalog.GetComponent<RectTransform>();
        GridLayoutGroup skinGrid = skinCatalog.GetComponent<GridLayoutGroup>();
        skinGrid.padding = new RectOffset(24, 24, 10, 10);
        skinGrid.cellSize = new Vector2(640, 205);
        skinGrid.spacing = new Vector2(18, 18);
        skinGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        skinGrid.constraintCount = 2;

        GameObject coinEmotes = Box(content.transform, "CoinEmoteSection", new Vector2(0.5f, 0.5f), new Vector2(100, 505), Panel);
        coinEmotes.AddComponent<LayoutElement>().preferredHeight = 505;
        RoyalButtonSkin.ApplyLobbyPanel(coinEmotes.GetComponent<Image>(), false);
        DecoratePanel(coinEmotes);
        TMP_Text coinEmotesTitle = Text(coinEmotes.transform, "Title", "SPEND YOUR COINS", new Vector2(0, 1), new Vector2(190, -36), new Vector2(350, 38), 25, TextAlignmentOptions.Left);
        coinEmotesTitle.fontStyle = FontStyles.Bold;
        coinEmotesTitle.color = Gold;
        Text(coinEmotes.transform, "Help", "Simple phone-style emoji reactions", new Vector2(0, 1), new Vector2(560, -38), new Vector2(390, 30), 16, TextAlignmentOptions.Left).color = Muted;
        Text(coinEmotes.transform, "Count", EmoteCatalog.Count(EmoteCurrency.Coins) + " EMOJIS",
            new Vector2(1, 1), new Vector2(-95, -38), new Vector2(180, 30), 15, TextAlignmentOptions.Right).color = Cyan;
        // The coin emote grid uses four columns of 315 by 190 cells, and its header counts the
        // emotes priced in coins.
        GameObject coinCatalog = Rect("Items", coinEmotes.transform, Vector2.zero, Vector2.one, new Vector2(26, 24), new Vector2(-26, -82), new Color(0.008f, 0.025f, 0.021f, 0.55f));
        coinCatalog.AddComponent<GridLayoutGroup>();
        shopCoinContent = coinCatalog.GetComponent<RectTransform>();
        GridLayoutGroup coinGrid = coinCatalog.GetComponent<GridLayoutGroup>();
        coinGrid.padding = new RectOffset(18, 18, 8, 8);
        coinGrid.cellSize = new Vector2(315, 190);
        coinGrid.spacing = new Vector2(15, 15);
        coinGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        coinGrid.constraintCount = 4;
        // Called last, because it needs the three grid containers stored above.
        RebuildShop();
    }
}
