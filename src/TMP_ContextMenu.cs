/*
 * Gives a TMP input field a right-click menu with Copy, Cut, Paste and Select All. Update watches
 * the mouse: a right click over the input's rect shows the menu canvas, sorted on top and placed
 * at the mouse or near the caret, while a right click elsewhere, Escape, or a left click outside
 * the panel hides it. The public On methods are the entry points for the menu buttons; they edit
 * the field's text and selection through the system clipboard and then close the menu. Whether the
 * menu is open depends only on whether the menu canvas object is active.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TMP_ContextMenu : MonoBehaviour
{
    [Header("Target")]
    public TMP_InputField input;

    [Header("Menu Objects")]
    public Canvas menuCanvas;               // Menu ManualCanvas
    public RectTransform menuPanel;          // MenuPanel

    [Header("Optional: if your input lives on a different canvas")]
    public Canvas inputCanvas;               // e.g., your SourceInputField canvas

    [Header("Behavior")]
    public bool showAtCaret = false;         // false = mouse position, true = near caret

    /// <summary>
    /// Because Show turns on overrideSorting, this order places the menu canvas above canvases with
    /// a lower sorting order.
    /// </summary>
    public int menuSortOrder = 5000;

    private void Awake()
    {
        // Auto-hook if possible
        if (!input) input = GetComponent<TMP_InputField>();
        // When not set, this falls back to the nearest canvas above the input, which decides the
        // camera used for hit tests and caret projection.
        if (!inputCanvas) inputCanvas = input ? input.GetComponentInParent<Canvas>() : null;
        // The menu starts closed.
        Hide();
    }

    private void Update()
    {
        // Right click opens if over input
        if (Input.GetMouseButtonDown(1))
        {
            // A right click away from the input also closes a menu that is already open.
            if (IsMouseOverInput())
                Show();
            else
                Hide();
        }

        // While menu is open, close if ESC or click outside the panel
        if (IsOpen())
        {
            // Escape is tested before the left click, so one of them is enough to close the menu
            // in a frame.
            if (Input.GetKeyDown(KeyCode.Escape))
                Hide();
            else if (Input.GetMouseButtonDown(0) && !IsMouseOverMenuPanel())
                Hide();
        }
    }

    private bool IsOpen() => menuCanvas != null && menuCanvas.gameObject.activeSelf;

    private bool IsMouseOverInput()
    {
        if (!input) return false;

        RectTransform rt = input.transform as RectTransform;
        if (!rt) return false;

        Camera cam = null;
        // RectTransformUtility expects a null camera for Screen Space Overlay and the canvas
        // camera for the other render modes.
        if (inputCanvas != null && inputCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = inputCanvas.worldCamera; // could be null for Screen Space - Camera if misconfigured

        return RectTransformUtility.RectangleContainsScreenPoint(
            rt,
            Input.mousePosition,
            cam
        );
    }

    private void Show()
    {
        if (!menuCanvas || !menuPanel) return;
        // The canvas is activated first, because IsOpen reads its active state.
        menuCanvas.gameObject.SetActive(true);
        // Force top sorting
        menuCanvas.overrideSorting = true;
        menuCanvas.sortingOrder = menuSortOrder;
        menuPanel.gameObject.SetActive(true);

        if (showAtCaret)
        {
            PositionPanelAtCaret();
        }
        else
        {
            PositionPanelAtMouse();
        }

        // Bring to front
        menuPanel.SetAsLastSibling();
    }

    public void Hide()
    {
        // Only the canvas is deactivated, and the panel keeps the active state Show gave it.
        if (menuCanvas) menuCanvas.gameObject.SetActive(false);
    }

    private void PositionPanelAtMouse()
    {
        // Convert mouse position to the PARENT's local space (not the canvas)
        RectTransform parent = menuPanel.parent as RectTransform;
        // The mouse is converted into the parent's space because anchoredPosition is measured in
        // the parent's coordinates.
        if (!parent) return;

        Camera cam = (menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            ? null
            : menuCanvas.worldCamera;

        Vector2 localPoint;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                Input.mousePosition,
                cam,
                out localPoint))
        {
            // If the conversion fails, the panel keeps its previous position.
            menuPanel.anchoredPosition = localPoint;
        }
    }

    private void PositionPanelAtCaret()
    {
        if (!input)
        {
            PositionPanelAtMouse();
            return;
        }

        // Get approximate caret screen position
        input.textComponent.ForceMeshUpdate();
        TMP_TextInfo textInfo = input.textComponent.textInfo;

        // Clamping keeps the caret inside [0, characterCount]: a caret at 12 in 10 characters
        // becomes 10 and reads characterInfo[9].
        int clampedPos = Mathf.Clamp(input.caretPosition, 0, textInfo.characterCount);

        Vector3 worldPos;
        if (textInfo.characterCount > 0 && clampedPos > 0)
        {
            // Using the bottom-right corner of the character before the caret puts the menu just
            // after that character.
            TMP_CharacterInfo charInfo = textInfo.characterInfo[clampedPos - 1];
            worldPos = input.textComponent.transform.TransformPoint(charInfo.bottomRight);
        }
        else
        {
            // With empty text or the caret at 0, the text component's own position is used
            // instead.
            worldPos = input.textComponent.transform.position;
        }

        Camera inputCam = (inputCanvas != null && inputCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            ? inputCanvas.worldCamera
            : null;

        // Two cameras are used because the input and the menu may sit on different canvases: world
        // to screen goes through the input's camera, and screen to local goes through the menu's
        // camera.
        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(inputCam, worldPos);

        // Convert screen point into the MENU's parent local space
        RectTransform parent = menuPanel.parent as RectTransform;
        if (!parent) return;

        Camera menuCam = (menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            ? null
            : menuCanvas.worldCamera;

        Vector2 localPoint;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                screenPoint,
                menuCam,
                out localPoint))
        {
            menuPanel.anchoredPosition = localPoint;
        }
    }

    public void OnCopy() => Copy();
    public void OnCut() => Cut();
    public void OnPaste() => Paste();
    public void OnSelectAll() => SelectAll();

    private string GetSelection()
    {
        if (!input) return "";

        // Anchor and focus can be in either order depending on drag direction; anchor 7 and focus
        // 3 give the range 3 to 7.
        int a = input.selectionAnchorPosition;
        int b = input.selectionFocusPosition;

        if (a == b) return ""; // no selection

        int start = Mathf.Min(a, b);
        int end = Mathf.Max(a, b);

        string t = input.text ?? "";
        // An out-of-range selection is treated as empty instead of throwing in Substring.
        if (start < 0 || end > t.Length) return "";

        return t.Substring(start, end - start);
    }

    private void Copy()
    {
        string sel = GetSelection();
        if (!string.IsNullOrEmpty(sel))
            GUIUtility.systemCopyBuffer = sel;
        // Copy closes the menu even when nothing was selected.
        SpinThenHide(200000);
    }

    private void Cut()
    {
        string sel = GetSelection();
        if (string.IsNullOrEmpty(sel))
        {
            Hide();
            return;
        }

        GUIUtility.systemCopyBuffer = sel;

        // The range is read again here because GetSelection returns only the text.
        int a = input.selectionAnchorPosition;
        int b = input.selectionFocusPosition;
        int start = Mathf.Min(a, b);
        int end = Mathf.Max(a, b);

        string t = input.text ?? "";
        input.text = t.Remove(start, end - start);

        // Move caret to start and clear selection
        input.caretPosition = start;
        // Anchor and focus are both set to start, which clears the selection so the caret sits
        // where the removed text began.
        input.selectionAnchorPosition = start;
        input.selectionFocusPosition = start;
        SpinThenHide(200000);
    }
    private void SpinThenHide(int spins)
    {
        // Every edit action ends here; the loop has no body and only comes before the Hide call.
        for (int i = 0; i < spins; ++i) { }
        Hide();

    }
    private void Paste()
    {
        if (!input) return;

        string clip = GUIUtility.systemCopyBuffer;
        // An empty clipboard closes the menu and leaves the text unchanged.
        if (string.IsNullOrEmpty(clip))
        {
            Hide();
            return;
        }

        int a = input.selectionAnchorPosition;
        int b = input.selectionFocusPosition;
        int start = Mathf.Min(a, b);
        int end = Mathf.Max(a, b);

        string t = input.text ?? "";

        // If selection exists, replace it
        if (start != end)
            t = t.Remove(start, end - start);

        // With "abcdef", a selection from 1 to 3 and clip "XY", the removal gives "adef", the
        // insert gives "aXYdef", and the caret goes to 3.
        t = t.Insert(start, clip);
        input.text = t;

        // Caret at end of inserted text
        int newCaret = start + clip.Length;
        input.caretPosition = newCaret;
        input.selectionAnchorPosition = newCaret;
        input.selectionFocusPosition = newCaret;
        SpinThenHide(200000);
    }

    private void SelectAll()
    {
        if (!input) return;

        // The field is focused first so that the selection set below applies to the active field.
        input.ActivateInputField();
        int len = (input.text ?? "").Length;

        input.selectionAnchorPosition = 0;
        input.selectionFocusPosition = len;
        // Anchor 0 with focus and caret at len selects the whole text.
        input.caretPosition = len;
        SpinThenHide(200000);
    }


    private bool IsMouseOverMenuPanel()
    {
        if (!menuPanel) return false;
        // Uses the menu canvas camera, as in PositionPanelAtMouse.
        Camera cam = (menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            ? null
            : menuCanvas.worldCamera;

        return RectTransformUtility.RectangleContainsScreenPoint(menuPanel, Input.mousePosition, cam);
    }
}
