/*
 * Builds the shop entries (subscription plans, emotes and card skins) and the dialogs for creating
 * an online room and entering a private room's password. Shop entries read ownership, selected
 * skin, price and currency through PlayerDataStore, CosmeticPrice and CosmeticCurrency, and pick
 * their button label and colours from those values. The create dialog's choices live in the
 * selectedPlayers, selectedDeckSize, selectedPrivate and selectedBetIndex fields. Every handler
 * changes a field and then calls UpdateCreateDialog, which copies all of them back onto the
 * widgets. Both dialogs are built on first use and only reactivated later. Room requests run as
 * coroutines that share the roomRequestBusy guard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

/// <summary>Card-game main menu with its own UI and online Durak table setup.</summary>
public sealed partial class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Lays out one plan card: the featured plan sits to the right of centre (x = 330) and the
    /// other to the left (x = -330), so two calls fill one row. The price button does not buy
    /// anything; it only shows a "coming soon" toast that names the plan.
    /// </summary>
    void AddSubscriptionPlan(Transform parent, string planName, string price, bool featured, string[] features)
    {
        float x = featured ? 330f : -330f;
        // A '+' in the plan name is spelled out in the object name, so "A+" becomes "Plan_APlus".
        GameObject plan = Box(parent, "Plan_" + planName.Replace("+", "Plus"), new Vector2(.5f, .5f), new Vector2(620f, 300f), featured ? RoyalTheme.WithAlpha(RoyalTheme.Green, .98f) : PanelLight);
        plan.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, -37f);
        RoyalButtonSkin.ApplyEmotePanel(plan.GetComponent<Image>());
        Outline stroke = plan.AddComponent<Outline>();
        stroke.effectColor = featured ? Gold : RoyalTheme.WithAlpha(Cyan, .46f);
        stroke.effectDistance = featured ? new Vector2(3f, -3f) : new Vector2(1f, -1f);
        DecoratePanel(plan);
        TMP_Text name = Text(plan.transform, "Name", planName, new Vector2(0f, 1f), new Vector2(76f, -42f), new Vector2(120f, 42f), 29f, TextAlignmentOptions.Left);
        name.fontStyle = FontStyles.Bold;
        name.color = featured ? Gold : Cyan;
        if (featured)
        {
            TMP_Text badge = Text(plan.transform, "Featured", "FEATURED", new Vector2(.5f, 1f), new Vector2(0f, -42f), new Vector2(132f, 30f), 12f, TextAlignmentOptions.Center);
            badge.color = Gold;
            badge.fontStyle = FontStyles.Bold;
        }
        ImageSprite(plan.transform, "MembershipArt", LoadSprite(featured ? "UI/VipPlusMembership" : "UI/VipMembership"), new Vector2(0f, 1f), new Vector2(108f, -151f), new Vector2(176f, 176f));
        for (int i = 0; i < features.Length; i++)
        {
            // Feature rows step 34 units down from y = -94, so i = 2 lands at -162. A star and a
            // label share that y. The first feature takes the accent colour and the rest are
            // cream.
            float y = -94 - (i * 34);
            ImageSprite(plan.transform, "FeatureStar_" + i, RoyalUiArt.Star, new Vector2(0f, 1f), new Vector2(214f, y), new Vector2(16f, 16f)).color = featured ? Gold : Cyan;
            TMP_Text feature = Text(plan.transform, "Feature_" + i, features[i], new Vector2(0f, 1f), new Vector2(418f, y), new Vector2(368f, 30f), 16f, TextAlignmentOptions.Left);
            feature.color = i == 0 ? (featured ? Gold : Cyan) : RoyalTheme.Cream;
        }
        Button button = MenuButton(plan.transform, price, new Vector2(0f, -117f), new Vector2(350f, 46f), featured ? Gold : RoyalTheme.GreenLight, () => ShowToast(planName + " subscriptions are coming soon"));
        button.GetComponentInChildren<TMP_Text>().fontSize = 15f;
        if (featured) RoyalButtonSkin.AddGoldenShimmer(button);
    }

    /// <summary>
    /// Builds a fixed-size emote card in the scroll content, with artwork on the left and title,
    /// kind and buy button on the right. Price and currency come from CosmeticPrice and
    /// CosmeticCurrency, which receive the emote's id and its own listed price and currency.
    /// </summary>
    void AddShopEmote(EmoteDefinition emote, RectTransform content)
    {
        GameObject item = Box(content, "Emote_" + emote.id, new Vector2(.5f, .5f), new Vector2(315f, 170f), Panel);
        RoyalButtonSkin.ApplyEmotePanel(item.GetComponent<Image>());
        DecoratePanel(item);
        AddEmoteVisual(item.transform, emote, new Vector2(-88f, 5f), new Vector2(122f, 102f), 20f);
        TMP_Text title = Text(item.transform, "Title", emote.title, new Vector2(.5f,.5f), new Vector2(61f,49f), new Vector2(170f,31f), 19f, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold; title.enableAutoSizing = true; title.fontSizeMin = 13f;
        Text(item.transform, "Message", emote.IsChatBubble ? "CHAT BUBBLE" : "EMOJI REACTION", new Vector2(.5f,.5f), new Vector2(61f,19f), new Vector2(170f,22f), 11f, TextAlignmentOptions.Center).color = Muted;
        // An owned emote shows "OWNED" in a dimmed green button that cannot be clicked, so
        // BuyEmote is only reachable for unowned emotes.
        bool owned = PlayerDataStore.Owns(emote.id);
        int price = CosmeticPrice(emote.id, emote.price);
        EmoteCurrency currency = CosmeticCurrency(emote.id, emote.currency);
        // "N0" formats with group separators and no decimals, so 1500 shows as "1,500" under a
        // culture that groups with commas.
        Button button = MenuButton(item.transform, owned ? "OWNED" : price.ToString("N0"), new Vector2(61f,-49f), new Vector2(170f,42f), owned ? RoyalTheme.WithAlpha(RoyalTheme.Green,.72f) : Gold, () => BuyEmote(emote));
        button.name = "BuyEmote_" + emote.id;
        button.interactable = !owned;
        button.GetComponentInChildren<TMP_Text>().color = owned ? Muted : Navy;
        // The currency icon sits at x = -42 inside the button, so the price text is moved 10 units
        // right to keep the two from overlapping. Any currency other than Coins uses the diamond
        // sprite. If the sprite fails to load, no icon is drawn but the text is still shifted.
        if (!owned)
        {
            Sprite currencyIcon = LoadSprite(currency == EmoteCurrency.Coins ? "UI/CoinCurrency" : "UI/DiamondCurrency");
            if (currencyIcon != null) ImageSprite(button.transform, "DiamondPriceIcon", currencyIcon, new Vector2(.5f,.5f), new Vector2(-42f,0f), new Vector2(23f,23f));
            button.GetComponentInChildren<TMP_Text>().rectTransform.anchoredPosition = new Vector2(10f,0f);
        }
    }

    /// <summary>
    /// Builds a card-skin card in shopSkinContent that previews the back and front art, each tinted
    /// by the skin's own colours. Currency falls back to Diamonds because the skin definition
    /// passes no currency of its own.
    /// </summary>
    void AddShopSkin(CardSkinDefinition skin)
    {
        GameObject item = Box(shopSkinContent, "Skin_" + skin.id, new Vector2(.5f,.5f), new Vector2(640f,205f), Panel);
        RoyalButtonSkin.ApplyEmotePanel(item.GetComponent<Image>());
        DecoratePanel(item);
        ImageSprite(item.transform, "Back", CardSkinArt.GetBack(skin), new Vector2(.5f,.5f), new Vector2(-240f,3f), new Vector2(90f,135f)).color=skin.backTint;
        ImageSprite(item.transform, "Front", CardSkinArt.GetFront(skin), new Vector2(.5f,.5f), new Vector2(-137f,3f), new Vector2(90f,135f)).color=skin.frontTint;
        Text(item.transform, "BackLabel", "BACK", new Vector2(.5f,.5f), new Vector2(-240f,-78f), new Vector2(90f,18f), 9f, TextAlignmentOptions.Center).color=Muted;
        Text(item.transform, "FrontLabel", "FRONT", new Vector2(.5f,.5f), new Vector2(-137f,-78f), new Vector2(90f,18f), 9f, TextAlignmentOptions.Center).color=Muted;
        TMP_Text title = Text(item.transform, "Title", skin.title.ToUpperInvariant(), new Vector2(.5f,.5f), new Vector2(100f,65f), new Vector2(330f,34f), 22f, TextAlignmentOptions.Center);
        title.fontStyle=FontStyles.Bold; title.enableAutoSizing=true; title.fontSizeMin=14f;
        Text(item.transform, "Description", skin.description, new Vector2(.5f,.5f), new Vector2(100f,25f), new Vector2(330f,27f), 14f, TextAlignmentOptions.Center).color=Muted;
        bool owned = PlayerDataStore.OwnsCardSkin(skin.id);
        bool selected = PlayerDataStore.Data.selectedCardSkin==skin.id;
        int price = CosmeticPrice(skin.id, skin.price);
        EmoteCurrency currency = CosmeticCurrency(skin.id, EmoteCurrency.Diamonds);
        // The label is picked in priority order: the selected skin reads "ACTIVE", then an owned
        // one "OWNED", then a price of 0 "GET FREE", else the formatted price. For example, an
        // unowned skin priced 250 shows "250" with a currency icon.
        string label = selected ? "ACTIVE" : owned ? "OWNED" : price==0 ? "GET FREE" : price.ToString("N0");
        Button button = MenuButton(item.transform, label, new Vector2(100f,-54f), new Vector2(310f,44f), owned ? RoyalTheme.WithAlpha(RoyalTheme.Green,.72f) : Gold, () => BuyCardSkin(skin));
        button.name = "BuySkin_" + skin.id;
        // Only unowned skins are clickable, and that includes free ones, so "GET FREE" still
        // routes through BuyCardSkin.
        button.interactable = !owned;
        button.GetComponentInChildren<TMP_Text>().color = owned ? Muted : Navy;
        // The icon and the text shift happen only for unowned skins with a price above zero, so
        // "GET FREE" stays centred with no icon.
        if(!owned && price>0){Sprite currencyIcon = LoadSprite(currency==EmoteCurrency.Coins?"UI/CoinCurrency":"UI/DiamondCurrency");if(currencyIcon!=null)ImageSprite(button.transform,"DiamondPriceIcon",currencyIcon,new Vector2(.5f,.5f),new Vector2(-55f,0f),new Vector2(24f,24f));button.GetComponentInChildren<TMP_Text>().rectTransform.anchoredPosition=new Vector2(10f,0f);}
    }

    /// <summary>
    /// Draws an emote in one of three ways: its sprite if EmoteArt has one, otherwise a styled chat
    /// bubble for bubble emotes, otherwise plain text using the emote's icon string, or "?" when
    /// the emote is null.
    /// </summary>
    void AddEmoteVisual(Transform parent,EmoteDefinition emote,Vector2 position,Vector2 bounds,float fontSize)
    {
        Sprite artwork=EmoteArt.Get(emote);
        if(artwork!=null)
        {
            // The sprite is drawn square at the smaller bound, so bounds of 122 x 102 give a 102 x
            // 102 image.
            float iconSize=Mathf.Min(bounds.x,bounds.y);
            ImageSprite(parent,"EmojiArt",artwork,new Vector2(.5f,.5f),position,new Vector2(iconSize,iconSize));
        }
        else if(emote!=null&&emote.IsChatBubble)
        {
            bool twoLineMessage=RoyalButtonSkin.NeedsTwoLineChatBubble(emote.bubbleText);
            float bubbleRatio=twoLineMessage?RoyalButtonSkin.TwoLineChatBubbleAspect:RoyalButtonSkin.ChatBubbleAspect;
            Vector2 bubbleBounds=bounds;
            // Shrinks one axis so the bubble keeps its aspect ratio inside the bounds. With a
            // hypothetical ratio of 2, bounds of 122 x 102 have a width-to-height of about 1.2,
            // which is not above 2, so the height drops to 122 / 2 = 61.
            if(bubbleBounds.x/bubbleBounds.y>bubbleRatio)bubbleBounds.x=bubbleBounds.y*bubbleRatio;
            else bubbleBounds.y=bubbleBounds.x/bubbleRatio;
            GameObject bubble=Box(parent,"ChatBubble",new Vector2(.5f,.5f),bubbleBounds,Color.white);
            bubble.GetComponent<RectTransform>().anchoredPosition=position;
            Image bubbleImage=bubble.GetComponent<Image>();
            // Turning off raycasts on the bubble stops it from taking clicks meant for the card or
            // button underneath.
            bubbleImage.raycastTarget=false;
            RoyalButtonSkin.ApplyChatBubble(bubbleImage,twoLineMessage);
            // The text area is inset from the bubble edges, with a larger inset for the two-line
            // bubble art, and then raised 7 or 4 units to sit inside the bubble body rather than
            // over its tail.
            Vector2 textBounds=bubbleBounds-(twoLineMessage?new Vector2(22f,24f):new Vector2(14f,20f));
            TMP_Text text=Text(bubble.transform,"Text",RoyalButtonSkin.FormatChatBubbleText(emote.bubbleText),new Vector2(.5f,.5f),new Vector2(0f,twoLineMessage?7f:4f),textBounds,fontSize,TextAlignmentOptions.Center);
            text.font=RoyalButtonSkin.ChatBubbleFont;
            text.color=new Color(.035f,.04f,.037f,1f);
            text.fontStyle=FontStyles.Bold;
            text.fontWeight=FontWeight.Bold;
            text.enableAutoSizing=true;
            text.fontSizeMin=10f;
            // Auto-sizing shrinks text down to 10 to fit. Single-line bubbles may grow 3 points
            // past the requested size. With wrapping off, line breaks come only from the string
            // FormatChatBubbleText returns.
            text.fontSizeMax=twoLineMessage?fontSize:fontSize+3f;
            text.textWrappingMode=TextWrappingModes.NoWrap;
        }
        else
        {
            Text(parent,"EmoteFallback",emote?.icon??"?",new Vector2(.5f,.5f),position,bounds,fontSize,TextAlignmentOptions.Center).fontStyle=FontStyles.Bold;
        }
    }

    /// <summary>
    /// Online rooms need a server-backed account, so the dialog refuses to open otherwise. The
    /// dialog is built once under menuRoot and only reshown afterwards, so earlier choices and the
    /// typed room name persist between openings.
    /// </summary>
    void OpenCreate()
    {
        if (!AuthSession.UsesServerProfile)
        {
            ShowToast("Online rooms require a connected account");
            return;
        }
        if (createDialog != null) { createDialog.SetActive(true); UpdateCreateDialog(); return; }
        createDialog=Rect("CreateDialogShade",menuRoot.transform,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero,new Color(0,0,0,.72f));
        GameObject dialog=Box(createDialog.transform,"Dialog",new Vector2(.5f,.5f),new Vector2(720f,760f),Panel);
        Outline dialogStroke = dialog.AddComponent<Outline>();
        dialogStroke.effectColor = Cyan;
        dialogStroke.effectDistance = new Vector2(2f, -2f);
        Color label=RoyalTheme.WithAlpha(RoyalTheme.Cream,.78f), muted=RoyalTheme.WithAlpha(RoyalTheme.Mint,.76f);
        TMP_Text createTitle=Text(dialog.transform,"Title","CREATE A ROOM",new Vector2(.5f,1f),new Vector2(0f,-38f),new Vector2(620f,44f),28f,TextAlignmentOptions.Center); createTitle.fontStyle=FontStyles.Bold;
        Text(dialog.transform,"NameLabel","ROOM NAME",new Vector2(.5f,1f),new Vector2(-235f,-88f),new Vector2(180f,26f),14f,TextAlignmentOptions.Left).color=label;
        roomNameInput=Input(dialog.transform,"RoomName",new Vector2(0f,248f),new Vector2(620f,52f),"My Durak Room");
        Text(dialog.transform,"PlayersLabel","MAX PLAYERS",new Vector2(.5f,1f),new Vector2(-235f,-180f),new Vector2(180f,26f),14f,TextAlignmentOptions.Left).color=label;
        // The "2" here and the "100 COINS" below are placeholders. The UpdateCreateDialog call at
        // the end overwrites them from the selected fields.
        playerCountText=Text(dialog.transform,"PlayerCount","2",new Vector2(.5f,.5f),new Vector2(0f,145f),new Vector2(80f,44f),22f,TextAlignmentOptions.Center);
        MenuButton(dialog.transform,"−",new Vector2(-90f,145f),new Vector2(58f,44f),PanelLight,()=>ChangePlayers(-1));
        MenuButton(dialog.transform,"+",new Vector2(90f,145f),new Vector2(58f,44f),PanelLight,()=>ChangePlayers(1));
        Text(dialog.transform,"PlayerRange","2–6",new Vector2(.5f,.5f),new Vector2(242f,145f),new Vector2(120f,28f),13f,TextAlignmentOptions.Right).color=muted;
        Text(dialog.transform,"BetLabel","BET",new Vector2(.5f,1f),new Vector2(-235f,-255f),new Vector2(180f,26f),14f,TextAlignmentOptions.Left).color=label;
        roomBetText=Text(dialog.transform,"BetValue","100 COINS",new Vector2(.5f,.5f),new Vector2(205f,70f),new Vector2(210f,30f),16f,TextAlignmentOptions.Right);
        roomBetText.color=Gold; roomBetText.fontStyle=FontStyles.Bold;
        roomBetSlider=ValueSlider(dialog.transform,"BetSlider",new Vector2(0f,34f),new Vector2(620f,30f));
        roomBetSlider.minValue=0f;
        // The slider stores an index into RoomBets rather than a coin amount. With wholeNumbers,
        // it moves from 0 to RoomBets.Length - 1 in steps of one.
        roomBetSlider.maxValue=RoomBets.Length-1;
        roomBetSlider.wholeNumbers=true;
        // The listener writes the index and refreshes the dialog. UpdateCreateDialog sets the
        // slider with SetValueWithoutNotify, so the refresh does not call this listener again.
        roomBetSlider.onValueChanged.AddListener(value=>{selectedBetIndex=Mathf.RoundToInt(value);UpdateCreateDialog();});
        // The min and max labels are fixed text and are not read from RoomBets, so they must be
        // edited by hand if the bet table changes.
        Text(dialog.transform,"BetMin","10",new Vector2(.5f,.5f),new Vector2(-275f,5f),new Vector2(70f,24f),13f,TextAlignmentOptions.Left).color=muted;
        Text(dialog.transform,"BetMax","1,000,000",new Vector2(.5f,.5f),new Vector2(245f,5f),new Vector2(130f,24f),13f,TextAlignmentOptions.Right).color=muted;
        Text(dialog.transform,"DeckLabel","CARD PACK SIZE",new Vector2(.5f,1f),new Vector2(-235f,-395f),new Vector2(210f,26f),14f,TextAlignmentOptions.Left).color=label;
        deck24Button=MenuButton(dialog.transform,"24  QUICK",new Vector2(-155f,-57f),new Vector2(280f,48f),PanelLight,()=>SetDeckSize(24));
        deck36Button=MenuButton(dialog.transform,"36  CLASSIC",new Vector2(155f,-57f),new Vector2(280f,48f),RoyalTheme.GreenLight,()=>SetDeckSize(36));
        deckSizeText=Text(dialog.transform,"DeckHelp","36 cards · supports 2–6 players",new Vector2(.5f,.5f),new Vector2(0f,-96f),new Vector2(610f,26f),13f,TextAlignmentOptions.Center);
        deckSizeText.color=muted;
        Text(dialog.transform,"PrivacyLabel","ROOM ACCESS",new Vector2(.5f,1f),new Vector2(-235f,-502f),new Vector2(180f,26f),14f,TextAlignmentOptions.Left).color=label;
        publicRoomButton=MenuButton(dialog.transform,"PUBLIC",new Vector2(-155f,-165f),new Vector2(280f,48f),RoyalTheme.GreenLight,()=>SetRoomPrivacy(false));
        privateRoomButton=MenuButton(dialog.transform,"PRIVATE",new Vector2(155f,-165f),new Vector2(280f,48f),PanelLight,()=>SetRoomPrivacy(true));
        privacyText=Text(dialog.transform,"PrivacyHelp","Anyone can join",new Vector2(.5f,.5f),new Vector2(0f,-202f),new Vector2(610f,26f),13f,TextAlignmentOptions.Center);
        privacyText.color=muted;
        roomPasswordGroup=Box(dialog.transform,"PasswordGroup",new Vector2(.5f,.5f),new Vector2(620f,78f),Color.clear);
        roomPasswordGroup.GetComponent<RectTransform>().anchoredPosition=new Vector2(0f,-267f);
        Text(roomPasswordGroup.transform,"PasswordLabel","PASSWORD  /  4–32 CHARACTERS",new Vector2(.5f,.5f),new Vector2(-185f,28f),new Vector2(260f,24f),13f,TextAlignmentOptions.Left).color=label;
        // The password row sits in its own group so that UpdateCreateDialog can hide the whole row
        // for public rooms. Input is capped at 32 characters and masked.
        roomPasswordInput=Input(roomPasswordGroup.transform,"Password",new Vector2(0f,-8f),new Vector2(620f,48f),"Required for private rooms");
        roomPasswordInput.characterLimit=32;
        roomPasswordInput.contentType=TMP_InputField.ContentType.Password;
        // Cancel only hides the shade, so all selections and typed text remain for the next
        // OpenCreate.
        MenuButton(dialog.transform,"CANCEL",new Vector2(-165f,-338f),new Vector2(290f,56f),PanelLight,()=>createDialog.SetActive(false));
        Button createButton=MenuButton(dialog.transform,"CREATE",new Vector2(165f,-338f),new Vector2(290f,56f),Gold,CreateRoom);
        createButton.GetComponentInChildren<TMP_Text>().color=Navy;
        UpdateCreateDialog();
    }

    /// <summary>
    /// Checks the input on the client before sending anything, in this order: no request in flight,
    /// a trimmed name of at least 3 characters, a password of at least 4 characters only when the
    /// room is private, and enough coins for the bet.
    /// </summary>
    void CreateRoom()
    {
        if(roomRequestBusy)return;
        string name=roomNameInput.text.Trim();
        if(name.Length<3){ShowToast("Room name must be at least 3 characters");return;}
        // The password is trimmed before its length is checked, so " abc " counts as 3 characters
        // and is rejected for a private room.
        string password=roomPasswordInput?.text?.Trim()??string.Empty;
        if(selectedPrivate&&password.Length<4){ShowToast("Private room password must be at least 4 characters");return;}
        // The index is clamped so a stale selectedBetIndex can never read outside RoomBets. An
        // index of -1 reads RoomBets[0].
        int bet=RoomBets[Mathf.Clamp(selectedBetIndex,0,RoomBets.Length-1)];
        if(PlayerDataStore.Data.coins<bet){ShowToast("Not enough coins for that bet");return;}
        StartCoroutine(CreateRoomRequest(name,password,bet));
    }

    /// <summary>
    /// Private rooms go through the password dialog first. Public rooms are joined at once with an
    /// empty password.
    /// </summary>
    void JoinRoom(RoomData room)
    {
        if(roomRequestBusy||room==null) return;
        if(room.isPrivate){OpenJoinPassword(room);return;}
        StartCoroutine(JoinRoomRequest(room,string.Empty));
    }

    void ChangePlayers(int delta)
    {
        // A 24-card pack allows at most 4 players and a 36-card pack at most 6. At 4 players with
        // 24 cards, pressing + leaves the count at 4, and the count never drops below 2.
        int limit=selectedDeckSize==24?4:6;
        selectedPlayers=Mathf.Clamp(selectedPlayers+delta,2,limit);
        UpdateCreateDialog();
    }

    void SetDeckSize(int deckSize)
    {
        // Any size other than 24 becomes 36. Switching to 24 lowers the player count to 4 if
        // needed (for example 6 becomes 4), and switching back to 36 does not restore the old
        // count.
        selectedDeckSize = deckSize==24?24:36;
        if(selectedDeckSize==24)selectedPlayers=Mathf.Min(selectedPlayers,4);
        UpdateCreateDialog();
    }

    void SetRoomPrivacy(bool isPrivate)
    {
        selectedPrivate=isPrivate;
        UpdateCreateDialog();
    }

    /// <summary>
    /// Copies state one way, from the selected fields to the widgets. Each widget is null-checked,
    /// so the method can run before or without the dialog being built. The password group is shown
    /// only for private rooms.
    /// </summary>
    void UpdateCreateDialog()
    {
        if(playerCountText!=null) playerCountText.text=selectedPlayers.ToString();
        if(roomBetText!=null) roomBetText.text=RoomBets[Mathf.Clamp(selectedBetIndex,0,RoomBets.Length-1)].ToString("N0")+" COINS";
        if(roomBetSlider!=null)roomBetSlider.SetValueWithoutNotify(selectedBetIndex);
        if(deckSizeText!=null)deckSizeText.text=selectedDeckSize==24?"24 cards · quick game · supports 2–4 players":"36 cards · standard Durak · supports 2–6 players";
        ApplyChoiceButton(deck24Button,selectedDeckSize==24);
        ApplyChoiceButton(deck36Button,selectedDeckSize==36);
        if(privacyText!=null)privacyText.text=selectedPrivate?"Password required to join":"Anyone can join";
        ApplyChoiceButton(publicRoomButton,!selectedPrivate);
        ApplyChoiceButton(privateRoomButton,selectedPrivate);
        if(roomPasswordGroup!=null)roomPasswordGroup.SetActive(selectedPrivate);
    }

    /// <summary>
    /// The selected option gets the Primary skin and the other gets Surface. This overrides the
    /// starting colours given in OpenCreate, and the label colour is reset to match the skin.
    /// </summary>
    static void ApplyChoiceButton(Button button,bool selected)
    {
        if(button==null)return;
        RoyalButtonKind kind = selected ? RoyalButtonKind.Primary : RoyalButtonKind.Surface;
        RoyalButtonSkin.Bind(button,kind);
        TMP_Text label = button.GetComponentInChildren<TMP_Text>();
        if(label!=null)label.color = RoyalButtonSkin.LabelColor(kind);
    }

    /// <summary>
    /// Sends the create request with the current player count, deck size and privacy read when the
    /// coroutine starts. roomRequestBusy is set before yielding and cleared as soon as the service
    /// answers, before the result is checked, so a failure never leaves the guard stuck.
    /// </summary>
    IEnumerator CreateRoomRequest(string roomName,string password,int bet)
    {
        roomRequestBusy=true;
        MultiplayerRoomDto created=null;string failure=null;
        yield return MultiplayerRoomService.Create(roomName,selectedPlayers,bet,selectedDeckSize,selectedPrivate,password,value=>created=value,error=>failure=error);
        roomRequestBusy=false;
        // Session failures are handled separately and end the coroutine before any toast or dialog
        // change.
        if(HandleSessionFailure(failure))yield break;
        // A null room is treated as a failure even when no error text came back, and the generic
        // message is shown in that case.
        if(created==null||!string.IsNullOrWhiteSpace(failure))
        {
            ShowToast(string.IsNullOrWhiteSpace(failure)?"Could not create the room":failure);
            yield break;
        }
        // On success the room id is stored, the dialog is hidden and its password cleared, and the
        // lobby opens. The room list is then refreshed by waiting on FetchRooms.
        currentRoomId=created.id;
        createDialog.SetActive(false);
        if(roomPasswordInput!=null)roomPasswordInput.text=string.Empty;
        OpenRoomLobby(new RoomData(created));
        ShowToast("Room created — your table is open");
        yield return FetchRooms();
    }

    /// <summary>
    /// Remembers the room in pendingPrivateRoom for SubmitPrivateJoin. Reopening clears the old
    /// password and focuses the field, while the first call builds the dialog under menuRoot.
    /// </summary>
    void OpenJoinPassword(RoomData room)
    {
        pendingPrivateRoom=room;
        if(joinPasswordDialog!=null)
        {
            joinPasswordInput.text=string.Empty;
            joinPasswordDialog.SetActive(true);
            joinPasswordInput.ActivateInputField();
            return;
        }
        joinPasswordDialog=Rect("JoinPasswordShade",menuRoot.transform,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero,new Color(0,0,0,.72f));
        GameObject dialog=Box(joinPasswordDialog.transform,"Dialog",new Vector2(.5f,.5f),new Vector2(560f,310f),Panel);
        Outline dialogStroke=dialog.AddComponent<Outline>();
        dialogStroke.effectColor=Cyan;
        dialogStroke.effectDistance=new Vector2(2f,-2f);
        TMP_Text title=Text(dialog.transform,"Title","PRIVATE ROOM",new Vector2(.5f,1f),new Vector2(0f,-42f),new Vector2(500f,40f),25f,TextAlignmentOptions.Center);
        title.fontStyle=FontStyles.Bold;
        Text(dialog.transform,"Help","Enter the room password to join",new Vector2(.5f,1f),new Vector2(0f,-86f),new Vector2(500f,28f),14f,TextAlignmentOptions.Center).color=Muted;
        joinPasswordInput=Input(dialog.transform,"Password",new Vector2(0f,25f),new Vector2(470f,52f),"Room password");
        joinPasswordInput.characterLimit=32;
        joinPasswordInput.contentType=TMP_InputField.ContentType.Password;
        // Cancel only hides the dialog, and pendingPrivateRoom is kept until another private room
        // replaces it.
        MenuButton(dialog.transform,"CANCEL",new Vector2(-125f,-92f),new Vector2(210f,54f),PanelLight,()=>joinPasswordDialog.SetActive(false));
        Button confirmButton=MenuButton(dialog.transform,"JOIN",new Vector2(125f,-92f),new Vector2(210f,54f),Gold,SubmitPrivateJoin);
        confirmButton.GetComponentInChildren<TMP_Text>().color=Navy;
        joinPasswordInput.ActivateInputField();
    }

    /// <summary>
    /// Joins the remembered private room with the trimmed password text. Unlike CreateRoom, this
    /// path does not check the password length on the client.
    /// </summary>
    void SubmitPrivateJoin()
    {
        if(pendingPrivateRoom==null||roomRequestBusy)return;
        StartCoroutine(JoinRoomRequest(pendingPrivateRoom,joinPasswordInput.text.Trim()));
    }
}
