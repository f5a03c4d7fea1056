/*
 * Builds the game scene in code instead of loading it from a file. It creates a 1920×1080 canvas
 * holding two horizontal hand rows and two card prefabs handed to EngineLoop. It then adds three
 * objects carrying GameManager, MainMenuController and AuthScreenController. GameManager's private
 * serialized fields are filled by reflection while every object is still inactive. The objects are
 * switched on only afterwards, in the order game, menu, sign-in, so no component starts before its
 * references are set.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DurakRoyale.Player;

/// Builds the scene's few objects the way Unity loads them: the Canvas, the GameManager with the fields
/// Unity's deserializer would fill, the MainMenuController and the AuthScreenController.
public static class Scene
{
    /// <summary>
    /// Session.Visible also reads this size: an image at least this large counts as covering the
    /// whole screen.
    /// </summary>
    public static readonly Vector2 CanvasSize = new Vector2(1920, 1080);

    public static void Load()
    {
        EngineLoop.Reset(); // as entering play mode: also runs the [RuntimeInitializeOnLoadMethod]s

        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.GetComponent<RectTransform>().sizeDelta = CanvasSize;
        // Both hands are anchored at the horizontal centre, one on the bottom edge and one on the
        // top edge, and sit 150 units inward from that edge.
        RectTransform playerHand = Hand(canvas.transform, "PlayerHand", new Vector2(.5f, 0), new Vector2(0, 150));
        RectTransform opponentHand = Hand(canvas.transform, "OpponentHand", new Vector2(.5f, 1), new Vector2(0, -150));

        var cardView = new GameObject("CardViewPrefab", typeof(RectTransform), typeof(Image), typeof(CardView));
        cardView.GetComponent<RectTransform>().sizeDelta = new Vector2(140, 200);
        EngineLoop.MakeAsset(cardView);
        var cardBack = new GameObject("CardBackPrefab", typeof(RectTransform), typeof(Image));
        cardBack.GetComponent<RectTransform>().sizeDelta = new Vector2(140, 200);
        EngineLoop.MakeAsset(cardBack);

        var game = new GameObject("GameManager");
        // Created inactive so that GameManager does not wake up before SetField has filled its
        // references.
        game.SetActive(false);
        GameManager manager = game.AddComponent<GameManager>();
        SetField(manager, "playerHandContainer", playerHand);
        SetField(manager, "opponentHandContainer", opponentHand);
        SetField(manager, "cardViewPrefab", cardView.GetComponent<CardView>());
        SetField(manager, "cardBackPrefab", cardBack);
        var menu = new GameObject("MainMenu");
        menu.SetActive(false);
        menu.AddComponent<MainMenuController>();
        var auth = new GameObject("AuthScreen");
        auth.SetActive(false);
        auth.AddComponent<AuthScreenController>();

        // Activation runs only after every reference is in place, and in this order.
        game.SetActive(true);
        menu.SetActive(true);
        auth.SetActive(true);
    }

    /// <summary>
    /// Makes a 1300×220 child of the canvas anchored at one point; its layout group centres the
    /// cards with 20 units between them.
    /// </summary>
    static RectTransform Hand(Transform canvas, string name, Vector2 anchor, Vector2 position)
    {
        var hand = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        hand.transform.SetParent(canvas, false);
        var rect = hand.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(1300, 220);
        var layout = hand.GetComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.spacing = 20;
        return rect;
    }

    /// <summary>
    /// The name must match a private instance field of the target exactly. If it does not, GetField
    /// yields null and the SetValue call throws.
    /// </summary>
    static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
}
