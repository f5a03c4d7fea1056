/*
 * Builds the persistent top bar, the home page and the multiplayer room list, and handles moving
 * the menu between signed-in and signed-out states. The top bar's role, coin, diamond and settings
 * widgets are first created with fixed positions, then moved into a right-pinned horizontal layout
 * that grows leftward to fit them. Building the home page reads the player's name, avatar, role
 * and rank progress from PlayerDataStore once, at build time. Because of that,
 * SetAuthenticated(true) destroys the whole menu and rebuilds it. Logging out may first leave the
 * current server room, and a session-expiry error takes down the same state before returning to
 * the auth screen.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed partial class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Lays out the strip across the top of the menu root. Brand and log-out sit on the left; the
    /// balance panels and settings button sit in a right-aligned group. The role, coin and diamond
    /// labels are kept in fields so other code can rewrite their text without searching the
    /// hierarchy.
    /// </summary>
    private void AddTopBar(Transform parent)
    {
        // The bar stretches across the top, inset 24 on each side, with its bottom edge 82 and top
        // edge 14 below the top of the screen, which makes it 68 tall.
        var bar = Rect("TopBar", parent, new Vector2(0, 1), Vector2.one, new Vector2(24, -82), new Vector2(-24, -14), RoyalTheme.WithAlpha(RoyalTheme.Deep, 0.94f));
        RoyalButtonSkin.ApplyLobbyPanel(bar.GetComponent<Image>(), false);
        var topShadow = bar.AddComponent<Shadow>();
        topShadow.effectColor = new Color(0, 0, 0, 0.22f);
        topShadow.effectDistance = new Vector2(0, -3f);

        var brand = Text(bar.transform, "Brand", "DURAK  <color=#F0B956><i>ROYALE</i></color>", new Vector2(0, 0.5f), new Vector2(148, 0), new Vector2(250, 40), 21, TextAlignmentOptions.Left);
        brand.fontStyle = FontStyles.Bold;
        brand.characterSpacing = 1.4f;
        // A thin gold underline under the brand text. It does not take raycasts, so it never
        // blocks clicks meant for the bar.
        var mark = Box(bar.transform, "BrandMark", new Vector2(0, 0.5f), new Vector2(28, 2), Gold);
        mark.GetComponent<RectTransform>().anchoredPosition = new Vector2(42, -19);
        mark.GetComponent<Image>().raycastTarget = false;
        var logout = MenuButton(bar.transform, "LOG OUT", Vector2.zero, new Vector2(118, 42), PanelLight, LogOut);
        var logoutRect = logout.GetComponent<RectTransform>();
        // The log-out button is anchored to the bar's left-middle and pushed 330 right, which
        // places it just past the 250-wide brand text centred at 148.
        logoutRect.anchorMin = logoutRect.anchorMax = new Vector2(0, 0.5f); logoutRect.anchoredPosition = new Vector2(330, 0);
        logout.GetComponentInChildren<TMP_Text>().fontSize = 13;

        var role = Box(bar.transform, "RoleDisplay", new Vector2(1, 0.5f), new Vector2(180, 46), Panel);
        role.GetComponent<RectTransform>().anchoredPosition = new Vector2(-645, 0);
        RoyalButtonSkin.ApplyCurrencyPanel(role.GetComponent<Image>());
        var roleLabel = Text(role.transform, "RoleLabel", "ROLE", new Vector2(0, 0.5f), new Vector2(34, 0), new Vector2(56, 36), 11, TextAlignmentOptions.Center);
        roleLabel.color = Muted;
        roleLabel.fontStyle = FontStyles.Bold;
        roleText = Text(role.transform, "Role", "DEFAULT", new Vector2(0.5f, 0.5f), new Vector2(25, 0), new Vector2(112, 38), 15, TextAlignmentOptions.Center);
        roleText.fontStyle = FontStyles.Bold;

        var coin = Box(bar.transform, "CoinBalance", new Vector2(1, 0.5f), new Vector2(220, 46), Panel);
        coin.GetComponent<RectTransform>().anchoredPosition = new Vector2(-435, 0);
        RoyalButtonSkin.ApplyCurrencyPanel(coin.GetComponent<Image>());
        var coinSprite = LoadSprite("UI/CoinCurrency");
        // The icon is only added if the sprite resource loads; without it the panel shows just the
        // label and plus button.
        if (coinSprite != null) ImageSprite(coin.transform, "CoinIcon", coinSprite, new Vector2(0, 0.5f), new Vector2(27, 0), new Vector2(34, 34));
        coinsText = Text(coin.transform, "Coins", "COINS  0", new Vector2(0.5f, 0.5f), new Vector2(-2, 0), new Vector2(154, 38), 15, TextAlignmentOptions.Center);
        coinsText.fontStyle = FontStyles.Bold;
        var coinAdd = MenuButton(coin.transform, "+", new Vector2(88, 0), new Vector2(30, 30), RoyalTheme.GreenLight, OpenCoinExchange);
        coinAdd.GetComponentInChildren<TMP_Text>().fontSize = 18;

        var diamond = Box(bar.transform, "DiamondBalance", new Vector2(1, 0.5f), new Vector2(220, 46), Panel);
        diamond.GetComponent<RectTransform>().anchoredPosition = new Vector2(-195, 0);
        RoyalButtonSkin.ApplyCurrencyPanel(diamond.GetComponent<Image>());
        var diamondSprite = LoadSprite("UI/DiamondCurrency");
        if (diamondSprite != null) ImageSprite(diamond.transform, "DiamondIcon", diamondSprite, new Vector2(0, 0.5f), new Vector2(27, 0), new Vector2(34, 34));
        diamondsText = Text(diamond.transform, "Diamonds", "DIAMONDS  0", new Vector2(0.5f, 0.5f), new Vector2(-2, 0), new Vector2(154, 38), 14, TextAlignmentOptions.Center);
        diamondsText.fontStyle = FontStyles.Bold;
        var diamondAdd = MenuButton(diamond.transform, "+", new Vector2(88, 0), new Vector2(30, 30), RoyalTheme.GreenLight, OpenDiamondStore);
        diamondAdd.GetComponentInChildren<TMP_Text>().fontSize = 18;

        // The button has an empty label on purpose, because the gear image added below is its only
        // visible content.
        settingsButton = MenuButton(bar.transform, "", Vector2.zero, new Vector2(48, 48), RoyalTheme.DeepSoft, OpenSettings);
        settingsButton.name = "SettingsButton";
        var settingsRect = settingsButton.GetComponent<RectTransform>();
        settingsRect.anchorMin = settingsRect.anchorMax = new Vector2(1, 0.5f); settingsRect.anchoredPosition = new Vector2(-40, 0);
        ImageSprite(settingsButton.transform, "GearIcon", RoyalUiArt.Gear, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30));

        // This invisible container is pivoted on its right edge and sits 16 in from the bar's
        // right. Its ContentSizeFitter sizes it to the layout's preferred width, so wider children
        // push it out to the left rather than past the screen edge.
        var balances = Box(bar.transform, "Balances", new Vector2(1, 0.5f), new Vector2(740, 48), Color.clear);
        var balancesRect = balances.GetComponent<RectTransform>();
        balancesRect.pivot = new Vector2(1, 0.5f);
        balancesRect.anchoredPosition = new Vector2(-16, 0);
        var balanceLayout = balances.AddComponent<HorizontalLayoutGroup>();
        balanceLayout.spacing = 16; balanceLayout.childAlignment = TextAnchor.MiddleRight;
        balanceLayout.childControlWidth = true; balanceLayout.childControlHeight = false;
        balanceLayout.childForceExpandWidth = false; balanceLayout.childForceExpandHeight = false;
        balances.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Reparenting hands positioning over to the HorizontalLayoutGroup, so the earlier
        // anchoredPosition values no longer decide placement. Because childControlWidth is on,
        // each child's current width is copied into a LayoutElement; otherwise the group would
        // size the child from its own layout properties. Children appear left to right in array
        // order: role, coins, diamonds, settings.
        foreach (var child in new[] { role, coin, diamond, settingsButton.gameObject })
        {
            child.transform.SetParent(balances.transform, false);
            child.AddComponent<LayoutElement>().preferredWidth = child.GetComponent<RectTransform>().sizeDelta.x;
        }
        // This runs after reparenting, so the label and plus-button anchors are set on the final
        // hierarchy.
        ConfigureBalance(coinsText, coinAdd);
        ConfigureBalance(diamondsText, diamondAdd);
    }
    /// <summary>
    /// Pins a balance label 52 from its panel's left edge, left-aligned and unwrapped, clear of the
    /// 34-wide icon centred at 27. It also pins the 30-wide plus button 23 from the right edge, so
    /// the label and button stay at opposite ends however wide the panel becomes.
    /// </summary>
    private static void ConfigureBalance(TMP_Text label, Button add)
    {
        label.alignment = TextAlignmentOptions.Left;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0, 0.5f);
        label.rectTransform.pivot = new Vector2(0, 0.5f);
        label.rectTransform.anchoredPosition = new Vector2(52, 0);
        var rect = add.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(1, 0.5f);
        rect.anchoredPosition = new Vector2(-23, 0);
        var plus = add.GetComponentInChildren<TMP_Text>();
        plus.rectTransform.sizeDelta = new Vector2(26, 26);
        plus.textWrappingMode = TextWrappingModes.NoWrap;
    }
    /// <summary>
    /// Widens a balance panel to fit its current text. Width is the text's preferred width, rounded
    /// up, plus 4. The panel gets that width plus 100 (52 left for the icon, 48 right for the plus
    /// button), but never less than 220. For a 150.3-wide text the width is 155, the panel 255 and
    /// the label 155; for an 80-wide text the panel stays 220 and the label is 120. The parent must
    /// carry the LayoutElement added in AddTopBar.
    /// </summary>
    private static void ResizeBalance(TMP_Text label)
    {
        if (label == null) return;
        var width = Mathf.Ceil(label.GetPreferredValues(label.text).x) + 4;
        var panelWidth = Mathf.Max(220, width + 100);
        label.rectTransform.sizeDelta = new Vector2(panelWidth - 100, 38);
        label.transform.parent.GetComponent<LayoutElement>().preferredWidth = panelWidth;
    }
    /// <summary>
    /// Does nothing before the menu is built. A false value only hides the menu. A true value
    /// throws the menu away and builds it again, because the avatar, username, rank and mod/admin
    /// buttons are fixed when the pages are built.
    /// </summary>
    public void SetAuthenticated(bool authenticated)
    {
        if (menuRoot == null) return;
        menuRoot.SetActive(authenticated);
        if (!authenticated) return;
        // Destroy takes effect at the end of the frame, while Build below assigns a fresh menuRoot
        // right away. The old tree is therefore gone before it is drawn again.
        Destroy(menuRoot);
        // The room poll handle, the cached room list and the lobby, private-room and staff
        // selections are reset so the rebuilt pages start empty.
        roomPollRoutine = null;
        rooms.Clear();
        lobbyRoom = pendingPrivateRoom = null;
        selectedModUser = selectedAdminUser = null;
        Build();
        // Putting the menu last among the canvas children draws it above anything else on that
        // canvas.
        menuRoot.transform.SetAsLastSibling();
        ShowPage(homePage);
        RefreshCurrency();
    }
    /// <summary>
    /// With a server profile and a current room, the room has to be left before the session ends.
    /// If a room request is still running, the logout is refused with a toast so the two room
    /// requests do not overlap.
    /// </summary>
    private void LogOut()
    {
        if (AuthSession.UsesServerProfile && !string.IsNullOrWhiteSpace(currentRoomId))
        {
            if (roomRequestBusy)
            {
                ShowToast("Please wait for the room request to finish");
                return;
            }
            StartCoroutine(LeaveThenLogOut());
            return;
        }

        CompleteLogOut();
    }
    /// <summary>
    /// The room id is copied before yielding, because CompleteLogOut and other code may change
    /// currentRoomId meanwhile. Leave's outcome is ignored, so logout carries on whether or not the
    /// leave succeeded.
    /// </summary>
    private IEnumerator LeaveThenLogOut()
    {
        string roomId = currentRoomId;
        yield return MultiplayerRoomService.Leave(roomId, null, _ => { });
        currentRoomId = string.Empty;
        CompleteLogOut();
    }
    /// <summary>
    /// StopAllCoroutines stops every routine running on this component, such as room polling and
    /// pending requests. Each busy flag is therefore cleared by hand, since the stopped routines
    /// will never clear them. The auth screen is then shown with an empty message. Unlike
    /// HandleSessionFailure, this lookup skips inactive objects.
    /// </summary>
    private void CompleteLogOut()
    {
        StopAllCoroutines();
        progressionRequestBusy = staffRequestBusy = roomRequestBusy = false;
        AuthSession.End();
        menuRoot.SetActive(false);
        FindAnyObjectByType<AuthScreenController>()?.Show("");
    }
    /// <summary>
    /// Returns false, changing nothing, for any message that PlayerProfileService does not classify
    /// as an expired session. Otherwise it runs the same teardown as logout without contacting the
    /// room service: it forgets currentRoomId, disables the game manager, hides the menu and hands
    /// the message to the auth screen. It returns true so the caller can stop its own error
    /// handling.
    /// </summary>
    public bool HandleSessionFailure(string message)
    {
        if (!PlayerProfileService.IsSessionExpiredError(message)) return false;
        StopAllCoroutines();
        progressionRequestBusy = staffRequestBusy = roomRequestBusy = false;
        currentRoomId = string.Empty;
        if (gameManager != null) gameManager.enabled = false;
        AuthSession.End();
        if (menuRoot != null) menuRoot.SetActive(false);
        FindAnyObjectByType<AuthScreenController>(FindObjectsInactive.Include)?.Show(message);
        return true;
    }
    /// <summary>
    /// A full-screen child of the menu root whose top edge sits 95 below the top, just under the
    /// top bar, which ends 82 down.
    /// </summary>
    private GameObject Page(string name)
    {
        return Rect(name, menuRoot.transform, Vector2.zero, Vector2.one, new Vector2(0, 0), new Vector2(0, -95), Color.clear);
    }
    /// <summary>
    /// Fills the home page with a hero column on the left and a player panel on the right. The
    /// panel shows the avatar, username, rank badge and XP bar, plus the mode buttons. Mod and
    /// admin buttons are added only for accounts with those permissions at build time.
    /// </summary>
    private void BuildHome()
    {
        AddPageBackground(homePage, "Backgrounds/MainMenu", 0.4f);

        var hero = Box(homePage.transform, "Hero", new Vector2(0.5f,0.5f), new Vector2(760, 610), Color.clear);
        hero.GetComponent<RectTransform>().anchoredPosition = new Vector2(-390, -12);
        var heroLine = Box(hero.transform, "KickerLine", new Vector2(0.5f,0.5f), new Vector2(30,2), Gold);
        heroLine.GetComponent<RectTransform>().anchoredPosition = new Vector2(-332,245);
        heroLine.GetComponent<Image>().raycastTarget = false;
        var kicker = Text(hero.transform,"Kicker","THE CLASSIC GAME. A NEW ARENA.",new Vector2(0.5f,0.5f),new Vector2(24,245),new Vector2(660,28),13,TextAlignmentOptions.Left);
        kicker.color=Gold; kicker.fontStyle=FontStyles.Bold; kicker.characterSpacing=2;
        var title = Text(hero.transform, "Title", "OUTSMART.\n<color=#F0B956><i>OUTPLAY.</i></color>\nRULE THE TABLE.", new Vector2(0.5f, 0.5f), new Vector2(0, 76), new Vector2(700, 300), 58, TextAlignmentOptions.Left);
        title.fontWeight = FontWeight.Medium; title.lineSpacing = -6;
        var body = Text(hero.transform, "Body", "Playing your trumps right is the key to Victory", new Vector2(0.5f, 0.5f), new Vector2(0, -142), new Vector2(690, 82), 20, TextAlignmentOptions.Left);
        body.color = RoyalTheme.Mint; body.lineSpacing = 4;
        var note = Text(hero.transform, "Note", "CLASSIC DURAK  /  SOLO & MULTIPLAYER", new Vector2(0.5f, 0.5f), new Vector2(0, -222), new Vector2(690, 28), 12, TextAlignmentOptions.Left);
        note.color = Muted; note.fontStyle = FontStyles.Bold; note.characterSpacing = 1.5f;

        var panel = Box(homePage.transform, "PlayPanel", new Vector2(0.5f, 0.5f), new Vector2(530, 610), Panel);
        panel.GetComponent<RectTransform>().anchoredPosition = new Vector2(420, -12);
        RoyalButtonSkin.ApplyProfilePanel(panel.GetComponent<Image>());
        DecoratePanel(panel);
        var frame = Box(panel.transform, "AvatarFrame", new Vector2(0.5f, 1f), new Vector2(92, 92), RoyalTheme.Ink);
        frame.GetComponent<RectTransform>().anchoredPosition = new Vector2(-180, -76);
        RoyalButtonSkin.ApplyAvatarFrame(frame.GetComponent<Image>());
        var avatar = Box(frame.transform, "Avatar", new Vector2(0.5f,0.5f), new Vector2(76,76), RoyalTheme.Deep);
        // Falling back to "PLAYER" means the name is never empty, so the Substring(0, 1) used for
        // the initial below cannot throw.
        var username = string.IsNullOrWhiteSpace(PlayerDataStore.Data.playerName) ? "PLAYER" : PlayerDataStore.Data.playerName;
        var avatarImage = avatar.GetComponent<Image>();
        avatarImage.sprite = ProfileAvatarPicker.CircleSprite;
        avatarImage.color = Color.white;
        avatarImage.raycastTarget = true;
        // The circle sprite serves only as the mask shape. With showMaskGraphic off it stays
        // invisible while clipping the portrait to a circle.
        avatar.AddComponent<Mask>().showMaskGraphic = false;
        var fallback = ProfileAvatarPicker.DefaultPortrait;
        var portraitObject = Box(avatar.transform, "Portrait", new Vector2(0.5f, 0.5f), new Vector2(76, 76), Color.white);
        var portrait = portraitObject.GetComponent<Image>();
        portrait.sprite = PlayerDataStore.ProfileAvatarSprite ?? fallback;
        portrait.preserveAspect = true;
        portrait.raycastTarget = false;
        // The letter is drawn only when neither the stored avatar nor the default portrait is
        // available. For a player named "mira" it would show "M".
        var initial = Text(avatar.transform, "Initial", portrait.sprite == null ? username.Substring(0, 1).ToUpperInvariant() : "", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(68, 68), 36, TextAlignmentOptions.Center);
        initial.fontStyle = FontStyles.Bold;
        avatar.AddComponent<ProfileAvatarPicker>().Configure(portrait, initial, fallback, ShowToast);
        homeVipCrown = Box(frame.transform, "VipCrown", new Vector2(0.5f, 0.5f), new Vector2(58, 42), Color.white);
        homeVipCrown.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 55);
        RoyalButtonSkin.ApplyVipCrown(homeVipCrown.GetComponent<Image>());
        // The crown sits 55 above the frame's centre and is shown only for roles that IsVipPlus
        // accepts.
        homeVipCrown.SetActive(IsVipPlus(PlayerDataStore.Data.accountRole));
        homeUsernameText = Text(panel.transform, "Username", username, new Vector2(0.5f, 1f), new Vector2(22, -58), new Vector2(300, 36), 22, TextAlignmentOptions.Left);
        homeUsernameText.fontStyle = FontStyles.Bold;
        RoyalTheme.ApplyUsernameStyle(homeUsernameText, PlayerDataStore.Data.accountRole);

        PlayerDataStore.GetRankProgress(out int rank, out int levelXp, out int nextXp);
        var rankSprite = RankSprite(rank);
        homeRankBadge = ImageSprite(panel.transform, "RankBadge", rankSprite, new Vector2(0.5f, 1f), new Vector2(182, -76), new Vector2(118, 118));
        // A missing rank sprite leaves the badge fully transparent rather than a white square.
        homeRankBadge.color = rankSprite == null ? Color.clear : Color.white;
        homeDisplayedRank = rank;
        homeRankText = Text(panel.transform, "Rank", "RANK " + RomanRank(rank) + "  /  " + RankTitle(rank), new Vector2(0.5f, 1f), new Vector2(22, -91), new Vector2(300, 26), 13, TextAlignmentOptions.Left);
        homeRankText.color = Muted;
        // Rank 10 is treated as the top rank: it shows "MAX RANK" and a full bar, and skips the XP
        // division. Other ranks show grouped numbers, such as "XP  1,250 / 2,000".
        homeXpText = Text(panel.transform, "XP", rank == 10 ? "MAX RANK" : $"XP  {levelXp:N0} / {nextXp:N0}", new Vector2(0.5f, 1f), new Vector2(22, -120), new Vector2(300, 24), 12, TextAlignmentOptions.Left);
        homeXpText.color = Muted;
        var track = Box(panel.transform, "XPTrack", new Vector2(0.5f, 1f), new Vector2(360, 6), RoyalTheme.Hairline);
        track.GetComponent<RectTransform>().anchoredPosition = new Vector2(-6, -142);
        // Progress is levelXp / nextXp, clamped to 0..1. For 450 / 1000 it is 0.45, so the fill's
        // anchorMax.x is 0.45 and the fill covers 162 of the 360-wide track.
        float progress = rank == 10 ? 1 : Mathf.Clamp01((float)levelXp / nextXp);
        var fillObject = Rect("Fill", track.transform, Vector2.zero, new Vector2(progress, 1), Vector2.zero, Vector2.zero, Gold);
        // The fill's width comes entirely from its anchors, so changing homeXpFill.anchorMax.x
        // later moves the bar without touching sizeDelta.
        homeXpFill = fillObject.GetComponent<RectTransform>(); homeXpFill.pivot = new Vector2(0, 0.5f);
        var choose = Text(panel.transform, "Choose", "CHOOSE A MODE", new Vector2(0.5f, 1f), new Vector2(0, -188), new Vector2(430, 34), 14, TextAlignmentOptions.Left);
        choose.fontStyle = FontStyles.Bold;

        MenuButton(panel.transform, "PLAY AGAINST AI", new Vector2(0,64), new Vector2(430,64), RoyalTheme.GreenLight, StartAi);
        MenuButton(panel.transform, "MULTIPLAYER", new Vector2(0,-16), new Vector2(430,64), RoyalTheme.GreenLight, () => ShowPage(roomsPage));
        MenuButton(panel.transform, "INVENTORY", new Vector2(-110,-96), new Vector2(210,56), PanelLight, () => ShowPage(inventoryPage));
        RoyalButtonSkin.AddGoldenShimmer(MenuButton(panel.transform, "SHOP", new Vector2(110,-96), new Vector2(210,56), Gold, () => ShowPage(shopPage)));
        var tip = Text(panel.transform, "Tip", "Win matches to earn coins and XP", new Vector2(0.5f,0.5f), new Vector2(0,-164), new Vector2(430,26), 14, TextAlignmentOptions.Center);
        tip.color = Muted;
        MenuButton(panel.transform, "ABOUT", new Vector2(-105,-218), new Vector2(170,40), RoyalTheme.DeepSoft, OpenAbout);
        var quit = MenuButton(panel.transform, "QUIT GAME", new Vector2(105,-218), new Vector2(170,40), RoyalTheme.DeepSoft, QuitGame);
        quit.GetComponentInChildren<TMP_Text>().fontSize = 12;
        // When both staff buttons exist they sit side by side at -125 and 125 under the hero. A
        // moderator-only account gets a centred MOD MENU, and an administrator-only account still
        // gets ADMIN MENU at 125.
        bool moderator = HasModeratorAccess();
        bool administrator = HasAdministratorAccess();
        if (moderator)
        {
            float x = administrator ? -125 : 0;
            var mod = MenuButton(hero.transform, "MOD MENU", new Vector2(x,-272), new Vector2(220,48), RoyalTheme.GreenLight, () => ShowPage(modPage));
            mod.GetComponentInChildren<TMP_Text>().fontSize = 15;
        }
        if (administrator)
        {
            var admin = MenuButton(hero.transform, "ADMIN MENU", new Vector2(125,-272), new Vector2(220,48), Gold, () => ShowPage(adminPage));
            admin.GetComponentInChildren<TMP_Text>().fontSize = 15;
        }
    }
    /// <summary>
    /// Builds the room browser: a title, a back button, a create button and a scrolling list panel
    /// whose content rows come from room data.
    /// </summary>
    private void BuildRooms()
    {
        AddPageBackground(roomsPage, "Backgrounds/MainMenu", 0.42f);
        var title = Text(roomsPage.transform,"Title","MULTIPLAYER ROOMS",new Vector2(0.5f,1),new Vector2(0,-45),new Vector2(700,60),34,TextAlignmentOptions.Center); title.fontStyle=FontStyles.Bold;
        var sub = Text(roomsPage.transform,"Sub","Join an open table or host your own game",new Vector2(0.5f,1),new Vector2(0,-92),new Vector2(700,32),17,TextAlignmentOptions.Center); sub.color=Muted;
        MenuButton(roomsPage.transform,"‹  BACK",new Vector2(-720,385),new Vector2(150,54),PanelLight,LeaveRoomsPage);
        var create = MenuButton(roomsPage.transform,"+  CREATE ROOM",new Vector2(650,385),new Vector2(240,54),Gold,OpenCreate); create.GetComponentInChildren<TMP_Text>().color=Navy;

        var list = Box(roomsPage.transform,"RoomList",new Vector2(0.5f,0.5f),new Vector2(1210,590),Panel);
        list.GetComponent<RectTransform>().anchoredPosition=new Vector2(0,-35);
        RoyalButtonSkin.ApplyLobbyPanel(list.GetComponent<Image>(), false);
        DecoratePanel(list);
        // The viewport sits 20 inside the panel on every side. RectMask2D clips rows that scroll
        // past its edges.
        var viewport = Rect("Viewport",list.transform,Vector2.zero,Vector2.one,new Vector2(20,20),new Vector2(-20,-20),Color.clear);
        var viewportRect = viewport.GetComponent<RectTransform>();
        viewport.AddComponent<RectMask2D>();
        // The content is anchored to the viewport's top and stretches to its width. The
        // ContentSizeFitter sets its height to the VerticalLayoutGroup's preferred height, so the
        // scroll range matches the rows present.
        var content = new GameObject("Content",typeof(RectTransform),typeof(VerticalLayoutGroup),typeof(ContentSizeFitter));
        content.transform.SetParent(viewportRect,false);
        roomContent = content.GetComponent<RectTransform>();
        roomContent.anchorMin=new Vector2(0,1); roomContent.anchorMax=Vector2.one; roomContent.pivot=new Vector2(0.5f,1); roomContent.anchoredPosition=Vector2.zero; roomContent.sizeDelta=Vector2.zero;
        var layout = roomContent.GetComponent<VerticalLayoutGroup>();
        // With childControlHeight on and force-expand off, each row takes its own preferred
        // height, plus 18 padding and 12 spacing, instead of being stretched to fill the list.
        layout.padding=new RectOffset(18,18,18,18); layout.spacing=12; layout.childControlHeight=true; layout.childForceExpandHeight=false;
        roomContent.GetComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
        // Scrolling is vertical only and clamped, so the list cannot be dragged past its first or
        // last row.
        var scroll=viewport.AddComponent<ScrollRect>(); scroll.viewport=viewportRect; scroll.content=roomContent; scroll.horizontal=false; scroll.vertical=true; scroll.movementType=ScrollRect.MovementType.Clamped; scroll.scrollSensitivity=48;
        roomsStatusText=Text(list.transform,"Status","CONNECTING TO ROOM SERVICE...",new Vector2(0.5f,0.5f),Vector2.zero,new Vector2(720,50),17,TextAlignmentOptions.Center); roomsStatusText.color=Muted;
        // Called last, once roomContent and roomsStatusText have been assigned in this method.
        RefreshRooms();
    }
}
