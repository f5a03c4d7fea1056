/*
 * Builds the sign-in page in code when the component starts, and handles both ways past it. SignIn
 * checks the inputs and starts a coroutine that signs in, loads the profile and loads the cosmetic
 * catalog, one after another. If any step fails, the server session is ended and the page is shown
 * again with the message. On success the profile is applied and its picture downloaded when it has
 * one; Enter then hides the page and tells the main menu the player is authenticated. PlayOffline
 * starts an offline session and enters at once. The busy flag blocks repeat presses while the
 * coroutine runs.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The sign-in screen of the scene: a server account, or the offline local profile.
public sealed class AuthScreenController : MonoBehaviour
{
    GameObject screen;
    TMP_InputField usernameInput, passwordInput;
    TMP_Text messageText;
    Button signInButton;
    /// <summary>
    /// Set when the coroutine starts; cleared by Show and by Enter.
    /// </summary>
    bool busy;

    void Start()
    {
        // Build must run first, because Show uses the fields it fills.
        Build();
        Show(string.Empty);
    }

    void Build()
    {
        Canvas canvas = FindAnyObjectByType<Canvas>();
        screen = MainMenuController.Rect("SignInScreen", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, RoyalTheme.Deep);
        MainMenuController.AddPageBackground(screen, "Backgrounds/MainMenu", .46f);
        GameObject panel = MainMenuController.Box(screen.transform, "SignInPanel", new Vector2(.5f, .5f), new Vector2(560, 560), RoyalTheme.Ink);
        RoyalButtonSkin.ApplyProfilePanel(panel.GetComponent<Image>());
        MainMenuController.DecoratePanel(panel);
        TMP_Text brand = MainMenuController.Text(panel.transform, "Brand", "DURAK  <color=#F0B956><i>ROYALE</i></color>", new Vector2(.5f, 1), new Vector2(0, -62), new Vector2(480, 50), 34, TextAlignmentOptions.Center);
        brand.fontStyle = FontStyles.Bold;
        brand.characterSpacing = 1.4f;
        MainMenuController.Text(panel.transform, "Sub", "Sign in to your account or play offline", new Vector2(.5f, 1), new Vector2(0, -108), new Vector2(480, 30), 16, TextAlignmentOptions.Center).color = RoyalTheme.Muted;
        usernameInput = MainMenuController.Input(panel.transform, "Username", new Vector2(0, 110), new Vector2(440, 52), "Username");
        usernameInput.characterLimit = 32;
        passwordInput = MainMenuController.Input(panel.transform, "Password", new Vector2(0, 45), new Vector2(440, 52), "Password");
        // Session.Show prints this field as stars because of its password content type.
        passwordInput.contentType = TMP_InputField.ContentType.Password;
        signInButton = MainMenuController.MenuButton(panel.transform, "SIGN IN", new Vector2(0, -35), new Vector2(440, 60), RoyalTheme.Gold, SignIn);
        MainMenuController.MenuButton(panel.transform, "PLAY OFFLINE", new Vector2(0, -110), new Vector2(440, 54), RoyalTheme.Green, PlayOffline);
        messageText = MainMenuController.Text(panel.transform, "Message", string.Empty, new Vector2(.5f, 0), new Vector2(0, 62), new Vector2(480, 54), 15, TextAlignmentOptions.Center);
        messageText.color = new Color(1f, .66f, .42f, 1);
    }

    public void Show(string message)
    {
        // Showing the page resets busy, re-enables the sign-in button and clears the password, but
        // keeps the username. Moving the page to the last sibling draws it above everything else
        // on the canvas.
        busy = false;
        signInButton.interactable = true;
        passwordInput.text = string.Empty;
        messageText.text = message ?? string.Empty;
        screen.SetActive(true);
        screen.transform.SetAsLastSibling();
    }

    void SignIn()
    {
        if (busy) return;
        string username = usernameInput.text.Trim();
        // The username is trimmed but the password is taken exactly as typed.
        if (username.Length == 0 || string.IsNullOrEmpty(passwordInput.text))
        {
            messageText.text = "Enter your username and password";
            return;
        }
        StartCoroutine(SignInRoutine(username, passwordInput.text));
    }

    IEnumerator SignInRoutine(string username, string password)
    {
        busy = true;
        signInButton.interactable = false;
        messageText.text = "Signing in...";
        string failure = null;
        // Each service call is yielded, so the coroutine waits for it to finish. Its error
        // callback fills failure.
        yield return AuthSession.SignIn(username, password, error => failure = error);

        PlayerProfileDto profile = null;
        // Each step runs only while no failure has been reported. An error text that is only
        // whitespace counts as no failure.
        if (string.IsNullOrWhiteSpace(failure))
            yield return PlayerProfileService.GetProfile(value => profile = value, error => failure = error);
        if (string.IsNullOrWhiteSpace(failure))
            yield return PlayerProfileService.GetCosmeticCatalog(null, error => failure = error);
        // A sign-in that reported no error but returned no profile still fails, with its own
        // message.
        if (!string.IsNullOrWhiteSpace(failure) || profile == null)
        {
            // The session begun by AuthSession.SignIn is ended before the page is shown again.
            AuthSession.End();
            Show(string.IsNullOrWhiteSpace(failure) ? "The server returned no profile" : failure);
            yield break;
        }

        PlayerDataStore.ApplyServerProfile(profile);
        // A failed picture download or cache write is only logged as a warning and does not stop
        // entry.
        if (!string.IsNullOrWhiteSpace(profile.profilePictureId))
        {
            byte[] picture = null;
            yield return PlayerProfileService.DownloadProfilePicture(value => picture = value, error => Debug.LogWarning("Profile picture unavailable: " + error));
            if (picture != null && !PlayerDataStore.CacheServerProfileAvatar(profile.profilePictureId, picture, out string cacheError))
                Debug.LogWarning(cacheError);
        }
        Enter();
    }

    void PlayOffline()
    {
        if (busy) return;
        AuthSession.BeginOffline();
        Enter();
    }

    /// <summary>
    /// If no MainMenuController exists, even an inactive one, the page simply hides.
    /// </summary>
    void Enter()
    {
        busy = false;
        screen.SetActive(false);
        FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include)?.SetAuthenticated(true);
    }
}
