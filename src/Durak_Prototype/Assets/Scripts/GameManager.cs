/*
 * Runs a Durak card match on a Unity canvas, either against a local computer opponent or as a
 * server-driven multiplayer match, and builds the whole match HUD in code at Start. In computer
 * mode the deal, turns and opponent moves run here through coroutines that carry a round token,
 * which ClearTable increments. With a server profile, the match is opened on the server and dealt
 * from the server's deck order, each player move is recorded, and the outcome is sent for
 * settlement. In multiplayer mode nothing is decided locally: polling and action requests feed
 * versioned snapshots into ApplyMultiplayerState, which rebuilds hands, table and seats and sets
 * the turn flags. Both modes share the busy, gameOver and matchStarted flags, which gate input,
 * buttons and timers, and UI() re-derives button visibility and stats text from them after each
 * change.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using TMPro;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// The dealt deck. The ready and multiplayer screens set it to null, and UI() in computer mode
    /// reads deck.Count, so that path needs a dealt deck.
    /// </summary>
    Deck deck;
    /// <summary>
    /// Each hand as plain Card data. In multiplayer, ai is filled with placeholder cards only so
    /// that its Count matches the chosen opponent's hand size.
    /// </summary>
    List<Card> player = new List<Card>(), ai = new List<Card>();
    /// <summary>
    /// Parallel lists: defenses[i] covers attacks[i] and is null while that attack is uncovered.
    /// AddAttack and ApplyMultiplayerState append one defense entry per attack, so both lists
    /// always have the same length.
    /// </summary>
    List<CardView> attacks = new List<CardView>(), defenses = new List<CardView>();
    Suit trump;
    Card trumpCard;
    /// <summary>
    /// aiDelay is the pause in seconds before each computer step. swipeThreshold is exposed to
    /// other scripts through SwipeThreshold.
    /// </summary>
    [SerializeField] float swipeThreshold = 100, aiDelay = 0.55f;
    /// <summary>
    /// In computer mode, this rank is shown on the opponent badge; RankSprite clamps it to 1..10.
    /// </summary>
    [SerializeField, Range(1,10)] int aiRank = 2;
    /// <summary>
    /// Turn length for the local player in computer mode. It is also used as the multiplayer turn
    /// length when a snapshot carries no duration.
    /// </summary>
    [SerializeField] float playerTurnDuration = 30f;
    /// <summary>
    /// Parent of the compact opponent seats. If it is left unassigned, SetCompactMultiplayerLayout
    /// creates it the first time the compact layout is switched on.
    /// </summary>
    [SerializeField] RectTransform multiplayerSeatsRoot;
    Image compactPlayerRank;
    /// <summary>
    /// True once a snapshot has had two or more opponents. The single opponent hand and badge are
    /// then replaced by a row of seats, until ResetMultiplayerSeats turns the layout off.
    /// </summary>
    bool compactMultiplayerLayout;
    /// <summary>
    /// One seat per opponent id, in first-seen order. SyncMultiplayerSeats never creates more than
    /// five.
    /// </summary>
    readonly List<MultiplayerSeat> multiplayerSeats = new List<MultiplayerSeat>();
    Image playerTimerRing, opponentTimerRing;
    Image opponentRankIcon;
    Shadow xpGlow;
    /// <summary>
    /// Shared horizontal inset for the bottom buttons. The emote button sits this far from the
    /// bottom-left corner and the take button this far from the bottom-right, so the two mirror
    /// each other.
    /// </summary>
    const float BottomSideButtonInset = 445f;
    [SerializeField] float tablePairSpacing = 165f;
    /// <summary>
    /// Offset added to an attack card's table position to place the card covering it.
    /// </summary>
    [SerializeField] Vector2 defenseCardOffset = new Vector2(28f, 34f);
    /// <summary>
    /// Player cards drawn since the last RefreshPlayer. RefreshPlayer animates each of them in once
    /// and removes it from this set.
    /// </summary>
    readonly HashSet<Card> freshlyDealt = new HashSet<Card>();
    /// <summary>
    /// World position each table card starts from, recorded by Move or AiDefend before Arrange
    /// moves the card. AnimateArrangedCard consumes the entry to slide the card from there.
    /// </summary>
    readonly Dictionary<CardView, Vector3> tableMotionStarts = new Dictionary<CardView, Vector3>();
    /// <summary>
    /// Core turn flags. busy blocks player input while the computer or server is acting. aiTaking
    /// means the computer has given up defending and the player may still add cards before pressing
    /// Done. rewardGiven stops a second payout for the same match.
    /// </summary>
    bool playerAttacks, awaitingDefense, busy, gameOver, aiTaking, rewardGiven, matchStarted, initialized;
    bool playerTimerRunning;
    /// <summary>
    /// token is incremented by ClearTable. Each computer coroutine captures it and stops once it
    /// changes, so a coroutine left over from a cleared round cannot act on the next table.
    /// attackLimit caps the attack cards in the current round.
    /// </summary>
    int matchBet = 100, attackLimit, token;
    /// <summary>
    /// progressionRequestBusy is true while a server start or settlement request is in flight.
    /// settlementSaveFailed marks that the last settlement attempt failed.
    /// </summary>
    bool progressionRequestBusy, settlementSaveFailed;
    /// <summary>
    /// Server AI match state. serverMatchId is set from the start response and cleared only after a
    /// successful settlement, so while it is non-empty NewGame will not start another match.
    /// </summary>
    string serverMatchId = string.Empty;
    /// <summary>
    /// Kept across retries of a failed start, so READY resends the same operation id until the
    /// start succeeds or is definitively rejected.
    /// </summary>
    string pendingStartOperationId = string.Empty;
    /// <summary>
    /// The outcome and status message waiting to be sent to the server. A non-empty outcome means
    /// the match has ended but is not yet settled.
    /// </summary>
    string pendingSettlementOutcome = string.Empty, pendingSettlementMessage = string.Empty;
    bool serverPlayerAttacks;
    string[] serverDeckOrder = new string[0];
    /// <summary>
    /// Moves recorded during a server AI match. They are also mirrored into PendingAiMatchStore,
    /// whose copy is used for settlement when this list is empty.
    /// </summary>
    readonly List<AiMatchActionDto> serverActions = new List<AiMatchActionDto>();
    /// <summary>
    /// Static caches shared by every instance. Generated sprites are rebuilt only when their
    /// texture no longer exists.
    /// </summary>
    static Sprite tableSprite, xpFluidSprite, avatarCircleSprite, avatarRingSprite, aiOpponentPortraitSprite;
    static Texture2D uiAtlas, avatarAtlas, rankAtlas, buttonAtlas;
    /// <summary>
    /// Rank icons cached by rank, at index rank - 1 for ranks 1..10.
    /// </summary>
    static readonly Sprite[] rankSprites = new Sprite[10];
    static TMP_FontAsset emoteFont;
    [SerializeField] Transform playerHandContainer;
    [SerializeField] CardView cardViewPrefab;
    [SerializeField] Transform opponentHandContainer;
    [SerializeField] GameObject cardBackPrefab;
    [SerializeField] Transform tableArea;
    TextMeshProUGUI statusText,profileText,xpText,statsText,deckCountText;
    Image xpFill, xpShine, currentRankIcon, nextRankIcon;
    RectTransform xpLiquidRect;
    /// <summary>
    /// AnimateXpBar moves displayedXpFill toward targetXpFill each frame, and UI() sets
    /// targetXpFill from rank progress.
    /// </summary>
    float displayedXpFill, targetXpFill;
    Transform deckDisplay; GameObject deckBackDisplay; CardView trumpDisplay;
    Button takeButton, passButton, transferButton, newButton, emoteButton, exitButton, readyButton;
    GameObject emoteMenu;
    TextMeshProUGUI playerEmoteText, opponentEmoteText;
    Image playerEmoteImage, opponentEmoteImage;
    /// <summary>
    /// Handles of the pending hide coroutines. They let a new emote stop the old timer so that the
    /// bubble stays up for a full interval.
    /// </summary>
    Coroutine hidePlayerEmote, hideOpponentEmote;
    RectTransform playerBadge, opponentBadge;
    CardView selected;
    int stakedCoins;
    bool multiplayerMode, multiplayerRequestBusy, multiplayerEmoteRequestBusy;
    bool multiplayerProfileRefreshStarted, multiplayerTimeoutRequestSent;
    string multiplayerRoomId = string.Empty;
    string multiplayerMatchId = string.Empty;
    /// <summary>
    /// Version of the last applied multiplayer snapshot. -1 means none yet; snapshots with a lower
    /// version are ignored.
    /// </summary>
    long multiplayerVersion = -1;
    float multiplayerTurnDuration = 30f;
    /// <summary>
    /// Local countdown of the current multiplayer turn. It is reset from the server's remaining
    /// seconds on each snapshot and decremented in UpdateTurnTimer.
    /// </summary>
    float multiplayerTurnRemaining;
    float playerTurnRemaining;
    int multiplayerDeckCount;
    /// <summary>
    /// Highest emote sequence already shown, so that emotes repeated in later snapshots are not
    /// replayed.
    /// </summary>
    long lastMultiplayerEmoteSequence;
    string multiplayerOpponentSummary = string.Empty;
    /// <summary>
    /// Id and picture id of the opponent now shown on the single badge. They keep
    /// ApplyMultiplayerOpponentIdentity from restarting the avatar download on every snapshot.
    /// </summary>
    string displayedOpponentId = string.Empty, displayedOpponentPictureId = string.Empty;
    CardSkinDefinition multiplayerOpponentSkin = CardSkinCatalog.Default;
    Sprite multiplayerOpponentAvatar;
    MultiplayerMatchDto multiplayerState;

    /// <summary>
    /// Widgets and cached values for one compact opponent seat. handCount starts at -1 so that the
    /// first update always builds the card backs. The seat owns downloadedAvatar and its texture,
    /// which ReleaseSeatAvatar destroys.
    /// </summary>
    sealed class MultiplayerSeat
    {
        public string id, pictureId, skinId;
        public RectTransform root, badge, hand;
        public Image timer, portrait, rank, emoteImage;
        public TextMeshProUGUI username, count, role, initial, emoteText;
        public CanvasGroup identity;
        public Sprite downloadedAvatar;
        public bool finished;
        public int handCount = -1;
        public Coroutine hideEmote;
    }

    // Server-confirmed profiles remain authoritative. Only unsettled AI round records are cached.

    void SyncMultiplayerSeats(MultiplayerMatchDto state)
    {
        // With fewer than two opponents, the single opponent badge is kept. Once compact, though,
        // the layout stays compact even if later snapshots list fewer opponents.
        if ((state.opponents?.Length ?? 0) < 2 && !compactMultiplayerLayout)
        {
            return;
        }
        if (!compactMultiplayerLayout)
        {
            SetCompactMultiplayerLayout(true);
        }

        // A null opponents array is treated as empty, and entries without an id are skipped
        // because seats are looked up by id.
        foreach (MultiplayerOpponentDto opponent in state.opponents ?? System.Array.Empty<MultiplayerOpponentDto>())
        {
            if (opponent == null || string.IsNullOrWhiteSpace(opponent.id))
            {
                continue;
            }
            MultiplayerSeat seat = FindMultiplayerSeat(opponent.id);
            // Unknown ids get a new seat only while fewer than five exist; a sixth distinct
            // opponent is not shown. Seats whose opponents leave the snapshot are not removed
            // here.
            if (seat == null && multiplayerSeats.Count < 5)
            {
                seat = CreateMultiplayerSeat(opponent.id);
                multiplayerSeats.Add(seat);
            }
            if (seat != null)
            {
                UpdateMultiplayerSeat(seat, opponent, state);
            }
        }
        // Layout runs after every sync because seats may have been added, and their count decides
        // spacing and scale.
        LayoutMultiplayerSeats();
        // The compact layout shows the local player's rank on the player badge, matching the rank
        // icons on the seats.
        PlayerDataStore.GetRankProgress(out int rank, out _, out _);
        compactPlayerRank.sprite = RankSprite(rank);
    }

    /// <summary>
    /// Ordinal comparison, so ids must match exactly, including case.
    /// </summary>
    MultiplayerSeat FindMultiplayerSeat(string id) =>
        multiplayerSeats.Find(seat => string.Equals(seat.id, id, System.StringComparison.Ordinal));

    void SetCompactMultiplayerLayout(bool compact)
    {
        compactMultiplayerLayout = compact;
        // The single opponent hand container is hidden while seats are in use, and shown again
        // when compact is turned off.
        opponentHandContainer.gameObject.SetActive(!compact);

        if (multiplayerSeatsRoot == null && compact)
        {
            // Created lazily under the opponent hand's parent. It stretches across the top edge
            // with 110 units free at each side and sits 90 units below the top, at 250 units tall.
            multiplayerSeatsRoot = new GameObject("MultiplayerSeats",
                typeof(RectTransform)).GetComponent<RectTransform>();
            multiplayerSeatsRoot.SetParent(opponentHandContainer.parent, false);
            multiplayerSeatsRoot.anchorMin = new Vector2(0f, 1f);
            multiplayerSeatsRoot.anchorMax = new Vector2(1f, 1f);
            multiplayerSeatsRoot.pivot = new Vector2(0.5f, 1f);
            multiplayerSeatsRoot.anchoredPosition = new Vector2(0f, -90f);
            multiplayerSeatsRoot.sizeDelta = new Vector2(-220f, 250f);
        }
        if (multiplayerSeatsRoot != null)
        {
            multiplayerSeatsRoot.gameObject.SetActive(compact);
        }

        // The player's compact rank icon is created once and placed at the same offset and size as
        // the rank icons on the opponent seats.
        if (compactPlayerRank == null && compact)
        {
            compactPlayerRank = MakePanel(playerBadge, "CompactRank",
                new Vector2(0.5f, 0.5f), new Vector2(-76f, 13f),
                new Vector2(64f, 64f), Color.white).GetComponent<Image>();
            compactPlayerRank.preserveAspect = true;
            compactPlayerRank.raycastTarget = false;
        }
        if (compactPlayerRank != null)
        {
            compactPlayerRank.gameObject.SetActive(compact);
        }
    }

    /// <summary>
    /// Builds a seat from the standard opponent badge and then adjusts it by child name. It depends
    /// on MakePlayerBadge naming its children TurnTimerRing, OpponentRank/RankIcon,
    /// AvatarMask/Portrait, AvatarMask/Initial and Username.
    /// </summary>
    MultiplayerSeat CreateMultiplayerSeat(string id)
    {
        MultiplayerSeat seat = new MultiplayerSeat { id = id };
        seat.root = new GameObject("Seat_" + id,
            typeof(RectTransform)).GetComponent<RectTransform>();
        seat.root.SetParent(multiplayerSeatsRoot, false);
        seat.root.sizeDelta = new Vector2(224f, 220f);

        seat.hand = new GameObject("CompactHand",
            typeof(RectTransform)).GetComponent<RectTransform>();
        seat.hand.SetParent(seat.root, false);
        seat.hand.sizeDelta = new Vector2(120f, 80f);
        seat.hand.anchoredPosition = new Vector2(20f, -51f);

        // Built with the OpponentBadge name so that MakePlayerBadge adds the rank icon and the
        // identity glass. Rank 1 is a placeholder until UpdateMultiplayerSeat sets the real rank.
        seat.badge = MakePlayerBadge(seat.root, "OpponentBadge", "?", "PLAYER",
            new Vector2(20f, 24f), new Vector2(0.5f, 0.5f), 1, false);
        seat.badge.Find("IdentityGlass").gameObject.SetActive(false);
        seat.badge.Find("OpponentRank").GetComponent<RectTransform>().anchoredPosition =
            new Vector2(-76f, 13f);
        seat.rank = seat.badge.Find("OpponentRank/RankIcon")
            .GetComponent<Image>();
        seat.rank.rectTransform.sizeDelta = new Vector2(64f, 64f);
        seat.timer = seat.badge.Find("TurnTimerRing").GetComponent<Image>();

        Image timerTrack = MakePanel(seat.badge, "TimerTrack",
            new Vector2(0.5f, 0.5f), new Vector2(0f, 13f), new Vector2(98f, 98f),
            RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.25f)).GetComponent<Image>();
        timerTrack.sprite = AvatarRingSprite();
        timerTrack.raycastTarget = false;
        // Inserting the track at the ring's sibling index pushes the ring one place later. The dim
        // full circle therefore draws beneath the filling timer ring.
        timerTrack.transform.SetSiblingIndex(seat.timer.transform.GetSiblingIndex());

        seat.portrait = seat.badge.Find("AvatarMask/Portrait").GetComponent<Image>();
        seat.initial = seat.badge.Find("AvatarMask/Initial")
            .GetComponent<TextMeshProUGUI>();
        seat.username = seat.badge.Find("Username").GetComponent<TextMeshProUGUI>();
        seat.username.enableAutoSizing = true;
        seat.username.fontSizeMin = 12f;
        seat.username.fontSizeMax = 18f;
        seat.username.textWrappingMode = TextWrappingModes.NoWrap;
        seat.username.overflowMode = TextOverflowModes.Ellipsis;
        seat.username.richText = false;
        Image badgeGlass = MakePanel(seat.badge, "NameBacking",
            new Vector2(0.5f, 0.5f), new Vector2(0f, -49f), new Vector2(146f, 28f),
            new Color(0.015f, 0.05f, 0.04f, 0.92f)).GetComponent<Image>();
        badgeGlass.raycastTarget = false;
        // The same sibling trick puts the dark name backing behind the username text.
        badgeGlass.transform.SetSiblingIndex(seat.username.transform.GetSiblingIndex());
        // The CanvasGroup lets UpdateMultiplayerSeat fade a finished opponent's whole badge to
        // half alpha. It does not block clicks.
        seat.identity = seat.badge.gameObject.AddComponent<CanvasGroup>();
        seat.identity.blocksRaycasts = false;

        Image count = MakePanel(seat.root, "CardCount", new Vector2(0.5f, 0.5f),
            new Vector2(71f, -60f), new Vector2(36f, 36f), RoyalTheme.DeepSoft)
            .GetComponent<Image>();
        count.sprite = AvatarCircleSprite();
        count.raycastTarget = false;
        seat.count = MakeText(count.transform, "Count", new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(34f, 32f), 18f);
        seat.count.fontStyle = FontStyles.Bold;
        seat.count.raycastTarget = false;

        seat.role = MakeText(seat.root, "Role", new Vector2(0.5f, 0.5f),
            new Vector2(20f, -107f), new Vector2(180f, 25f), 14f);
        seat.role.fontStyle = FontStyles.Bold;
        seat.role.characterSpacing = 1.4f;
        seat.role.raycastTarget = false;

        GameObject emote = MakePanel(seat.root, "Emote", new Vector2(0.5f, 0.5f),
            new Vector2(48f, -154f), new Vector2(180f, 170f), Color.clear);
        // The emote root is scaled to 0.78 so that the full-size bubble from DisplayEmoteVisual
        // fits beside a smaller seat.
        emote.GetComponent<RectTransform>().localScale = Vector3.one * 0.78f;
        emote.GetComponent<Image>().raycastTarget = false;
        seat.emoteImage = MakePanel(emote.transform, "Sticker", new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(170f, 170f), Color.white).GetComponent<Image>();
        seat.emoteImage.raycastTarget = false;
        seat.emoteText = MakeText(emote.transform, "Text", new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(165f, 120f), 26f);
        seat.emoteText.raycastTarget = false;
        // An override-sorting canvas at order 250 draws the bubble above the table and hands, as
        // the player's and the single opponent's bubbles do.
        Canvas emoteCanvas = emote.AddComponent<Canvas>();
        emoteCanvas.overrideSorting = true;
        emoteCanvas.sortingOrder = 250;
        emote.SetActive(false);
        return seat;
    }

    /// <summary>
    /// Spreads the seats along an arc. Seat i gets progress i/(count-1), which maps to an anchor x
    /// across a width fraction that depends on the count. Seats are lifted by up to 38 units on a
    /// parabola that peaks in the middle. For example, three seats use a fraction of 0.68, so
    /// anchors are at x 0.16, 0.5 and 0.84 with lifts of 0, 38 and 0.
    /// </summary>
    void LayoutMultiplayerSeats()
    {
        int count = multiplayerSeats.Count;
        if (count == 0)
        {
            return;
        }
        // Max(1) keeps the scale positive while the root has not been laid out and reports zero
        // width.
        float available = Mathf.Max(1f, multiplayerSeatsRoot.rect.width);
        // Each seat needs about 244 units. For example, five seats in a 976-wide root get a scale
        // of 976/1220 = 0.8, and narrower rows are never scaled above 1.
        float scale = Mathf.Min(1f, available / (count * 244f));
        float width = count == 3 ? 0.68f : count == 2 ? 0.54f : 0.82f;
        for (int index = 0; index < count; index++)
        {
            float progress = count == 1 ? 0.5f : (float)index / (count - 1);
            MultiplayerSeat seat = multiplayerSeats[index];
            seat.root.anchorMin = seat.root.anchorMax =
                new Vector2(0.5f + (progress - 0.5f) * width, 0.5f);
            seat.root.anchoredPosition =
                new Vector2(0f, 38f * (1f - Mathf.Pow(progress * 2f - 1f, 2f)));
            seat.root.localScale = Vector3.one * scale;
        }
    }

    /// <summary>
    /// Re-applies the seat layout every frame in compact mode, so seats follow changes to the
    /// root's width, such as a screen resize.
    /// </summary>
    void LateUpdate()
    {
        if (compactMultiplayerLayout)
        {
            LayoutMultiplayerSeats();
        }
    }

    /// <summary>
    /// Copies one opponent's snapshot into its seat. The card backs and the avatar are rebuilt only
    /// when their inputs change.
    /// </summary>
    void UpdateMultiplayerSeat(MultiplayerSeat seat, MultiplayerOpponentDto opponent,
        MultiplayerMatchDto state)
    {
        seat.username.text = string.IsNullOrWhiteSpace(opponent.username)
            ? "PLAYER" : opponent.username.Trim();
        RoyalTheme.ApplyUsernameStyle(seat.username, opponent.role);
        seat.rank.sprite = RankSprite(opponent.rank);
        SetMatchVipCrown(seat.badge, IsVipPlus(opponent.role));
        seat.finished = opponent.finished;
        seat.identity.alpha = opponent.finished ? 0.5f : 1f;
        // Negative hand counts from the server display as 0.
        seat.count.text = Mathf.Max(0, opponent.handCount).ToString();

        bool isDefender = string.Equals(state.defenderId, opponent.id,
            System.StringComparison.Ordinal);
        bool isAttacker = string.Equals(state.attackerId, opponent.id,
            System.StringComparison.Ordinal);
        bool isCurrent = string.Equals(state.currentPlayerId, opponent.id,
            System.StringComparison.Ordinal);
        bool completed = string.Equals(state.status, "completed",
            System.StringComparison.Ordinal);
        // Role label priority: OUT for finished players, blank once the match is completed, then
        // DEFENDING, ATTACKING, THROWING IN for the current player, and otherwise blank.
        seat.role.text = opponent.finished ? "OUT"
            : completed ? ""
            : isDefender ? "DEFENDING"
            : isAttacker ? "ATTACKING"
            : isCurrent ? "THROWING IN" : "";
        // The colour does not follow the blank cases. A blank label is still tinted mint unless
        // the player is finished or defending.
        seat.role.color = opponent.finished ? RoyalTheme.Muted
            : isDefender ? RoyalTheme.Gold : RoyalTheme.Mint;

        CardSkinDefinition skin = CardSkinCatalog.ById(opponent.selectedCardSkinId)
            ?? CardSkinCatalog.Default;
        int handCount = opponent.finished ? 0 : Mathf.Max(0, opponent.handCount);
        // Card backs are rebuilt only when the visible count or the skin changes, which avoids
        // destroying and instantiating prefabs on every 0.75-second poll.
        if (seat.handCount != handCount || seat.skinId != skin.id)
        {
            seat.handCount = handCount;
            seat.skinId = skin.id;
            ClearChildren(seat.hand);
            // At most six backs are drawn; the count badge carries the real number.
            int visible = Mathf.Min(handCount, 6);
            for (int index = 0; index < visible; index++)
            {
                GameObject back = Instantiate(cardBackPrefab, seat.hand);
                StyleCardBack(back, skin);
                RectTransform rect = back.GetComponent<RectTransform>();
                // Offsets are centred on zero. With four cards they are -1.5, -0.5, 0.5 and 1.5,
                // which gives x of -19.5, -6.5, 6.5 and 19.5, heights of 3, 1, 1 and 3, and tilts
                // from -10.5 to 10.5 degrees, so the backs form a small fan.
                float offset = index - (visible - 1) * 0.5f;
                rect.pivot = rect.anchorMin = rect.anchorMax =
                    new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = new Vector2(offset * 13f,
                    Mathf.Abs(offset) * 2f);
                rect.localScale = Vector3.one * 0.34f;
                rect.localRotation = Quaternion.Euler(0f, 0f, offset * 7f);
                // Raycasts are turned off so that the fan never intercepts clicks meant for the
                // table or buttons.
                foreach (Graphic graphic in back.GetComponentsInChildren<Graphic>())
                {
                    graphic.raycastTarget = false;
                }
            }
        }

        string pictureId = opponent.profilePictureId?.Trim() ?? string.Empty;
        // A changed picture id first falls back to the default portrait and frees the old
        // download. A new download starts only when the id is non-empty.
        if (seat.pictureId != pictureId)
        {
            seat.pictureId = pictureId;
            ReleaseSeatAvatar(seat);
            SetSeatPortrait(seat, ProfileAvatarPicker.DefaultPortrait);
            if (pictureId.Length > 0)
            {
                StartCoroutine(DownloadSeatAvatar(seat, pictureId));
            }
        }
    }

    /// <summary>
    /// Fetches an opponent's profile picture and installs it on the seat. Download errors are
    /// ignored and leave the default portrait in place.
    /// </summary>
    IEnumerator DownloadSeatAvatar(MultiplayerSeat seat, string pictureId)
    {
        byte[] bytes = null;
        yield return PlayerProfileService.DownloadPlayerProfilePicture(seat.id,
            value => bytes = value, _ => { });
        // Checked after the wait: the result is dropped if the compact layout was turned off, the
        // seat was destroyed, or the seat's picture id changed meanwhile. This keeps a slow, stale
        // download from overwriting a newer picture.
        if (!compactMultiplayerLayout || seat.root == null || seat.pictureId != pictureId
            || bytes == null || bytes.Length == 0)
        {
            yield break;
        }
        // The 2x2 size is only a starting point, since LoadImage replaces the texture's size and
        // contents with those of the decoded image.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "SeatAvatar_" + seat.id,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        if (!texture.LoadImage(bytes, false))
        {
            Destroy(texture);
            yield break;
        }
        // Any earlier downloaded sprite and texture are destroyed before the new ones are stored,
        // so that each seat holds at most one.
        ReleaseSeatAvatar(seat);
        seat.downloadedAvatar = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        seat.downloadedAvatar.hideFlags = HideFlags.HideAndDontSave;
        SetSeatPortrait(seat, seat.downloadedAvatar);
    }

    /// <summary>
    /// Shows the portrait, or a "?" initial when no sprite is available.
    /// </summary>
    static void SetSeatPortrait(MultiplayerSeat seat, Sprite portrait)
    {
        seat.portrait.sprite = portrait;
        seat.portrait.enabled = portrait != null;
        seat.initial.text = portrait == null ? "?" : string.Empty;
    }

    /// <summary>
    /// Destroys both the code-created sprite and its texture. Objects marked HideAndDontSave are
    /// not freed by unloading unused assets, so they must be destroyed explicitly. The field is
    /// then set to null so that a second call does nothing.
    /// </summary>
    static void ReleaseSeatAvatar(MultiplayerSeat seat)
    {
        if (seat.downloadedAvatar == null)
        {
            return;
        }
        Texture2D texture = seat.downloadedAvatar.texture;
        Destroy(seat.downloadedAvatar);
        if (texture != null)
        {
            Destroy(texture);
        }
        seat.downloadedAvatar = null;
    }

    /// <summary>
    /// Only the seat whose id equals the snapshot's current player shows the draining timer. Every
    /// other seat shows a full, dimmed ring.
    /// </summary>
    void UpdateMultiplayerSeatTimers(float progress, Color activeColor)
    {
        foreach (MultiplayerSeat seat in multiplayerSeats)
        {
            bool current = matchStarted && !gameOver && !seat.finished &&
                multiplayerState != null && string.Equals(multiplayerState.currentPlayerId,
                    seat.id, System.StringComparison.Ordinal);
            SetTimerRing(seat.timer, current ? progress : 1f,
                current ? activeColor : RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.34f));
        }
    }

    /// <summary>
    /// Shows an emote on a seat and restarts that seat's 2.5-second hide timer. Emotes from ids
    /// without a seat are ignored.
    /// </summary>
    void ShowMultiplayerSeatEmote(string playerId, EmoteDefinition emote)
    {
        MultiplayerSeat seat = FindMultiplayerSeat(playerId);
        if (seat == null)
        {
            return;
        }
        if (seat.hideEmote != null)
        {
            StopCoroutine(seat.hideEmote);
        }
        DisplayEmoteVisual(seat.emoteImage, seat.emoteText, emote, string.Empty, true);
        // Chat bubbles move up and left compared with art stickers, to keep the text clear of the
        // card count.
        seat.emoteImage.transform.parent.GetComponent<RectTransform>().anchoredPosition =
            emote != null && emote.IsChatBubble
                ? new Vector2(20f, -133f) : new Vector2(48f, -154f);
        if (emote != null && emote.IsChatBubble)
        {
            seat.emoteImage.rectTransform.anchoredPosition = Vector2.zero;
            // DisplayEmoteVisual may shift a two-line bubble 20 units sideways. For seats the
            // image and text are recentred horizontally, and the vertical text offset is kept.
            Vector2 p = seat.emoteText.rectTransform.anchoredPosition;
            seat.emoteText.rectTransform.anchoredPosition = new Vector2(0f, p.y);
        }
        seat.emoteImage.transform.parent.gameObject.SetActive(true);
        seat.hideEmote = StartCoroutine(HideSeatEmote(seat));
    }

    /// <summary>
    /// The root check covers a seat destroyed by ResetMultiplayerSeats while the timer was running.
    /// </summary>
    IEnumerator HideSeatEmote(MultiplayerSeat seat)
    {
        yield return new WaitForSeconds(2.5f);
        if (seat.root != null)
        {
            seat.emoteImage.transform.parent.gameObject.SetActive(false);
        }
        seat.hideEmote = null;
    }

    /// <summary>
    /// In compact mode the player's hand fills its container, with overlap = (width - 250 -
    /// n*140)/(n-1). The result is capped at -34 and never goes below -126. For example, in a
    /// 1200-wide hand, 12 cards give (1200-250-1680)/11 = -66.4, while 8 cards would give -24.3 and
    /// are pulled to -34.
    /// </summary>
    void UpdateCompactPlayerHandSpacing()
    {
        HorizontalLayoutGroup layout = playerHandContainer.GetComponent<HorizontalLayoutGroup>();
        if (layout == null)
        {
            return;
        }
        layout.childControlWidth = true;
        layout.childForceExpandWidth = false;
        float width = ((RectTransform)playerHandContainer).rect.width;
        float overlap = player.Count <= 1 ? -34f
            : Mathf.Min(-34f, (width - 250f - player.Count * 140f) / (player.Count - 1));
        layout.spacing = Mathf.Max(-126f, overlap);
        // Widening the badge by the negative spacing keeps the first card from sliding over the
        // player badge.
        playerBadge.GetComponent<LayoutElement>().preferredWidth =
            250f - layout.spacing;
    }

    /// <summary>
    /// Destroys every seat and its avatar and leaves the compact layout. ClearOpponentAvatar then
    /// resets the single opponent badge for whichever mode is now active.
    /// </summary>
    void ResetMultiplayerSeats()
    {
        foreach (MultiplayerSeat seat in multiplayerSeats)
        {
            ReleaseSeatAvatar(seat);
            if (seat.root != null)
            {
                // Deactivated first because Destroy takes effect only at the end of the frame, and
                // the seat should vanish at once.
                seat.root.gameObject.SetActive(false);
                Destroy(seat.root.gameObject);
            }
        }
        multiplayerSeats.Clear();
        if (compactMultiplayerLayout)
        {
            SetCompactMultiplayerLayout(false);
        }
        ClearOpponentAvatar();
    }

    /// <summary>
    /// Frees the code-created avatar textures that Unity would not release on its own.
    /// </summary>
    void OnDestroy()
    {
        foreach (MultiplayerSeat seat in multiplayerSeats)
        {
            ReleaseSeatAvatar(seat);
        }
        ReleaseOpponentAvatar();
    }

    public float SwipeThreshold => swipeThreshold;

    /// <summary>
    /// Switches to computer mode and clears all server AI match state. The bet is clamped at 0, and
    /// 0 means a practice match. It does not rebuild the screen itself.
    /// </summary>
    public void ConfigureAiBet(int amount)
    {
        multiplayerMode = false;
        matchBet = Mathf.Max(0, amount);
        pendingStartOperationId = string.Empty;
        serverMatchId = string.Empty;
        pendingSettlementOutcome = string.Empty;
        pendingSettlementMessage = string.Empty;
        serverDeckOrder = new string[0];
        serverActions.Clear();
        settlementSaveFailed = false;
    }

    /// <summary>
    /// Switches to multiplayer for the given room and match and clears all per-match multiplayer
    /// state. The screen is rebuilt at once only when Start has run and the component is active;
    /// otherwise Start or OnEnable does it later.
    /// </summary>
    public void ConfigureMultiplayerMatch(string roomId, string matchId, int bet)
    {
        multiplayerMode = true;
        multiplayerRoomId = roomId ?? string.Empty;
        multiplayerMatchId = matchId ?? string.Empty;
        multiplayerVersion = -1;
        multiplayerState = null;
        multiplayerDeckCount = 0;
        multiplayerOpponentSummary = string.Empty;
        multiplayerRequestBusy = false;
        multiplayerEmoteRequestBusy = false;
        lastMultiplayerEmoteSequence = 0;
        multiplayerProfileRefreshStarted = false;
        multiplayerTimeoutRequestSent = false;
        multiplayerTurnRemaining = 0f;
        ClearOpponentAvatar();
        matchBet = Mathf.Max(0, bet);
        if (initialized && isActiveAndEnabled)
        {
            PrepareReadyScreen();
        }
    }

    /// <summary>
    /// Leaves multiplayer mode and always rebuilds the screen as the computer-mode ready screen.
    /// </summary>
    public void ClearMultiplayerConfiguration()
    {
        multiplayerMode = false;
        multiplayerRoomId = string.Empty;
        multiplayerMatchId = string.Empty;
        multiplayerState = null;
        multiplayerVersion = -1;
        multiplayerRequestBusy = false;
        multiplayerEmoteRequestBusy = false;
        lastMultiplayerEmoteSequence = 0;
        multiplayerProfileRefreshStarted = false;
        multiplayerTimeoutRequestSent = false;
        multiplayerTurnRemaining = 0f;
        ClearOpponentAvatar();
        PrepareReadyScreen();
    }
    /// <summary>
    /// BuildUI must come first, because PrepareReadyScreen and everything after it use the widgets
    /// it creates. initialized is set only afterwards, because Unity calls OnEnable before Start.
    /// </summary>
    void Start() { BuildUI(); initialized = true; PrepareReadyScreen(); }
    void OnEnable() { if (initialized) PrepareReadyScreen(); }

    /// <summary>
    /// The XP bar and turn timers update every frame. Keyboard shortcuts work only during a match
    /// or after it ends, and not at all when no keyboard is connected.
    /// </summary>
    void Update()
    {
        AnimateXpBar();
        UpdateTurnTimer();
        if (!matchStarted && !gameOver) return;

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }

        // Each shortcut goes through the same guarded method as its button, so keys cannot bypass
        // the busy or turn checks.
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) PlaySelectedCard();
        if (keyboard.spaceKey.wasPressedThisFrame) PassAttack();
        if (keyboard.tKey.wasPressedThisFrame) TakeCards();
        if (keyboard.rKey.wasPressedThisFrame && gameOver) NewGame();
    }

    /// <summary>
    /// The multiplayer branch shows the server's turn timer on whichever badge or seat holds the
    /// turn. The computer branch runs its own countdown and surrenders the player when it reaches
    /// zero.
    /// </summary>
    void UpdateTurnTimer()
    {
        if (multiplayerMode)
        {
            bool playerCurrent = matchStarted && !gameOver && multiplayerState != null &&
                string.Equals(multiplayerState.currentPlayerId, AuthSession.AccountId,
                    System.StringComparison.Ordinal);
            // Any running turn that is not the local player's counts as the opponent's, so the
            // countdown runs on every turn.
            bool opponentCurrent = matchStarted && !gameOver && multiplayerState != null && !playerCurrent;
            if (playerCurrent || opponentCurrent)
            {
                multiplayerTurnRemaining = Mathf.Max(0f,
                    multiplayerTurnRemaining - Time.unscaledDeltaTime);
            }
            float duration = Mathf.Max(1f, multiplayerTurnDuration);
            float fill = multiplayerTurnRemaining / duration;
            // Colours by seconds left: red at 5 or fewer, amber at 10 or fewer, otherwise green.
            Color color = multiplayerTurnRemaining <= 5f ? new Color(1f, 0.18f, 0.20f)
                : multiplayerTurnRemaining <= 10f ? new Color(1f, 0.78f, 0.12f)
                : new Color(0.18f, 0.9f, 0.36f);
            SetTimerRing(playerTimerRing, playerCurrent ? fill : 1f,
                playerCurrent ? color : RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.34f));
            SetTimerRing(opponentTimerRing, opponentCurrent ? fill : 1f,
                opponentCurrent ? color : RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.34f));
            UpdateMultiplayerSeatTimers(fill, color);
            // When the local player's time runs out, one surrender request is sent. The flag is
            // cleared again by a new snapshot version or by a failed surrender, which allows a
            // retry.
            if (playerCurrent && multiplayerTurnRemaining <= 0f &&
                !multiplayerTimeoutRequestSent && !multiplayerRequestBusy)
            {
                multiplayerTimeoutRequestSent = true;
                StartCoroutine(SurrenderMultiplayer());
            }
            return;
        }

        // In computer mode the player is on turn when attacking or defending and not waiting for
        // the computer.
        bool playerTurn = matchStarted && !gameOver && !busy && (playerAttacks || awaitingDefense);
        if (!playerTurn)
        {
            playerTimerRunning = false;
            // The countdown is reset to full whenever it is not the player's turn, so each turn
            // starts with the whole duration.
            playerTurnRemaining = Mathf.Max(1f, playerTurnDuration);
            SetTimerRing(playerTimerRing, 1f, RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.34f));
            // The opponent ring turns green while the computer is acting, which is when busy is
            // true during a running match.
            Color opponentColor = matchStarted && !gameOver && busy
                ? new Color(0.18f, 0.9f, 0.36f)
                : RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.34f);
            SetTimerRing(opponentTimerRing, 1f, opponentColor);
            return;
        }

        if (!playerTimerRunning)
        {
            playerTimerRunning = true;
            playerTurnRemaining = Mathf.Max(1f, playerTurnDuration);
        }
        playerTurnRemaining = Mathf.Max(0f, playerTurnRemaining - Time.unscaledDeltaTime);
        float playerFill = playerTurnRemaining / Mathf.Max(1f, playerTurnDuration);
        Color playerColor = playerTurnRemaining <= 5f ? new Color(1f, 0.18f, 0.20f)
            : playerTurnRemaining <= 10f ? new Color(1f, 0.78f, 0.12f)
            : new Color(0.18f, 0.9f, 0.36f);
        SetTimerRing(playerTimerRing, playerFill, playerColor);
        SetTimerRing(opponentTimerRing, 1f, RoyalTheme.WithAlpha(RoyalTheme.Muted, 0.34f));
        // Expiry ends the match exactly like the surrender button, but with the time-out message.
        if (playerTurnRemaining <= 0f)
        {
            playerTimerRunning = false;
            SurrenderMatch(true);
        }
    }

    /// <summary>
    /// Fill is clamped to 0..1. A missing ring, such as before BuildUI has run, is ignored.
    /// </summary>
    static void SetTimerRing(Image ring, float fill, Color color)
    {
        if (ring == null)
        {
            return;
        }
        ring.fillAmount = Mathf.Clamp01(fill);
        ring.color = color;
    }

    /// <summary>
    /// Starts a computer match, or resumes the settlement of the previous server match. It does
    /// nothing in multiplayer or while a server request is in flight.
    /// </summary>
    public void NewGame()
    {
        if (multiplayerMode) return;
        if (progressionRequestBusy) return;
        // A leftover server match id means the last match has not been settled. If its outcome is
        // known, settlement is retried; otherwise the player is told to wait.
        if (AuthSession.UsesServerProfile && !string.IsNullOrWhiteSpace(serverMatchId))
        {
            if (!string.IsNullOrWhiteSpace(pendingSettlementOutcome))
            {
                StartCoroutine(SettleServerMatch());
            }
            else
            {
                Say("The previous server match is still being finalized.");
            }
            return;
        }
        // The bet must be covered by the current coins before anything is reserved.
        if (matchBet > PlayerDataStore.Data.coins)
        {
            Say($"You need {matchBet:N0} Coins for this bet — return to the menu to choose another");
            return;
        }
        // Cancels the computer and animation coroutines of any previous match before starting a
        // new one.
        StopAllCoroutines();
        if (AuthSession.UsesServerProfile)
        {
            // A new operation id is created only when none is pending. A retried start therefore
            // reuses the id of the failed attempt, together with any recorded actions.
            if (string.IsNullOrWhiteSpace(pendingStartOperationId))
            {
                pendingStartOperationId = PlayerProfileService.NewOperationId();
                serverActions.Clear();
            }
            StartCoroutine(StartServerMatch());
        }
        else
        {
            BeginMatch(true);
        }
    }

    /// <summary>
    /// Asks the server to open a computer match and reserve the bet. On success it applies the
    /// returned profile and deck, then begins play without deducting coins locally.
    /// </summary>
    IEnumerator StartServerMatch()
    {
        progressionRequestBusy = true;
        if (readyButton != null)
        {
            readyButton.interactable = false;
        }
        Say(matchBet > 0 ? $"Reserving {matchBet:N0} Coins..."
            : "Starting practice match...");

        AiMatchStartResponseDto response = null;
        string failure = null;
        // The pending start is written to PendingAiMatchStore before the request is sent.
        PendingAiMatchStore.RecordStart(pendingStartOperationId, matchBet);
        yield return PlayerProfileService.StartAiMatch(matchBet, pendingStartOperationId,
            value => response = value, error => failure = error);
        progressionRequestBusy = false;
        // If the session stopped using a server profile during the request, the result is dropped.
        if (!AuthSession.UsesServerProfile)
        {
            yield break;
        }
        if (PlayerProfileService.IsSessionExpiredError(failure))
        {
            PendingAiMatchStore.Clear();
            pendingStartOperationId = string.Empty;
            FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
            yield break;
        }
        // Any missing piece of the response counts as failure. The operation id is kept unless the
        // server definitively rejected the start, so that READY can retry the same request.
        if (response == null || response.profile == null
            || string.IsNullOrWhiteSpace(response.matchId) || !string.IsNullOrWhiteSpace(failure))
        {
            if (PlayerProfileService.IsDefinitiveAiStartRejection(failure))
            {
                PendingAiMatchStore.Clear();
                pendingStartOperationId = string.Empty;
            }
            if (readyButton != null)
            {
                readyButton.interactable = true;
            }
            Say(string.IsNullOrWhiteSpace(failure)
                ? "The server did not create a valid AI match. Press READY to retry or BACK to leave."
                : failure + " Press READY to retry or BACK to leave.");
            yield break;
        }

        // The profile returned by the server already reflects the reserved bet, which is why
        // BeginMatch is called with false and does not subtract the stake again.
        PlayerDataStore.ApplyServerProfile(response.profile);
        serverMatchId = response.matchId;
        serverDeckOrder = response.deckOrder ?? new string[0];
        serverPlayerAttacks = response.playerAttacks;
        PendingAiMatchStore.RecordMatch(serverMatchId);
        pendingStartOperationId = string.Empty;
        if (readyButton != null)
        {
            readyButton.interactable = true;
        }
        BeginMatch(false);
    }

    /// <summary>
    /// Resets the table and hands, deals six cards each and decides who attacks first. With a
    /// server profile the deal must come from a valid server deck; otherwise play is blocked with
    /// busy set.
    /// </summary>
    void BeginMatch(bool reserveLocalStake)
    {
        stakedCoins = matchBet;
        // Only local profiles deduct the stake here. It is paid back in SettleMatch on a win or
        // draw.
        if (reserveLocalStake && stakedCoins > 0)
        {
            PlayerDataStore.Data.coins -= stakedCoins;
            PlayerDataStore.Save();
        }
        ClearTable();
        player.Clear();
        ai.Clear();
        Deck preparedDeck = null;
        bool preparedDeckValid = AuthSession.UsesServerProfile &&
            !string.IsNullOrWhiteSpace(serverMatchId) &&
            TryCreateServerDeck(serverDeckOrder, out preparedDeck);
        // With a server profile, play never falls back to a local shuffle, because the server's
        // deck order must match the deal.
        if (AuthSession.UsesServerProfile && !preparedDeckValid)
        {
            busy = true;
            Say("The server returned an invalid match deck. Return to the menu to recover the stake.");
            return;
        }
        deck = preparedDeckValid ? preparedDeck : new Deck();
        if (!preparedDeckValid) deck.Shuffle();
        var remaining = deck.GetCards();
        // The card at the last index of GetCards() is the face-up trump, and its suit becomes the
        // trump suit.
        trumpCard = remaining[deck.Count - 1]; trump = trumpCard.Suit;
        freshlyDealt.Clear();
        // Cards are dealt alternately, the player first. Only the player's cards are marked for
        // the deal animation.
        for (int i = 0; i < 6; i++) { Card dealt = deck.DrawCard(); player.Add(dealt); freshlyDealt.Add(dealt); ai.Add(deck.DrawCard()); }
        BuildDeckDisplay();
        matchStarted=true;
        // A server deck also fixes who attacks first. A local deck gives the first attack to
        // whoever holds the lowest trump.
        playerAttacks = preparedDeckValid ? serverPlayerAttacks : PlayerHasLowestTrump(); busy = awaitingDefense = gameOver = aiTaking = rewardGiven = false;
        if (readyButton != null) readyButton.gameObject.SetActive(false);
        RefreshHands();
        Say(playerAttacks ? "Your attack — choose a card" : "Opponent attacks first"); UI();
        // The computer's opening attack captures the current token, so clearing the table cancels
        // it.
        if (!playerAttacks) StartCoroutine(AiOpen(token));
    }

    /// <summary>
    /// Returns the screen to the waiting state and stops every coroutine. Multiplayer goes straight
    /// to the connecting screen. Computer mode drops all in-memory server match state, without
    /// touching PendingAiMatchStore, and waits for READY with busy set.
    /// </summary>
    public void PrepareReadyScreen()
    {
        StopAllCoroutines(); ResetMultiplayerSeats();
        if (multiplayerMode && !string.IsNullOrWhiteSpace(multiplayerMatchId))
        {
            PrepareMultiplayerScreen();
            return;
        }
        progressionRequestBusy = false;
        pendingStartOperationId = string.Empty;
        serverMatchId = string.Empty;
        pendingSettlementOutcome = string.Empty;
        pendingSettlementMessage = string.Empty;
        serverDeckOrder = new string[0];
        serverActions.Clear();
        settlementSaveFailed = false;
        SetNewGameButtonLabel("NEW GAME  [R]");
        if (emoteMenu != null) emoteMenu.SetActive(false);
        if (playerEmoteText != null) {playerEmoteText.text=""; if(playerEmoteImage!=null)playerEmoteImage.gameObject.SetActive(false); playerEmoteText.transform.parent.gameObject.SetActive(false);}
        if (opponentEmoteText != null) {opponentEmoteText.text=""; if(opponentEmoteImage!=null)opponentEmoteImage.gameObject.SetActive(false); opponentEmoteText.transform.parent.gameObject.SetActive(false);}
        // ClearTable is skipped before BuildUI, and it increments the token so that any remaining
        // computer coroutine stops.
        if (initialized) ClearTable();
        RefreshPlayerIdentity();
        player.Clear(); ai.Clear(); deck = null; matchStarted = false; gameOver = false; busy = true; awaitingDefense = aiTaking = false;
        // The badge lives inside each hand container, so clearing removes only the cards.
        ClearHandCards(playerHandContainer, playerBadge); ClearHandCards(opponentHandContainer, opponentBadge);
        if (deckDisplay != null) ClearChildren(deckDisplay);
        if (deckCountText != null) deckCountText.text = "";
        Say(matchBet > 0 ? $"PRESS READY — BET {matchBet:N0} COINS" : "PRESS READY — PRACTICE MATCH");
        if (readyButton != null) { readyButton.gameObject.SetActive(true); readyButton.interactable = true; }
        if (newButton != null) newButton.gameObject.SetActive(false);
        SetActionButtons(false); UpdateExitButton();
    }

    /// <summary>
    /// Empties the table and hands and starts polling the match. matchStarted is set so that exit
    /// means surrender. busy stays set until the first snapshot says it is the player's turn.
    /// </summary>
    void PrepareMultiplayerScreen()
    {
        multiplayerState = null;
        progressionRequestBusy = false;
        pendingStartOperationId = string.Empty;
        serverMatchId = string.Empty;
        serverDeckOrder = System.Array.Empty<string>();
        serverActions.Clear();
        settlementSaveFailed = false;
        multiplayerRequestBusy = false;
        multiplayerEmoteRequestBusy = false;
        lastMultiplayerEmoteSequence = 0;
        multiplayerTimeoutRequestSent = false;
        if (emoteMenu != null) emoteMenu.SetActive(false);
        if (playerEmoteText != null)
        {
            playerEmoteText.text = string.Empty;
            if (playerEmoteImage != null) playerEmoteImage.gameObject.SetActive(false);
            playerEmoteText.transform.parent.gameObject.SetActive(false);
        }
        if (opponentEmoteText != null)
        {
            opponentEmoteText.text = string.Empty;
            if (opponentEmoteImage != null) opponentEmoteImage.gameObject.SetActive(false);
            opponentEmoteText.transform.parent.gameObject.SetActive(false);
        }
        ClearTable();
        RefreshPlayerIdentity();
        player.Clear(); ai.Clear(); deck = null; matchStarted = true; gameOver = false;
        busy = true; playerAttacks = false; awaitingDefense = aiTaking = false;
        ClearHandCards(playerHandContainer, playerBadge);
        ClearHandCards(opponentHandContainer, opponentBadge);
        if (deckDisplay != null) ClearChildren(deckDisplay);
        if (deckCountText != null) deckCountText.text = string.Empty;
        if (readyButton != null) readyButton.gameObject.SetActive(false);
        if (newButton != null) newButton.gameObject.SetActive(false);
        SetActionButtons(false);
        Say("CONNECTING TO MULTIPLAYER MATCH...");
        UpdateExitButton();
        StartCoroutine(PollMultiplayerMatch());
    }

    /// <summary>
    /// Fetches the match state about every 0.75 real seconds until multiplayer mode ends or the
    /// match id is cleared. A cycle is skipped while an action request is in flight, because that
    /// request returns its own snapshot.
    /// </summary>
    IEnumerator PollMultiplayerMatch()
    {
        while (multiplayerMode && !string.IsNullOrWhiteSpace(multiplayerMatchId))
        {
            if (!multiplayerRequestBusy)
            {
                MultiplayerMatchDto response = null;
                string failure = null;
                yield return MultiplayerMatchService.Get(multiplayerMatchId,
                    value => response = value, error => failure = error);
                // Leaving multiplayer during a request discards its result.
                if (!multiplayerMode) yield break;
                if (PlayerProfileService.IsSessionExpiredError(failure))
                {
                    FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
                    yield break;
                }
                // Failures other than an expired session only show a retry notice; the loop keeps
                // polling.
                if (response != null && string.IsNullOrWhiteSpace(failure))
                {
                    ApplyMultiplayerState(response);
                }
                else if (!string.IsNullOrWhiteSpace(failure))
                {
                    Say("Connection interrupted: " + failure + " Retrying...");
                }
            }
            yield return new WaitForSecondsRealtime(0.75f);
        }
    }

    /// <summary>
    /// Sends one player move together with the last seen snapshot version. Only one request runs at
    /// a time, and input stays blocked until a snapshot or an error comes back.
    /// </summary>
    IEnumerator SendMultiplayerAction(string kind, string card)
    {
        if (!multiplayerMode || multiplayerRequestBusy || multiplayerState == null)
        {
            yield break;
        }
        multiplayerRequestBusy = true;
        busy = true;
        UI();
        MultiplayerMatchDto response = null;
        string failure = null;
        yield return MultiplayerMatchService.Act(multiplayerMatchId, multiplayerVersion,
            kind, card, value => response = value, error => failure = error);
        multiplayerRequestBusy = false;
        if (!multiplayerMode) yield break;
        if (PlayerProfileService.IsSessionExpiredError(failure))
        {
            FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
        }
        else if (response != null && string.IsNullOrWhiteSpace(failure))
        {
            ApplyMultiplayerState(response);
        }
        else
        {
            // On rejection or error, busy is cleared so the player can choose another move. The
            // snapshot held locally is unchanged.
            busy = false;
            Say(string.IsNullOrWhiteSpace(failure) ? "That move was not accepted." : failure);
            UI();
        }
    }

    /// <summary>
    /// Sends a surrender for the multiplayer match, by button or on time-out.
    /// </summary>
    IEnumerator SurrenderMultiplayer()
    {
        multiplayerRequestBusy = true;
        busy = true;
        Say("Surrendering match...");
        UI();
        MultiplayerMatchDto response = null;
        string failure = null;
        yield return MultiplayerMatchService.Surrender(multiplayerMatchId,
            value => response = value, error => failure = error);
        multiplayerRequestBusy = false;
        if (!multiplayerMode) yield break;
        if (PlayerProfileService.IsSessionExpiredError(failure))
        {
            FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
        }
        else if (response != null && string.IsNullOrWhiteSpace(failure))
        {
            ApplyMultiplayerState(response);
        }
        else
        {
            busy = false;
            multiplayerTimeoutRequestSent = false;
            Say(string.IsNullOrWhiteSpace(failure) ? "Could not surrender. Try again." : failure);
            UI();
        }
    }

    /// <summary>
    /// Applies a server snapshot. Older versions are ignored, and an equal version refreshes flags,
    /// timer, seats and emotes without rebuilding the table. For example, holding version 7, a
    /// snapshot of 6 is dropped, 7 refreshes, and 8 rebuilds hands and table.
    /// </summary>
    void ApplyMultiplayerState(MultiplayerMatchDto state)
    {
        if (state == null || state.version < multiplayerVersion)
        {
            return;
        }
        bool newVersion = multiplayerState == null || state.version != multiplayerVersion;
        if (newVersion)
        {
            multiplayerTimeoutRequestSent = false;
        }
        multiplayerState = state;
        multiplayerVersion = state.version;
        multiplayerDeckCount = Mathf.Max(0, state.deckCount);
        // The server's timer is used when present, clamped to its duration. Without one, the local
        // turn length restarts only on a new version, so repeated polls of the same version do not
        // reset the countdown.
        if (state.turnDurationSeconds > 0f)
        {
            multiplayerTurnDuration = Mathf.Max(1f, state.turnDurationSeconds);
            multiplayerTurnRemaining = Mathf.Clamp(state.turnSecondsRemaining,
                0f, multiplayerTurnDuration);
        }
        else if (newVersion)
        {
            multiplayerTurnDuration = Mathf.Max(1f, playerTurnDuration);
            multiplayerTurnRemaining = multiplayerTurnDuration;
        }
        // Coins always take the server's value, floored at 0.
        PlayerDataStore.Data.coins = Mathf.Max(0, state.coins);
        SetMatchVipCrown(playerBadge, IsVipPlus(PlayerDataStore.Data.accountRole));
        RoyalTheme.ApplyUsernameStyle(playerBadge?.Find("Username")?.GetComponent<TextMeshProUGUI>(),
            PlayerDataStore.Data.accountRole);
        SyncMultiplayerSeats(state);
        ProcessMultiplayerEmotes(state.emotes);

        // The single-badge opponent is chosen as the current player, then the defender, then the
        // attacker, then the first listed opponent.
        MultiplayerOpponentDto opponent = FindOpponent(state, state.currentPlayerId)
            ?? FindOpponent(state, state.defenderId)
            ?? FindOpponent(state, state.attackerId)
            ?? ((state.opponents != null && state.opponents.Length > 0) ? state.opponents[0] : null);
        if (!compactMultiplayerLayout)
        {
            ApplyMultiplayerOpponentIdentity(opponent);
        }

        // Hands and table are rebuilt from scratch only on a new version. Card codes that cannot
        // be parsed are skipped.
        if (newVersion)
        {
            ClearTable();
            player.Clear();
            foreach (string raw in state.hand ?? System.Array.Empty<string>())
                if (TryParseMultiplayerCard(raw, out Card parsed)) player.Add(parsed);
            ai.Clear();
            int count = opponent == null ? 0 : Mathf.Max(0, opponent.handCount);
            // Placeholder cards only carry the count; RefreshAi draws card backs for them.
            for (int i = 0; i < count; i++) ai.Add(new Card(Suit.Clubs, Rank.Six));
            List<string> parts = new List<string>();
            foreach (MultiplayerOpponentDto entry in state.opponents ?? System.Array.Empty<MultiplayerOpponentDto>())
                parts.Add(entry.username + ": " + (entry.finished ? "OUT" : entry.handCount.ToString()));
            // Builds a line such as "NAME: 5  /  NAME: OUT" for the stats panel, or NONE when
            // there are no opponents.
            multiplayerOpponentSummary = parts.Count == 0 ? "NONE" : string.Join("  /  ", parts);
            // The deck display is rebuilt only when the trump card parses.
            if (TryParseMultiplayerCard(state.trumpCard, out Card parsedTrump))
            {
                trumpCard = parsedTrump;
                trump = parsedTrump.Suit;
                BuildDeckDisplay();
            }
            foreach (MultiplayerTablePairDto pair in state.table ?? System.Array.Empty<MultiplayerTablePairDto>())
            {
                // A pair without a readable attack card is dropped entirely, together with its
                // defense.
                if (!TryParseMultiplayerCard(pair.attack, out Card attack)) continue;
                CardView attackView = Instantiate(cardViewPrefab, tableArea);
                attackView.Setup(attack, this,
                    MultiplayerCardSkin(state, pair.attackPlayerId));
                attacks.Add(attackView);
                CardView defenseView = null;
                if (TryParseMultiplayerCard(pair.defense, out Card defense))
                {
                    defenseView = Instantiate(cardViewPrefab, tableArea);
                    defenseView.Setup(defense, this,
                        MultiplayerCardSkin(state, pair.defensePlayerId));
                }
                // A null entry is added for an uncovered pair, so defenses stays parallel to
                // attacks.
                defenses.Add(defenseView);
            }
            Arrange();
            RefreshHands();
        }

        bool completed = string.Equals(state.status, "completed", System.StringComparison.Ordinal);
        bool currentPlayer = string.Equals(state.currentPlayerId, AuthSession.AccountId,
            System.StringComparison.Ordinal);
        gameOver = completed;
        matchStarted = !completed;
        // Phase to flags: attack, throw-in and taking let the player attack or add cards; defense
        // lets the player cover. Both apply only while the player holds the turn.
        playerAttacks = currentPlayer && (state.phase == "attack" || state.phase == "throw-in" || state.phase == "taking");
        awaitingDefense = currentPlayer && state.phase == "defense";
        // Input is blocked whenever it is someone else's turn, the match is over, or a move is
        // still being sent.
        busy = completed || multiplayerRequestBusy || !currentPlayer;
        Say(string.IsNullOrWhiteSpace(state.message) ? "Waiting for the next move..." : state.message);
        // The full profile is fetched once per completed match, to pick up rewards that the
        // snapshot's coin field may not cover.
        if (completed && !multiplayerProfileRefreshStarted)
        {
            multiplayerProfileRefreshStarted = true;
            StartCoroutine(RefreshProfileAfterMultiplayer());
        }
        UI();
    }

    /// <summary>
    /// A dto whose sequence is not above the last one handled is skipped. The last-handled value
    /// advances with each emote shown, so entries are expected in ascending order.
    /// </summary>
    void ProcessMultiplayerEmotes(MultiplayerEmoteDto[] emotes)
    {
        foreach (MultiplayerEmoteDto dto in emotes ?? System.Array.Empty<MultiplayerEmoteDto>())
        {
            if (dto == null || dto.sequence <= lastMultiplayerEmoteSequence) continue;
            lastMultiplayerEmoteSequence = dto.sequence;
            EmoteDefinition emote = EmoteCatalog.ById(dto.emoteId);
            if (emote != null)
            {
                // The player's own emotes are shown on the player's badge. Other players' emotes
                // go to their seat in compact mode, or otherwise to the single opponent badge.
                if (string.Equals(dto.playerId, AuthSession.AccountId,
                    System.StringComparison.Ordinal))
                {
                    ShowPlayerEmote(emote);
                }
                else if (compactMultiplayerLayout)
                {
                    ShowMultiplayerSeatEmote(dto.playerId, emote);
                }
                else
                {
                    ShowOpponentEmote(emote);
                }
            }
        }
    }

    /// <summary>
    /// Linear search by exact id. It returns null for a missing state, a missing list or a blank
    /// id.
    /// </summary>
    static MultiplayerOpponentDto FindOpponent(MultiplayerMatchDto state, string id)
    {
        if (state?.opponents == null || string.IsNullOrWhiteSpace(id)) return null;
        foreach (MultiplayerOpponentDto opponent in state.opponents)
            if (opponent != null && string.Equals(opponent.id, id, System.StringComparison.Ordinal)) return opponent;
        return null;
    }

    /// <summary>
    /// Cards played by the local player use the locally selected skin. Other players' cards use
    /// their own skin, or the default when the id is unknown.
    /// </summary>
    CardSkinDefinition MultiplayerCardSkin(MultiplayerMatchDto state, string playerId)
    {
        if (string.Equals(playerId, AuthSession.AccountId, System.StringComparison.Ordinal))
        {
            return PlayerDataStore.SelectedCardSkin;
        }
        return CardSkinCatalog.ById(FindOpponent(state, playerId)?.selectedCardSkinId)
            ?? CardSkinCatalog.Default;
    }

    /// <summary>
    /// Updates the single opponent badge. Name, style, rank and crown are refreshed every time, but
    /// a new avatar download starts only when the opponent id or picture id changes.
    /// </summary>
    void ApplyMultiplayerOpponentIdentity(MultiplayerOpponentDto opponent)
    {
        TextMeshProUGUI name = opponentBadge?.Find("Username")?.GetComponent<TextMeshProUGUI>();
        if (name != null)
        {
            name.text = opponent == null || string.IsNullOrWhiteSpace(opponent.username)
                ? "OPPONENTS" : opponent.username.Trim().ToUpperInvariant();
        }
        RoyalTheme.ApplyUsernameStyle(name, opponent?.role);
        multiplayerOpponentSkin = CardSkinCatalog.ById(opponent?.selectedCardSkinId)
            ?? CardSkinCatalog.Default;
        SetMatchVipCrown(opponentBadge, IsVipPlus(opponent?.role));
        SetOpponentRank(opponent == null ? 1 : opponent.rank);
        if (opponent == null)
        {
            ClearOpponentAvatar();
            return;
        }
        string id = opponent.id?.Trim() ?? string.Empty;
        string pictureId = opponent.profilePictureId?.Trim() ?? string.Empty;
        if (string.Equals(displayedOpponentId, id, System.StringComparison.Ordinal) &&
            string.Equals(displayedOpponentPictureId, pictureId, System.StringComparison.Ordinal))
        {
            return;
        }
        // Starts from the default portrait, so an old opponent's face never stays up while a new
        // download is pending.
        ReleaseOpponentAvatar();
        displayedOpponentId = id;
        displayedOpponentPictureId = pictureId;
        SetOpponentPortrait(ProfileAvatarPicker.DefaultPortrait);
        if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(pictureId))
        {
            StartCoroutine(DownloadOpponentAvatar(id, pictureId));
        }
    }

    /// <summary>
    /// Downloads an opponent's picture for the single badge. The result is discarded if multiplayer
    /// ended or another opponent or picture is now displayed.
    /// </summary>
    IEnumerator DownloadOpponentAvatar(string opponentId, string pictureId)
    {
        byte[] bytes = null;
        yield return PlayerProfileService.DownloadPlayerProfilePicture(opponentId,
            value => bytes = value, _ => { });
        if (!multiplayerMode || bytes == null || bytes.Length == 0
            || !string.Equals(displayedOpponentId, opponentId, System.StringComparison.Ordinal)
            || !string.Equals(displayedOpponentPictureId, pictureId, System.StringComparison.Ordinal))
        {
            yield break;
        }
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "OpponentProfileAvatarTexture",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        if (!texture.LoadImage(bytes, false))
        {
            Destroy(texture);
            yield break;
        }
        Sprite avatar = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 100f);
        avatar.name = "OpponentProfileAvatar";
        avatar.hideFlags = HideFlags.HideAndDontSave;
        ReleaseOpponentAvatar();
        multiplayerOpponentAvatar = avatar;
        SetOpponentPortrait(avatar);
    }

    /// <summary>
    /// Resets the single opponent badge. Computer mode gets the computer portrait, name and aiRank;
    /// multiplayer gets the default portrait and rank 1.
    /// </summary>
    void ClearOpponentAvatar()
    {
        ReleaseOpponentAvatar();
        displayedOpponentId = string.Empty;
        displayedOpponentPictureId = string.Empty;
        multiplayerOpponentSkin = CardSkinCatalog.Default;
        SetOpponentPortrait(multiplayerMode ? ProfileAvatarPicker.DefaultPortrait : AiOpponentPortrait());
        TextMeshProUGUI name = opponentBadge?.Find("Username")?.GetComponent<TextMeshProUGUI>();
        if (name != null && !multiplayerMode)
        {
            name.text = "VIKTOR";
        }
        RoyalTheme.ApplyUsernameStyle(name, null);
        SetOpponentRank(multiplayerMode ? 1 : aiRank);
        SetMatchVipCrown(opponentBadge, false);
    }

    /// <summary>
    /// Destroys the downloaded opponent sprite and its texture, which are not freed automatically
    /// because of HideAndDontSave.
    /// </summary>
    void ReleaseOpponentAvatar()
    {
        if (multiplayerOpponentAvatar == null)
        {
            return;
        }
        Texture2D texture = multiplayerOpponentAvatar.texture;
        Destroy(multiplayerOpponentAvatar);
        if (texture != null)
        {
            Destroy(texture);
        }
        multiplayerOpponentAvatar = null;
    }

    void SetOpponentPortrait(Sprite portrait)
    {
        Image image = opponentBadge?.Find("AvatarMask/Portrait")?.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = portrait;
            image.enabled = portrait != null;
        }
        TextMeshProUGUI initial = opponentBadge?.Find("AvatarMask/Initial")?.GetComponent<TextMeshProUGUI>();
        if (initial != null)
        {
            initial.text = portrait == null ? "?" : string.Empty;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match after trimming. A null role is never VIP+.
    /// </summary>
    static bool IsVipPlus(string role) =>
        string.Equals(role?.Trim(), "VIP+", System.StringComparison.Ordinal);

    static void SetMatchVipCrown(Transform badge, bool visible)
    {
        Transform crown = badge?.Find("VipCrown");
        if (crown == null)
        {
            return;
        }
        crown.gameObject.SetActive(visible);
        if (visible)
        {
            // The crown is moved to the last sibling so that it draws over the portrait and ring.
            crown.SetAsLastSibling();
        }
    }

    void SetOpponentRank(int rank)
    {
        if (opponentRankIcon != null)
        {
            opponentRankIcon.sprite = RankSprite(Mathf.Clamp(rank, 1, 10));
        }
    }

    /// <summary>
    /// Cached computer portrait taken from one cell of a 3-column, 2-row atlas. It is rebuilt if
    /// its texture was destroyed.
    /// </summary>
    static Sprite AiOpponentPortrait()
    {
        if (aiOpponentPortraitSprite != null && aiOpponentPortraitSprite.texture != null)
        {
            return aiOpponentPortraitSprite;
        }
        aiOpponentPortraitSprite = AtlasSprite(ref avatarAtlas,
            "UI/AvatarAtlas", 3, 2, 1, 1);
        return aiOpponentPortraitSprite;
    }

    /// <summary>
    /// Applies the server profile after a multiplayer match ends. It refreshes the HUD even when
    /// the fetch fails.
    /// </summary>
    IEnumerator RefreshProfileAfterMultiplayer()
    {
        PlayerProfileDto profile = null;
        string failure = null;
        yield return PlayerProfileService.GetProfile(value => profile = value, error => failure = error);
        if (profile != null && string.IsNullOrWhiteSpace(failure))
            PlayerDataStore.ApplyServerProfile(profile);
        UI();
    }

    void ReturnFromMultiplayer()
    {
        FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.ReturnFromMultiplayer(multiplayerRoomId);
    }

    /// <summary>
    /// READY only starts a match when none is running.
    /// </summary>
    public void ReadyUp() { if (!matchStarted) NewGame(); }

    /// <summary>
    /// One button with context-dependent behaviour. In multiplayer it waits, surrenders or leaves.
    /// In computer mode it waits on server requests, finishes an unsettled server match, surrenders
    /// a running match, or returns to the menu.
    /// </summary>
    public void ExitOrSurrender()
    {
        if (multiplayerMode)
        {
            if (multiplayerRequestBusy)
            {
                Say("Please wait for the server to finish the current move.");
            }
            else if (matchStarted && !gameOver)
            {
                StartCoroutine(SurrenderMultiplayer());
            }
            else
            {
                ReturnFromMultiplayer();
            }
            return;
        }
        if (progressionRequestBusy)
        {
            Say("Please wait for the server to finish updating your match.");
            return;
        }
        // A finished server match that is still unsettled. If a save already failed, BACK leaves
        // without retrying, and the pending record stays in PendingAiMatchStore; otherwise
        // settlement is attempted.
        if (gameOver && AuthSession.UsesServerProfile &&
            !string.IsNullOrWhiteSpace(serverMatchId) &&
            !string.IsNullOrWhiteSpace(pendingSettlementOutcome))
        {
            if (settlementSaveFailed)
            {
                FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.ReturnToMainMenu();
            }
            else
            {
                StartCoroutine(SettleServerMatch());
            }
            return;
        }
        if (matchStarted && !gameOver)
        {
            SurrenderMatch(false);
            return;
        }
        MainMenuController menu = FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include);
        if (menu != null) menu.ReturnToMainMenu();
    }

    /// <summary>
    /// Ends a computer match as a loss. The stake was already taken at the start, so locally
    /// nothing is paid back and the profile is simply saved. With a server profile, the surrender
    /// outcome is recorded and sent for settlement.
    /// </summary>
    void SurrenderMatch(bool timedOut)
    {
        if (!matchStarted || gameOver) return;
        // Cancels the computer's pending moves before the flags change, so none of them runs after
        // the match has ended.
        StopAllCoroutines();
        gameOver = true; matchStarted = false; busy = true; awaitingDefense = aiTaking = false; playerTimerRunning = false;
        int localStake = stakedCoins;
        string reason = timedOut ? "Time expired - automatic surrender" : "You surrendered";
        string message = localStake > 0 ? $"{reason} - {localStake:N0} Coins lost"
            : $"{reason} - no stake lost";
        if (AuthSession.UsesServerProfile)
        {
            rewardGiven = true;
            pendingSettlementOutcome = "surrender";
            pendingSettlementMessage = message;
            PendingAiMatchStore.RecordOutcome(pendingSettlementOutcome);
            Say(message + ". Saving result...");
            StartCoroutine(SettleServerMatch());
            SetActionButtons(false); UI(); return;
        }
        stakedCoins = 0;
        rewardGiven = true;
        PlayerDataStore.Save();
        Say(message);
        SetActionButtons(false);
        if (newButton != null) newButton.gameObject.SetActive(true);
        UI();
    }

    void SetActionButtons(bool active)
    {
        if (takeButton != null) takeButton.gameObject.SetActive(active);
        if (transferButton != null) transferButton.gameObject.SetActive(active);
        if (passButton != null) passButton.gameObject.SetActive(active);
    }

    /// <summary>
    /// The exit button reads SURRENDER and uses the danger style only during a running match.
    /// </summary>
    void UpdateExitButton()
    {
        if (exitButton == null) return;
        TextMeshProUGUI label = exitButton.GetComponentInChildren<TextMeshProUGUI>();
        if (label != null)
        {
            label.text = matchStarted && !gameOver ? "SURRENDER" : "‹  BACK";
        }
        RoyalButtonKind kind = matchStarted && !gameOver
            ? RoyalButtonKind.Danger : RoyalButtonKind.MatchQuiet;
        RoyalButtonSkin.Bind(exitButton, kind);
        if (label != null) label.color = RoyalButtonSkin.LabelColor(kind);
    }

    
    /// <summary>
    /// Toggles selection of a card in the player's hand; clicking the selected card again deselects
    /// it. Views of cards not in the hand, such as table or trump cards, are ignored.
    /// </summary>
    public void SelectCard(CardView view)
    {
        if (busy || gameOver || !player.Contains(view.Card)) return;
        if (selected == view) { selected.SetSelected(false); selected = null; UI(); return; }
        if (selected != null) selected.SetSelected(false);
        selected = view; selected.SetSelected(true);
        // Hints at a transfer whenever the selected card could be sent back.
        if (multiplayerMode ? CanMultiplayerTransfer(selected.Card) : CanPlayerTransfer(selected.Card))
        {
            Say("Send back with " + selected.Card.ShortName + ", or use it to defend");
        }
        UI();
    }

    public bool IsCardSelected(CardView view) => selected == view;

    /// <summary>
    /// In multiplayer every play is sent as "play", and the server decides whether it attacks,
    /// defends or transfers. Locally the move depends on whether the player is attacking or
    /// defending.
    /// </summary>
    public void PlaySelectedCard()
    {
        if (selected == null || busy || gameOver) return;
        if (multiplayerMode) {
            StartCoroutine(SendMultiplayerAction("play", MultiplayerCardCode(selected.Card)));
            return;
        }
        if (playerAttacks) PlayerAttack(); else if (awaitingDefense) PlayerDefend();
    }

    /// <summary>
    /// Plays the selected card as an attack or throw-in, then hands over to the computer's defense,
    /// unless the computer is already taking.
    /// </summary>
    void PlayerAttack()
    {
        Card card = selected.Card;
        if (attacks.Count > 0)
        {
            // Parsed as (open defense and not taking) or rank not on the table. Adding a card
            // needs every attack covered, or the computer taking, and also a rank already on the
            // table. The first attack of a round may be any card.
            if (!AllCovered() && !aiTaking || !RankOnTable(card.Rank))
            {
                Say(!AllCovered() && !aiTaking ? "Wait for the defense" : "Throw-ins must match a table rank"); return;
            }
        }

        if (attacks.Count == 0)
        {
            // The limit is fixed at the first attack. For example, when the computer holds 4
            // cards, at most 4 attacks may be played this round.
            attackLimit = Mathf.Min(6, ai.Count);
        }

        if (attacks.Count >= attackLimit)
        {
            Say("Attack limit reached - press Done"); return;
        }
        // Recorded before the table changes, so the recorded list follows play order.
        RecordServerAction("play", card);

        AddAttack(TakeSelected());
        // While the computer is taking, the player may keep adding cards, and the computer does
        // not respond until Done.
        if (aiTaking)
        {
            Say("Add more matching cards, or press Done [Space]"); UI(); return;
        }
        busy = true; Say("Opponent is defending..."); UI(); StartCoroutine(AiDefend(token));
    }

    /// <summary>
    /// Covers the first uncovered attack with the selected card. A matching-rank card that cannot
    /// beat that attack transfers the whole table to the computer instead.
    /// </summary>
    void PlayerDefend()
    {
        int index = FirstUncovered(); if (index < 0) return;

        // Transfer is chosen only when the card cannot beat the target. A card that can do both
        // defends here; TransferSelected forces the transfer.
        if (CanPlayerTransfer(selected.Card) && !CanBeat(selected.Card, attacks[index].Card))
        {
            RecordServerAction("play", selected.Card);
            AddAttack(TakeSelected());
            // After a transfer the roles swap: the player becomes the attacker, and the limit is
            // recomputed from the computer's hand.
            playerAttacks = true; awaitingDefense = false; busy = true; attackLimit = Mathf.Min(6, ai.Count);
            Say($"Transferred {attacks.Count} cards back!"); UI(); StartCoroutine(AiDefend(token));
            return;
        }

        Card target = attacks[index].Card; if (!CanBeat(selected.Card, target)) { Say(selected.Card.ShortName + " cannot beat " + target.ShortName); return; }
        RecordServerAction("play", selected.Card);
        // The card's view is stored at the uncovered index, which keeps the defenses list aligned
        // with attacks.
        CardView view = TakeSelected(); Move(view); defenses[index] = view; Arrange();
        AnimateArrangedCard(view); awaitingDefense = false; busy = true;
        Say("Opponent is thinking..."); UI(); StartCoroutine(AiContinue(token));
    }

    /// <summary>
    /// Ends the player's attack. When the computer is taking, the table goes to the computer; when
    /// every attack is covered, the round ends. Otherwise nothing happens.
    /// </summary>
    public void PassAttack()
    {
        if (multiplayerMode) {
            if (!gameOver && !busy && multiplayerState != null && multiplayerState.canPass) StartCoroutine(SendMultiplayerAction("pass", string.Empty));
            return;
        }
        if (gameOver || busy || !playerAttacks) return;
        if (aiTaking) { RecordServerAction("pass"); CompleteAiTake(); return; }
        if (AllCovered()) { RecordServerAction("pass"); SuccessfulRound(); }
    }

    /// <summary>
    /// Accepts the table as defender. The computer then throws in matching cards before the player
    /// collects.
    /// </summary>
    public void TakeCards()
    {
        if (multiplayerMode) {
            if (!gameOver && !busy && multiplayerState != null && multiplayerState.canTake) StartCoroutine(SendMultiplayerAction("take", string.Empty));
            return;
        }
        if (gameOver || busy || playerAttacks || !awaitingDefense) return;
        RecordServerAction("take");
        awaitingDefense = false; busy = true; Say("You take the table"); UI(); StartCoroutine(AiThrowInAndTake(token));
    }

    /// <summary>
    /// Sends the table back with the selected card even when that card could also beat the attack.
    /// In multiplayer, the server's canTransfer flag and a rank match decide.
    /// </summary>
    public void TransferSelected()
    {
        if (multiplayerMode) {
            if (selected != null && !gameOver && !busy && CanMultiplayerTransfer(selected.Card)) StartCoroutine(SendMultiplayerAction("play", MultiplayerCardCode(selected.Card)));
            return;
        }
        if (selected == null || busy || gameOver || playerAttacks || !awaitingDefense || !CanPlayerTransfer(selected.Card)) return;
        RecordServerAction("play", selected.Card);
        AddAttack(TakeSelected());
        playerAttacks = true; awaitingDefense = false; busy = true; attackLimit = Mathf.Min(6, ai.Count);
        Say($"Sent back {attacks.Count} cards - opponent must defend them all"); UI(); StartCoroutine(AiDefend(token));
    }

    /// <summary>
    /// The menu is rebuilt each time it opens, so loadout changes made elsewhere are shown.
    /// </summary>
    public void ToggleEmotes()
    {
        if (emoteMenu == null) return;
        bool show = !emoteMenu.activeSelf;
        if (show) RebuildEmoteMenu();
        emoteMenu.SetActive(show);
    }

    public void SendEmote(string message) => SendEmote(EmoteArt.ByMessage(message));

    /// <summary>
    /// Only owned and equipped emotes are sent. In multiplayer the server echoes the emote back
    /// through a snapshot. Locally it is shown at once, and the computer answers about 65% of the
    /// time.
    /// </summary>
    public void SendEmote(EmoteDefinition emote)
    {
        if (emoteMenu != null) emoteMenu.SetActive(false);
        if (emote == null || !PlayerDataStore.Owns(emote.id) ||
            !PlayerDataStore.IsEmoteEquipped(emote.id))
        {
            return;
        }
        if (multiplayerMode)
        {
            if (!multiplayerEmoteRequestBusy && !string.IsNullOrWhiteSpace(multiplayerMatchId))
            {
                StartCoroutine(SendMultiplayerEmote(emote));
            }
            return;
        }
        ShowPlayerEmote(emote);
        if (Random.value < 0.65f) StartCoroutine(AiEmoteReply());
    }

    /// <summary>
    /// Shows the player's emote and restarts its 2.5-second hide timer.
    /// </summary>
    void ShowPlayerEmote(EmoteDefinition emote)
    {
        if (emote == null)
        {
            return;
        }
        if (playerEmoteText != null)
        {
            DisplayEmoteVisual(playerEmoteImage, playerEmoteText, emote, emote.message, false);
            playerEmoteText.transform.parent.gameObject.SetActive(true);
        }
        if (hidePlayerEmote != null) StopCoroutine(hidePlayerEmote);
        hidePlayerEmote = StartCoroutine(HideEmoteAfterDelay());
    }

    /// <summary>
    /// Sends an emote to the multiplayer match. The returned snapshot carries the emote, and
    /// ProcessMultiplayerEmotes then shows it.
    /// </summary>
    IEnumerator SendMultiplayerEmote(EmoteDefinition emote)
    {
        multiplayerEmoteRequestBusy = true;
        MultiplayerMatchDto response = null;
        string failure = null;
        yield return MultiplayerMatchService.SendEmote(multiplayerMatchId, emote.id,
            value => response = value, error => failure = error);
        multiplayerEmoteRequestBusy = false;
        if (!multiplayerMode) yield break;
        if (PlayerProfileService.IsSessionExpiredError(failure))
        {
            FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
        }
        else if (response != null && string.IsNullOrWhiteSpace(failure))
        {
            ApplyMultiplayerState(response);
        }
        else if (!string.IsNullOrWhiteSpace(failure))
        {
            Say("Could not send emote: " + failure);
        }
    }

    IEnumerator HideEmoteAfterDelay()
    {
        yield return new WaitForSeconds(2.5f);
        if (playerEmoteText != null) {
            playerEmoteText.text = "";
            if (playerEmoteImage != null) playerEmoteImage.gameObject.SetActive(false);
            playerEmoteText.transform.parent.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The computer replies after a random 0.8 to 1.5 seconds with one of a fixed list of messages,
    /// looked up as emotes by their text.
    /// </summary>
    IEnumerator AiEmoteReply()
    {
        yield return new WaitForSeconds(Random.Range(0.8f, 1.5f));
        string[] aiEmotes = { "Good Game!", "Well Played!", "Wow!", "Good Luck!", "Haha!", "Hmm..." };
        string emote = aiEmotes[Random.Range(0, aiEmotes.Length)];
        ShowOpponentEmote(emote);
    }

    public void ShowOpponentEmote(string message)
    {
        ShowOpponentEmote(EmoteArt.ByMessage(message), message);
    }

    void ShowOpponentEmote(EmoteDefinition emote)
    {
        ShowOpponentEmote(emote, emote?.message ?? string.Empty);
    }

    void ShowOpponentEmote(EmoteDefinition emote, string fallbackMessage)
    {
        if (opponentEmoteText == null) return;
        DisplayEmoteVisual(opponentEmoteImage, opponentEmoteText,
            emote, fallbackMessage, true);
        opponentEmoteText.transform.parent.gameObject.SetActive(true);
        if (hideOpponentEmote != null) StopCoroutine(hideOpponentEmote);
        hideOpponentEmote = StartCoroutine(HideOpponentEmoteAfterDelay());
    }

    /// <summary>
    /// Shows an emote either as art or as a chat bubble. Without art, the bubble picks a one- or
    /// two-line size from the message length. tailUp flips the bubble vertically with a negative y
    /// scale, and the text's vertical offset is negated to match.
    /// </summary>
    static void DisplayEmoteVisual(Image image, TextMeshProUGUI label, EmoteDefinition emote,
        string fallbackMessage, bool tailUp)
    {
        if (image == null || label == null) return;
        Sprite art = EmoteArt.Get(emote);
        RectTransform imageRect = image.rectTransform;
        RectTransform textRect = label.rectTransform;
        if (art != null)
        {
            image.sprite = art;
            image.type = Image.Type.Simple;
            image.color = Color.white;
            image.preserveAspect = true;
            imageRect.sizeDelta = new Vector2(170f, 170f);
            imageRect.anchoredPosition = Vector2.zero;
            imageRect.localScale = Vector3.one;
            label.text = "";
        }
        else
        {
            string chatMessage = emote != null && emote.IsChatBubble
                ? emote.bubbleText : fallbackMessage;
            bool twoLines = RoyalButtonSkin.NeedsTwoLineChatBubble(chatMessage);
            RoyalButtonSkin.ApplyChatBubble(image, twoLines);
            imageRect.sizeDelta = twoLines
                ? new Vector2(195f, 135f) : new Vector2(170f, 106f);
            float xOffset = twoLines ? 20f : 0f;
            imageRect.anchoredPosition = new Vector2(xOffset, 0f);
            imageRect.localScale = new Vector3(1f, tailUp ? -1f : 1f, 1f);
            label.text = RoyalButtonSkin.FormatChatBubbleText(chatMessage);
            label.font = RoyalButtonSkin.ChatBubbleFont;
            label.fontSize = twoLines ? 31 : 34;
            label.enableAutoSizing = true;
            label.fontSizeMin = 13;
            label.fontSizeMax = twoLines ? 31 : 34;
            label.color = new Color(0.035f, 0.040f, 0.037f, 1f);
            label.fontStyle = FontStyles.Bold;
            label.fontWeight = FontWeight.Bold;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            textRect.sizeDelta = twoLines ? new Vector2(160f, 82f) : new Vector2(152f, 72f);
            textRect.anchoredPosition = new Vector2(xOffset,
                tailUp ? (twoLines ? -8f : -5f) : (twoLines ? 8f : 5f));
        }
        image.gameObject.SetActive(true);
    }

    IEnumerator HideOpponentEmoteAfterDelay()
    {
        yield return new WaitForSeconds(2.5f);
        if (opponentEmoteText == null) yield break;
        opponentEmoteText.text = "";
        if (opponentEmoteImage != null) opponentEmoteImage.gameObject.SetActive(false);
        opponentEmoteText.transform.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// The computer opens a round after aiDelay with its cheapest card. The attack limit is set
    /// from the player's hand, at most 6.
    /// </summary>
    IEnumerator AiOpen(int t)
    {
        busy = true; UI(); yield return new WaitForSeconds(aiDelay); if (t != token || gameOver) yield break;
        attackLimit = Mathf.Min(6, player.Count);
        AddAiAttack(Lowest(ai)); busy = false; awaitingDefense = true; Say("Defend, or Take [T]"); UI();
    }

    /// <summary>
    /// The computer defends after aiDelay. It transfers with the cheapest card of the attack's rank
    /// when the player can hold the extra card; otherwise it covers the first uncovered attack with
    /// its cheapest beating card; otherwise it gives up and starts taking.
    /// </summary>
    IEnumerator AiDefend(int t)
    {
        yield return new WaitForSeconds(aiDelay); if (t != token || gameOver) yield break;
        int missing = FirstUncovered(); if (missing < 0) { busy = false; UI(); yield break; }
        Card transfer = LowestTransfer();
        // A transfer needs no defense played yet, fewer than 6 attacks, and at least attacks + 1
        // cards in the player's hand. For example, with 2 attacks the player must hold 3 cards.
        if (transfer != null && player.Count >= attacks.Count + 1 && attacks.Count < 6)
        {
            AddAiAttack(transfer);
            playerAttacks = false; busy = false; awaitingDefense = true;
            attackLimit = Mathf.Min(6, player.Count);
            Say($"Opponent transferred {attacks.Count} cards to you!"); UI(); yield break;
        }
        Card defense = LowestDefense(attacks[missing].Card); busy = false;
        if (defense == null)
        {
            aiTaking = true;
            Say(attacks.Count < attackLimit ? "Opponent gives up - add matching cards or Done [Space]" : "Opponent gives up - Done [Space]"); UI();
            yield break;
        }
        ai.Remove(defense); var view = Instantiate(cardViewPrefab, tableArea);
        view.Setup(defense, this, CardSkinCatalog.Default);
        tableMotionStarts[view] = opponentHandContainer.position; defenses[missing] = view; Arrange();
        AnimateArrangedCard(view); RefreshAi();
        // If another attack is still uncovered, a new coroutine with the same token defends it
        // after a further delay.
        if (FirstUncovered() >= 0) { busy = true; StartCoroutine(AiDefend(t)); yield break; }
        Say(attacks.Count < attackLimit ? "Throw a matching rank, or Pass [Space]" : "Attack limit reached - Pass [Space]"); UI();
    }

    /// <summary>
    /// Runs after the player covers a card. It asks for the next defense if one remains; otherwise
    /// the computer throws in its cheapest card of a rank on the table while under the limit, or
    /// ends the round.
    /// </summary>
    IEnumerator AiContinue(int t)
    {
        yield return new WaitForSeconds(aiDelay); if (t != token || gameOver) yield break;
        if (FirstUncovered() >= 0)
        {
            busy = false; awaitingDefense = true; Say("Defend the next card, transfer, or Take [T]"); UI(); yield break;
        }
        Card extra = attacks.Count < attackLimit ? LowestMatching() : null; if (extra == null) { busy = false; SuccessfulRound(); yield break; }
        AddAiAttack(extra); busy = false; awaitingDefense = true; Say("Opponent threw in — defend or Take [T]"); UI();
    }

    /// <summary>
    /// The player is taking: the computer adds every cheapest matching card it can up to the limit,
    /// the player collects the table, and both draw with the computer first. The computer then
    /// attacks again, because a defender who takes loses the next attack.
    /// </summary>
    IEnumerator AiThrowInAndTake(int t)
    {
        yield return new WaitForSeconds(aiDelay); if (t != token || gameOver) yield break;
        while (attacks.Count < attackLimit) { Card extra = LowestMatching(); if (extra == null) break; AddAiAttack(extra); }
        yield return new WaitForSeconds(aiDelay); if (t != token || gameOver) yield break;
        GiveTable(player);
        yield return AnimateTableCollection(playerHandContainer);
        // ClearTable increments the token, so AiOpen below captures the new round's token.
        Refill(false); ClearTable(); playerAttacks = false; busy = false; Continue("Opponent attacks again");
        if (!gameOver) StartCoroutine(AiOpen(token));
    }

    void CompleteAiTake()
    {
        busy = true; UI();
        StartCoroutine(CompleteAiTakeAnimated());
    }

    /// <summary>
    /// Gives the table to the computer, animates it, and refills with the player first. The player
    /// keeps the attack.
    /// </summary>
    IEnumerator CompleteAiTakeAnimated()
    {
        GiveTable(ai);
        yield return AnimateTableCollection(opponentHandContainer);
        Refill(true);
        ClearTable();
        playerAttacks = true;
        aiTaking = busy = false;
        Continue("Opponent took the cards - your attack again");
    }

    /// <summary>
    /// Flies every table card to the destination hand. The wait of 0.32 seconds outlasts the
    /// 0.28-second flights, so the cards arrive before the views are destroyed.
    /// </summary>
    IEnumerator AnimateTableCollection(Transform destination)
    {
        Vector3 target = destination.position;
        foreach (CardView view in attacks)
        {
            if (view != null) StartCoroutine(AnimateCollectedCard(view.GetComponent<RectTransform>(), target));
        }
        foreach (CardView view in defenses)
        {
            if (view != null) StartCoroutine(AnimateCollectedCard(view.GetComponent<RectTransform>(), target));
        }
        yield return new WaitForSeconds(0.32f);
    }

    /// <summary>
    /// Shrinks the card to 0.35 and tilts it 18 degrees on the way to the hand. It stops if the
    /// view is destroyed mid-flight.
    /// </summary>
    IEnumerator AnimateCollectedCard(RectTransform rect, Vector3 target)
    {
        Vector3 start = rect.position, startScale = rect.localScale; Quaternion startRotation = rect.localRotation;
        float time = 0f;
        while (rect != null && time < .28f)
        {
            time += Time.deltaTime; float k = Mathf.SmoothStep(0f,1f,Mathf.Clamp01(time/.28f));
            rect.position = Vector3.Lerp(start,target,k);
            rect.localScale = Vector3.Lerp(startScale, Vector3.one * .35f, k);
            rect.localRotation = Quaternion.Slerp(startRotation, Quaternion.Euler(0f,0f,18f), k);
            yield return null;
        }
    }

    /// <summary>
    /// Ends a fully defended round. The attacker draws first, then the roles swap. It does nothing
    /// while any attack is uncovered.
    /// </summary>
    void SuccessfulRound()
    {
        if (!AllCovered()) return;
        bool playerWasAttacker = playerAttacks;
        Refill(playerWasAttacker); ClearTable();
        playerAttacks = !playerWasAttacker;
        busy = awaitingDefense = false;
        Continue(playerAttacks ? "Your attack — choose a card" : "Opponent attacks");
        if (!gameOver && !playerAttacks) StartCoroutine(AiOpen(token));
    }

    /// <summary>
    /// Redraws the hands and checks for the end. The match ends once the deck is empty and either
    /// hand is empty: both empty is a draw, the player empty is a win, and the computer empty is a
    /// loss. A server match stores the outcome and settles it remotely; a local match pays out at
    /// once.
    /// </summary>
    void Continue(string message)
    {
        RefreshHands();
        if (deck.Count == 0 && (player.Count == 0 || ai.Count == 0))
        {
            gameOver = true; busy = awaitingDefense = false; bool draw = player.Count == 0 && ai.Count == 0;
            bool playerWon = player.Count == 0;
            int localStake = stakedCoins;
            // Message amounts use the stake. For example, a stake of 100 reads 200 paid out on a
            // win, 100 returned on a draw, or 100 lost.
            string outcome = draw ? localStake > 0 ? $"Draw - {localStake:N0} Coins returned. New Game [R]" : "Draw! New Game [R]"
                : playerWon ? localStake > 0 ? $"You win! {(localStake * 2):N0} Coins paid out. New Game [R]" : "You win! New Game [R]"
                : localStake > 0 ? $"You are the Durak - {localStake:N0} Coins lost. New Game [R]" : "You are the Durak. New Game [R]";
            if (AuthSession.UsesServerProfile)
            {
                busy = true;
                rewardGiven = true;
                pendingSettlementOutcome = draw ? "draw" : playerWon ? "win" : "loss";
                pendingSettlementMessage = outcome;
                PendingAiMatchStore.RecordOutcome(pendingSettlementOutcome);
                // The "New Game" hint is removed while saving, because NEW GAME stays hidden until
                // the server confirms.
                Say(outcome.Replace(" New Game [R]", string.Empty) + " Saving result...");
                StartCoroutine(SettleServerMatch());
            }
            else
            {
                SettleMatch(playerWon, draw);
                Say(outcome);
            }
        }
        else Say(message); UI();
    }

    /// <summary>
    /// Records a move for later settlement of a server AI match. It does nothing for local profiles
    /// or before a match id exists.
    /// </summary>
    void RecordServerAction(string kind, Card card = null)
    {
        if (!AuthSession.UsesServerProfile || string.IsNullOrWhiteSpace(serverMatchId)) return;
        AiMatchActionDto action = new AiMatchActionDto
        {
            kind = kind,
            card = card == null ? string.Empty : ServerCardCode(card)
        };
        serverActions.Add(action);
        PendingAiMatchStore.RecordAction(action);
    }

    /// <summary>
    /// Suit letter first, then rank. Face ranks and T use letters; other ranks add the enum's
    /// integer value to '0', so they come out as '6' to '9' only if those members have values 6 to
    /// 9.
    /// </summary>
    static string ServerCardCode(Card card)
    {
        char suit = card.Suit switch
        {
            Suit.Clubs => 'C',
            Suit.Diamonds => 'D',
            Suit.Hearts => 'H',
            Suit.Spades => 'S',
            _ => '?'
        };
        char rank = card.Rank switch
        {
            Rank.Ten => 'T',
            Rank.Jack => 'J',
            Rank.Queen => 'Q',
            Rank.King => 'K',
            Rank.Ace => 'A',
            _ => (char)('0' + (int)card.Rank)
        };
        return suit.ToString() + rank;
    }

    /// <summary>
    /// Builds a deck from the server's order. It needs exactly 36 codes that all parse and are all
    /// distinct after trimming and upper-casing, and any failure rejects the whole deck.
    /// </summary>
    static bool TryCreateServerDeck(string[] codes, out Deck result)
    {
        result = null;
        if (codes == null || codes.Length != 36) return false;
        List<Card> cards = new List<Card>(36);
        HashSet<string> seen = new HashSet<string>();
        foreach (string code in codes)
        {
            string normalised = code?.Trim().ToUpperInvariant() ?? string.Empty;
            if (!seen.Add(normalised) || !TryParseServerCard(normalised, out Card card))
            {
                return false;
            }
            cards.Add(card);
        }
        result = new Deck(cards);
        return true;
    }

    static bool TryParseServerCard(string code, out Card card)
    {
        card = null;
        if (code == null || code.Length != 2) return false;
        // The default arms of both switches are placeholders; the validity checks below reject
        // those codes before they are used.
        Suit suit = code[0] switch
        {
            'C' => Suit.Clubs,
            'D' => Suit.Diamonds,
            'H' => Suit.Hearts,
            'S' => Suit.Spades,
            _ => Suit.Clubs
        };
        Rank rank = code[1] switch
        {
            '6' => Rank.Six,
            '7' => Rank.Seven,
            '8' => Rank.Eight,
            '9' => Rank.Nine,
            'T' => Rank.Ten,
            'J' => Rank.Jack,
            'Q' => Rank.Queen,
            'K' => Rank.King,
            'A' => Rank.Ace,
            _ => Rank.Six
        };
        bool validSuit = code[0] is 'C' or 'D' or 'H' or 'S';
        // In patterns, and binds tighter than or, so this reads as a digit from 6 to 9, or one of
        // T, J, Q, K or A.
        bool validRank = code[1] is >= '6' and <= '9' or 'T' or 'J' or 'Q' or 'K' or 'A';
        if (!validSuit || !validRank) return false;
        card = new Card(suit, rank);
        return true;
    }

    /// <summary>
    /// Multiplayer codes put the rank first, so the two characters are swapped before the
    /// suit-first parser runs. For example, " th " becomes "TH", then "HT", which is the Ten of
    /// Hearts.
    /// </summary>
    static bool TryParseMultiplayerCard(string raw, out Card card)
    {
        card = null;
        string value = raw?.Trim().ToUpperInvariant() ?? string.Empty;
        return value.Length == 2 && TryParseServerCard(value[1].ToString() + value[0], out card);
    }

    /// <summary>
    /// Inverse of TryParseMultiplayerCard: rank character first, then suit. A null card yields an
    /// empty string.
    /// </summary>
    static string MultiplayerCardCode(Card card)
    {
        if (card == null) return string.Empty;
        char rank = card.Rank switch
        {
            Rank.Ten => 'T',
            Rank.Jack => 'J',
            Rank.Queen => 'Q',
            Rank.King => 'K',
            Rank.Ace => 'A',
            _ => (char)('0' + (int)card.Rank)
        };
        char suit = card.Suit switch
        {
            Suit.Clubs => 'C',
            Suit.Diamonds => 'D',
            Suit.Hearts => 'H',
            Suit.Spades => 'S',
            _ => '?'
        };
        return rank.ToString() + suit;
    }

    /// <summary>
    /// Removes the selected view from the selection and its card from the hand. It assumes a
    /// selection exists.
    /// </summary>
    CardView TakeSelected()
    {
        CardView card = selected; selected = null; card.SetSelected(false); player.Remove(card.Card); return card;
    }

    /// <summary>
    /// Records the card's start position, adds it with an empty defense slot, lays out the table,
    /// and then slides the card from its start.
    /// </summary>
    void AddAttack(CardView view) { Move(view); attacks.Add(view); defenses.Add(null); Arrange(); AnimateArrangedCard(view); }

    void AddAiAttack(Card card)
    {
        // The new view is placed over the opponent's hand before AddAttack, so Move records that
        // spot as the start of the slide.
        ai.Remove(card); var view = Instantiate(cardViewPrefab, tableArea); view.Setup(card, this, CardSkinCatalog.Default); view.transform.position = opponentHandContainer.position; AddAttack(view); RefreshAi();
    }

    void Move(CardView view)
    {
        // VisualPosition is captured before reparenting and resetting, so the slide starts where
        // the card appeared in the hand.
        tableMotionStarts[view] = view.VisualPosition;
        view.ResetSelection();
        // The world position is kept while reparenting. Pivot and anchors are centred so that
        // Arrange's anchored positions are relative to the table centre.
        view.transform.SetParent(tableArea, true); var r = view.GetComponent<RectTransform>(); r.pivot = r.anchorMin = r.anchorMax = new Vector2(.5f,.5f); r.localScale = Vector3.one * .82f; r.localRotation = Quaternion.identity;
    }

    void AnimateArrangedCard(CardView view)
    {
        // Works only for views that have a recorded start. Each start is used once.
        if (view == null || !tableMotionStarts.TryGetValue(view, out Vector3 start)) return;
        tableMotionStarts.Remove(view);
        RectTransform rect = view.GetComponent<RectTransform>();
        // The position set by Arrange is the target. The card jumps back to its start with a
        // random tilt of up to 16 degrees and slides in over 0.24 seconds.
        Vector3 target = rect.position; Quaternion targetRotation = rect.localRotation;
        rect.position = start; rect.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-16f, 16f));
        StartCoroutine(AnimateCardMotion(rect, target, targetRotation, .24f));
    }

    IEnumerator AnimateCardMotion(RectTransform rect, Vector3 target, Quaternion targetRotation, float duration)
    {
        Vector3 start = rect.position; Quaternion startRotation = rect.localRotation; float time=0f;
        while(rect!=null&&time<duration)
        {
            time+=Time.deltaTime; float k=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(time/duration));
            rect.position=Vector3.Lerp(start,target,k); rect.localRotation=Quaternion.Slerp(startRotation,targetRotation,k);
            yield return null;
        }
        // Snaps to the exact target after the last frame, because the eased value may stop short
        // of 1.
        if(rect!=null){ rect.position=target; rect.localRotation=targetRotation; }
    }

    /// <summary>
    /// Adds only the Card data to the hand; ClearTable then destroys the views.
    /// </summary>
    void GiveTable(List<Card> hand) { foreach (var v in attacks) hand.Add(v.Card); foreach (var v in defenses) if (v != null) hand.Add(v.Card); }
    /// <summary>
    /// Destroys every table view and clears the selection and defense flags. It increments the
    /// token, which stops any computer coroutine still waiting on the old round.
    /// </summary>
    void ClearTable() { foreach (var v in attacks) if (v != null) Destroy(v.gameObject); foreach (var v in defenses) if (v != null) Destroy(v.gameObject); attacks.Clear(); defenses.Clear(); selected = null; awaitingDefense = aiTaking = false; token++; }

    /// <summary>
    /// Whoever attacked draws first.
    /// </summary>
    void Refill(bool playerWasAttacker) { if (playerWasAttacker) { DrawToSix(player); DrawToSix(ai); } else { DrawToSix(ai); DrawToSix(player); } }
    void DrawToSix(List<Card> hand)
    {
        // Draws until six cards are held or the deck runs out. Only the player's draws are marked
        // for the deal animation.
        while(hand.Count<6&&deck.Count>0) { Card drawn=deck.DrawCard(); hand.Add(drawn); if(hand==player) freshlyDealt.Add(drawn); }
    }
    /// <summary>
    /// An empty table never counts as covered, so PassAttack cannot end a round before any attack
    /// is played.
    /// </summary>
    bool AllCovered() { if (attacks.Count == 0 || attacks.Count != defenses.Count) return false; foreach (var v in defenses) if (v == null) return false; return true; }
    int FirstUncovered() { for (int i = 0; i < defenses.Count; i++) if (defenses[i] == null) return i; return -1; }
    bool NoDefensePlayed() { foreach (var v in defenses) if (v != null) return false; return true; }

    /// <summary>
    /// Transfer rule: no defense played yet, fewer than 6 attacks, a rank equal to the first
    /// attack's, and a computer hand of at least attacks + 1 cards. For example, with two Sevens
    /// uncovered and 3 cards in the computer's hand, a third Seven may be sent back.
    /// </summary>
    bool CanPlayerTransfer(Card card)
    {
        return NoDefensePlayed() && attacks.Count > 0 && attacks.Count < 6 && card.Rank == attacks[0].Card.Rank
               && ai.Count >= attacks.Count + 1;
    }

    /// <summary>
    /// Trusts the server's canTransfer flag, and additionally requires some table attack whose
    /// first character, the rank in multiplayer codes, equals the card's rank.
    /// </summary>
    bool CanMultiplayerTransfer(Card card)
    {
        if (card == null || multiplayerState == null || !multiplayerState.canTransfer) return false;
        string code = MultiplayerCardCode(card);
        if (string.IsNullOrWhiteSpace(code)) return false;
        foreach (MultiplayerTablePairDto pair in multiplayerState.table ?? System.Array.Empty<MultiplayerTablePairDto>())
        {
            if (!string.IsNullOrWhiteSpace(pair?.attack) && pair.attack[0] == code[0]) return true;
        }
        return false;
    }
    /// <summary>
    /// A card beats an attack when it is higher in the same suit, or a trump played on a non-trump.
    /// For example, with hearts as trump the Six of hearts beats the Ace of spades, but the Six of
    /// spades cannot beat the Seven of hearts.
    /// </summary>
    bool CanBeat(Card d, Card a) => (d.Suit == a.Suit && d.Rank > a.Rank) || (d.Suit == trump && a.Suit != trump);
    bool RankOnTable(Rank rank) { foreach(var v in attacks) if(v.Card.Rank==rank) return true; foreach(var v in defenses) if(v!=null&&v.Card.Rank==rank) return true; return false; }
    /// <summary>
    /// Cheapest card by Cost. It returns null for an empty hand.
    /// </summary>
    Card Lowest(List<Card> hand) { Card best=null; foreach (var c in hand) if (best==null||Cost(c)<Cost(best)) best=c; return best; }

    Card LowestDefense(Card attack)
    {
        Card best = null; foreach (var c in ai) if (CanBeat(c, attack)) if (best == null || Cost(c) < Cost(best)) best = c; return best;
    }

    Card LowestMatching() { Card best=null; foreach(var c in ai) if(RankOnTable(c.Rank)) if(best==null||Cost(c)<Cost(best)) best=c; return best; }

    Card LowestTransfer()
    {
        if (!NoDefensePlayed() || attacks.Count == 0) return null;
        Card best = null;
        foreach (Card c in ai)
            if (c.Rank == attacks[0].Card.Rank)
                if (best == null || Cost(c) < Cost(best)) best = c;
        return best;
    }
    /// <summary>
    /// Adds 100 to trumps, so every non-trump is cheaper than every trump. With spades as trump,
    /// the computer spends the Ace of hearts before the Six of spades.
    /// </summary>
    int Cost(Card c) => (c.Suit == trump ? 100 : 0) + (int)c.Rank;

    /// <summary>
    /// 99 marks "no trump held". Two real trumps cannot tie, since the hands share no card, so
    /// equal values happen only when neither player has a trump, and then the first attacker is
    /// chosen by coin flip.
    /// </summary>
    bool PlayerHasLowestTrump() { int p=99,a=99; foreach(var c in player) if(c.Suit==trump) p=Mathf.Min(p,(int)c.Rank); foreach(var c in ai) if(c.Suit==trump) a=Mathf.Min(a,(int)c.Rank); return p==a?Random.value<.5f:p<a; }

    /// <summary>
    /// Pays a local match once. With a stake, a draw returns it, a win pays double, and a loss pays
    /// nothing. A practice match pays a flat 100, 250 or 25. XP is 35, 100 or 10. It returns the
    /// net gain; for example, a stake of 100 on a win pays 200 for a net gain of 100.
    /// </summary>
    int SettleMatch(bool won, bool draw)
    {
        if (rewardGiven) return 0;
        rewardGiven = true;
        int localStake = stakedCoins;
        int payout = localStake > 0
            ? draw ? localStake : won ? localStake * 2 : 0
            : draw ? 100 : won ? 250 : 25;
        int net = localStake > 0 ? payout - localStake : payout;
        PlayerDataStore.Data.coins += payout; stakedCoins = 0;
        PlayerDataStore.Data.xp += draw ? 35 : won ? 100 : 10;
        PlayerDataStore.Save();
        return net;
    }

    /// <summary>
    /// Sends the stored outcome and moves to the server and applies the returned profile. It uses
    /// the in-memory moves, or those in PendingAiMatchStore when the list is empty. Only one
    /// request runs at a time.
    /// </summary>
    IEnumerator SettleServerMatch()
    {
        if (progressionRequestBusy)
        {
            yield break;
        }
        if (!AuthSession.UsesServerProfile || string.IsNullOrWhiteSpace(serverMatchId) ||
            string.IsNullOrWhiteSpace(pendingSettlementOutcome))
        {
            Say("The server match could not be identified. Return to the menu and sign in again.");
            yield break;
        }
        progressionRequestBusy = true;
        settlementSaveFailed = false;
        SetNewGameButtonLabel("SAVING...");
        UI();
        PlayerProfileDto profile = null;
        string failure = null;
        yield return PlayerProfileService.SettleAiMatch(serverMatchId, pendingSettlementOutcome,
            serverActions.Count > 0 ? serverActions.ToArray() : PendingAiMatchStore.LoadActions(),
            value => profile = value, error => failure = error);
        progressionRequestBusy = false;
        if (!AuthSession.UsesServerProfile)
        {
            yield break;
        }
        if (PlayerProfileService.IsSessionExpiredError(failure))
        {
            FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
            yield break;
        }
        // A failed save leaves every piece of pending state in place, so RETRY SAVE through
        // NewGame, or the exit button, can try again.
        if (profile == null || !string.IsNullOrWhiteSpace(failure))
        {
            settlementSaveFailed = true;
            SetNewGameButtonLabel("RETRY SAVE  [R]");
            string safeFailure = string.IsNullOrWhiteSpace(failure)
                ? "The server returned no profile." : failure;
            Say("Result save failed: " + safeFailure + " Press RETRY SAVE or BACK.");
            UI();
            yield break;
        }
        // Only a successful save clears the match id, outcome, moves and stored pending record.
        // That lets NewGame start a fresh match.
        PlayerDataStore.ApplyServerProfile(profile);
        stakedCoins = 0;
        serverMatchId = string.Empty;
        pendingSettlementOutcome = string.Empty;
        serverDeckOrder = new string[0];
        serverActions.Clear();
        PendingAiMatchStore.Clear();
        string outcome = pendingSettlementMessage;
        pendingSettlementMessage = string.Empty;
        busy = false;
        settlementSaveFailed = false;
        SetNewGameButtonLabel("NEW GAME  [R]");
        Say(string.IsNullOrWhiteSpace(outcome) ? "Match result saved. New Game [R]" : outcome);
        UI();
    }

    void SetNewGameButtonLabel(string label)
    {
        if (newButton == null)
        {
            return;
        }
        TextMeshProUGUI text = newButton.GetComponentInChildren<TextMeshProUGUI>();
        if (text != null)
        {
            text.text = label;
        }
    }

    /// <summary>
    /// Shows the local player's name, avatar, role style and crown on the player badge. The
    /// fallback name PLAYER is never empty, so taking its first letter for the initial always
    /// works.
    /// </summary>
    void RefreshPlayerIdentity()
    {
        if (playerBadge == null) return;
        string name = string.IsNullOrWhiteSpace(PlayerDataStore.Data.playerName)
            ? "PLAYER" : PlayerDataStore.Data.playerName.Trim();
        TextMeshProUGUI title = playerBadge.Find("Username")?.GetComponent<TextMeshProUGUI>();
        if (title != null) title.text = name;
        RoyalTheme.ApplyUsernameStyle(title, PlayerDataStore.Data.accountRole);
        Sprite avatar = PlayerDataStore.ProfileAvatarSprite ?? ProfileAvatarPicker.DefaultPortrait;
        Image portrait = playerBadge.Find("AvatarMask/Portrait")?.GetComponent<Image>();
        if (portrait != null)
        {
            portrait.sprite = avatar;
            portrait.enabled = avatar != null;
        }
        TextMeshProUGUI initial = playerBadge.Find("AvatarMask/Initial")?.GetComponent<TextMeshProUGUI>();
        if (initial != null)
        {
            initial.text = avatar == null
                ? name.Substring(0, 1).ToUpperInvariant()
                : string.Empty;
        }
        SetMatchVipCrown(playerBadge, IsVipPlus(PlayerDataStore.Data.accountRole));
    }

    /// <summary>
    /// Roman numeral for a rank, clamped to 1..10.
    /// </summary>
    internal static string RomanRank(int rank)
    {
        string[] names = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
        return names[Mathf.Clamp(rank, 1, 10) - 1];
    }

    void RefreshHands() { RefreshPlayer(); RefreshAi(); }

    /// <summary>
    /// Sorts the hand and rebuilds every card view. Only cards still marked freshly dealt are
    /// animated, each starting 0.07 seconds after the previous new card.
    /// </summary>
    void RefreshPlayer()
    {
        player.Sort(CompareHandCards);
        if (compactMultiplayerLayout)
        {
            UpdateCompactPlayerHandSpacing();
        }
        else
        {
            UpdateHandSpacing(playerHandContainer, player.Count);
        }
        ClearHandCards(playerHandContainer, playerBadge);
        int dealIndex = 0;
        foreach (var c in player) {
            CardView visual=Instantiate(cardViewPrefab,playerHandContainer);
            // A null skin is passed here, so the choice of skin for the player's own cards is left
            // to CardView.Setup.
            visual.Setup(c,this,null);
            if(freshlyDealt.Remove(c)) StartCoroutine(AnimateDeal(visual.GetComponent<RectTransform>(),dealIndex++*.07f));
        }
        // The badge is kept as the first child, which UpdateHandSpacing relies on when sizing
        // child 0.
        if (playerBadge != null) playerBadge.SetAsFirstSibling();
    }

    /// <summary>
    /// Grows the card from 0.12 scale and a 14-degree tilt to full size with an ease-out cubic,
    /// fading it in over 0.28 seconds after its stagger delay.
    /// </summary>
    IEnumerator AnimateDeal(RectTransform rect,float delay)
    {
        rect.localScale=Vector3.one*.12f; rect.localRotation=Quaternion.Euler(0,0,-14f);
        var group=rect.GetComponent<CanvasGroup>(); if(group==null) group=rect.gameObject.AddComponent<CanvasGroup>(); group.alpha=0;
        if(delay>0) yield return new WaitForSeconds(delay);
        float time=0,duration=.28f;
        while(rect!=null&&time<duration)
        {
            time+=Time.deltaTime; float k=Mathf.Clamp01(time/duration), e=1-Mathf.Pow(1-k,3);
            rect.localScale=Vector3.one*Mathf.Lerp(.12f,1f,e); rect.localRotation=Quaternion.Euler(0,0,Mathf.Lerp(-14f,0f,e)); group.alpha=k; yield return null;
        }
        if(rect!=null){rect.localScale=Vector3.one;rect.localRotation=Quaternion.identity;group.alpha=1;}
    }

    /// <summary>
    /// Redraws the single opponent hand as card backs. It is skipped in compact mode, where each
    /// seat draws its own backs.
    /// </summary>
    void RefreshAi()
    {
        if (compactMultiplayerLayout)
        {
            return;
        }
        UpdateHandSpacing(opponentHandContainer, ai.Count); ClearHandCards(opponentHandContainer, opponentBadge);
        CardSkinDefinition backSkin = multiplayerMode
            ? multiplayerOpponentSkin : CardSkinCatalog.Default;
        for (int i = 0; i < ai.Count; i++) StyleCardBack(Instantiate(cardBackPrefab, opponentHandContainer), backSkin);
        if (opponentBadge != null) opponentBadge.SetAsFirstSibling();
    }

    /// <summary>
    /// Hand order: non-trumps first, grouped hearts, diamonds, clubs, spades, with ascending rank
    /// inside each suit; trumps come last, also ascending.
    /// </summary>
    int CompareHandCards(Card a, Card b)
    {
        bool aTrump = a.Suit == trump, bTrump = b.Suit == trump;
        if (aTrump != bTrump) return aTrump ? 1 : -1;
        int suitResult = HandSuitOrder(a.Suit).CompareTo(HandSuitOrder(b.Suit));
        return suitResult != 0 ? suitResult : a.Rank.CompareTo(b.Rank);
    }

    static int HandSuitOrder(Suit suit) => suit switch
    {
        Suit.Hearts => 0,
        Suit.Diamonds => 1,
        Suit.Clubs => 2,
        Suit.Spades => 3,
        _ => 4
    };

    void UpdateHandAccessories()
    {
        if (emoteButton != null)
        {
            RectTransform emote=emoteButton.GetComponent<RectTransform>();
            emote.anchorMin=emote.anchorMax=Vector2.zero;
            emote.anchoredPosition=new Vector2(BottomSideButtonInset,44f);
        }
    }

    /// <summary>
    /// Walks backwards so that indices stay valid while children are removed.
    /// </summary>
    static void ClearChildren(Transform t) { for (int i = t.childCount - 1; i >= 0; i--) Destroy(t.GetChild(i).gameObject); }

    static void ClearHandCards(Transform hand, RectTransform badge)
    {
        for (int i = hand.childCount - 1; i >= 0; i--)
        {
            if (badge == null || hand.GetChild(i) != badge)
                Destroy(hand.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Overlaps cards once the hand no longer fits. The natural width is 130 + 160 per card. For
    /// example, 6 cards need 1090; in a 1000-wide hand the spacing becomes (1000-170-840)/4 = -2.5,
    /// clamped to the range -92..20, and the badge widens to 175.
    /// </summary>
    static void UpdateHandSpacing(Transform handTransform, int cardCount)
    {
        var layout = handTransform.GetComponent<HorizontalLayoutGroup>();
        var handRect = handTransform as RectTransform;
        if (layout == null || handRect == null || cardCount <= 0) return;

        layout.childControlWidth = true;
        layout.childForceExpandWidth = false;
        float desiredWidth = 130f + cardCount * 140f + cardCount * 20f;
        bool compressed = desiredWidth > handRect.rect.width;
        float overlap = compressed
            ? (handRect.rect.width - 170f - cardCount * 140f) / Mathf.Max(1, cardCount - 2)
            : 20f;
        layout.spacing = Mathf.Clamp(overlap, -92f, 20f);
        if (handRect.childCount > 0)
        {
            // Child 0 is the badge, which both refresh methods keep first. Its width grows with
            // the overlap so that the cards do not cover it.
            LayoutElement firstLayout = handRect.GetChild(0).GetComponent<LayoutElement>();
            if (firstLayout != null)
            {
                firstLayout.preferredWidth = compressed
                    ? 170f + Mathf.Max(0f, -layout.spacing * 2f)
                    : 130f;
            }
        }
    }

    /// <summary>
    /// Applies the skin's back sprite and tint with a soft drop shadow. A green inset with a
    /// diamond mark is drawn only when the back has no sprite.
    /// </summary>
    static void StyleCardBack(GameObject cardBack, CardSkinDefinition skin)
    {
        CardSkinDefinition safeSkin = skin ?? CardSkinCatalog.Default;

        Image image = cardBack.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = CardSkinArt.GetBack(safeSkin);
            image.color = safeSkin.backTint;
            image.preserveAspect = true;
        }

        Outline outline = cardBack.GetComponent<Outline>();
        if (outline == null) outline = cardBack.AddComponent<Outline>();
        outline.enabled = false;

        Shadow shadow = cardBack.GetComponent<Shadow>();
        if (shadow == null) shadow = cardBack.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, .28f);
        shadow.effectDistance = new Vector2(4f, -4f);

        if (image != null && image.sprite != null)
        {
            return;
        }

        GameObject inset = MakePanel(cardBack.transform, "BackInset", new Vector2(.5f, .5f),
            Vector2.zero, new Vector2(112f, 172f), RoyalTheme.Green);
        Outline insetOutline = inset.AddComponent<Outline>();
        insetOutline.effectColor = RoyalTheme.WithAlpha(safeSkin.accent, .65f);
        insetOutline.effectDistance = new Vector2(2f, -2f);

        TextMeshProUGUI mark = MakeText(inset.transform, "Mark",
            new Vector2(.5f, .5f), Vector2.zero, new Vector2(100f, 100f), 48f);
        mark.text = "♦";
        mark.color = RoyalTheme.WithAlpha(safeSkin.accent, .8f);
        mark.fontStyle = FontStyles.Bold;
    }

    /// <summary>
    /// Tries a single sprite, then the first sub-sprite, then a whole-texture sprite built from the
    /// resource. It returns null when none exists.
    /// </summary>
    internal static Sprite LoadArtSprite(string resourcePath)
    {
        Sprite direct = Resources.Load<Sprite>(resourcePath);
        if (direct != null) return direct;

        Sprite[] all = Resources.LoadAll<Sprite>(resourcePath);
        if (all != null && all.Length > 0) return all[0];

        Texture2D texture = Resources.Load<Texture2D>(resourcePath);
        if (texture == null) return null;
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(.5f, .5f), 100f);
    }

    /// <summary>
    /// Lays out attack and defense pairs in a centred row. Spacing is tablePairSpacing, narrowed to
    /// fit. For example, with 6 attacks on a 1120-wide table, 1020/5 = 204 exceeds 165, so cards
    /// sit 165 apart, starting at x = -412.5.
    /// </summary>
    void Arrange()
    {
        if (attacks.Count == 0) return;

        RectTransform tableRect = tableArea as RectTransform;
        float available = tableRect != null ? Mathf.Max(700f, tableRect.rect.width - 100f) : 1000f;
        float spacing = attacks.Count <= 1
            ? 0f : Mathf.Min(tablePairSpacing, available / (attacks.Count - 1));
        float startX = -(attacks.Count - 1) * spacing * .5f;
        for (int i = 0; i < attacks.Count; i++)
        {
            // Small fixed variation: tilts cycle -1.5, 0 and 1.5 degrees and heights alternate by
            // 3 units, so that pairs look hand-placed but stay stable between calls.
            float attackRotation = (i % 3 - 1) * 1.5f;
            Vector2 position = new Vector2(startX + i * spacing, i % 2 == 0 ? -3f : 3f);

            RectTransform attackRect = attacks[i].GetComponent<RectTransform>();
            attackRect.pivot = attackRect.anchorMin = attackRect.anchorMax = new Vector2(.5f, .5f);
            attackRect.anchoredPosition = position;
            attackRect.localRotation = Quaternion.Euler(0f, 0f, attackRotation);
            attackRect.SetSiblingIndex(i);

            if (defenses[i] == null) continue;
            RectTransform defenseRect = defenses[i].GetComponent<RectTransform>();
            defenseRect.pivot = defenseRect.anchorMin = defenseRect.anchorMax = new Vector2(.5f, .5f);
            defenseRect.anchoredPosition = position + defenseCardOffset;
            defenseRect.localRotation = Quaternion.Euler(0f, 0f, i % 2 == 0 ? -7f : 7f);
            defenseRect.localScale = Vector3.one * .82f;
            // Each defense is moved to the last sibling, so it draws above all attack cards.
            defenseRect.SetAsLastSibling();
        }
    }

    void Say(string s) { if (statusText != null) statusText.text = s; }
    /// <summary>
    /// Refreshes the computer-mode HUD and buttons from the current flags. It needs deck and the
    /// buttons to exist.
    /// </summary>
    void UI()
    {
        if (multiplayerMode) { MultiplayerUI(); return; }
        string betLabel = matchBet > 0 ? matchBet.ToString("N0") : "PRACTICE";
        // TMP space tags pad the labels so that the values line up in one column.
        string statsBet = (matchBet > 0 ? "BET<space=102>" : "BET<space=52>") + betLabel;
        if(statsText!=null)statsText.text=$"CARDS LEFT<space=36>{deck.Count}\n\nOPPONENT<space=42>{ai.Count}\n\n{statsBet}\n\nWIN XP<space=65><color=#E8B44C>+100</color>";
        if (deckCountText != null) deckCountText.text = $"{deck.Count} CARDS";
        if(deckBackDisplay!=null)deckBackDisplay.SetActive(deck.Count>1);
        // TAKE only while defending an open attack on the player's own turn. RESEND additionally
        // needs a selected card that can transfer. PASS or DONE only while attacking with every
        // card covered or the computer taking.
        takeButton.gameObject.SetActive(!gameOver && !playerAttacks && awaitingDefense && !busy);
        transferButton.gameObject.SetActive(!gameOver && !playerAttacks && awaitingDefense && !busy && selected != null && CanPlayerTransfer(selected.Card));
        passButton.gameObject.SetActive(!gameOver && playerAttacks && (AllCovered() || aiTaking) && !busy);
        passButton.GetComponentInChildren<TextMeshProUGUI>().text = aiTaking ? "DONE  [SPACE]" : "PASS  [SPACE]";
        // NEW GAME is hidden while a server save is running, so a second settlement cannot be
        // started from it.
        newButton.gameObject.SetActive(gameOver && !progressionRequestBusy);
        int coins = PlayerDataStore.Data.coins;
        PlayerDataStore.GetRankProgress(out int rank, out int xpInRank, out int xpNeeded);
        if (xpText != null) xpText.text = rank == 10 ? "MAX RANK" : $"XP  {xpInRank:N0} / {xpNeeded:N0}";
        if (profileText != null) profileText.text = $"COINS  {coins:N0}";
        if (currentRankIcon != null) currentRankIcon.sprite = RankSprite(rank);
        if (nextRankIcon != null)
        {
            nextRankIcon.sprite = RankSprite(Mathf.Min(10, rank + 1));
            nextRankIcon.color = rank == 10 ? new Color(1f, 1f, 1f, .35f) : Color.white;
        }
        if (opponentRankIcon != null) opponentRankIcon.sprite = RankSprite(aiRank);
        // Full bar at the top rank; otherwise the fraction of XP gained within the current rank.
        targetXpFill = rank == 10 ? 1f : xpInRank / (float)xpNeeded;
        UpdateExitButton();
    }

    /// <summary>
    /// Multiplayer HUD. Buttons follow the server's canTake, canPass and canTransfer flags rather
    /// than local rules. NEW GAME and READY stay hidden.
    /// </summary>
    void MultiplayerUI()
    {
        string betLabel = matchBet.ToString("N0");
        if (statsText != null)
        {
            statsText.text = compactMultiplayerLayout
                ? $"DECK<space=82>{multiplayerDeckCount}\n\nPLAYERS<space=55>{multiplayerSeats.Count + 1}\n\nBET<space=92>{betLabel}"
                : $"DECK<space=82>{multiplayerDeckCount}\n\nPLAYERS\n<size=18>{multiplayerOpponentSummary}</size>\n\nBET<space=92>{betLabel}";
        }
        if (deckCountText != null) deckCountText.text = $"{multiplayerDeckCount} CARDS";
        // The back card is shown only while more than one card remains, and the trump card while
        // any card remains.
        if (deckBackDisplay != null) deckBackDisplay.SetActive(multiplayerDeckCount > 1);
        if (trumpDisplay != null) trumpDisplay.gameObject.SetActive(multiplayerDeckCount > 0);
        bool active = !gameOver && !busy && multiplayerState != null;
        if (takeButton != null) takeButton.gameObject.SetActive(active && multiplayerState.canTake);
        if (transferButton != null)
            transferButton.gameObject.SetActive(active && selected != null && CanMultiplayerTransfer(selected.Card));
        if (passButton != null)
        {
            passButton.gameObject.SetActive(active && multiplayerState.canPass);
            TextMeshProUGUI text = passButton.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null) text.text = multiplayerState != null && multiplayerState.phase == "taking" ? "DONE  [SPACE]" : "PASS  [SPACE]";
        }
        if (newButton != null) newButton.gameObject.SetActive(false);
        if (readyButton != null) readyButton.gameObject.SetActive(false);
        int coins = PlayerDataStore.Data.coins;
        PlayerDataStore.GetRankProgress(out int rank, out int xpInRank, out int xpNeeded);
        if (xpText != null) xpText.text = rank == 10 ? "MAX RANK" : $"XP  {xpInRank:N0} / {xpNeeded:N0}";
        if (profileText != null) profileText.text = $"COINS  {coins:N0}";
        if (currentRankIcon != null) currentRankIcon.sprite = RankSprite(rank);
        if (nextRankIcon != null)
        {
            nextRankIcon.sprite = RankSprite(Mathf.Min(10, rank + 1));
            nextRankIcon.color = rank == 10 ? new Color(1f, 1f, 1f, .35f) : Color.white;
        }
        targetXpFill = rank == 10 ? 1f : xpInRank / (float)xpNeeded;
        UpdateExitButton();
    }

    void AnimateXpBar()
    {
        if (xpLiquidRect == null) return;
        // Moves at 0.32 of the bar per real second, so a full sweep takes about three seconds,
        // independent of the time scale.
        displayedXpFill = Mathf.MoveTowards(displayedXpFill, targetXpFill, Time.unscaledDeltaTime * .32f);
        Vector2 anchorMax = xpLiquidRect.anchorMax;
        anchorMax.x = displayedXpFill;
        xpLiquidRect.anchorMax = anchorMax;
        if (xpFill != null) xpFill.color = RoyalTheme.Gold;
    }

    /// <summary>
    /// Builds the whole match HUD under the first Canvas found: backdrop, table area, coin, XP,
    /// stats and deck panels, both badges with emote bubbles, the emote menu and all buttons. It
    /// needs the serialized hand containers and prefabs to be set.
    /// </summary>
    void BuildUI()
    {
        Canvas canvas = FindAnyObjectByType<Canvas>();
        RectTransform playerHandRect = playerHandContainer as RectTransform;
        if (playerHandRect != null)
        {
            playerHandRect.anchoredPosition += Vector2.up * 58f;
        }

        GameObject feltGo = new GameObject("FeltBackdrop", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        feltGo.transform.SetParent(canvas.transform, false);
        feltGo.transform.SetAsFirstSibling();
        var feltRect = feltGo.GetComponent<RectTransform>();
        feltRect.anchorMin = Vector2.zero; feltRect.anchorMax = Vector2.one; feltRect.offsetMin = feltRect.offsetMax = Vector2.zero;
        var felt = feltGo.GetComponent<Image>();
        // The cast tests the reference itself rather than Unity's destroyed-object check. A load
        // that returned nothing is retried the next time, while a loaded sprite is kept.
        if ((object)tableSprite == null) tableSprite = LoadArtSprite("Art/DurakRoyaleTable");
        felt.sprite = tableSprite; felt.type = Image.Type.Simple; felt.preserveAspect = false;
        felt.color = tableSprite != null ? Color.white : new Color(.035f,.16f,.12f);

        if (tableArea == null) { var g = new GameObject("TableArea", typeof(RectTransform)); g.transform.SetParent(canvas.transform, false); tableArea = g.GetComponent<RectTransform>(); }
        // A missing table area is created. Either way it is centred, 1120 by 270, and 45 units
        // below the middle.
        var rect=(RectTransform)tableArea; rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f);
        rect.anchoredPosition=new Vector2(0,-45); rect.sizeDelta=new Vector2(1120,270);

        var coins = MakePanel(canvas.transform, "CoinsPanel", new Vector2(1, 1), new Vector2(-120, -30), new Vector2(220, 48), new Color(.025f,.07f,.06f,.94f));
        RoyalButtonSkin.ApplyCurrencyPanel(coins.GetComponent<Image>());
        DecorateHudPanel(coins);
        Sprite currencyIcon = LoadArtSprite("UI/CoinCurrency");
        if (currencyIcon != null)
        {
            Image icon = MakePanel(coins.transform, "CoinIcon", new Vector2(0f, 0.5f),
                new Vector2(27f, 0f), new Vector2(34f, 34f), Color.white)
                .GetComponent<Image>();
            icon.sprite = currencyIcon;
            icon.preserveAspect = true;
            icon.raycastTarget = false;
        }
        profileText = MakeText(coins.transform, "Coins", new Vector2(.5f, .5f), new Vector2(-2, 0), new Vector2(154, 40), 16f);
        profileText.fontStyle = FontStyles.Bold;
        var xpFrame = MakePanel(canvas.transform, "XPFrame", new Vector2(.5f, 0), new Vector2(0, 44), new Vector2(650, 72), RoyalTheme.WithAlpha(RoyalTheme.DeepSoft, .96f));
        RoyalButtonSkin.ApplyLobbyPanel(xpFrame.GetComponent<Image>(), false);
        DecorateHudPanel(xpFrame);
        var track = MakePanel(xpFrame.transform, "XPTrack", new Vector2(.5f, .5f), new Vector2(0, -12), new Vector2(430, 10), RoyalTheme.Hairline);
        var liquidGo = new GameObject("LiquidXP", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        liquidGo.transform.SetParent(track.transform, false);
        xpLiquidRect = liquidGo.GetComponent<RectTransform>();
        xpLiquidRect.anchorMin = Vector2.zero;
        xpLiquidRect.anchorMax = new Vector2(0, 1);
        xpLiquidRect.offsetMin = Vector2.zero;
        xpLiquidRect.offsetMax = Vector2.zero;
        xpFill = liquidGo.GetComponent<Image>();
        xpFill.color = RoyalTheme.Gold;
        xpText = MakeText(xpFrame.transform, "XPText", new Vector2(.5f,.5f), new Vector2(0,13), new Vector2(430,26), 14f);
        xpText.fontStyle = FontStyles.Bold;
        currentRankIcon = MakePanel(xpFrame.transform, "CurrentRankIcon", new Vector2(.5f,.5f),
            new Vector2(-270,0), new Vector2(68,68), Color.white).GetComponent<Image>();
        currentRankIcon.preserveAspect = true;
        nextRankIcon = MakePanel(xpFrame.transform, "NextRankIcon", new Vector2(.5f,.5f),
            new Vector2(270,0), new Vector2(68,68), Color.white).GetComponent<Image>();
        nextRankIcon.preserveAspect = true;
        PlayerDataStore.GetRankProgress(out int currentRank, out int currentXp, out int neededXp);
        currentRankIcon.sprite = RankSprite(currentRank);
        nextRankIcon.sprite = RankSprite(Mathf.Min(10, currentRank + 1));
        xpText.text = currentRank == 10 ? "MAX RANK" : $"XP  {currentXp:N0} / {neededXp:N0}";
        // The shown and target fill start equal, so the bar does not animate from empty when the
        // screen first opens.
        targetXpFill = displayedXpFill = currentRank == 10 ? 1f : currentXp / (float)neededXp;
        Vector2 displayedFillMax = xpLiquidRect.anchorMax;
        displayedFillMax.x = displayedXpFill;
        xpLiquidRect.anchorMax = displayedFillMax;
        statusText = MakeText(canvas.transform, "Status", new Vector2(.5f,.5f), new Vector2(0,175), new Vector2(900,48), 24f);
        statusText.fontStyle = FontStyles.Bold;
        var stats = MakePanel(canvas.transform, "StatsPanel", new Vector2(0,.5f), new Vector2(142,25), new Vector2(254,306), new Color(.025f,.07f,.06f,.94f));
        RoyalButtonSkin.ApplyLobbyPanel(stats.GetComponent<Image>(), false);
        DecorateHudPanel(stats);
        var statsTitle=MakeText(stats.transform,"Title",new Vector2(.5f,1),new Vector2(0,-30),new Vector2(220,38),21);
        statsTitle.text="MATCH STATS"; statsTitle.fontStyle=FontStyles.Bold;
        statsTitle.color=new Color(.93f,.76f,.39f);
        MakePanel(stats.transform, "GoldDivider", new Vector2(.5f,1), new Vector2(0,-58), new Vector2(206,2),
            new Color(.77f,.55f,.22f,.8f));
        statsText=MakeText(stats.transform,"Stats",new Vector2(.5f,.5f),new Vector2(0,-28),new Vector2(212,205),18);
        statsText.alignment=TextAlignmentOptions.TopLeft;
        statsText.fontStyle=FontStyles.Bold;
        statsText.lineSpacing=8f;
        var deckPanel=MakePanel(canvas.transform,"DeckPanel",new Vector2(1,.5f),new Vector2(-150,25),new Vector2(270,380),new Color(.025f,.07f,.06f,.94f));
        RoyalButtonSkin.ApplyLobbyPanel(deckPanel.GetComponent<Image>(), false);
        DecorateHudPanel(deckPanel);
        var deckTitle=MakeText(deckPanel.transform,"Title",new Vector2(.5f,1),new Vector2(0,-30),new Vector2(235,40),23);
        deckTitle.text="TRUMP"; deckTitle.fontStyle=FontStyles.Bold;
        deckDisplay=new GameObject("CardStack",typeof(RectTransform)).transform;
        deckDisplay.SetParent(deckPanel.transform,false);
        RectTransform deckRect=(RectTransform)deckDisplay;
        deckRect.anchorMax=deckRect.anchorMin=new Vector2(.5f,.5f);
        deckRect.anchoredPosition=new Vector2(0,0);
        deckRect.sizeDelta=new Vector2(220,275);
        deckCountText=MakeText(deckPanel.transform,"Count",new Vector2(.5f,0),new Vector2(0,24),new Vector2(230,34),19);

        // Badges are children of the hand containers, so the hands' layout groups position them
        // alongside the cards.
        opponentBadge = MakePlayerBadge(opponentHandContainer, "OpponentBadge", "AI", "VIKTOR",
            Vector2.zero, new Vector2(.5f, .5f), multiplayerMode ? 1 : aiRank, !multiplayerMode);
        opponentTimerRing = opponentBadge.Find("TurnTimerRing")?.GetComponent<Image>();
        opponentRankIcon = opponentBadge.Find("OpponentRank/RankIcon")?.GetComponent<Image>();
        playerBadge = MakePlayerBadge(playerHandContainer, "PlayerBadge", "P", PlayerDataStore.Data.playerName,
            Vector2.zero, new Vector2(.5f, .5f));
        playerTimerRing = playerBadge.Find("TurnTimerRing")?.GetComponent<Image>();
        var playerEmote = MakePanel(playerBadge, "PlayerEmoteBubble", new Vector2(.5f,.5f),
            new Vector2(48f,106f), new Vector2(180f,170f), Color.clear);
        playerEmoteImage = MakePanel(playerEmote.transform, "Sticker", new Vector2(.5f,.5f),
            Vector2.zero, new Vector2(170f,170f), Color.white).GetComponent<Image>();
        playerEmoteImage.preserveAspect = true;
        playerEmoteImage.raycastTarget = false;
        playerEmoteText = MakeText(playerEmote.transform, "PlayerEmote", new Vector2(.5f,.5f), Vector2.zero, new Vector2(165,120), 26);
        playerEmoteText.font = EmoteFont();
        playerEmoteText.color = new Color(1f,.82f,.26f); playerEmoteText.fontStyle=FontStyles.Bold;
        var playerEmoteCanvas=playerEmote.AddComponent<Canvas>(); playerEmoteCanvas.overrideSorting=true; playerEmoteCanvas.sortingOrder=250;
        playerEmote.SetActive(false);
        var oppEmote = MakePanel(opponentBadge, "OpponentEmoteBubble", new Vector2(.5f,.5f),
            new Vector2(48f,-115f), new Vector2(180f,170f), Color.clear);
        opponentEmoteImage = MakePanel(oppEmote.transform, "Sticker", new Vector2(.5f,.5f),
            Vector2.zero, new Vector2(170f,170f), Color.white).GetComponent<Image>();
        opponentEmoteImage.preserveAspect = true;
        opponentEmoteImage.raycastTarget = false;
        opponentEmoteText = MakeText(oppEmote.transform, "OpponentEmote", new Vector2(.5f,.5f), Vector2.zero, new Vector2(165,120), 26);
        opponentEmoteText.font = EmoteFont();
        opponentEmoteText.color = RoyalTheme.Mint; opponentEmoteText.fontStyle=FontStyles.Bold;
        var oppEmoteCanvas=oppEmote.AddComponent<Canvas>(); oppEmoteCanvas.overrideSorting=true; oppEmoteCanvas.sortingOrder=250;
        oppEmote.SetActive(false);
        emoteButton = MakeButton(canvas.transform, "Emotes", "EMOTES", Vector2.zero, ToggleEmotes);
        var emoteRect=emoteButton.GetComponent<RectTransform>(); emoteRect.anchorMin=emoteRect.anchorMax=Vector2.zero;
        emoteRect.anchoredPosition=new Vector2(BottomSideButtonInset,44); emoteRect.sizeDelta=new Vector2(130,58);
        var emoteLabel=emoteButton.GetComponentInChildren<TextMeshProUGUI>();emoteLabel.rectTransform.sizeDelta=new Vector2(108,48);emoteLabel.fontSize=19;emoteLabel.fontStyle=FontStyles.Bold;
        emoteMenu = MakePanel(canvas.transform, "EmoteMenu", new Vector2(0,0), new Vector2(520,288), new Vector2(620,430), new Color(.025f,.07f,.06f,.98f));
        RoyalButtonSkin.ApplyLobbyPanel(emoteMenu.GetComponent<Image>(), false);
        DecorateHudPanel(emoteMenu);
        RebuildEmoteMenu();
        emoteMenu.SetActive(false);
        takeButton = MakeButton(canvas.transform, "Take", "TAKE  [T]", Vector2.zero, TakeCards);
        // Bottom-right buttons sit 445, 400 and 300 units in from the right edge.
        PlaceBottomRight(takeButton, new Vector2(-BottomSideButtonInset,44), new Vector2(130,58));
        transferButton = MakeButton(canvas.transform, "Transfer", "RESEND", Vector2.zero, TransferSelected);
        PlaceBottomRight(transferButton, new Vector2(-300,44), new Vector2(140,58));
        passButton = MakeButton(canvas.transform, "Pass", "PASS  [SPACE]", Vector2.zero, PassAttack);
        PlaceBottomRight(passButton, new Vector2(-400,44), new Vector2(190,58));
        newButton = MakeButton(canvas.transform, "NewGame", "NEW GAME  [R]", Vector2.zero, NewGame);
        readyButton = MakeButton(canvas.transform, "Ready", "READY", Vector2.zero, ReadyUp);
        var readyRect=readyButton.GetComponent<RectTransform>();readyRect.sizeDelta=new Vector2(320,84);
        var readyText=readyButton.GetComponentInChildren<TextMeshProUGUI>();readyText.color=new Color(.025f,.07f,.06f);readyText.fontSize=30;readyText.fontStyle=FontStyles.Bold;
        exitButton = MakeButton(canvas.transform, "ExitMatch", "‹  BACK", Vector2.zero, ExitOrSurrender);
        var exitRect=exitButton.GetComponent<RectTransform>();exitRect.anchorMin=exitRect.anchorMax=new Vector2(0,1);exitRect.anchoredPosition=new Vector2(105,-48);exitRect.sizeDelta=new Vector2(180,54);
        UpdateHandAccessories();
    }

    /// <summary>
    /// Builds an 8x32 gradient from deep to bright cyan, with a soft white band around 72% of the
    /// height.
    /// </summary>
    static Sprite XpFluidSprite()
    {
        if (xpFluidSprite != null && xpFluidSprite.texture != null) return xpFluidSprite;
        Texture2D texture = new Texture2D(8, 32, TextureFormat.RGBA32, false)
        {
            name = "CyanXpFluid", filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
        };
        Color[] pixels = new Color[256];
        Color deep = new Color(.005f, .30f, .48f), bright = new Color(.02f, .88f, 1f);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                float v = y / 31f;
                Color color = Color.Lerp(deep, bright, Mathf.SmoothStep(0f, 1f, v));
                float meniscus = Mathf.Exp(-Mathf.Pow((v - .72f) * 9f, 2f));
                pixels[y * 8 + x] = Color.Lerp(color, Color.white, meniscus * .48f);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        xpFluidSprite = Sprite.Create(texture, new Rect(0, 0, 8, 32), new Vector2(.5f, .5f), 100f);
        xpFluidSprite.name = "CyanXpFluid";
        xpFluidSprite.hideFlags = HideFlags.HideAndDontSave;
        return xpFluidSprite;
    }

    /// <summary>
    /// Anchors the button to the bottom-right corner and fits its label 22 by 10 units inside.
    /// </summary>
    static void PlaceBottomRight(Button button, Vector2 position, Vector2 size)
    {
        RectTransform rect = button.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(1, 0);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
        if (label != null) label.rectTransform.sizeDelta = size - new Vector2(22, 10);
    }

    /// <summary>
    /// Menu button for an emote: its art when available, otherwise a one- or two-line chat bubble
    /// with auto-sized text.
    /// </summary>
    void MakeEmoteChoice(EmoteDefinition emote, Vector2 position)
    {
        Button button = MakeButton(emoteMenu.transform, emote.id, "", position,
            () => SendEmote(emote));
        button.GetComponent<RectTransform>().sizeDelta = new Vector2(132, 90);
        RoyalButtonSkin.ApplyEmotePanel(button.GetComponent<Image>());
        Sprite art = EmoteArt.Get(emote);
        if (art != null)
        {
            Image image = MakePanel(button.transform, "Art", new Vector2(.5f,.5f),
                Vector2.zero, new Vector2(80,80), Color.white).GetComponent<Image>();
            image.sprite = art;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }
        else
        {
            bool twoLineBubble = RoyalButtonSkin.NeedsTwoLineChatBubble(emote.bubbleText);
            Vector2 bubbleSize = twoLineBubble
                ? new Vector2(126, 84) : new Vector2(112, 68);
            Image bubble = MakePanel(button.transform, "ChatBubble", new Vector2(.5f,.5f),
                Vector2.zero, bubbleSize, Color.white).GetComponent<Image>();
            bubble.raycastTarget = false;
            RoyalButtonSkin.ApplyChatBubble(bubble, twoLineBubble);
            TextMeshProUGUI bubbleLabel = MakeText(bubble.transform, "Text",
                new Vector2(.5f,.5f), new Vector2(0, twoLineBubble ? 7f : 4f),
                twoLineBubble ? new Vector2(108, 60) : new Vector2(100, 49),
                twoLineBubble ? 18 : 20);
            bubbleLabel.text = RoyalButtonSkin.FormatChatBubbleText(emote.bubbleText);
            bubbleLabel.font = RoyalButtonSkin.ChatBubbleFont;
            bubbleLabel.color = new Color(.035f, .040f, .037f, 1f);
            bubbleLabel.fontStyle = FontStyles.Bold;
            bubbleLabel.fontWeight = FontWeight.Bold;
            bubbleLabel.enableAutoSizing = true;
            bubbleLabel.fontSizeMin = 10f;
            bubbleLabel.fontSizeMax = twoLineBubble ? 18 : 20;
            bubbleLabel.textWrappingMode = TextWrappingModes.NoWrap;
        }
    }

    /// <summary>
    /// Greyed, non-clickable placeholder showing the 1-based slot number and a plus sign.
    /// </summary>
    void MakeEmptyEmoteSlot(int slot, Vector2 position)
    {
        GameObject slotPanel = MakePanel(emoteMenu.transform, "EmptySlot_" + slot,
            new Vector2(.5f,.5f), position, new Vector2(132,90), Color.white);
        Image slotImage=slotPanel.GetComponent<Image>();
        RoyalButtonSkin.ApplyEmotePanel(slotImage);
        slotImage.color=new Color(1,1,1,.30f);
        slotImage.raycastTarget = false;
        TextMeshProUGUI number = MakeText(slotPanel.transform, "Number",
            new Vector2(0,1), new Vector2(16,-14), new Vector2(30,20), 11);
        number.text = (slot + 1).ToString();
        number.alignment=TextAlignmentOptions.Center;
        number.color=RoyalTheme.WithAlpha(RoyalTheme.Gold,.70f); number.fontStyle=FontStyles.Bold;
        TextMeshProUGUI plus = MakeText(slotPanel.transform, "Plus",
            new Vector2(.5f,.5f), Vector2.zero, new Vector2(60,50), 30);
        plus.text="+";
        plus.color=RoyalTheme.WithAlpha(RoyalTheme.Muted,.58f);
        plus.fontStyle=FontStyles.Bold;
    }

    /// <summary>
    /// Lays out the 12 equipped-emote slots in a 4 by 3 grid. Slot s goes to column s % 4 and row s
    /// / 4, at x = -216 + 144·column and y = 72 - 102·row; slot 5, for example, lands at (-72,
    /// -30). equippedEmotes must have at least 12 entries.
    /// </summary>
    void RebuildEmoteMenu()
    {
        if (emoteMenu == null) return;
        ClearChildren(emoteMenu.transform);
        TextMeshProUGUI title=MakeText(emoteMenu.transform,"Title",new Vector2(.5f,1),
            new Vector2(-145,-36),new Vector2(280,36),24);
        title.text="MATCH EMOTES";
        title.alignment=TextAlignmentOptions.Left;
        title.fontStyle=FontStyles.Bold;
        title.color=new Color(.93f,.76f,.39f);
        TextMeshProUGUI help=MakeText(emoteMenu.transform,"Help",new Vector2(.5f,1),
            new Vector2(-118,-67),new Vector2(335,25),13);
        help.text="Choose a reaction to send";
        help.alignment=TextAlignmentOptions.Left;
        help.color=RoyalTheme.Muted;
        MakePanel(emoteMenu.transform,"HeaderDivider",new Vector2(.5f,1),
            new Vector2(0,-92),new Vector2(566,2),
            RoyalTheme.WithAlpha(RoyalTheme.GoldDark,.72f)).GetComponent<Image>().raycastTarget=false;
        int filled = 0;
        for (int slot = 0; slot < 12; slot++)
        {
            EmoteDefinition emote = EmoteCatalog.ById(PlayerDataStore.Data.equippedEmotes[slot]);
            int row = slot / 4;
            int column = slot % 4;
            Vector2 position = new Vector2(-216f + column * 144f, 72f - row * 102f);
            // A slot counts as filled only when its emote exists and is still owned. Otherwise it
            // shows as empty.
            if (emote != null && PlayerDataStore.Owns(emote.id))
            {
                MakeEmoteChoice(emote, position);
                filled++;
            }
            else
            {
                MakeEmptyEmoteSlot(slot, position);
            }
        }
        TextMeshProUGUI count=MakeText(emoteMenu.transform,"Count",new Vector2(1,1),
            new Vector2(-145,-38),new Vector2(150,28),13);
        count.text=$"{filled} / 12";
        count.alignment=TextAlignmentOptions.Center;
        count.fontStyle=FontStyles.Bold;
        count.color=RoyalTheme.Mint;
        Button close=MakeButton(emoteMenu.transform,"CloseEmotes","X",new Vector2(270,174),ToggleEmotes);
        RectTransform closeRect=close.GetComponent<RectTransform>(); closeRect.sizeDelta=new Vector2(44,38);
        TextMeshProUGUI closeText=close.GetComponentInChildren<TextMeshProUGUI>(); closeText.fontSize=17; closeText.rectTransform.sizeDelta=new Vector2(34,30);
        TextMeshProUGUI caption=MakeText(emoteMenu.transform,"InventoryHint",new Vector2(.5f,0),
            new Vector2(0,18),new Vector2(500,24),12);
        caption.text="EDIT YOUR LOADOUT IN INVENTORY";
        caption.color=RoyalTheme.WithAlpha(RoyalTheme.Muted,.76f);
        caption.characterSpacing=1.5f;
    }

    /// <summary>
    /// Creates the emote font asset once from the font resource. It falls back to TMP's default
    /// font asset when the resource is missing.
    /// </summary>
    static TMP_FontAsset EmoteFont()
    {
        if (emoteFont != null) return emoteFont;
        Font source = Resources.Load<Font>("Fonts/EmoteDisplay");
        if (source != null) emoteFont = TMP_FontAsset.CreateFontAsset(source);
        return emoteFont != null ? emoteFont : TMP_Settings.defaultFontAsset;
    }

    /// <summary>
    /// White disc mask: alpha is 64 minus the distance from the centre, clamped, which gives an
    /// edge one pixel wide with antialiasing.
    /// </summary>
    static Sprite AvatarCircleSprite()
    {
        if (avatarCircleSprite != null && avatarCircleSprite.texture != null) return avatarCircleSprite;
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
        {
            name = "AvatarCircleMask", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color[] pixels = new Color[128 * 128];
        Vector2 centre = new Vector2(63.5f, 63.5f);
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), centre);
                float alpha = Mathf.Clamp01(64f - distance);
                pixels[y * 128 + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        avatarCircleSprite = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 100f);
        avatarCircleSprite.name = "AvatarCircleMask";
        avatarCircleSprite.hideFlags = HideFlags.HideAndDontSave;
        return avatarCircleSprite;
    }

    /// <summary>
    /// Ring texture: the product of the outer and inner ramps is opaque between about radius 54 and
    /// 62, with one-pixel soft edges on both sides.
    /// </summary>
    static Sprite AvatarRingSprite()
    {
        if (avatarRingSprite != null && avatarRingSprite.texture != null) return avatarRingSprite;
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
        {
            name = "AvatarTurnRing", filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
        };
        Color[] pixels = new Color[128 * 128];
        Vector2 centre = new Vector2(63.5f, 63.5f);
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), centre);
                float outer = Mathf.Clamp01(63f - distance);
                float inner = Mathf.Clamp01(distance - 53f);
                pixels[y * 128 + x] = new Color(1f, 1f, 1f, outer * inner);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        avatarRingSprite = Sprite.Create(texture, new Rect(0, 0, 128, 128),
            new Vector2(.5f, .5f), 100f);
        avatarRingSprite.name = "AvatarTurnRing";
        avatarRingSprite.hideFlags = HideFlags.HideAndDontSave;
        return avatarRingSprite;
    }

    /// <summary>
    /// Builds a badge with timer ring, masked portrait, initial, crown and username, adding
    /// identity glass and a rank icon for OpponentBadge only. Other code finds these children by
    /// name, so renaming them breaks those lookups.
    /// </summary>
    static RectTransform MakePlayerBadge(Transform parent, string name, string initial,
        string username, Vector2 position, Vector2 anchor, int displayedRank = 0,
        bool useAiPortrait = false)
    {
        GameObject badge = new GameObject(name, typeof(RectTransform));
        badge.transform.SetParent(parent, false);
        RectTransform rect = badge.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position; rect.sizeDelta = new Vector2(130f, 125f);
        LayoutElement layout = badge.AddComponent<LayoutElement>();
        layout.preferredWidth = 130f; layout.preferredHeight = 125f;
        layout.flexibleWidth = 0f; layout.flexibleHeight = 0f;

        if (name == "OpponentBadge")
        {
            Image identityGlass = MakePanel(badge.transform, "IdentityGlass",
                new Vector2(.5f, .5f), new Vector2(-80f, 13f), new Vector2(160f, 98f),
                new Color(.002f, .012f, .011f, .56f)).GetComponent<Image>();
            identityGlass.raycastTarget = false;
            RoyalButtonSkin.ApplyIdentityGlass(identityGlass);
            Shadow glassShadow = identityGlass.gameObject.AddComponent<Shadow>();
            glassShadow.effectColor = new Color(0f, 0f, 0f, .58f);
            glassShadow.effectDistance = new Vector2(0f, -5f);
        }

        Image turnTimer = MakePanel(badge.transform, "TurnTimerRing", new Vector2(.5f, .5f),
            new Vector2(0, 13), new Vector2(98, 98), Color.white).GetComponent<Image>();
        turnTimer.sprite = AvatarRingSprite();
        turnTimer.type = Image.Type.Filled;
        turnTimer.fillMethod = Image.FillMethod.Radial360;
        turnTimer.fillOrigin = (int)Image.Origin360.Top;
        turnTimer.fillClockwise = true;
        turnTimer.fillAmount = 1f;
        turnTimer.raycastTarget = false;
        Image avatarBacking = MakePanel(badge.transform, "AvatarBacking", new Vector2(.5f,.5f),
            new Vector2(0,13), new Vector2(84,84), new Color(.018f,.075f,.059f,1)).GetComponent<Image>();
        avatarBacking.sprite = AvatarCircleSprite();
        avatarBacking.raycastTarget = false;
        GameObject maskedRoot = MakePanel(badge.transform, "AvatarMask", new Vector2(.5f,.5f), new Vector2(0,13), new Vector2(80,80), Color.white);
        Image circle = maskedRoot.GetComponent<Image>();
        circle.sprite = AvatarCircleSprite(); circle.raycastTarget = false;
        maskedRoot.AddComponent<Mask>().showMaskGraphic = false;
        Image portrait = MakePanel(maskedRoot.transform, "Portrait", new Vector2(.5f,.5f), Vector2.zero,
            new Vector2(80,80), Color.white).GetComponent<Image>();
        portrait.raycastTarget = false;
        // The opponent starts with the computer portrait or the default portrait. The player uses
        // the saved avatar, or the default.
        Sprite savedAvatar = name == "OpponentBadge"
            ? (useAiPortrait ? AiOpponentPortrait() : ProfileAvatarPicker.DefaultPortrait)
            : PlayerDataStore.ProfileAvatarSprite ?? ProfileAvatarPicker.DefaultPortrait;
        if (savedAvatar != null) portrait.sprite = savedAvatar;
        TextMeshProUGUI initialText = MakeText(maskedRoot.transform, "Initial", new Vector2(.5f,.5f), Vector2.zero, new Vector2(70,70), 34);
        initialText.text = savedAvatar == null ? initial : "";
        initialText.fontStyle = FontStyles.Bold;
        Image crown = MakePanel(badge.transform, "VipCrown", new Vector2(.5f,.5f),
            new Vector2(0,67), new Vector2(62,42), Color.white).GetComponent<Image>();
        RoyalButtonSkin.ApplyVipCrown(crown);
        crown.gameObject.SetActive(false);
        TextMeshProUGUI user = MakeText(badge.transform, "Username", new Vector2(.5f,.5f), new Vector2(0,-49), new Vector2(142,25), 16);
        user.text = username; user.fontStyle = FontStyles.Bold;
        RoyalTheme.ApplyUsernameStyle(user,
            name == "PlayerBadge" ? PlayerDataStore.Data.accountRole : null);

        if (name == "OpponentBadge")
        {
            int rank = Mathf.Clamp(displayedRank, 1, 10);
            GameObject rankRoot = MakePanel(badge.transform, "OpponentRank",
                new Vector2(.5f,.5f), new Vector2(-104f,13f), new Vector2(132f,132f),
                Color.clear);
            Image rankIcon = MakePanel(rankRoot.transform, "RankIcon",
                new Vector2(.5f,.5f), Vector2.zero, new Vector2(128f,128f),
                Color.white).GetComponent<Image>();
            rankIcon.sprite = RankSprite(rank);
            rankIcon.preserveAspect = true;
            rankIcon.raycastTarget = false;
        }
        return rect;
    }

    /// <summary>
    /// Replaces the deck stack with one back card and the face-up trump, offset and tilted in
    /// opposite directions. Both use the player's selected skin.
    /// </summary>
    void BuildDeckDisplay()
    {
        if (deckDisplay == null) return;
        ClearChildren(deckDisplay); deckBackDisplay = null; trumpDisplay = null;
        deckBackDisplay = Instantiate(cardBackPrefab, deckDisplay);
        StyleCardBack(deckBackDisplay, PlayerDataStore.SelectedCardSkin);
        var back = deckBackDisplay.GetComponent<RectTransform>();
        back.pivot = back.anchorMin = back.anchorMax = new Vector2(.5f, .5f);
        back.anchoredPosition = new Vector2(27f, 16f);
        back.localScale = Vector3.one * 1.02f;
        back.localRotation = Quaternion.Euler(0f, 0f, 2f);
        trumpDisplay = Instantiate(cardViewPrefab, deckDisplay);
        // A null owner is passed to the trump card's Setup, unlike the cards in hand, which
        // receive this manager.
        trumpDisplay.Setup(trumpCard, null,
            PlayerDataStore.SelectedCardSkin);
        var trumpRect=trumpDisplay.GetComponent<RectTransform>();
        trumpRect.pivot=trumpRect.anchorMin=trumpRect.anchorMax=new Vector2(.5f,.5f);
        trumpRect.anchoredPosition=new Vector2(-27,-16);
        trumpRect.localScale=Vector3.one*1.02f;
        trumpRect.localRotation=Quaternion.Euler(0,0,-2f);
    }

    /// <summary>
    /// Creates a coloured Image panel anchored at one point. Size and position are given in
    /// anchored units.
    /// </summary>
    static GameObject MakePanel(Transform p, string name, Vector2 anchor, Vector2 pos, Vector2 size, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(p, false);
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = r.anchorMax = anchor; r.anchoredPosition = pos; r.sizeDelta = size;
        go.GetComponent<Image>().color = color;
        return go;
    }

    internal static void DecorateHudPanel(GameObject panel)
    {
        panel.AddComponent<Shadow>().effectColor=new Color(0,0,0,.26f);
        Shadow shadow=panel.GetComponent<Shadow>();
        shadow.effectDistance=new Vector2(0,-5);
    }

    static TextMeshProUGUI MakeText(Transform p, string name, Vector2 anchor, Vector2 pos, Vector2 size, float fontSize)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(p, false);
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = r.anchorMax = anchor; r.anchoredPosition = pos; r.sizeDelta = size;
        var t = go.GetComponent<TextMeshProUGUI>();
        RoyalTheme.ConfigureText(t);
        t.alignment = TextAlignmentOptions.Center; t.fontSize = fontSize;
        return t;
    }

    /// <summary>
    /// The button style is chosen by object name: Ready is primary, ExitMatch and Emotes are quiet,
    /// NewGame is ready, and everything else is secondary.
    /// </summary>
    static Button MakeButton(Transform p, string name, string label, Vector2 pos, UnityEngine.Events.UnityAction action)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.transform.SetParent(p, false);
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.anchoredPosition = pos; r.sizeDelta = new Vector2(230, 58);
        RoyalButtonKind kind =
            name == "Ready" ? RoyalButtonKind.Primary
            : name == "ExitMatch" ? RoyalButtonKind.MatchQuiet
            : name == "Emotes" ? RoyalButtonKind.MatchQuiet
            : name == "NewGame" ? RoyalButtonKind.MatchReady
            : RoyalButtonKind.Secondary;
        Button b = go.GetComponent<Button>(); b.onClick.AddListener(action);
        RoyalButtonSkin.Bind(b, kind);
        Shadow shadow=go.AddComponent<Shadow>(); shadow.effectColor=new Color(0,0,0,.24f); shadow.effectDistance=new Vector2(0,-3);
        TextMeshProUGUI text = MakeText(go.transform, "Label", new Vector2(.5f, .5f), Vector2.zero, r.sizeDelta - new Vector2(22, 10), 20);
        text.text = label; text.fontStyle = FontStyles.Bold; text.characterSpacing = .8f;
        text.color = RoyalButtonSkin.LabelColor(kind);
        return b;
    }

    /// <summary>
    /// Cuts style 0 to 3 from a 2 by 2 atlas. Styles 0 and 1 come from the upper row, because
    /// texture rows count from the bottom. Each cell is trimmed by 35 and 65 units, and 115/65
    /// borders are set for nine-slice scaling.
    /// </summary>
    static Sprite ButtonSprite(int style)
    {
        if ((object)buttonAtlas == null)
        {
            buttonAtlas = Resources.Load<Texture2D>("UI/ButtonAtlas");
        }
        if (buttonAtlas == null)
        {
            return null;
        }
        float w = buttonAtlas.width * .5f, h = buttonAtlas.height * .5f;
        int column = style % 2, row = style < 2 ? 1 : 0;
        Rect source = new Rect(column * w + 35f, row * h + 65f, w - 70f, h - 130f);
        return Sprite.Create(buttonAtlas, source, new Vector2(.5f,.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(115,65,115,65));
    }

    /// <summary>
    /// Cuts one cell from an atlas with equal cells, loading the texture once. Row 0 is the bottom
    /// row of the texture. It returns null when the resource is missing.
    /// </summary>
    static Sprite AtlasSprite(ref Texture2D atlas, string path, int columns, int rows, int column, int row)
    {
        if ((object)atlas == null)
        {
            atlas = Resources.Load<Texture2D>(path);
        }
        if (atlas == null)
        {
            return null;
        }
        float w = (float)atlas.width / columns, h = (float)atlas.height / rows;
        return Sprite.Create(atlas, new Rect(column * w, row * h, w, h), new Vector2(.5f,.5f), 100f);
    }

    /// <summary>
    /// Ranks 1 to 5 come from the upper row of a 5 by 2 atlas and ranks 6 to 10 from the lower row.
    /// For example, rank 7 is column 1, row 0. Each sprite is cached after it is first built.
    /// </summary>
    internal static Sprite RankSprite(int rank)
    {
        rank = Mathf.Clamp(rank, 1, 10);
        int column = rank <= 5 ? rank - 1 : rank - 6;
        int row = rank <= 5 ? 1 : 0;
        if (rankSprites[rank - 1] == null) rankSprites[rank - 1] = AtlasSprite(ref rankAtlas, "UI/RankAtlas", 5, 2, column, row);
        return rankSprites[rank - 1];
    }
}
