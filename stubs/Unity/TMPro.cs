// Stand-in for Unity's TextMesh Pro (namespace TMPro): text labels, input fields and dropdowns
// as far as the project's scripts use them. No rendering; text layout is a fixed character grid.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public Vector3 bottomRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TMP_Text : Graphic
    {
        const float CharWidth = 10;
        const float LineHeight = 20;

        public virtual string text { get; set; } = "";
        public bool richText { get; set; } = true;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        // Lays the characters out on a grid of fixed cells, top left first.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // richText is not read, so tags count as characters here, whereas TextMesh Pro with
            // rich text on leaves tag characters out of characterCount.
            string t = text ?? "";
            textInfo.characterCount = t.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[t.Length];
            int line = 0, column = 0;
            for (int i = 0; i < t.Length; i++)
            {
                textInfo.characterInfo[i].bottomRight = new Vector3((column + 1) * CharWidth, -(line + 1) * LineHeight, 0);
                if (t[i] == '\n') { line++; column = 0; }
                else column++;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum CharacterValidation { None }

        public enum ContentType { Standard }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class OnChangeEvent : UnityEvent<string> { }

        string value = "";
        int anchor;
        int focus;
        bool activating;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public CharacterValidation characterValidation { get; set; }
        public ContentType contentType { get; set; }
        public OnValidateInput onValidateInput { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }

        // Setting text notifies listeners when it changes, as in Unity.
        public string text
        {
            get => value;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string input, bool notify)
        {
            input ??= "";
            if (value == input) return;
            value = input;
            anchor = Mathf.Min(anchor, value.Length);
            focus = Mathf.Min(focus, value.Length);
            ForceLabelUpdate();
            if (notify)
                onValueChanged.Invoke(value);
        }

        public void ForceLabelUpdate()
        {
            if (textComponent) textComponent.text = value;
        }

        public int selectionAnchorPosition
        {
            get => anchor;
            set => anchor = Mathf.Clamp(value, 0, this.value.Length);
        }

        public int selectionFocusPosition
        {
            get => focus;
            set => focus = Mathf.Clamp(value, 0, this.value.Length);
        }

        // Moving the caret drops the selection, as in Unity.
        public int caretPosition
        {
            get => focus;
            set => anchor = focus = Mathf.Clamp(value, 0, this.value.Length);
        }

        // Takes focus on the next frame, and a field that takes focus selects all its text.
        public void ActivateInputField() => activating = true;

        void LateUpdate()
        {
            if (!activating) return;
            activating = false;
            anchor = 0;
            focus = value.Length;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }

            public OptionData(string text) => this.text = text;
        }

        public class DropdownEvent : UnityEvent<int> { }

        int current;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            if (current == input || options.Count == 0) return;
            current = Mathf.Clamp(input, 0, options.Count - 1);
            if (notify)
                onValueChanged.Invoke(current);
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
        }

        public void AddOptions(List<string> texts) => options.AddRange(texts.Select(t => new OptionData(t)));

        /// <summary>
        /// Empty in this stub. TextMesh Pro writes the chosen option's text into the dropdown's
        /// caption, but this stub has no caption to update.
        /// </summary>
        public void RefreshShownValue() { }
    }
}
