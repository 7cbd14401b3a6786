using TMPro;
using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// One shared tooltip. The last instance to run Awake becomes Instance.
/// </summary>
public class TooltipManager : MonoBehaviour
{
    public static TooltipManager Instance;

    public RectTransform tooltipRoot;   // TooltipPanel
    public TMP_Text tooltipText;        // TooltipText inside
    public Canvas canvas;               // Your main canvas

    // How far from the mouse the tooltip usually sits
    public float cursorPadding = 14f;

    void Awake()
    {
        Instance = this;
        // The tooltip starts hidden.
        Hide();
    }

    public void Show(string text, Vector2 screenPos)
    {
        // Fill text
        tooltipText.text = text;
        // Activated before the layout rebuild so the rebuild measures the new text.
        tooltipRoot.gameObject.SetActive(true);

        // Put tooltip on top of all other UI in this canvas
        tooltipRoot.SetAsLastSibling();

        // Let the layout know about the new text size
        LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipRoot);

        // Convert the mouse position into a position relative to the canvas
        RectTransform canvasRect = (RectTransform)canvas.transform;
        Camera camToUse = canvas.worldCamera; // for Screen Space – Camera / World Space; null for overlay

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRect,
            screenPos,
            camToUse,
            out localPoint
        );

        // Decide where the tooltip should sit relative to the cursor:
        // If the cursor is on the right half, place tooltip LEFT of the cursor.
        // If the cursor is on the bottom half, place tooltip ABOVE the cursor.
        bool cursorOnRightHalf = localPoint.x > 0f;
        // Halves are measured from the canvas rect's pivot. The split falls at the screen middle
        // only when that pivot is centred.
        bool cursorOnBottomHalf = localPoint.y < 0f;

        // Get the tooltips size so we know how much room it will take
        Vector2 tooltipSize = tooltipRoot.rect.size;

        // Pivot is the point of the tooltip that we position.
        // For a "popup at cursor", you typically want:
        //   - pivot near the corner that *points* at the cursor
        // When cursor is on right, we want pivot.x ~ 1 (right side)
        // When cursor is on left,  we want pivot.x ~ 0 (left side)
        // When cursor is bottom,   we want pivot.y ~ 0 (bottom)
        // When cursor is top,      we want pivot.y ~ 1 (top)
        Vector2 pivot = new Vector2(
            cursorOnRightHalf ? 1f : 0f,
            cursorOnBottomHalf ? 0f : 1f
        );
        // Cursor bottom-right gives pivot (1,0). The tooltip's bottom-right corner then sits at
        // the cursor plus (-14, 14), so it opens up and to the left.
        tooltipRoot.pivot = pivot;

        // Now compute an offset so the tooltip is slightly away from the cursor
        // We offset on X and Y in "local" space, based on which half of the screen we're in.
        float offsetX = cursorOnRightHalf ? -cursorPadding : cursorPadding;
        float offsetY = cursorOnBottomHalf ? cursorPadding : -cursorPadding;

        // Final anchored position: cursor position + padding in the right direction
        tooltipRoot.anchoredPosition = localPoint + new Vector2(offsetX, offsetY);
    }
    public void Hide()
    {
        tooltipRoot.gameObject.SetActive(false);
    }
}
