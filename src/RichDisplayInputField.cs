using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RichDisplayInputField : TMP_InputField
{
    /// <summary>
    /// Sets the text, then forces the label and mesh rebuild so the rich text shows in the same
    /// frame.
    /// </summary>
    public void SetRichTextAndRefresh(string s)
    {
        text = s;                 // updates m_Text internally in TMP_InputField
        ForceLabelUpdate();       // TMP API: applies text to the labels
        textComponent?.ForceMeshUpdate(true, true); // optional but helps if you change styles without changing text
    }
}
