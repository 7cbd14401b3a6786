using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One-shot dialog. ShowMessage sets it up, and CloseWindow reports the choice and destroys the
/// object.
/// </summary>
public class Modal : MonoBehaviour
{
    public Button okButton;
    public TextMeshProUGUI MSG;
    public bool showCancel;        // whether Yes/No or just OK
    public Button cancelButton;

    private Action<bool> callback; // true = ok clicked, false = no clicked

    void Start()
    {
        CenterOnParent();
        // As last sibling it draws above the other children of the same parent.
        gameObject.transform.SetAsLastSibling();
    }

    void Update()
    {

    }

    /// <summary>
    /// Call this to display the modal with a custom message.
    /// </summary>
    public void ShowMessage(string message, bool showCancel = false, Action<bool> onClose = null)
    {
        // Update UI
        if (MSG)
            MSG.text = message;

        this.callback = onClose;
        this.showCancel = showCancel;
        // Show modal
        gameObject.SetActive(true);
        if (cancelButton != null)
            cancelButton.gameObject.SetActive(showCancel);

        // Re-bind listeners cleanly
        okButton.onClick.RemoveAllListeners();
        if (cancelButton != null)
            cancelButton.onClick.RemoveAllListeners();

        // Old listeners are removed first, so calling ShowMessage twice cannot make one click
        // close twice.
        okButton.onClick.AddListener(() => CloseWindow(true));
        if (cancelButton != null)
            cancelButton.onClick.AddListener(() => CloseWindow(false));
    }
    public void CloseWindow(bool result)
    {
        // deliver result first
        callback?.Invoke(result);
        // The callback runs before Destroy, and Destroy takes effect after the current frame, so
        // the handler still sees this object.
        Destroy(gameObject);
    }
    public void CenterOnParent()
    {
        RectTransform rt = GetComponent<RectTransform>();
        if (rt == null)
            return;

        RectTransform parent = rt.parent as RectTransform;
        if (parent == null)
            return;

        // Set anchors and pivot to center
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);

        // Force position to (0, 0)
        rt.anchoredPosition = Vector2.zero;
        // localPosition is zeroed as well, which also clears Z.
        rt.localPosition = Vector3.zero;
    }



}
