/*
 * Turns a hand card into something shown and handled on screen. Setup builds a Face child with the
 * skin's sprite, an outline and the rank and suit labels. The root's Image stays transparent and
 * serves as the hit area. Every frame, Update mirrors GameManager's selection by raising or
 * lowering the face. A click asks the manager to select the card. A drag lifts the face with the
 * pointer, and a release past SwipeThreshold selects the card if needed and then plays it. While a
 * drag is in progress, the dragging flag stops Update from moving the face.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CardView : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// How far a selected card's face rises above its resting place.
    /// </summary>
    static readonly Vector2 Lift = new Vector2(0f, 34f);
    static readonly Color Red = new Color(.76f, .12f, .16f, 1f), Dark = new Color(.06f, .09f, .08f, 1f);

    GameManager manager;
    RectTransform face;
    Outline highlight;
    /// <summary>
    /// raised is the selection state as last shown. Update compares it with the manager's state
    /// every frame.
    /// </summary>
    bool raised, dragging;

    public Card Card { get; private set; }

    public Vector3 VisualPosition => face != null ? face.position : transform.position;

    public void Setup(Card card, GameManager gameManager, CardSkinDefinition skin)
    {
        Card = card;
        manager = gameManager;
        // An explicit skin comes first, then the player's chosen skin, then the catalog default.
        skin ??= PlayerDataStore.SelectedCardSkin ?? CardSkinCatalog.Default;
        Image hit = GetComponent<Image>();
        // The root image turns invisible but still takes pointer events. The face below has
        // raycastTarget off, so clicks and drags reach this object.
        if (hit != null) hit.color = Color.clear;

        GameObject faceObject = new GameObject("Face", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        faceObject.transform.SetParent(transform, false);
        face = faceObject.GetComponent<RectTransform>();
        // The face stretches over the whole card, so moving its anchored position lifts only the
        // picture.
        face.anchorMin = Vector2.zero; face.anchorMax = Vector2.one; face.offsetMin = face.offsetMax = Vector2.zero;
        Image image = faceObject.GetComponent<Image>();
        image.sprite = CardSkinArt.GetFront(skin);
        image.color = skin.frontTint;
        image.preserveAspect = true;
        image.raycastTarget = false;
        highlight = faceObject.AddComponent<Outline>();
        highlight.effectColor = skin.accent;
        highlight.effectDistance = new Vector2(3f, -3f);
        // The outline stays off until the card is selected.
        highlight.enabled = false;

        Color ink = card.IsRed ? Red : Dark;
        // The corner label shows the rank above the suit; a larger suit symbol sits in the centre.
        Label("Rank", card.RankLabel + "\n" + card.SuitSymbol, new Vector2(0f, 1f), new Vector2(24f, -34f), new Vector2(40f, 60f), 24f, ink);
        Label("Suit", card.SuitSymbol, new Vector2(.5f, .5f), Vector2.zero, new Vector2(90f, 90f), 58f, ink);
        ResetSelection();
    }

    void Label(string name, string value, Vector2 anchor, Vector2 position, Vector2 size, float fontSize, Color color)
    {
        TMP_Text text = MainMenuController.Text(face, name, value, anchor, position, size, fontSize, TextAlignmentOptions.Center);
        text.color = color;
        text.fontStyle = FontStyles.Bold;
    }

    public void SetSelected(bool selected)
    {
        // The outline changes at once, while Update moves the face toward its new height over the
        // following frames.
        raised = selected;
        if (highlight != null) highlight.enabled = selected;
    }

    public void ResetSelection()
    {
        SetSelected(false);
        dragging = false;
        // Snaps the face back to rest instead of letting it slide.
        if (face != null) face.anchoredPosition = Vector2.zero;
    }

    void Update()
    {
        if (face == null || dragging) return;
        // Follows the manager's selection every frame, so a selection made elsewhere still raises
        // the card.
        if (manager != null && raised != manager.IsCardSelected(this)) SetSelected(!raised);
        // At 420 units a second, the 34-unit lift takes about 0.08 s. Unscaled time keeps it
        // moving even when the time scale is zero.
        face.anchoredPosition = Vector2.MoveTowards(face.anchoredPosition, raised ? Lift : Vector2.zero, 420f * Time.unscaledDeltaTime);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Clicks are ignored during a drag, with no manager, or from any button but the left one.
        if (dragging || manager == null || eventData.button != PointerEventData.InputButton.Left) return;
        manager.SelectCard(this);
    }

    /// <summary>
    /// A drag is taken up only when a manager is set, so OnDrag and OnEndDrag, which use the
    /// manager, stay inactive without one.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData) { dragging = manager != null; }

    public void OnDrag(PointerEventData eventData)
    {
        if (!dragging || face == null) return;
        // Only upward movement lifts the face, capped at 1.5 times the threshold. With a threshold
        // of 120, the cap is 180.
        float rise = Mathf.Max(0f, eventData.position.y - eventData.pressPosition.y);
        face.anchoredPosition = new Vector2(0f, Mathf.Min(rise, manager.SwipeThreshold * 1.5f));
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!dragging) return;
        dragging = false;
        // A short swipe only ends the drag, and Update then moves the face back toward its resting
        // or lifted place.
        if (eventData.position.y - eventData.pressPosition.y < manager.SwipeThreshold) return;
        // The card is selected first if needed. It is played only if the manager then reports it
        // selected.
        if (!manager.IsCardSelected(this)) manager.SelectCard(this);
        if (manager.IsCardSelected(this)) manager.PlaySelectedCard();
    }
}
