using UnityEngine;
using TMPro;

public class SyncTMPInputFieldScroll : MonoBehaviour
{
    public TMP_InputField source;   // the one that has Viewport anchoredPosition
    public TMP_InputField display;  // the rich display one

    /// <summary>
    /// Both scroll offsets are copied every frame so the display lines up with the source. If
    /// either field is missing, nothing is copied.
    /// </summary>
    void LateUpdate()
    {
        if (!source || !display) return;

        // Copy viewport placement (works for Dynamic-height display fields too)
        if (source.textViewport && display.textViewport)
            display.textViewport.anchoredPosition = source.textViewport.anchoredPosition;

        // Also copy text rect offset (some cases use m_TextComponent.rectTransform scrolling)
        if (source.textComponent && display.textComponent)
            display.textComponent.rectTransform.anchoredPosition = source.textComponent.rectTransform.anchoredPosition;
    }
}
