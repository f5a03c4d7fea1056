/*
 * Lets the player replace their profile picture by clicking the portrait. A left click opens a
 * native Windows file dialog and checks the extension, then reads the file. It either stores the
 * image locally through PlayerDataStore or, when AuthSession uses a server profile, prepares it
 * and uploads it in a coroutine. Configure must run first: it records the portrait Image, the
 * initial text, the fallback sprite and the notification callback, builds the hover overlay and
 * draws the current portrait. The busy flag is shared by the click, hover and upload code, so a
 * new pick is refused while one is in progress. All outcomes reach the player as plain strings
 * through the notification callback.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Overlay control for switching the local account portrait.
/// </summary>
public sealed class ProfileAvatarPicker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    private Image portrait;
    private TMP_Text fallbackInitial;
    private Sprite fallbackPortrait;
    private GameObject hoverOverlay;
    private Action<string> notify;
    /// <summary>
    /// Set from the moment a valid file is chosen until the local save or the server upload
    /// finishes; while it is set, clicks are ignored and hover does not show the overlay.
    /// </summary>
    private bool busy;
    private static Sprite circleSprite;
    private static Sprite defaultPortraitSprite;

    /// <summary>
    /// Loaded once from Resources and then reused; a failed load leaves it null, so the next access
    /// tries again.
    /// </summary>
    public static Sprite DefaultPortrait => defaultPortraitSprite ??= Resources.Load<Sprite>("UI/DefaultProfileAvatar");

    public static Sprite CircleSprite
    {
        get
        {
            // Checks the texture too, so a circle whose texture was destroyed is rebuilt instead
            // of being returned empty.
            if (circleSprite != null && circleSprite.texture != null)
                return circleSprite;
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "ProfileAvatarCircle",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[64 * 64]; var center = new Vector2(31.5f, 31.5f); const float radius = 31f;
            // Alpha is the radius minus the distance to the centre, plus a half, clamped to 0..1,
            // which gives a one-pixel soft edge. Centre pixels such as (31,31) are about 0.7 away
            // and get 1. Pixel (0,31) is 31.5 away and gets 0, as do corners such as (0,0), about
            // 44.5 away.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Clamp01(radius - Vector2.Distance(new Vector2(x, y), center) + .5f));
            texture.SetPixels(pixels); texture.Apply(false, true);
            circleSprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
            circleSprite.name = "ProfileAvatarCircle"; circleSprite.hideFlags = HideFlags.HideAndDontSave;
            return circleSprite;
        }
    }

    public void Configure(Image portraitImage, TMP_Text initial, Sprite defaultPortrait, Action<string> notification)
    {
        portrait = portraitImage; fallbackInitial = initial; fallbackPortrait = defaultPortrait; notify = notification;
        BuildHoverOverlay(); RefreshPortrait();
    }

    private void OnDisable()
    {
        // Clears the flag so a picker that is disabled during an upload accepts clicks again after
        // it is re-enabled.
        busy = false;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (hoverOverlay != null && !busy) hoverOverlay.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Hides the overlay even while busy, so it cannot stay visible after the pointer leaves.
        if (hoverOverlay != null) hoverOverlay.SetActive(false);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || busy) return;
        string path = OpenImageFile();
        // An empty path means the dialog was cancelled or failed, and nothing is reported.
        if (string.IsNullOrWhiteSpace(path)) return;
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".png" && extension != ".jpg" && extension != ".jpeg") { notify?.Invoke("Choose a PNG or JPG image."); return; }
        // keepBusyForUpload stops the finally block from clearing busy once the coroutine owns the
        // flag; the coroutine clears it on every exit path.
        busy = true; bool keepBusyForUpload = false;
        if (hoverOverlay != null) hoverOverlay.SetActive(false);
        try
        {
            byte[] bytes = File.ReadAllBytes(path);

            if (AuthSession.UsesServerProfile)
            {
                // The server path uploads the prepared bytes rather than the raw file, and a
                // preparation error is shown as is when there is one.
                if (!PlayerDataStore.TryPrepareProfileAvatar(bytes, out byte[] uploadBytes, out string validationError))
                {
                    busy = false;
                    notify?.Invoke(string.IsNullOrWhiteSpace(validationError) ? "The profile picture could not be processed." : validationError);
                    return;
                }

                keepBusyForUpload = true;
                StartCoroutine(UploadProfilePicture(uploadBytes));
                return;
            }

            if (!PlayerDataStore.SetProfileAvatar(bytes, out string error))
            {
                // The local path is synchronous, so busy is cleared by the finally block right
                // after this.
                notify?.Invoke(string.IsNullOrWhiteSpace(error) ? "The profile picture could not be updated." : error);
                return;
            }

            RefreshPortrait();
            notify?.Invoke("Profile picture updated");
        }
        catch (Exception exception)
        {
            // Catches read failures such as a file that was moved or locked after it was picked.
            notify?.Invoke("The selected image could not be opened: " + exception.Message);
        }
        finally
        {
            if (!keepBusyForUpload)
                busy = false;
        }
    }

    private IEnumerator UploadProfilePicture(byte[] pngBytes)
    {
        PlayerProfileDto profile = null;
        string failure = null;
        notify?.Invoke("Uploading profile picture...");

        yield return PlayerProfileService.UploadProfilePicture(pngBytes, value => profile = value, error => failure = error);
        // Checked before the general failure case, so an expired session goes to the main menu
        // controller, found even if inactive, instead of being shown as a notification.
        if (PlayerProfileService.IsSessionExpiredError(failure))
        {
            busy = false;
            FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.HandleSessionFailure(failure);
            yield break;
        }

        if (profile == null || !string.IsNullOrWhiteSpace(failure))
        {
            busy = false;
            notify?.Invoke(string.IsNullOrWhiteSpace(failure) ? "The profile picture could not be updated." : failure);
            yield break;
        }

        // The returned profile is applied before its picture identifier is checked, so other
        // profile fields are updated even when the identifier is missing.
        PlayerDataStore.ApplyServerProfile(profile);
        if (string.IsNullOrWhiteSpace(profile.profilePictureId))
        {
            busy = false;
            notify?.Invoke("The server did not return a profile picture identifier.");
            yield break;
        }

        // Stores the uploaded bytes under the server identifier before RefreshPortrait reads
        // PlayerDataStore.ProfileAvatarSprite.
        if (!PlayerDataStore.CacheServerProfileAvatar(profile.profilePictureId, pngBytes, out string cacheError))
        {
            busy = false;
            notify?.Invoke(string.IsNullOrWhiteSpace(cacheError)
                ? "The uploaded profile picture could not be displayed."
                : cacheError);
            yield break;
        }

        RefreshPortrait();
        busy = false;
        notify?.Invoke("Profile picture updated");
    }

    internal void RefreshPortrait()
    {
        if (portrait == null) return;
        Sprite sprite = PlayerDataStore.ProfileAvatarSprite;
        // Falls back to the configured default portrait when no avatar sprite is available.
        portrait.sprite = sprite != null ? sprite : fallbackPortrait;
        portrait.color = Color.white; portrait.preserveAspect = true;
        if (fallbackInitial != null)
        {
            string name = string.IsNullOrWhiteSpace(PlayerDataStore.Data.playerName) ? "PLAYER" : PlayerDataStore.Data.playerName.Trim();
            // A letter is shown only when both sprites are missing. For example, the name "  rook
            // " gives "R", and an empty name gives "P" from "PLAYER".
            fallbackInitial.text = sprite == null && fallbackPortrait == null ? name.Substring(0, 1).ToUpperInvariant() : string.Empty;
        }
    }

    private void BuildHoverOverlay()
    {
        // Guards against building a second overlay when Configure is called again.
        if (hoverOverlay != null) return;
        hoverOverlay = new GameObject("UploadOverlay", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        hoverOverlay.transform.SetParent(transform, false);
        var rect = hoverOverlay.GetComponent<RectTransform>(); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        // Uses the generated circle tinted 70% black, so the overlay darkens the round portrait
        // and not the square around it; raycastTarget is off so the overlay and its texts never
        // become raycast hits themselves.
        var image = hoverOverlay.GetComponent<Image>(); image.sprite = CircleSprite; image.color = new Color(0, 0, 0, .7f); image.raycastTarget = false;
        var icon = OverlayText(hoverOverlay.transform, "UploadIcon", "↑", new Vector2(0, 10f), new Vector2(60f, 34f), 27); icon.fontStyle = FontStyles.Bold;
        var label = OverlayText(hoverOverlay.transform, "UploadLabel", "UPLOAD", new Vector2(0, -20f), new Vector2(68f, 18f), 9f); label.fontStyle = FontStyles.Bold; label.characterSpacing = 1.2f;
        hoverOverlay.SetActive(false);
    }

    private static TMP_Text OverlayText(Transform parent, string name, string value, Vector2 position, Vector2 size, float fontSize)
    {
        var node = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)); node.transform.SetParent(parent, false);
        var rect = node.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f); rect.anchoredPosition = position; rect.sizeDelta = size;
        // RoyalTheme.ConfigureText runs before the size and alignment are set, so these values
        // override whatever the theme applies.
        var text = node.GetComponent<TMP_Text>(); RoyalTheme.ConfigureText(text); text.text = value; text.fontSize = fontSize; text.alignment = TextAlignmentOptions.Center; text.raycastTarget = false; return text;
    }

    private static string OpenImageFile()
    {
        return WindowsImageDialog.Open();
    }

    private static class WindowsImageDialog
    {
        [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetOpenFileName([In, Out] OpenFileName dialog);

        public static string Open()
        {
            // structSize must hold the marshalled size of the class, and maxFile must equal the
            // length of the null-filled file buffer that receives the chosen path.
            var dialog = new OpenFileName
            {
                structSize = Marshal.SizeOf(typeof(OpenFileName)),
                filter = "Image files (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0PNG files (*.png)\0*.png\0JPEG files (*.jpg;*.jpeg)\0*.jpg;*.jpeg\0\0",
                file = new string('\0', 4096),
                maxFile = 4096,
                title = "Choose profile picture",
                defExt = "png",
                flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000008
            };
            // Strips the unused null padding from the 4096-character buffer; a cancelled or failed
            // dialog returns an empty string.
            return GetOpenFileName(dialog) ? dialog.file.TrimEnd('\0') : string.Empty;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private sealed class OpenFileName
        {
            public int structSize; public IntPtr dlgOwner = IntPtr.Zero; public IntPtr instance = IntPtr.Zero;
            public string filter; public string customFilter; public int maxCustFilter; public int filterIndex;
            public string file; public int maxFile; public string fileTitle; public int maxFileTitle;
            public string initialDir; public string title; public int flags; public short fileOffset;
            public short fileExtension; public string defExt; public IntPtr custData = IntPtr.Zero;
            public IntPtr hook = IntPtr.Zero; public string templateName; public IntPtr reservedPtr = IntPtr.Zero;
            public int reservedInt; public int flagsEx;
        }
    }
}
