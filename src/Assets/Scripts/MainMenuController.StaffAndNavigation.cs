/*
 * Builds the admin staff page and runs staff actions through StaffService coroutines. It also
 * handles page switching, the currency and profile header, toast messages and the diamond store
 * dialog. A search fills a results list with buttons, and picking one stores the user in
 * selectedAdminUser or selectedModUser. Each action checks its inputs and starts a routine that
 * holds staffRequestBusy while the request is pending. The routine then replaces the selection
 * with the returned user and redraws it. Every page change goes through ShowPage, which checks the
 * role for the admin and mod pages and ends by refreshing the header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Creates the admin page and stores the search, results, selected-text, value, reason and
    /// confirmation references that the staff methods read later. Until it runs those fields are
    /// null, so RebuildStaffResults and RefreshSelectedStaff return early, and the value and
    /// destructive checks reject input.
    /// </summary>
    void BuildAdminMenu()
    {
        AddPageBackground(adminPage, "Backgrounds/MainMenu", 0.46f);
        Text(adminPage.transform,"Title","ADMIN MENU",new Vector2(.5f,1),new Vector2(0,-45),new Vector2(700,60),34,TextAlignmentOptions.Center).fontStyle=FontStyles.Bold;
        Text(adminPage.transform,"Sub","Account, progression, economy and role controls",new Vector2(.5f,1),new Vector2(0,-92),new Vector2(800,32),17,TextAlignmentOptions.Center).color=Muted;
        MenuButton(adminPage.transform,"‹  BACK",new Vector2(-720,385),new Vector2(150,54),PanelLight,()=>ShowPage(homePage));
        GameObject panel=Box(adminPage.transform,"AdminPanel",new Vector2(.5f,.5f),new Vector2(1460,690),Panel);
        // Box is given only an anchor and a size, so the panel is moved 34 units below the centre
        // afterwards.
        panel.GetComponent<RectTransform>().anchoredPosition=new Vector2(0,-34);
        RoyalButtonSkin.ApplyLobbyPanel(panel.GetComponent<Image>(),false);
        DecoratePanel(panel);
        adminSearchInput=Input(panel.transform,"AdminSearch",new Vector2(-505,278),new Vector2(360,48),"USERNAME TO CHECK");
        MenuButton(panel.transform,"CHECK ROLE",new Vector2(-240,278),new Vector2(150,48),Gold,()=>SearchStaff(true));
        GameObject results=Box(panel.transform,"Results",new Vector2(.5f,.5f),new Vector2(520,520),RoyalTheme.WithAlpha(RoyalTheme.Deep,.72f)); results.GetComponent<RectTransform>().anchoredPosition=new Vector2(-430,-26);
        RoyalButtonSkin.ApplyLobbyPanel(results.GetComponent<Image>(),false);
        // RebuildStaffResults clears this container and refills it with one row per found user.
        adminResults=results.transform;
        GameObject controls=Box(panel.transform,"Controls",new Vector2(.5f,.5f),new Vector2(850,585),RoyalTheme.WithAlpha(RoyalTheme.DeepSoft,.84f));
        controls.GetComponent<RectTransform>().anchoredPosition=new Vector2(270,-5);
        RoyalButtonSkin.ApplyLobbyPanel(controls.GetComponent<Image>(),false);
        adminSelectedText=Text(controls.transform,"Selected","SELECT A PLAYER",new Vector2(.5f,1),new Vector2(0,-42),new Vector2(790,68),17,TextAlignmentOptions.Center);adminSelectedText.fontStyle=FontStyles.Bold;
        // Digit validation blocks the minus sign, so typed values are never negative. A ten-digit
        // entry such as 9999999999 still exceeds int.MaxValue, and int.TryParse in SetAdminValue
        // rejects it with a toast.
        adminValueInput=Input(controls.transform,"Value",new Vector2(-245,190),new Vector2(280,46),"VALUE / VIP DAYS");adminValueInput.contentType=TMP_InputField.ContentType.IntegerNumber;adminValueInput.characterValidation=TMP_InputField.CharacterValidation.Digit;adminValueInput.keyboardType=TouchScreenKeyboardType.NumberPad;adminValueInput.characterLimit=10;
        // These keys go unchanged to StaffService.SetValue and are upper-cased for the success
        // toast.
        MenuButton(controls.transform,"SET XP",new Vector2(10,190),new Vector2(180,46),PanelLight,()=>SetAdminValue("xp"));
        MenuButton(controls.transform,"SET RANK",new Vector2(215,190),new Vector2(180,46),PanelLight,()=>SetAdminValue("rank"));
        MenuButton(controls.transform,"SET COINS",new Vector2(10,132),new Vector2(180,46),PanelLight,()=>SetAdminValue("coins"));
        MenuButton(controls.transform,"SET DIAMONDS",new Vector2(215,132),new Vector2(180,46),PanelLight,()=>SetAdminValue("diamonds"));
        Text(controls.transform,"RoleLabel","SET USER ROLE  /  VALUE FIELD IS SUBSCRIPTION DAYS FOR VIP",new Vector2(.5f,.5f),new Vector2(0,78),new Vector2(780,26),13,TextAlignmentOptions.Left).color=Gold;
        // The role strings must match the "VIP" and "VIP+" checks in SetAdminRole, which decide
        // whether a day count is required.
        MenuButton(controls.transform,"DEFAULT",new Vector2(-310,32),new Vector2(145,42),PanelLight,()=>SetAdminRole("DEFAULT"));
        MenuButton(controls.transform,"VIP",new Vector2(-155,32),new Vector2(140,42),PanelLight,()=>SetAdminRole("VIP"));
        MenuButton(controls.transform,"VIP+",new Vector2(0,32),new Vector2(140,42),PanelLight,()=>SetAdminRole("VIP+"));
        MenuButton(controls.transform,"MOD",new Vector2(155,32),new Vector2(140,42),RoyalTheme.GreenLight,()=>SetAdminRole("MOD"));
        MenuButton(controls.transform,"ADMIN",new Vector2(310,32),new Vector2(145,42),Gold,()=>SetAdminRole("ADMIN"));
        adminReasonInput=Input(controls.transform,"Reason",new Vector2(-190,-55),new Vector2(390,44),"REASON (REQUIRED FOR BAN/DELETE)");adminReasonInput.characterLimit=120;
        // ValidateDestructiveSelection compares the trimmed text here, ordinally and
        // case-sensitively, with the selected username.
        adminConfirmInput=Input(controls.transform,"Confirmation",new Vector2(230,-55),new Vector2(390,44),"TYPE EXACT USERNAME TO CONFIRM");
        // Ban and delete pass true to ValidateDestructiveSelection and so need a reason. Unban
        // passes false and needs only the confirmation.
        MenuButton(controls.transform,"BAN ACCOUNT + IP",new Vector2(-235,-118),new Vector2(240,46),RoyalTheme.Danger,BanSelected);
        MenuButton(controls.transform,"UNBAN ACCOUNT",new Vector2(20,-118),new Vector2(220,46),RoyalTheme.GreenLight,UnbanSelected);
        MenuButton(controls.transform,"DELETE ACCOUNT",new Vector2(255,-118),new Vector2(220,46),RoyalTheme.Danger,DeleteSelected);
        Text(controls.transform,"Warning","Bans cover all securely hashed IPs observed after this system is deployed. Staff actions are audited.",new Vector2(.5f,.5f),new Vector2(0,-190),new Vector2(760,55),13,TextAlignmentOptions.Center).color=Muted;
    }
    /// <summary>
    /// The admin and moderator pages share this method, and the flag picks which search field is
    /// read. The query is trimmed first, so " a " becomes "a" and is rejected as shorter than two
    /// characters. A search started while another staff request is pending is ignored without a
    /// toast.
    /// </summary>
    void SearchStaff(bool admin)
    {
        if(staffRequestBusy)return;
        TMP_InputField input=admin?adminSearchInput:modSearchInput;
        if(input==null||input.text.Trim().Length<2){ShowToast("Enter at least two username characters");return;}
        StartCoroutine(SearchStaffRoutine(admin,input.text.Trim()));
    }
    /// <summary>
    /// Results and errors arrive through callbacks into these locals. The busy flag is cleared
    /// before any early exit, so a failed search never leaves later requests blocked.
    /// </summary>
    IEnumerator SearchStaffRoutine(bool admin,string query)
    {
        staffRequestBusy=true;StaffUserDto[] users=null;string failure=null;
        yield return StaffService.Search(admin,query,value=>users=value,error=>failure=error);
        staffRequestBusy=false;
        // Session failures are checked first, so they never show as a plain toast.
        if(HandleSessionFailure(failure))yield break;
        if(!string.IsNullOrWhiteSpace(failure)){ShowToast(failure);yield break;}
        // A null result is treated as empty, so the previous rows are still cleared before the "no
        // users" toast.
        RebuildStaffResults(admin,users??Array.Empty<StaffUserDto>());
        if(users==null||users.Length==0)ShowToast("No matching users found");
    }
    /// <summary>
    /// Draws at most eight rows, stepping 56 units down from y=202: row 0 sits at 202 and row 7 at
    /// 202-7*56 = -190. Any further users are not shown.
    /// </summary>
    void RebuildStaffResults(bool admin,StaffUserDto[] users)
    {
        Transform parent=admin?adminResults:modResults;
        if(parent==null)return;
        ClearUiChildren(parent);
        int count=Mathf.Min(8,users.Length);
        for(int index=0;index<count;index++)
        {
            StaffUserDto user=users[index];float y=202-index*56;
            string label=user.username+"   ["+user.role+"]"+(user.isBanned?"   BANNED":string.Empty);
            // user is declared inside the loop body, so each button's lambda keeps its own row's
            // user.
            var button=MenuButton(parent,label,new Vector2(0,y),new Vector2(470,44),PanelLight,()=>SelectStaffUser(admin,user));
            button.GetComponentInChildren<TMP_Text>().fontSize=13;
        }
    }
    void SelectStaffUser(bool admin,StaffUserDto user){if(admin)selectedAdminUser=user;else selectedModUser=user;RefreshSelectedStaff(admin);}
    /// <summary>
    /// The admin view shows role, rank, XP and balances, and the moderator view shows only name,
    /// role and mute states. N0 adds the current culture's group separators, so 12500 coins reads
    /// "12,500" in English cultures.
    /// </summary>
    void RefreshSelectedStaff(bool admin)
    {
        StaffUserDto user=admin?selectedAdminUser:selectedModUser;TMP_Text target=admin?adminSelectedText:modSelectedText;
        if(target==null)return;
        if(user==null){target.text="SELECT A PLAYER";return;}
        string mutes="EMOTES: "+(user.emoteMuted?"MUTED":"OPEN")+"   •   CHAT: "+(user.chatMuted?"MUTED":"OPEN");
        target.text=admin
            ?string.Format("{0}  •  {1}  •  RANK {2}  •  XP {3:N0}  •  {4:N0} COINS  •  {5:N0} DIAMONDS\n{6}{7}",user.username,user.role,user.rank,user.xp,user.coins,user.diamonds,mutes,user.isBanned?"  •  BANNED":string.Empty)
            :user.username+"  •  "+user.role+"\n"+mutes;
    }
    /// <summary>
    /// minutes is passed straight through, and the success toast treats 0 as an unmute. When a
    /// request is already pending the call does nothing and shows no toast.
    /// </summary>
    void MuteSelected(bool admin,string kind,int minutes)
    {
        StaffUserDto user=admin?selectedAdminUser:selectedModUser;if(user==null){ShowToast("Select a player first");return;}
        if(!staffRequestBusy)StartCoroutine(MuteSelectedRoutine(admin,user,kind,minutes));
    }
    IEnumerator MuteSelectedRoutine(bool admin,StaffUserDto user,string kind,int minutes)
    {
        staffRequestBusy=true;StaffUserDto updated=null;string failure=null;
        yield return StaffService.SetMute(user.id,kind,minutes,value=>updated=value,error=>failure=error);
        staffRequestBusy=false;
        if(HandleSessionFailure(failure))yield break;
        // A missing result counts as failure even without an error text, and in that case the
        // fixed fallback message is shown.
        if(updated==null||!string.IsNullOrWhiteSpace(failure)){ShowToast(failure??"Mute update failed");yield break;}
        // The returned user replaces the stored one, so the display shows the values the service
        // sent back, not what was requested.
        if(admin)selectedAdminUser=updated;else selectedModUser=updated;
        RefreshSelectedStaff(admin);
        ShowToast(minutes==0?kind.ToUpperInvariant()+" UNMUTED":kind.ToUpperInvariant()+" MUTED");
    }
    /// <summary>
    /// If the value field was never built, TryParse receives null and fails, so the "valid whole
    /// number" toast is shown.
    /// </summary>
    void SetAdminValue(string field)
    {
        if(selectedAdminUser==null){ShowToast("Select a player first");return;}
        if(!int.TryParse(adminValueInput?.text,out int value)){ShowToast("Enter a valid whole number");return;}
        if(!staffRequestBusy)StartCoroutine(SetAdminValueRoutine(field,value));
    }
    IEnumerator SetAdminValueRoutine(string field,int value)
    {
        staffRequestBusy=true;StaffUserDto updated=null;string failure=null;
        yield return StaffService.SetValue(selectedAdminUser.id,field,value,result=>updated=result,error=>failure=error);
        staffRequestBusy=false;
        if(HandleSessionFailure(failure))yield break;
        if(updated==null||!string.IsNullOrWhiteSpace(failure)){ShowToast(failure??"Admin update failed");yield break;}
        selectedAdminUser=updated;RefreshSelectedStaff(true);ShowToast(field.ToUpperInvariant()+" UPDATED");
    }
    /// <summary>
    /// Only VIP and VIP+ read a day count from the value field, and it must be at least 1. For
    /// example, "30" sends 30 days, while "0" or an empty field stops with a toast. Every other
    /// role is sent with 0 days.
    /// </summary>
    void SetAdminRole(string role)
    {
        if(selectedAdminUser==null){ShowToast("Select a player first");return;}
        int days=0;
        if(role=="VIP"||role=="VIP+")
        {
            if(!int.TryParse(adminValueInput?.text,out days)||days<1){ShowToast("Enter the VIP subscription days in VALUE");return;}
        }
        if(!staffRequestBusy)StartCoroutine(SetAdminRoleRoutine(role,days));
    }
    IEnumerator SetAdminRoleRoutine(string role, int days)
    {
        staffRequestBusy=true;StaffUserDto updated=null;string failure=null;
        yield return StaffService.SetRole(selectedAdminUser.id,role,days,result=>updated=result,error=>failure=error);
        staffRequestBusy=false;
        if(HandleSessionFailure(failure))yield break;
        if(updated==null||!string.IsNullOrWhiteSpace(failure)){ShowToast(failure??"Role update failed");yield break;}
        selectedAdminUser=updated;RefreshSelectedStaff(true);ShowToast("ROLE UPDATED TO "+role);
    }
    /// <summary>
    /// The busy check is inside ValidateDestructiveSelection, so this starts the routine only when
    /// no staff request is pending.
    /// </summary>
    void BanSelected()
    {
        if(!ValidateDestructiveSelection(true))return;
        StartCoroutine(BanSelectedRoutine());
    }
    IEnumerator BanSelectedRoutine()
    {
        staffRequestBusy=true;StaffUserDto updated=null;string failure=null;
        // The trimmed confirmation and reason are sent as well, along with the user id.
        yield return StaffService.Ban(selectedAdminUser.id,adminConfirmInput.text.Trim(),adminReasonInput.text.Trim(),value=>updated=value,error=>failure=error);
        staffRequestBusy=false;
        if(HandleSessionFailure(failure))yield break;
        if(updated==null||!string.IsNullOrWhiteSpace(failure)){ShowToast(failure??"Ban failed");yield break;}
        selectedAdminUser=updated;RefreshSelectedStaff(true);ShowToast("ACCOUNT AND KNOWN IP ADDRESSES BANNED");
    }
    void UnbanSelected()
    {
        if(!ValidateDestructiveSelection(false))return;
        StartCoroutine(UnbanSelectedRoutine());
    }
    IEnumerator UnbanSelectedRoutine()
    {
        staffRequestBusy=true;StaffUserDto updated=null;string failure=null;
        yield return StaffService.Unban(selectedAdminUser.id,adminConfirmInput.text.Trim(),value=>updated=value,error=>failure=error);
        staffRequestBusy=false;
        if(HandleSessionFailure(failure))yield break;
        if(updated==null||!string.IsNullOrWhiteSpace(failure)){ShowToast(failure??"Unban failed");yield break;}
        selectedAdminUser=updated;RefreshSelectedStaff(true);ShowToast("ACCOUNT UNBANNED");
    }
    void DeleteSelected()
    {
        if(!ValidateDestructiveSelection(true))return;
        StartCoroutine(DeleteSelectedRoutine());
    }
    /// <summary>
    /// The username is copied before the request because a successful delete clears
    /// selectedAdminUser. Delete returns no user, so the deleted flag set by the success callback
    /// is the only sign of success.
    /// </summary>
    IEnumerator DeleteSelectedRoutine()
    {
        staffRequestBusy=true;bool deleted=false;string failure=null;string username=selectedAdminUser.username;
        yield return StaffService.Delete(selectedAdminUser.id,adminConfirmInput.text.Trim(),adminReasonInput.text.Trim(),()=>deleted=true,error=>failure=error);
        staffRequestBusy=false;
        if(HandleSessionFailure(failure))yield break;
        if(!deleted||!string.IsNullOrWhiteSpace(failure)){ShowToast(failure??"Deletion failed");yield break;}
        // The results list is cleared as well, since its rows would still offer the deleted
        // account.
        selectedAdminUser=null;RefreshSelectedStaff(true);ClearUiChildren(adminResults);ShowToast(username+" WAS DELETED");
    }
    /// <summary>
    /// Checks run in this order: a pending request, then the selection, then the confirmation, then
    /// the optional reason. Only the input is trimmed, not the stored username, so a username
    /// differing by case or spacing never matches. A missing confirmation field gives null, which
    /// never equals the username.
    /// </summary>
    bool ValidateDestructiveSelection(bool requireReason)
    {
        if(staffRequestBusy)return false;
        if(selectedAdminUser==null){ShowToast("Select a player first");return false;}
        if(!string.Equals(adminConfirmInput?.text.Trim(),selectedAdminUser.username,StringComparison.Ordinal)){ShowToast("Type the exact username to confirm");return false;}
        if(requireReason&&string.IsNullOrWhiteSpace(adminReasonInput?.text)){ShowToast("Enter a reason first");return false;}
        return true;
    }
    /// <summary>
    /// The stored role is trimmed and upper-cased, so " mod " counts. A null role matches neither
    /// value, so the moderator page accepts MOD and ADMIN.
    /// </summary>
    static bool HasModeratorAccess(){string role=PlayerDataStore.Data.accountRole?.Trim().ToUpperInvariant();return role=="MOD"||role=="ADMIN";}
    /// <summary>
    /// Only ADMIN, in any letter case, passes, so moderators are sent back to the home page by
    /// ShowPage.
    /// </summary>
    static bool HasAdministratorAccess(){return string.Equals(PlayerDataStore.Data.accountRole?.Trim(),"ADMIN",StringComparison.OrdinalIgnoreCase);}
    static bool IsVipPlus(string rawRole){return string.Equals(rawRole?.Trim(),"VIP+",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// A null role becomes "DEFAULT", and that or any unknown role gets the muted colour. For
    /// example, " vip+ " normalises to "VIP+" and returns Gold.
    /// </summary>
    static Color RoleColor(string rawRole)
    {
        string role=rawRole?.Trim().ToUpperInvariant()??"DEFAULT";
        switch(role)
        {
            case "ADMIN": return new Color(.94f,.36f,.38f,1f);
            case "MOD": return new Color(.36f,.86f,.68f,1f);
            case "VIP+": return Gold;
            case "VIP": return new Color(.46f,.81f,.94f,1f);
            default: return Muted;
        }
    }
    /// <summary>
    /// Disables the game manager and puts the menu root last among its siblings so it draws above
    /// the game view, then opens the home page.
    /// </summary>
    public void ReturnToMainMenu()
    {
        gameManager.PrepareReadyScreen(); gameManager.enabled = false; menuRoot.SetActive(true); menuRoot.transform.SetAsLastSibling(); ShowPage(homePage); RefreshCurrency();
    }

    /// <summary>
    /// Coroutines cannot be started on an inactive behaviour, so the return is skipped entirely in
    /// that case.
    /// </summary>
    public void ReturnFromMultiplayer(string roomId)
    {
        if (!isActiveAndEnabled) return;
        StartCoroutine(ReturnFromMultiplayerRoutine(roomId));
    }
    /// <summary>
    /// The room is left only when an id is given, and the rooms page opens after the leave request
    /// finishes.
    /// </summary>
    IEnumerator ReturnFromMultiplayerRoutine(string roomId)
    {
        gameManager.ClearMultiplayerConfiguration(); gameManager.enabled=false; menuRoot.SetActive(true); menuRoot.transform.SetAsLastSibling();
        if(!string.IsNullOrWhiteSpace(roomId)) yield return LeaveRoom(roomId,false);
        ShowPage(roomsPage);RefreshCurrency();
    }

    /// <summary>
    /// A page the current role may not open is replaced by the home page after a toast. The checks
    /// run before any page is toggled, so the blocked page never becomes active. Exactly the chosen
    /// page among the seven is then activated. The shop is rebuilt only once all three of its
    /// content containers exist.
    /// </summary>
    void ShowPage(GameObject page)
    {
        if(page==adminPage&&!HasAdministratorAccess()){ShowToast("Administrator access required");page=homePage;}
        else if(page==modPage&&!HasModeratorAccess()){ShowToast("Moderator access required");page=homePage;}
        homePage.SetActive(page==homePage);roomsPage.SetActive(page==roomsPage);roomLobbyPage.SetActive(page==roomLobbyPage);shopPage.SetActive(page==shopPage);inventoryPage.SetActive(page==inventoryPage);modPage.SetActive(page==modPage);adminPage.SetActive(page==adminPage);
        if(page==roomsPage||page==roomLobbyPage)BeginRoomPolling();
        if (page == shopPage && shopEmoteContent != null && shopSkinContent != null && shopCoinContent != null) RebuildShop();
        if (page == inventoryPage) RebuildInventory();
        RefreshCurrency();
    }
    /// <summary>
    /// A blank stored role shows as "DEFAULT". Other roles are trimmed and upper-cased before being
    /// shown and coloured.
    /// </summary>
    void RefreshCurrency()
    {
        if (coinsText != null) coinsText.text = "COINS  " + PlayerDataStore.Data.coins.ToString("N0");
        if (diamondsText != null) diamondsText.text = "DIAMONDS  " + PlayerDataStore.Data.diamonds.ToString("N0");
        ResizeBalance(coinsText); ResizeBalance(diamondsText);
        if (roleText != null)
        {
            string role = string.IsNullOrWhiteSpace(PlayerDataStore.Data.accountRole) ? "DEFAULT" : PlayerDataStore.Data.accountRole.Trim().ToUpperInvariant();
            roleText.text = role; roleText.color = RoleColor(role);
        }
        RefreshHomeProfile();
    }
    /// <summary>
    /// Rank 10 is treated as the maximum: the text reads "MAX RANK" and the bar is full.
    /// </summary>
    void RefreshHomeProfile()
    {
        string username=string.IsNullOrWhiteSpace(PlayerDataStore.Data.playerName)?"PLAYER":PlayerDataStore.Data.playerName;
        if(homeUsernameText!=null)homeUsernameText.text=username;
        RoyalTheme.ApplyUsernameStyle(homeUsernameText, PlayerDataStore.Data.accountRole);
        if(homeVipCrown!=null)homeVipCrown.SetActive(IsVipPlus(PlayerDataStore.Data.accountRole));
        PlayerDataStore.GetRankProgress(out int rank,out int current,out int target);
        if(homeRankText!=null)homeRankText.text="RANK "+RomanRank(rank)+"  /  "+RankTitle(rank);
        if(homeXpText!=null)homeXpText.text=rank==10?"MAX RANK":string.Format("XP  {0:N0} / {1:N0}",current,target);
        if(homeRankBadge!=null)
        {
            // The badge sprite is loaded again only when the rank changed or no sprite is set. A
            // missing sprite makes the badge transparent instead of drawing a white box.
            if(homeDisplayedRank!=rank||homeRankBadge.sprite==null)
            {
                homeRankBadge.sprite=RankSprite(rank);
                homeRankBadge.color=homeRankBadge.sprite==null?Color.clear:Color.white;
                homeDisplayedRank=rank;
            }
        }
        if(homeXpFill!=null)
        {
            Vector2 maximum=homeXpFill.anchorMax;
            // Max(1,target) keeps a target of 0 from dividing by zero. For example, 450 of 1000 XP
            // puts the fill's right edge at 0.45.
            maximum.x=rank==10?1f:Mathf.Clamp01((float)current/Mathf.Max(1,target));
            homeXpFill.anchorMax=maximum;
        }
    }

    /// <summary>
    /// The toast is created on first use at the bottom of the menu root. Each call cancels the
    /// pending hide and starts a new three-second timer, so the newest message always stays for the
    /// full time.
    /// </summary>
    void ShowToast(string message)
    {
        if(toast==null)
        {
            toast=Box(menuRoot.transform,"Toast",new Vector2(.5f,0),new Vector2(580,60),new Color(.04f,.12f,.17f,.98f));
            toast.GetComponent<RectTransform>().anchoredPosition=new Vector2(0,55);
            toastText=Text(toast.transform,"Text","",new Vector2(.5f,.5f),Vector2.zero,new Vector2(540,45),17,TextAlignmentOptions.Center);
        }
        toastText.text=message;toast.SetActive(true);toast.transform.SetAsLastSibling();CancelInvoke(nameof(HideToast));Invoke(nameof(HideToast),3);
    }
    void HideToast(){if(toast!=null)toast.SetActive(false);}

    /// <summary>
    /// A dialog that already exists is shown again and moved to the front instead of being rebuilt.
    /// The shade stretches over the whole menu root.
    /// </summary>
    void OpenDiamondStore()
    {
        if(diamondDialog!=null){diamondDialog.SetActive(true);diamondDialog.transform.SetAsLastSibling();return;}
        diamondDialog=Rect("DiamondStoreShade",menuRoot.transform,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero,new Color(0,0,0,.78f));
        GameObject panel=Box(diamondDialog.transform,"DiamondStore",new Vector2(.5f,.5f),new Vector2(620,480),Panel);RoyalButtonSkin.ApplyProfilePanel(panel.GetComponent<Image>());
        DecoratePanel(panel);
        Sprite diamond=LoadSprite("UI/DiamondCurrency");if(diamond!=null)ImageSprite(panel.transform,"Diamond",diamond,new Vector2(.5f,1),new Vector2(0,-52),new Vector2(92,92));
        Text(panel.transform,"Title","DIAMOND STORE",new Vector2(.5f,1),new Vector2(0,-132),new Vector2(540,45),29,TextAlignmentOptions.Center).fontStyle=FontStyles.Bold;
        Text(panel.transform,"Sub","Secure platform-store prices · may vary by region",new Vector2(.5f,1),new Vector2(0,-171),new Vector2(540,30),15,TextAlignmentOptions.Center).color=Muted;
        // Each pack button passes its own product id, and the three rows sit at y=10, -55 and -120
        // inside the panel.
        DiamondPackButton(panel.transform,100,"€0.99","durakroyale.diamonds100",10);DiamondPackButton(panel.transform,550,"€4.99","durakroyale.diamonds550",-55);DiamondPackButton(panel.transform,1200,"€9.99","durakroyale.diamonds1200",-120);
        MenuButton(panel.transform,"CLOSE",new Vector2(0,-192),new Vector2(210,48),PanelLight,()=>diamondDialog.SetActive(false));
        diamondDialog.transform.SetAsLastSibling();
    }
    /// <summary>
    /// With amount 1200 the label starts with "1,200 DIAMONDS" in English cultures, followed by the
    /// given price text.
    /// </summary>
    void DiamondPackButton(Transform parent,int amount,string price,string productId,float y)
    {
        var button=MenuButton(parent,string.Format("{0:N0} DIAMONDS   ·   {1}",amount,price),new Vector2(0,y),new Vector2(430,52),PanelLight,()=>RequestDiamondPurchase(productId));
        TMP_Text label=button.GetComponentInChildren<TMP_Text>();
        if(label!=null)label.fontSize=15;
    }
    /// <summary>
    /// This only shows a toast and logs the product id; no purchase request is started.
    /// </summary>
    void RequestDiamondPurchase(string productId)
    {
        ShowToast("Store checkout is not configured for this build yet");
        Debug.Log("Diamond purchase requested for store product: " + productId);
    }
}
