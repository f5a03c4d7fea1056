/*
 * Drives the loaded scene from text commands. The constructor loads the scene and runs a first
 * frame; Frame then advances the engine in real or simulated time. Execute splits a line into a
 * command word and an argument and passes it to one handler. Handlers locate what they act on
 * through Visible, which cuts the scene at the top-most full-screen cover, and then through Target
 * or HandCard. They act by invoking button listeners or pointer and drag handlers directly, then
 * run one frame so the effect appears. Show turns the same visible list into one text line for
 * each control, card or text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DurakRoyale.Player;

/// Runs the scene's frames and obeys the typed commands: show, click, type, slide, key, swipe, wait, quit.
public sealed class Session
{
    /// <summary>
    /// Fixed step used when not in real time: each frame counts as one sixtieth of a second.
    /// </summary>
    const float FrameTime = 1f / 60f;
    readonly bool realTime;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Stopwatch time, in seconds, at which the previous frame ran. Real-time frames measure their
    /// delta from it.
    /// </summary>
    double lastFrame;

    public Session(bool realTime)
    {
        this.realTime = realTime;
        Scene.Load();
        // A first frame runs before any command is read, so the scene has already been through one
        // update when the first show comes in.
        Frame();
    }

    public bool Quit { get; private set; }

    /// One frame: in real time it advances by the time that passed; otherwise by a fixed step,
    /// or not at all while a web request is still on its way.
    public void Frame()
    {
        double now = clock.Elapsed.TotalSeconds;
        // Real-time deltas are capped at 0.1 s, so a 2 s stall advances the game by only 0.1 s.
        // Simulated frames advance by zero while a web request is pending, so timers hold until it
        // answers.
        float delta = realTime ? (float)Math.Min(now - lastFrame, .1) : EngineLoop.HasPendingWebRequests ? 0f : FrameTime;
        lastFrame = now;
        // Sleeps briefly so that waiting on a request does not spin the loop at full speed.
        if (!realTime && EngineLoop.HasPendingWebRequests) Thread.Sleep(1);
        EngineLoop.Frame(delta);
        // Quit is only ever set here, never cleared, so one quit request ends the session.
        if (EngineLoop.QuitRequested) Quit = true;
    }

    public void Wait(double seconds)
    {
        if (realTime)
        {
            // Real-time wait: frames run about every 5 ms until the wall-clock end is reached or
            // the session quits.
            double end = clock.Elapsed.TotalSeconds + seconds;
            while (clock.Elapsed.TotalSeconds < end && !Quit) { Frame(); Thread.Sleep(5); }
            return;
        }
        // Simulated wait counts only frames that began with no request pending. For example, wait
        // 1 runs 60 counted frames plus any number of frames spent waiting on the network.
        for (double passed = 0; passed < seconds && !Quit;)
        {
            bool pending = EngineLoop.HasPendingWebRequests;
            Frame();
            if (!pending) passed += FrameTime;
        }
    }

    /// Carries out one command line and answers what it printed.
    public string Execute(string line)
    {
        // The line splits at the first space into a command word and the rest. The rest can keep
        // spaces that followed the word, so it is trimmed again below.
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return string.Empty;
        string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
        // The command word is matched without regard to case. The argument keeps its case for the
        // handlers.
        switch (words[0].ToLowerInvariant())
        {
            case "show": return Show();
            case "click": return Click(argument);
            case "type": return Type(argument);
            case "slide": return Slide(argument);
            case "key": return Key(argument);
            case "swipe": return Swipe(argument);
            case "wait":
                // Parsed with the invariant culture, so 0.5 is read the same way on any machine
                // locale.
                if (!double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) return "wait takes a number of seconds";
                Wait(seconds);
                return string.Empty;
            case "quit": Quit = true; return string.Empty;
            default: return "unknown command: " + words[0] + " (show, click, type, slide, key, swipe, wait, quit)";
        }
    }

    /// Every active object in drawing order, from the last one that covers the whole screen and catches the
    /// pointer (a page, a dialog's shade): what lies under it can be neither seen nor clicked.
    static List<GameObject> Visible()
    {
        // Depth-first, pre-order walk. Roots are pushed in reverse and children from last to
        // first, so nodes come out in drawing order, with later siblings after earlier ones.
        var nodes = new List<GameObject>();
        var stack = new Stack<Transform>();
        foreach (GameObject root in EngineLoop.Roots.Reverse()) stack.Push(root.transform);
        while (stack.Count > 0)
        {
            Transform node = stack.Pop();
            // An inactive node is skipped together with its whole subtree, since none of its
            // children are pushed.
            if (!node.gameObject.activeInHierarchy) continue;
            nodes.Add(node.gameObject);
            for (int i = node.childCount - 1; i >= 0; i--) stack.Push(node.GetChild(i));
        }
        // A cover is an enabled Image that catches raycasts, is more than half opaque, and is at
        // least as large as the canvas in both directions.
        int cover = nodes.FindLastIndex(node => node.GetComponent<Image>() is Image image && image.enabled && image.raycastTarget &&
            image.color.a > .5f && node.transform is RectTransform rect &&
            rect.rect.width >= Scene.CanvasSize.x && rect.rect.height >= Scene.CanvasSize.y);
        // The list is kept from the last cover onward, with the cover itself included. With no
        // cover, FindLastIndex gives -1 and Max keeps the whole list. With a page at index 7, the
        // first seven nodes are dropped.
        return nodes.GetRange(Math.Max(0, cover), nodes.Count - Math.Max(0, cover));
    }

    /// <summary>
    /// Tells whether any ancestor, not the node itself, has already been listed as a control, so
    /// the parts inside a button or field are not listed again.
    /// </summary>
    static bool Inside(GameObject node, HashSet<Transform> owners)
    {
        for (Transform parent = node.transform.parent; parent != null; parent = parent.parent)
            if (owners.Contains(parent)) return true;
        return false;
    }

    /// <summary>
    /// Tags are replaced by spaces and whitespace runs are collapsed. For example, "DURAK
    /// &lt;color=#F0B956&gt;&lt;i&gt;ROYALE&lt;/i&gt;&lt;/color&gt;" becomes "DURAK ROYALE". A null
    /// becomes an empty string.
    /// </summary>
    public static string Clean(string text) =>
        Regex.Replace(Regex.Replace(text ?? string.Empty, "<[^>]*>", " "), @"\s+", " ").Trim();

    /// <summary>
    /// Gathers the cleaned, non-empty texts of the node and all its children, joined by " | ". Show
    /// and Target use it as the node's label.
    /// </summary>
    static string Label(GameObject node) =>
        string.Join(" | ", node.GetComponentsInChildren<TMP_Text>().Select(text => Clean(text.text)).Where(text => text.Length > 0));

    public string Show()
    {
        var output = new StringBuilder();
        var owners = new HashSet<Transform>();
        foreach (GameObject node in Visible())
        {
            // Each control adds itself to owners, so everything below it is skipped. The order of
            // the else-if chain decides which kind wins, so a card is listed as a card even though
            // it also handles clicks.
            if (Inside(node, owners)) continue;
            if (node.GetComponent<CardView>() is CardView card && card.Card != null)
            {
                owners.Add(node.transform);
                output.AppendLine("card " + card.Card.ShortName + (FindManager()?.IsCardSelected(card) == true ? " (selected)" : string.Empty));
            }
            else if (node.GetComponent<TMP_InputField>() is TMP_InputField field)
            {
                owners.Add(node.transform);
                // Password fields print one star per character, so only the length can be seen.
                string value = field.contentType == TMP_InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
                output.AppendLine("field " + node.name + ": \"" + value + "\"" + (field.placeholder is TMP_Text hint ? "  (" + Clean(hint.text) + ")" : string.Empty));
            }
            else if (node.GetComponent<Slider>() is Slider slider)
            {
                owners.Add(node.transform);
                output.AppendLine("slider " + node.name + " = " + slider.value.ToString(CultureInfo.InvariantCulture) + " (" + slider.minValue + " to " + slider.maxValue + ")");
            }
            else if (node.GetComponent<Button>() is Button button)
            {
                owners.Add(node.transform);
                string label = Label(node);
                // Falls back to the object name when the button has no text. A button that cannot
                // be pressed is listed with "(disabled)".
                output.AppendLine("button [" + (label.Length > 0 ? label : node.name) + "]" + (Clickable(button) ? string.Empty : " (disabled)"));
            }
            else if (node.GetComponent<IPointerClickHandler>() != null)
            {
                // Other click handlers do not claim their children, so the texts inside them are
                // still listed.
                output.AppendLine("clickable " + node.name);
            }
            else if (node.GetComponent<Image>() is Image picture && picture.enabled && picture.sprite != null &&
                     node.transform.parent != null && node.transform.parent.GetComponent<Mask>() != null)
            {
                output.AppendLine("picture " + node.transform.parent.name + "/" + node.name);
            }
            else if (node.GetComponent<TMP_Text>() is TMP_Text text && Clean(text.text).Length > 0)
            {
                output.AppendLine(Clean(text.text));
            }
        }
        return output.ToString().TrimEnd();
    }

    /// <summary>
    /// A button counts as clickable only when it is both interactable and its component is enabled.
    /// </summary>
    static bool Clickable(Button button) => button.interactable && button.enabled;

    /// <summary>
    /// Includes inactive objects, so the manager can be found even while its object is switched
    /// off.
    /// </summary>
    static GameManager FindManager() => UnityEngine.Object.FindAnyObjectByType<GameManager>(FindObjectsInactive.Include);

    /// <summary>
    /// Keeps only letters and digits, upper-cased: "Sign In!" becomes "SIGNIN".
    /// </summary>
    static string Letters(string text) => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// The top-most visible target whose label or name is the one asked for: first exactly, then by its
    /// letters and digits, then by their beginning. "PARENT/NAME" picks a target by its parent's name;
    /// "LABEL#N" the N-th of several alike, in drawing order.
    static GameObject Target(string wanted, Func<GameObject, bool> kind)
    {
        // Candidates stay in drawing order, so the last match is the one drawn on top.
        var candidates = Visible().Where(kind).ToList();
        int pick = 0;
        var numbered = Regex.Match(wanted, @"^(.*)#(\d+)$");
        // N counts from 1: "PLAY#2" takes the second match in drawing order. A number past the end
        // gives null. "#0" behaves as if no number were given.
        if (numbered.Success) { wanted = numbered.Groups[1].Value; pick = int.Parse(numbered.Groups[2].Value); }
        if (wanted.Contains('/'))
        {
            // Only the first slash splits. The parent's name is compared without case, and the
            // rest is matched as usual.
            string[] parts = wanted.Split('/', 2);
            candidates = candidates.Where(node => node.transform.parent != null &&
                string.Equals(node.transform.parent.name, parts[0], StringComparison.OrdinalIgnoreCase)).ToList();
            wanted = parts[1];
        }
        string letters = Letters(wanted);
        Func<GameObject, string>[] names = { node => node.name, node => Label(node) };
        // The tiers run from strict to loose: the same cleaned text ignoring case, then the same
        // letters and digits, then a prefix of them. The length check stops a wanted value made
        // only of punctuation from prefix-matching every candidate. For example, "sign" misses the
        // first two tiers but matches "SIGN IN" in the third.
        Func<string, bool>[] tiers =
        {
            name => string.Equals(Clean(name), Clean(wanted), StringComparison.OrdinalIgnoreCase),
            name => letters.Length > 0 && Letters(name) == letters,
            name => letters.Length > 0 && Letters(name).StartsWith(letters, StringComparison.Ordinal)
        };
        foreach (Func<string, bool> tier in tiers)
        {
            var found = candidates.Where(node => names.Any(name => tier(name(node)))).ToList();
            // The first tier with any hit decides the result, even if a looser tier would have
            // found more.
            if (found.Count > 0) return pick > 0 ? found.ElementAtOrDefault(pick - 1) : found[^1];
        }
        return null;
    }

    string Click(string wanted)
    {
        // A hand card is tried first, so "click 9H" selects that card before any button named
        // alike. Cards have no Button and are reached through their click handler.
        GameObject card = HandCard(wanted);
        GameObject target = card ?? Target(wanted, node => node.GetComponent<Button>() != null || node.GetComponent<IPointerClickHandler>() != null);
        if (target == null) return "nothing to click called \"" + wanted + "\"";
        Button button = target.GetComponent<Button>();
        if (button != null)
        {
            // A disabled button is reported and its listeners are not called.
            if (!Clickable(button)) return "\"" + wanted + "\" cannot be clicked now";
            // Calls the listeners directly, without any pointer event or raycast.
            button.onClick.Invoke();
        }
        else
        {
            foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
                handler.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
        }
        // Runs one frame so that the click's effects appear in the next show.
        Frame();
        return string.Empty;
    }

    string Type(string argument)
    {
        string[] parts = argument.Split(' ', 2);
        string wanted = parts[0];
        // A field is matched by its object name, ignoring case, or by its placeholder's letters
        // and digits. For example, "type username alice" finds the field whose hint reads
        // "Username". The last match wins, so the top-most field is used.
        TMP_InputField field = Visible().Select(node => node.GetComponent<TMP_InputField>())
            .LastOrDefault(input => input != null && (string.Equals(input.name, wanted, StringComparison.OrdinalIgnoreCase) ||
                input.placeholder is TMP_Text hint && Letters(hint.text) == Letters(wanted)));
        if (field == null) return "no field called \"" + wanted + "\"";
        // The text after the field name is used as typed, spaces included. With no text, the field
        // is cleared. The text is assigned all at once, not key by key.
        field.text = parts.Length > 1 ? parts[1] : string.Empty;
        Frame();
        return string.Empty;
    }

    string Slide(string argument)
    {
        string[] parts = argument.Split(' ', 2);
        // Unlike click, a slider is matched only by its exact object name, ignoring case.
        Slider slider = Visible().Select(node => node.GetComponent<Slider>())
            .LastOrDefault(value => value != null && string.Equals(value.name, parts[0], StringComparison.OrdinalIgnoreCase));
        if (slider == null) return "no slider called \"" + parts[0] + "\"";
        if (parts.Length < 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return "slide NAME VALUE";
        // Unity's Slider clamps the assigned value into its minimum to maximum range.
        slider.value = value;
        Frame();
        return string.Empty;
    }

    string Key(string name)
    {
        Keyboard keyboard = Keyboard.current;
        // Only these four keys are mapped. Any other name returns the list of accepted keys.
        KeyControl key = name.ToLowerInvariant() switch
        {
            "enter" => keyboard.enterKey,
            "space" => keyboard.spaceKey,
            "t" => keyboard.tKey,
            "r" => keyboard.rKey,
            _ => null
        };
        if (key == null) return "keys: enter, space, t, r";
        key.Press();
        Frame();
        return string.Empty;
    }

    string Swipe(string wanted)
    {
        GameObject card = HandCard(wanted);
        GameManager manager = FindManager();
        // The same message is returned when no GameManager exists, even if the card was found.
        if (card == null || manager == null) return "no card \"" + wanted + "\" in your hand";
        CardView view = card.GetComponent<CardView>();
        // The press starts at the origin and the release is 40 units above SwipeThreshold, so the
        // rise clears the threshold. With a threshold of 120, the rise is 160, and OnDrag lifts
        // the face by min(160, 180) = 160.
        var drag = new PointerEventData { button = PointerEventData.InputButton.Left, pressPosition = Vector2.zero, position = new Vector2(0, manager.SwipeThreshold + 40) };
        // The three calls must come in this order: OnBeginDrag sets the dragging flag, and the two
        // later calls do nothing without it.
        view.OnBeginDrag(drag);
        view.OnDrag(drag);
        view.OnEndDrag(drag);
        Frame();
        return string.Empty;
    }

    /// A card in the player's hand, named as shown (9♥, 10♠) or in letters (9H, 10S, TS, QD).
    static GameObject HandCard(string wanted)
    {
        string name = wanted.Trim().ToUpperInvariant().Replace("♥", "H").Replace("♦", "D").Replace("♣", "C").Replace("♠", "S");
        if (name.Length < 2) return null;
        string rank = name[..^1] == "T" ? "10" : name[..^1];
        string shortName = rank + name[^1] switch { 'H' => "♥", 'D' => "♦", 'C' => "♣", 'S' => "♠", _ => "?" };
        return Visible().FirstOrDefault(node => node.GetComponent<CardView>() is CardView view && view.Card != null &&
            view.Card.ShortName == shortName && node.transform.parent != null && node.transform.parent.name == "PlayerHand");
    }
}
