/*
 * Copies one TMP input field's text into a second, read-only field, first in Awake and then on
 * each change, and unsubscribes when destroyed.
 */
using TMPro;
using UnityEngine;

public class MirrorInputToInputField : MonoBehaviour
{
    public TMP_InputField source;
    public TMP_InputField target; // prefer non-raycaster RichDisplayInputField

    bool _internal;

    void Awake()
    {
        // If either field is unassigned, no listener is added and the component does nothing.
        if (!source || !target) return;

        target.readOnly = true;
        target.SetTextWithoutNotify(source.text);
        source.onValueChanged.AddListener(OnSourceChanged);
    }

    void OnDestroy()
    {
        if (source != null)
            source.onValueChanged.RemoveListener(OnSourceChanged);
    }

    private void OnSourceChanged(string s)
    {
        // The flag is set only during the copy, so any nested call in that time returns without
        // writing.
        if (_internal) return;
        _internal = true;
        target.SetTextWithoutNotify(s);
        _internal = false;
    }
}
