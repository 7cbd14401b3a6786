using TMPro;
using UnityEngine;

public class MirrorInputToText : MonoBehaviour
{
    public TMP_InputField source;
    public TMP_Text target;

    void Awake()
    {
        // With either reference unset, no listener is added and the target is never updated.
        if (!source || !target) return;

        // Initial sync
        target.text = source.text;

        // Keep it synced (no recursion risk since target isn't an InputField)
        source.onValueChanged.AddListener(OnSourceChanged);
    }

    void OnDestroy()
    {
        if (source != null)
            source.onValueChanged.RemoveListener(OnSourceChanged);
    }
    private void OnSourceChanged(string s)
    {
        target.text = s;
    }
}
