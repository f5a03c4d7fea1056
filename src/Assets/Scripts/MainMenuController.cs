/*
 * Holds the controller's colour palette, stake and coin-offer tables, and every widget reference
 * and flag shared by the menu partials. Awake builds the whole menu hidden and switches the game
 * manager off. Build creates the root, then the empty pages, then the top bar, then fills each
 * page. Static helpers create the Image, text, button, input and slider nodes that the pages are
 * built from. Dialogs share one full-screen shade pattern. Server-backed profile actions take
 * progressionRequestBusy while running and pass errors through HandleSessionFailure before showing
 * a toast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed partial class MainMenuController : MonoBehaviour
{
    static readonly Color Gold = RoyalTheme.Gold;
    static readonly Color Panel = RoyalTheme.Ink;
    static readonly Color PanelLight = RoyalTheme.Green;
    static readonly Color Muted = RoyalTheme.Muted;
    static readonly Color Cyan = RoyalTheme.Mint;
    static readonly Color Navy = RoyalTheme.Deep;
    /// <summary>
    /// An ascending ladder of room stakes. selectedBetIndex points into it and starts at 100, which
    /// is index 3.
    /// </summary>
    static readonly int[] RoomBets = { 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000, 25000, 50000, 100000, 250000, 500000, 1000000 };
    /// <summary>
    /// Each offer pairs the id sent to the server with the diamonds it costs and the coins it
    /// grants.
    /// </summary>
    static readonly (string id, int diamonds, int coins)[] CoinOffers = { ("coins_1000", 10, 1000), ("coins_6000", 50, 6000), ("coins_15000", 100, 15000) };

    GameManager gameManager;
    GameObject menuRoot, homePage, roomsPage, roomLobbyPage, shopPage, inventoryPage, modPage, adminPage;
    GameObject toast, homeVipCrown, betDialog, loadingOverlay, diamondDialog, createDialog, joinPasswordDialog, roomPasswordGroup;
    GameObject settingsDialog, coinExchangeDialog, aboutDialog;
    TMP_Text toastText, roleText, coinsText, diamondsText, homeUsernameText, homeRankText, homeXpText, roomsStatusText;
    TMP_Text roomLobbyTitle, roomLobbyStatus, roomLobbyRules, loadoutCountText, playerCountText, roomBetText, deckSizeText, privacyText;
    TMP_Text modSelectedText, adminSelectedText;
    TMP_InputField roomNameInput, roomPasswordInput, joinPasswordInput, modSearchInput, adminSearchInput, adminValueInput, adminReasonInput, adminConfirmInput;
    Button settingsButton, roomLobbyStartButton, deck24Button, deck36Button, publicRoomButton, privateRoomButton;
    Slider roomBetSlider;
    Image homeRankBadge;
    int homeDisplayedRank;
    RectTransform homeXpFill, roomContent, shopEmoteContent, shopSkinContent, shopCoinContent, equippedEmoteGrid, ownedEmoteGrid, ownedSkinGrid;
    Transform selectedSkinContent, roomLobbySlots, modResults, adminResults;
    /// <summary>
    /// Each busy flag marks a request family in flight, so new requests of the same kind are
    /// refused. Every flag is cleared together on logout or session expiry.
    /// </summary>
    bool roomRequestBusy, progressionRequestBusy, staffRequestBusy, launchingMultiplayer;
    Coroutine roomPollRoutine;
    readonly List<RoomData> rooms = new List<RoomData>();
    /// <summary>
    /// An empty value means the player is not in a room; LogOut only leaves a room when this is not
    /// blank.
    /// </summary>
    string currentRoomId = string.Empty;
    RoomData lobbyRoom, pendingPrivateRoom;
    int selectedPlayers = 2, selectedDeckSize = 36, selectedBetIndex = Array.IndexOf(RoomBets, 100);
    bool selectedPrivate;
    StaffUserDto selectedModUser, selectedAdminUser;

    /// <summary>
    /// The game manager is found even when inactive and kept disabled, and the menu is built but
    /// hidden until SetAuthenticated(true) shows it.
    /// </summary>
    void Awake()
    {
        gameManager = FindAnyObjectByType<GameManager>(FindObjectsInactive.Include);
        if (gameManager != null) gameManager.enabled = false;
        Build();
        menuRoot.SetActive(false);
    }

    /// <summary>
    /// Order matters here. Page parents to menuRoot, so menuRoot must exist first. Pages are
    /// created before the top bar, so the bar is a later sibling and draws over them. Each Build
    /// method fills a page object already created above.
    /// </summary>
    void Build()
    {
        Canvas canvas = FindAnyObjectByType<Canvas>();
        menuRoot = Rect("MainMenu", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, RoyalTheme.Deep);
        homePage = Page("HomePage");
        roomsPage = Page("RoomsPage");
        roomLobbyPage = Page("RoomLobbyPage");
        shopPage = Page("ShopPage");
        inventoryPage = Page("InventoryPage");
        modPage = Page("ModPage");
        adminPage = Page("AdminPage");
        AddTopBar(menuRoot.transform);
        BuildHome();
        BuildRooms();
        BuildRoomLobby();
        BuildShop();
        BuildInventory();
        BuildModMenu();
        BuildAdminMenu();
    }

    /// <summary>
    /// Every node gets an Image, even plain containers; callers pass Color.clear when it should be
    /// invisible. SetParent with false keeps the anchors and offsets local to the parent instead of
    /// preserving a world position.
    /// </summary>
    internal static GameObject Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
    {
        var node = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        node.transform.SetParent(parent, false);
        var rect = node.GetComponent<RectTransform>();
        rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
        node.GetComponent<Image>().color = color;
        return node;
    }

    /// <summary>
    /// A fixed-size node centred on a single anchor point. Callers move it afterwards through
    /// anchoredPosition.
    /// </summary>
    internal static GameObject Box(Transform parent, string name, Vector2 anchor, Vector2 size, Color color)
    {
        var node = Rect(name, parent, anchor, anchor, Vector2.zero, Vector2.zero, color);
        var rect = node.GetComponent<RectTransform>();
        rect.sizeDelta = size; rect.anchoredPosition = Vector2.zero;
        return node;
    }

    /// <summary>
    /// Labels never take raycasts, so text placed over a button or input does not swallow its
    /// clicks.
    /// </summary>
    internal static TMP_Text Text(Transform parent, string name, string value, Vector2 anchor, Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment)
    {
        var node = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        node.transform.SetParent(parent, false);
        var rect = node.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = anchor; rect.anchoredPosition = position; rect.sizeDelta = size;
        var text = node.GetComponent<TextMeshProUGUI>();
        RoyalTheme.ConfigureText(text);
        text.text = value; text.fontSize = fontSize; text.alignment = alignment; text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// The node is named after the trimmed label. The skin is chosen by exact colour match: Gold is
    /// Primary, Danger is Danger, GreenLight is Action, DeepSoft is Surface, and anything else,
    /// such as PanelLight, is Secondary. The label is inset 16 by 8, so a 430x64 button gets a
    /// 414x56 label.
    /// </summary>
    internal static Button MenuButton(Transform parent, string label, Vector2 position, Vector2 size, Color color, UnityAction action)
    {
        var node = Box(parent, label.Trim(), new Vector2(.5f, .5f), size, color);
        node.GetComponent<RectTransform>().anchoredPosition = position;
        var button = node.AddComponent<Button>();
        button.onClick.AddListener(action);
        RoyalButtonKind kind = color == Gold ? RoyalButtonKind.Primary
            : color == RoyalTheme.Danger ? RoyalButtonKind.Danger
            : color == RoyalTheme.GreenLight ? RoyalButtonKind.Action
            : color == RoyalTheme.DeepSoft ? RoyalButtonKind.Surface
            : RoyalButtonKind.Secondary;
        RoyalButtonSkin.Bind(button, kind);
        var text = Text(node.transform, "Label", label, new Vector2(.5f, .5f), Vector2.zero, size - new Vector2(16, 8), 17, TextAlignmentOptions.Center);
        text.fontStyle = FontStyles.Bold; text.characterSpacing = .8f; text.color = RoyalButtonSkin.LabelColor(kind);
        return button;
    }

    /// <summary>
    /// Builds a framed input whose placeholder and typed-text components are both TMP labels inset
    /// 28 by 8 from the field's size.
    /// </summary>
    internal static TMP_InputField Input(Transform parent, string name, Vector2 position, Vector2 size, string placeholder)
    {
        var node = Box(parent, name, new Vector2(.5f, .5f), size, RoyalTheme.WithAlpha(RoyalTheme.Deep, .92f));
        node.GetComponent<RectTransform>().anchoredPosition = position;
        RoyalButtonSkin.ApplyCurrencyPanel(node.GetComponent<Image>());
        var field = node.AddComponent<TMP_InputField>();
        var hint = Text(node.transform, "Placeholder", placeholder, new Vector2(.5f, .5f), Vector2.zero, size - new Vector2(28, 8), 16, TextAlignmentOptions.Left);
        hint.color = RoyalTheme.WithAlpha(Muted, .7f); hint.fontStyle = FontStyles.Italic;
        field.placeholder = hint;
        field.textComponent = Text(node.transform, "Text", string.Empty, new Vector2(.5f, .5f), Vector2.zero, size - new Vector2(28, 8), 17, TextAlignmentOptions.Left);
        return field;
    }

    /// <summary>
    /// The track is always 8 high, and size.y is used only as the diameter of the round handle. The
    /// fill stretches across the track.
    /// </summary>
    internal static Slider ValueSlider(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var node = Box(parent, name, new Vector2(.5f, .5f), new Vector2(size.x, 8), RoyalTheme.Hairline);
        node.GetComponent<RectTransform>().anchoredPosition = position;
        var slider = node.AddComponent<Slider>();
        slider.fillRect = Rect("Fill", node.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Gold).GetComponent<RectTransform>();
        var handle = Box(node.transform, "Handle", new Vector2(0, .5f), new Vector2(size.y, size.y), RoyalTheme.Cream);
        handle.GetComponent<Image>().sprite = ProfileAvatarPicker.CircleSprite;
        slider.handleRect = handle.GetComponent<RectTransform>();
        slider.targetGraphic = handle.GetComponent<Image>();
        return slider;
    }

    /// <summary>
    /// A null sprite gives a transparent image instead of the white box an empty Image would draw.
    /// </summary>
    internal static Image ImageSprite(Transform parent, string name, Sprite sprite, Vector2 anchor, Vector2 position, Vector2 size)
    {
        var node = Box(parent, name, anchor, size, sprite == null ? Color.clear : Color.white);
        node.GetComponent<RectTransform>().anchoredPosition = position;
        var image = node.GetComponent<Image>();
        image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false;
        return image;
    }

    internal static Sprite LoadSprite(string resourcePath) => GameManager.LoadArtSprite(resourcePath);

    /// <summary>
    /// Art is shown untinted when it loads; otherwise the background is a solid Deep fill. A scrim
    /// overlay with alpha equal to dim darkens either one. Moving the background to first sibling
    /// keeps it behind all page content, whenever this is called.
    /// </summary>
    internal static void AddPageBackground(GameObject page, string resourcePath, float dim)
    {
        Sprite art = LoadSprite(resourcePath);
        var background = Rect("Background", page.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, art != null ? Color.white : RoyalTheme.Deep);
        background.GetComponent<Image>().sprite = art;
        Rect("Dim", background.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, RoyalTheme.WithAlpha(RoyalTheme.Scrim, dim)).GetComponent<Image>().raycastTarget = false;
        background.transform.SetAsFirstSibling();
    }

    internal static void DecoratePanel(GameObject panel) => GameManager.DecorateHudPanel(panel);

    static Sprite RankSprite(int rank) => GameManager.RankSprite(rank);

    static string RomanRank(int rank) => GameManager.RomanRank(rank);

    /// <summary>
    /// Clamps the rank to 1..10 before indexing, so rank 3 gives "CARD SHARP", while 0 gives
    /// "NOVICE" and 12 gives "ROYAL".
    /// </summary>
    static string RankTitle(int rank)
    {
        string[] titles = { "NOVICE", "APPRENTICE", "CARD SHARP", "TACTICIAN", "STRATEGIST", "VETERAN", "MASTER", "GRANDMASTER", "LEGEND", "ROYAL" };
        return titles[Mathf.Clamp(rank, 1, 10) - 1];
    }

    /// <summary>
    /// The shade covers the menu in 78% black, and its Image blocks clicks on everything behind the
    /// dialog. The close button sits 48 above the panel's bottom edge; for a 440-high panel that is
    /// 48 - 220 = -172. The shade is copied into a local because C# lambdas cannot capture an out
    /// parameter. Closing only hides the shade, so a dialog can be reused.
    /// </summary>
    GameObject Dialog(string name, Vector2 size, string title, string subtitle, out GameObject shade)
    {
        shade = Rect(name + "Shade", menuRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, .78f));
        GameObject panel = Box(shade.transform, name, new Vector2(.5f, .5f), size, Panel);
        RoyalButtonSkin.ApplyProfilePanel(panel.GetComponent<Image>());
        DecoratePanel(panel);
        Text(panel.transform, "Title", title, new Vector2(.5f, 1), new Vector2(0, -52), new Vector2(size.x - 80, 45), 29, TextAlignmentOptions.Center).fontStyle = FontStyles.Bold;
        Text(panel.transform, "Sub", subtitle, new Vector2(.5f, 1), new Vector2(0, -92), new Vector2(size.x - 80, 30), 15, TextAlignmentOptions.Center).color = Muted;
        GameObject owner = shade;
        MenuButton(panel.transform, "CLOSE", new Vector2(0, 48 - size.y * .5f), new Vector2(210, 48), PanelLight, () => owner.SetActive(false));
        shade.transform.SetAsLastSibling();
        return panel;
    }

    /// <summary>
    /// Unlike the other dialogs, settings is destroyed and rebuilt on every open, so the name, role
    /// and expiry always reflect the current PlayerData.
    /// </summary>
    void OpenSettings()
    {
        if (settingsDialog != null) Destroy(settingsDialog);
        PlayerData data = PlayerDataStore.Data;
        GameObject panel = Dialog("Settings", new Vector2(620, 440), "SETTINGS",
            AuthSession.UsesServerProfile ? "Signed in to your Durak Royale account" : "Playing offline with this device's profile", out settingsDialog);
        string role = string.IsNullOrWhiteSpace(data.accountRole) ? "DEFAULT" : data.accountRole.Trim().ToUpperInvariant();
        // The expiry suffix appears only when roleExpiresAt parses. The value is converted to UTC
        // and shown as a date only.
        string expiry = DateTime.TryParse(data.roleExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime until)
            ? "  ·  UNTIL " + until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
        TMP_Text account = Text(panel.transform, "Account", string.IsNullOrWhiteSpace(data.playerName) ? "PLAYER" : data.playerName, new Vector2(.5f, .5f), new Vector2(0, 70), new Vector2(540, 38), 24, TextAlignmentOptions.Center);
        account.fontStyle = FontStyles.Bold;
        RoyalTheme.ApplyUsernameStyle(account, data.accountRole);
        Text(panel.transform, "Role", "ROLE  " + role + expiry, new Vector2(.5f, .5f), new Vector2(0, 30), new Vector2(540, 28), 15, TextAlignmentOptions.Center).color = RoleColor(role);
        MenuButton(panel.transform, "REMOVE PROFILE PICTURE", new Vector2(0, -40), new Vector2(360, 52), RoyalTheme.Danger, RemoveProfilePicture);
    }

    void RemoveProfilePicture()
    {
        if (!AuthSession.UsesServerProfile) { ShowToast("Removing the profile picture requires a connected account"); return; }
        if (progressionRequestBusy) { ShowToast("Please wait for the current profile update"); return; }
        StartCoroutine(RemoveProfilePictureRequest());
    }

    /// <summary>
    /// The busy flag is set before the request and cleared as soon as it returns, before any
    /// handling. A session-expiry error ends the routine through HandleSessionFailure. A missing
    /// profile or any error text produces a toast. Only a returned profile is applied, after which
    /// the home avatar is redrawn, even if the home page is inactive, and the settings dialog is
    /// hidden.
    /// </summary>
    IEnumerator RemoveProfilePictureRequest()
    {
        progressionRequestBusy = true;
        PlayerProfileDto profile = null;
        string failure = null;
        yield return PlayerProfileService.DeleteProfilePicture(value => profile = value, error => failure = error);
        progressionRequestBusy = false;
        if (HandleSessionFailure(failure)) yield break;
        if (profile == null || !string.IsNullOrWhiteSpace(failure))
        {
            ShowToast(string.IsNullOrWhiteSpace(failure) ? "The profile picture could not be removed" : failure);
            yield break;
        }
        PlayerDataStore.ApplyServerProfile(profile);
        homePage.GetComponentInChildren<ProfileAvatarPicker>(true).RefreshPortrait();
        settingsDialog.SetActive(false);
        ShowToast("Profile picture removed");
    }

    /// <summary>
    /// The exchange dialog is built once and reopened on later clicks, brought back on top of its
    /// siblings.
    /// </summary>
    void OpenCoinExchange()
    {
        if (coinExchangeDialog != null) { coinExchangeDialog.SetActive(true); coinExchangeDialog.transform.SetAsLastSibling(); return; }
        GameObject panel = Dialog("CoinExchange", new Vector2(620, 440), "COIN EXCHANGE", "Trade your diamonds for coins", out coinExchangeDialog);
        for (int i = 0; i < CoinOffers.Length; i++)
        {
            var offer = CoinOffers[i];
            // offer is declared inside the loop, so each button's lambda captures its own offer.
            // Buttons stack 65 apart, at 45, -20 and -85.
            var button = MenuButton(panel.transform, string.Format("{0:N0} COINS   ·   {1:N0} DIAMONDS", offer.coins, offer.diamonds), new Vector2(0, 45 - i * 65), new Vector2(430, 52), PanelLight, () => ExchangeDiamonds(offer.id, offer.coins));
            button.GetComponentInChildren<TMP_Text>().fontSize = 15;
        }
    }

    void ExchangeDiamonds(string offerId, int coins)
    {
        if (!AuthSession.UsesServerProfile) { ShowToast("The coin exchange requires a connected account"); return; }
        if (progressionRequestBusy) { ShowToast("Please wait for the current profile update"); return; }
        StartCoroutine(ExchangeDiamondsRequest(offerId, coins));
    }

    IEnumerator ExchangeDiamondsRequest(string offerId, int coins)
    {
        progressionRequestBusy = true;
        PlayerProfileDto profile = null;
        string failure = null;
        // A new operation id is generated for each exchange request.
        yield return PlayerProfileService.ExchangeDiamondsForCoins(offerId, PlayerProfileService.NewOperationId(), value => profile = value, error => failure = error);
        progressionRequestBusy = false;
        if (HandleSessionFailure(failure)) yield break;
        if (profile == null || !string.IsNullOrWhiteSpace(failure))
        {
            ShowToast(string.IsNullOrWhiteSpace(failure) ? "The exchange could not be completed" : failure);
            yield break;
        }
        PlayerDataStore.ApplyServerProfile(profile);
        RefreshCurrency();
        // The toast reports the coins from the chosen offer, not a difference read from the
        // returned profile.
        ShowToast(coins.ToString("N0") + " Coins added");
    }

    /// <summary>
    /// Built once and reused, like the coin exchange dialog.
    /// </summary>
    void OpenAbout()
    {
        if (aboutDialog != null) { aboutDialog.SetActive(true); aboutDialog.transform.SetAsLastSibling(); return; }
        GameObject panel = Dialog("About", new Vector2(720, 480), "ABOUT DURAK ROYALE", "Classic Durak against the AI or online", out aboutDialog);
        Text(panel.transform, "Body",
            "Beat each attack with a higher card of its suit or with a trump, or take the table.\n" +
            "Attackers throw in cards of a rank already on the table; before any defence, the defender may send the attack on with a card of the same rank.\n" +
            "Empty your hand once the deck is gone. The last player holding cards is the Durak.",
            new Vector2(.5f, .5f), new Vector2(0, 10), new Vector2(620, 230), 17, TextAlignmentOptions.Center).color = RoyalTheme.Mint;
    }

    void QuitGame()
    {
        // Application.Quit has no effect while running inside the Unity Editor.
        Application.Quit();
    }
}
