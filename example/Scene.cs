// The app's scene, built in code as Unity would load it: the three screens with the scripts of
// src/, every field wired as in the inspector, and prefabs for the modal and the list items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed class Scene
{
    public const float Width = 1920;
    public const float Height = 1080;

    /// <summary>
    /// Ui files every object it makes under its name, and a later object of the same name replaces
    /// an earlier one: "Cancel" is made for the modal prefab, the args panel and then the funcs
    /// panel, so Find("Cancel") gives the funcs panel's, and Find("Label") gives the label of the
    /// Images nav button, the last button made.
    /// </summary>
    readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
    Modal modalPrefab;
    GameObject itemPrefab;

    public static Scene Load()
    {
        var scene = new Scene();
        Player.LoadScene(scene.Build);
        return scene;
    }

    /// <summary>
    /// The bool test on the Unity object turns an entry whose object was destroyed into null, as
    /// with an unknown name.
    /// </summary>
    public GameObject Find(string name) => named.TryGetValue(name, out GameObject go) && go ? go : null;

    void Build()
    {
        // The prefabs come first because the builders below copy modalPrefab and itemPrefab into
        // their components and list boxes; if the prefabs were built later, those would get null.
        modalPrefab = ModalPrefab();
        itemPrefab = ItemPrefab();

        GameObject chipsScreen = Screen("ChipsScreen", true);
        GameObject fontsScreen = Screen("FontsScreen", false);
        GameObject imagesScreen = Screen("ImagesScreen", false);

        // The serial manager sits on a root object of its own; its portDrop is set to the chips
        // screen's Port dropdown once that screen is built.
        var serial = Ui("Serial", null).AddComponent<SerialPortManager>();
        Chips chips = BuildChips(chipsScreen.transform);
        serial.portDrop = chips.portDropdown;
        // Chips also receives the port dropdowns of the fonts and images screens, which their
        // builders return.
        chips.fontPortDropdown = BuildFonts(fontsScreen.transform);
        chips.imagePortDropdown = BuildImages(imagesScreen.transform);

        // Nav spans the full area, and the switch buttons sit at offsets from its centre: x -900
        // lies 60 inside the left edge of the 1920 width, and y 520 lies 20 below the top of the
        // 1080 height.
        Transform nav = Ui("Nav", null, Width / 2, Height / 2, Width, Height).transform;
        var switcher = nav.gameObject.AddComponent<SwitchScreens>();
        switcher.chips = chipsScreen;
        switcher.fonts = fontsScreen;
        switcher.images = imagesScreen;
        Button("Chips", nav, switcher.OpenChips, -900, 520);
        Button("Fonts", nav, switcher.OpenFonts, -800, 520);
        Button("Images", nav, switcher.OpenImages, -700, 520);
    }

    Chips BuildChips(Transform screen)
    {
        var chips = Ui("Chips", screen).AddComponent<Chips>();
        chips.modalPrefab = modalPrefab;
        chips.parentCanvas = screen.gameObject;
        chips.chipNames = new List<string>();
        chips.names = new List<string>();
        chips.nameInput = Field<TMP_InputField>("ChipName", screen);
        chips.fileNameInput = Field<TMP_InputField>("FileName", screen);
        // Options are plain texts and their indices are the values, so picking "16" sets
        // pinCountDropdown.value to 2.
        chips.pinCountDropdown = Dropdown("Pins", screen, "8", "14", "16", "18", "20", "24", "28", "40");
        chips.typeDropdown = Dropdown("Type", screen, "0", "1", "2", "3");
        chips.imageDropdown = Dropdown("Image", screen, "1", "2", "3", "4", "5", "6", "7", "8");
        chips.stringInputs = Enumerable.Range(0, 8).Select(i => Field<TMP_InputField>("String" + i, screen)).ToArray();
        chips.portDropdown = Dropdown("Port", screen);
        chips.portDropdown.onValueChanged.AddListener(chips.OnPortChanged);
        chips.listBox = ListBox("Files", screen);
        // contentParent and filesParent both name the same transform, the content of the Files
        // list box.
        chips.contentParent = chips.listBox.contentParent;
        chips.filesParent = chips.listBox.contentParent;
        chips.listItemPrefab = itemPrefab;
        chips.listSavedChips = ListBox("TesterChips", screen);

        // Code sits at (300, 0) and is 600 square. BuildEditor gives Display the same rectangle,
        // so the two overlap exactly. LineNumbers, 60 wide at x -30, spans -60 to 0, just left of
        // Code's span of 0 to 600.
        TMP_InputField code = chips.codeInput = Field<TMP_InputField>("Code", screen, 300, 0, 600, 600);
        BuildEditor(screen, code);
        BuildPalette(screen, code);

        // Only the save button is kept in a field. All these buttons keep the default position (0,
        // 0) and size 80x30, so they overlap; Host finds buttons by name or label, not by
        // position.
        chips.saveButton = Button("Save File", screen, chips.OnSaveClicked);
        Button("Import Files", screen, chips.ImportChipFiles);
        Button("Remove File", screen, chips.RemoveSelected);
        Button("Clear Files", screen, chips.ClearChipList);
        Button("Open File", screen, chips.OpenSelectedChipFile);
        Button("Upload Files", screen, chips.StartMultiUpload);
        Button("Refresh Ports", screen, chips.RefreshPortList);
        Button("Connect", screen, chips.Connect);
        Button("Disconnect", screen, chips.Disconnect);
        Button("Upload Chip", screen, chips.UploadChip);
        Button("Save Chip", screen, chips.SaveCurrentChip);
        Button("Get Chips", screen, chips.GetChipNames);
        Button("Load Chip", screen, chips.LoadVetusChip);
        Button("Delete Chip", screen, chips.DeleteChip);
        Button("Delete All", screen, chips.DeleteAllChips);
        Button("Firmware", screen, chips.OnGetFirmwareVersionClicked);
        return chips;
    }

    void BuildEditor(Transform screen, TMP_InputField code)
    {
        var display = Field<RichDisplayInputField>("Display", screen, 300, 0, 600, 600);
        // The colorizer, the scroll sync and both mirrors are all added to the Code field's own
        // object, and each takes Code as its source.
        var editor = code.gameObject.AddComponent<DisplayOpcodeColorizer>();
        editor.source = code;
        editor.display = display;
        editor.lineNumbersInput = Field<TMP_InputField>("LineNumbers", screen, -30, 0, 60, 600);
        editor.errorStatus2 = Field<TMP_InputField>("ErrorStatus", screen);
        editor.displayBackground = Ui("DisplayBackground", screen).AddComponent<Image>();
        editor.numbersBG = Ui("NumbersBackground", screen).AddComponent<Image>();
        editor.darkModeToggle = Toggle("DarkMode", screen);
        // The listener drops the toggle's new value and only calls SetDarkMode.
        editor.darkModeToggle.onValueChanged.AddListener(on => editor.SetDarkMode());
        Button("Check", screen, editor.CheckErrorsNow);

        var scroll = code.gameObject.AddComponent<SyncTMPInputFieldScroll>();
        scroll.source = code;
        scroll.display = display;
        var mirror = code.gameObject.AddComponent<MirrorInputToInputField>();
        mirror.source = code;
        mirror.target = display;
        var shadow = code.gameObject.AddComponent<MirrorInputToText>();
        shadow.source = code;
        shadow.target = Label("CodeShadow", screen, "");

        var menu = code.gameObject.AddComponent<TMP_ContextMenu>();
        menu.input = code;
        // The context menu gets its own full-area Canvas. Its 120x160 panel holds four 30-high
        // buttons at y 60, 20, -20 and -60, 40 apart, spanning 75 down to -75 inside the panel's
        // ±80.
        menu.menuCanvas = Ui("Menu", screen, 0, 0, Width, Height, typeof(Canvas)).GetComponent<Canvas>();
        menu.menuPanel = Ui("MenuPanel", menu.menuCanvas.transform, 0, 0, 120, 160).GetComponent<RectTransform>();
        Button("Copy", menu.menuPanel, menu.OnCopy, 0, 60);
        Button("Cut", menu.menuPanel, menu.OnCut, 0, 20);
        Button("Paste", menu.menuPanel, menu.OnPaste, 0, -20);
        Button("Select All", menu.menuPanel, menu.OnSelectAll, 0, -60);

        var tips = Ui("Tooltips", screen).AddComponent<TooltipManager>();
        tips.tooltipRoot = Ui("Tooltip", screen, 0, 0, 200, 40).GetComponent<RectTransform>();
        tips.tooltipText = Label("TooltipText", tips.tooltipRoot, "");
        tips.canvas = screen.GetComponent<Canvas>();
    }

    // One button per mnemonic of the editor, the FUNC and CALL buttons, ENDFUNC, and their panels.
    void BuildPalette(Transform screen, TMP_InputField code)
    {
        // ArgsPanel (400x300) and FuncsPanel (400x200) both sit at (-300, 0), one over the other.
        GameObject argsPanel = Ui("ArgsPanel", screen, -300, 0, 400, 300);
        var args = argsPanel.AddComponent<args_panel>();
        args.panel = argsPanel;
        args.CodeInput = code;
        args.mainLabel = Label("ArgsTitle", argsPanel.transform, "");
        var send = argsPanel.AddComponent<SendOpcode>();
        send.opPanel = argsPanel;
        send.CodeInput = code;
        send.arg_panel = args;
        send.arg1 = Field<TMP_InputField>("Arg1", argsPanel.transform);
        send.arg2 = Field<TMP_InputField>("Arg2", argsPanel.transform);
        send.arg3 = Field<TMP_InputField>("Arg3", argsPanel.transform);
        send.tog1 = Toggle("Reg1", argsPanel.transform);
        send.tog2 = Toggle("Reg2", argsPanel.transform);
        send.tog3 = Toggle("Reg3", argsPanel.transform);
        args.btnAdd = Button("Add", argsPanel.transform, send.AddOpcode);
        // The button is made without a listener; its HideMe is hooked up only after the cancel
        // component exists, since the listener needs that component.
        var cancel = Button("Cancel", argsPanel.transform, null).gameObject.AddComponent<ArgsCancel>();
        cancel.argPanel = argsPanel;
        cancel.GetComponent<Button>().onClick.AddListener(cancel.HideMe);
        // These three labels are shared by every mnemonic button below, and each button gets all
        // three.
        TextMeshProUGUI[] argLabels = { Label("Arg1Label", argsPanel.transform, ""), Label("Arg2Label", argsPanel.transform, ""), Label("Arg3Label", argsPanel.transform, "") };

        GameObject funcsPanel = Ui("FuncsPanel", screen, -300, 0, 400, 200);
        var funcs = funcsPanel.AddComponent<funcs_panel>();
        funcs.panel = funcsPanel;
        funcs.CodeInput = code;
        funcs.mainLabel = Label("FuncsTitle", funcsPanel.transform, "");
        var sendFunc = funcsPanel.AddComponent<SendOpcode>();
        sendFunc.opPanel = funcsPanel;
        sendFunc.CodeInput = code;
        sendFunc.func_panel = funcs;
        sendFunc.arg1 = Field<TMP_InputField>("FuncName", funcsPanel.transform);
        funcs.btnAdd = Button("Add", funcsPanel.transform, sendFunc.AddOpcodeFunc);
        var hide = Button("Cancel", funcsPanel.transform, null).gameObject.AddComponent<HideMe>();
        hide.myParent = funcsPanel;
        hide.GetComponent<Button>().onClick.AddListener(hide.HideNow);
        TextMeshProUGUI funcLabel = Label("FuncLabel", funcsPanel.transform, "");

        Transform palette = Ui("Palette", screen, -500, 400, 900, 240).transform;
        // The mnemonics come from the colorizer's private static Opcodes field by reflection, with
        // GetValue(null) because the field is static. If no such field exists, GetField returns
        // null and Build throws NullReferenceException.
        var mnemonics = (IEnumerable<string>)typeof(DisplayOpcodeColorizer).GetField("Opcodes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        int slot = 0;
        // Slot lays buttons out in rows of ten, 90 apart from x -405, with rows 30 apart going
        // down from y 105: slot 9 is at (405, 105) and slot 23 at (-135, 45). An 80-wide button at
        // ±405 stays inside the 900-wide palette, and eight rows fit its 240 height, so 80 slots
        // fit before buttons fall outside.
        Button Slot(string label, UnityAction onClick)
        {
            int i = slot++;
            return Button(label, palette, onClick, -405 + i % 10 * 90, 105 - i / 10 * 30);
        }
        // FUNC, CALL and ENDFUNC are left out here and get their own slots after every other
        // mnemonic, whether or not the list holds them.
        foreach (string op in mnemonics.Where(op => op != "FUNC" && op != "CALL" && op != "ENDFUNC"))
        {
            Button button = Slot(op, null);
            var add = button.gameObject.AddComponent<AddOpcode>();
            add.Args_Panel = argsPanel;
            add.args_p = args;
            add.mainLabel = args.mainLabel;
            add.OpCode = op;
            add.titleLbl = op;
            (add.arg1, add.arg2, add.arg3) = ("Arg 1", "Arg 2", "Arg 3");
            (add.arg1Label, add.arg2Label, add.arg3Label) = (argLabels[0], argLabels[1], argLabels[2]);
            button.onClick.AddListener(add.OnClick);
            // The tooltip is the mnemonic followed by " a b c".
            button.gameObject.AddComponent<TooltipTrigger>().tooltipText = op + " a b c";
        }
        foreach (string op in new[] { "FUNC", "CALL" })
        {
            Button button = Slot(op, null);
            var add = button.gameObject.AddComponent<AddFunction>();
            add.funcs_Panel = funcsPanel;
            add.funcs_p = funcs;
            add.mainLabel = funcs.mainLabel;
            add.OpCode = op;
            add.titleLbl = op;
            add.arg1 = "Function name";
            add.arg1Label = funcLabel;
            button.onClick.AddListener(add.OnClick);
        }
        // ENDFUNC's button, in the last slot, calls the funcs panel's SendOpcode.AddOpcodeEndFunc
        // directly, with no panel in between.
        Slot("ENDFUNC", sendFunc.AddOpcodeEndFunc);
    }

    TMP_Dropdown BuildFonts(Transform screen)
    {
        // The fonts screen uses an ImageUpload as well, with only its font fields set; BuildImages
        // sets the image fields on a second ImageUpload.
        var upload = Ui("FontUpload", screen).AddComponent<ImageUpload>();
        upload.modalPrefab = modalPrefab;
        upload.modalParent = screen.gameObject;
        upload.portDropdown = Dropdown("FontPort", screen);
        upload.fontPathInput = Field<TMP_InputField>("FontPath", screen);
        upload.fontNameInput = Field<TMP_InputField>("FontName", screen);
        upload.fontWidthInput = Field<TMP_InputField>("FontWidth", screen);
        upload.fontHeightInput = Field<TMP_InputField>("FontHeight", screen);
        upload.fontSizeInput = Field<TMP_InputField>("FontSize", screen);
        upload.fontDataInput = Field<TMP_InputField>("FontData", screen);
        Button("Choose Font", screen, upload.OnChooseFontFile);
        Button("Clean Font", screen, upload.OnCleanFontData);
        Button("Upload Font", screen, upload.UploadFont);
        return upload.portDropdown;
    }

    TMP_Dropdown BuildImages(Transform screen)
    {
        var upload = Ui("ImageUpload", screen).AddComponent<ImageUpload>();
        upload.modalPrefab = modalPrefab;
        upload.modalParent = screen.gameObject;
        upload.portDropdown = Dropdown("ImagePort", screen);
        upload.imagePathInput = Field<TMP_InputField>("ImagePath", screen);
        upload.nameInput = Field<TMP_InputField>("ImageName", screen);
        upload.widthInput = Field<TMP_InputField>("ImageWidth", screen);
        upload.heightInput = Field<TMP_InputField>("ImageHeight", screen);
        upload.sizeInput = Field<TMP_InputField>("ImageSize", screen);
        upload.codeInput = Field<TMP_InputField>("ImageData", screen);
        // PreviewBox is a 200x200 area; the RawImage inside it starts at Ui's default 100x30, the
        // size that Host's show reports beside the texture size.
        upload.previewBox = Ui("PreviewBox", screen, 0, 0, 200, 200).GetComponent<RectTransform>();
        upload.previewImage = Ui("Preview", upload.previewBox).AddComponent<RawImage>();
        Button("Choose Image", screen, upload.OnChooseImageFile);
        Button("Upload Image", screen, upload.UploadImage);
        return upload.portDropdown;
    }

    Modal ModalPrefab()
    {
        // The modal root has no parent and is 400x200; its OK button at (0, -60) and Cancel at
        // (100, -60) get no listeners here.
        GameObject root = Ui("Modal", null, 0, 0, 400, 200);
        var modal = root.AddComponent<Modal>();
        modal.MSG = Label("MSG", root.transform, "");
        modal.okButton = Button("OK", root.transform, null, 0, -60);
        modal.cancelButton = Button("Cancel", root.transform, null, 100, -60);
        Player.MakeAsset(root);
        return modal;
    }

    GameObject ItemPrefab()
    {
        GameObject root = Ui("Item", null, 0, 0, 300, 30, typeof(ListBoxItem), typeof(Button));
        Image highlight = Ui("Highlight", root.transform).AddComponent<Image>();
        highlight.enabled = false;
        TextMeshProUGUI label = Label("Label", root.transform, "");
        // label and highlight are private instance fields of ListBoxItem and are set by
        // reflection; if no field has that name, GetField returns null and SetValue throws.
        typeof(ListBoxItem).GetField("label", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(root.GetComponent<ListBoxItem>(), label);
        typeof(ListBoxItem).GetField("highlight", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(root.GetComponent<ListBoxItem>(), highlight);
        Player.MakeAsset(root);
        return root;
    }

    GameObject Screen(string name, bool shown)
    {
        GameObject screen = Ui(name, null, Width / 2, Height / 2, Width, Height, typeof(Canvas), typeof(CanvasGroup));
        var group = screen.GetComponent<CanvasGroup>();
        // A hidden screen gets alpha 0 and neither takes input nor blocks raycasts; the chained
        // assignment gives interactable and blocksRaycasts the same value.
        group.alpha = shown ? 1 : 0;
        group.interactable = group.blocksRaycasts = shown;
        return screen;
    }

    ListBox ListBox(string name, Transform parent)
    {
        var box = Ui(name, parent).AddComponent<ListBox>();
        // The content child is named after the box, as in "FilesContent", and keeps Ui's default
        // size.
        box.contentParent = Ui(name + "Content", box.transform).GetComponent<RectTransform>();
        box.listItemPrefab = itemPrefab;
        return box;
    }

    GameObject Ui(string name, Transform parent, float x = 0, float y = 0, float width = 100, float height = 30, params Type[] types)
    {
        // RectTransform is always the first component, so the GetComponent below finds it; any
        // extra types asked for follow it.
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
        // Passing false keeps the local values rather than the world position; with a null parent
        // the object stays at the root.
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        named[name] = go;
        return go;
    }

    TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        var label = Ui(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    Button Button(string label, Transform parent, UnityAction onClick, float x = 0, float y = 0)
    {
        // The object is named after its label, and its text child, named "Label", shows the same
        // text, so Host's click can match either the name or the child's text.
        var button = Ui(label, parent, x, y, 80, 30).AddComponent<Button>();
        Label("Label", button.transform, label);
        // A null onClick adds nothing, leaving the caller to hook up a component added afterwards,
        // as the palette and cancel buttons do.
        if (onClick != null)
            button.onClick.AddListener(onClick);
        return button;
    }

    // As in TMP's prefab: the field, its text area (the viewport) and the text inside.
    T Field<T>(string name, Transform parent, float x = 0, float y = 0, float width = 200, float height = 30) where T : TMP_InputField
    {
        var field = Ui(name, parent, x, y, width, height).AddComponent<T>();
        // The viewport fills the field at (0, 0) with the same size, while the text inside it
        // keeps the default 100x30.
        field.textViewport = Ui("Text Area", field.transform, 0, 0, width, height).GetComponent<RectTransform>();
        field.textComponent = Label("Text", field.textViewport, "");
        return field;
    }

    TMP_Dropdown Dropdown(string name, Transform parent, params string[] options)
    {
        var dropdown = Ui(name, parent).AddComponent<TMP_Dropdown>();
        dropdown.AddOptions(options.ToList());
        return dropdown;
    }

    Toggle Toggle(string name, Transform parent) => Ui(name, parent, 0, 0, 30, 30).AddComponent<Toggle>();
}
