// The host example: does Unity's part for the app. It loads the scene, then takes the user's
// actions one a line, runs a frame after each and prints every modal message as it appears.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class Host
{
    /// <summary>
    /// Each frame is one 0.02 s step, so "wait 0.05" runs frames at t = 0, 0.02 and 0.04, three in
    /// all.
    /// </summary>
    const float FrameSeconds = 0.02f;
    const string Verbs = "type NAME TEXT | pick NAME OPTION | toggle NAME on|off | click LABEL | hover NAME | rightclick NAME | select NAME FROM TO | key KEY | wait SECONDS | show NAME";

    readonly TextWriter output;
    /// <summary>
    /// Holds the modals already printed: HashSet.Add is false for a modal already in the set, so
    /// each one is printed once however many frames it stays.
    /// </summary>
    readonly HashSet<Modal> shown = new HashSet<Modal>();

    public Scene Scene { get; }

    public Host(TextWriter output)
    {
        this.output = output;
        Scene = Scene.Load();
        // One frame runs before any command, so a modal present right after loading is printed
        // first.
        Frame();
    }

    public static void Main()
    {
        var host = new Host(Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
            host.Do(line);
    }

    public void Do(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return;
        // "type ChipName 74LS00 quad" splits into verb "type", name "ChipName" and text "74LS00
        // quad"; click, key and wait read the whole rest instead, so a label such as "Save File"
        // keeps its space.
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        string[] args = rest.Split(' ', 2);
        string name = args[0];
        string text = args.Length > 1 ? args[1] : "";
        // Only argument and format errors, such as an unknown name or "wait abc", print "?
        // message" and skip the frame; any other exception leaves Do.
        try
        {
            switch (words[0])
            {
                case "type": Script(Get<TMP_InputField>(name), f => f.text = text.Replace("\\n", "\n")); break;
                case "pick": Pick(Get<TMP_Dropdown>(name), text); break;
                case "toggle": Script(Get<Toggle>(name), t => t.isOn = text == "on"); break;
                case "click": Click(rest); break;
                case "hover": Point(Get<RectTransform>(name)); break;
                case "rightclick": Point(Get<RectTransform>(name)); Player.PressMouse(1); break;
                case "select": Select(Get<TMP_InputField>(name), text); break;
                case "key": Player.PressKey(Enum.Parse<KeyCode>(rest, true)); break;
                // wait and show return before the closing Frame, because wait runs its own frames
                // and show only reads.
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); return;
                case "show": output.WriteLine(name + ": " + Show(name)); return;
                default: output.WriteLine("? " + Verbs); return;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException)
        {
            output.WriteLine("? " + e.Message);
            return;
        }
        Frame();
    }

    // Runs the scripts' code that an input event calls; as in Unity, an exception is logged and play goes on.
    static void Script<T>(T target, Action<T> act)
    {
        try { act(target); }
        catch (Exception e) { Debug.LogException(e); }
    }

    T Get<T>(string name)
    {
        T found = Scene.Find(name) is GameObject go ? go.GetComponent<T>() : default;
        return found != null ? found : throw new ArgumentException($"no {typeof(T).Name} named '{name}'");
    }

    void Frame()
    {
        Player.Frame(FrameSeconds);
        // Where calls shown.Add on each modal found after the frame, so only modals not seen
        // before are printed.
        foreach (Modal modal in Object.FindObjectsOfType<Modal>().Where(shown.Add))
            output.WriteLine("modal: " + modal.MSG.text);
    }

    void Wait(float seconds)
    {
        for (float t = 0; t < seconds; t += FrameSeconds)
            Frame();
    }

    static void Pick(TMP_Dropdown dropdown, string option)
    {
        // Options match by exact text and the first match wins, so "pick Pins 16" sets value 2.
        int index = dropdown.options.FindIndex(o => o.text == option);
        if (index < 0) throw new ArgumentException($"no option '{option}'");
        Script(dropdown, d => d.value = index);
    }

    static void Select(TMP_InputField field, string range)
    {
        // A non-number, or the empty range left by "select Code", fails in int.Parse with
        // FormatException before the count is checked.
        int[] ends = range.Split(' ').Select(int.Parse).ToArray();
        if (ends.Length != 2) throw new ArgumentException("select takes two positions, FROM and TO");
        field.selectionAnchorPosition = ends[0];
        field.selectionFocusPosition = ends[1];
    }

    // Clicks the topmost shown button with that label (or name), over its centre.
    void Click(string label)
    {
        Button[] buttons = Object.FindObjectsOfType<Button>()
            .Where(b => b.name == label || b.GetComponentInChildren<TMP_Text>()?.text == label).ToArray();
        if (buttons.Length == 0) throw new ArgumentException($"no button '{label}' shown");
        // When every match is non-interactable the error says so; otherwise the last interactable
        // match in FindObjectsOfType order is used.
        Button button = buttons.LastOrDefault(b => b.IsInteractable()) ?? throw new ArgumentException($"'{label}' is not interactable");
        // The pointer is moved over the button and PressMouse(0) is called before OnPointerClick
        // is invoked directly through Script, so a handler that throws is only logged.
        Point(button.GetComponent<RectTransform>());
        Player.PressMouse(0);
        Script(button, b => b.OnPointerClick(new PointerEventData()));
    }

    static void Point(RectTransform rect)
    {
        Rect r = rect.rect;
        // rect.rect is laid out around the pivot, so its centre offset is added to the pivot's
        // world position: an 80x30 rect with a central pivot has x = -40, y = -15 and offset (0,
        // 0); with a lower-left pivot the offset is (40, 15).
        Player.MoveMouse((Vector2)rect.position + new Vector2(r.x + r.width / 2, r.y + r.height / 2));
    }

    string Show(string name)
    {
        if (name == "Clipboard") return GUIUtility.systemCopyBuffer;
        GameObject go = Scene.Find(name) ?? throw new ArgumentException($"no object named '{name}'");
        // The first component found decides the form, in the order tested; a list box lists its
        // items in child order with the selected one starred, as in "a.chip, *b.chip".
        if (go.GetComponent<ListBox>() is ListBox box)
            return string.Join(", ", box.contentParent.Cast<Transform>()
                .Select(t => (t.gameObject == box.SelectedItem ? "*" : "") + t.GetComponentInChildren<TMP_Text>().text));
        if (go.GetComponent<TMP_InputField>() is TMP_InputField field) return field.text;
        if (go.GetComponent<TMP_Text>() is TMP_Text label) return label.text;
        // After "pick Pins 16" this gives "16 of [8, 14, 16, 18, 20, 24, 28, 40]"; for an empty
        // dropdown ElementAtOrDefault gives null, so the result is " of []".
        if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown d) return $"{d.options.ElementAtOrDefault(d.value)?.text} of [{string.Join(", ", d.options.Select(o => o.text))}]";
        if (go.GetComponent<Toggle>() is Toggle toggle) return toggle.isOn ? "on" : "off";
        if (go.GetComponent<RawImage>() is RawImage image) return image.texture is Texture t ? $"{t.width}x{t.height} texture shown at {image.rectTransform.sizeDelta}" : "no texture";
        if (go.GetComponent<Image>() is Image colour) return colour.color.ToString();
        if (go.GetComponent<CanvasGroup>() is CanvasGroup g) return $"alpha {g.alpha}, {(g.interactable ? "interactable" : "not interactable")}";
        return go.activeInHierarchy ? "shown" : "hidden";
    }
}
