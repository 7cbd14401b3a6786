/*
 * Drives the chips screen's editor through SceneTest's text actions and reads widgets back with
 * Show. It covers the opcode panels that append lines to Code, the colouring and instruction
 * numbering derived from Code, the Check button, dark mode, the right-click menu, the hover
 * tooltip and the screen switcher. Each test starts from a scene of its own, because the base
 * constructor builds one and xUnit creates a new instance for every test.
 */
using TMPro;
using Xunit;

// Jobs 1 to 8: the chips screen's editor.
public class EditorTests : SceneTest
{
    [Fact]
    public void AddsAnOpcodeWithHexBinaryDecimalAndRegisterArguments()
    {
        // Arguments typed in binary or decimal are written out as hex, so 0b101 becomes 0x5 and 12
        // becomes 0xC, and with Reg1 on the 2 in Arg1 becomes #R2.
        Run("click SETPIN", "type Arg1 0x1F", "type Arg2 0b101", "type Arg3 12", "click Add",
            "click IF", "toggle Reg1 on", "type Arg1 2", "click Add");

        // Adding hides the panel and resets the fields, so Arg1 is back at 0 and Reg1 off for the
        // next opcode.
        Assert.Equal("SETPIN 0x1F 0x5 0xC\nIF #R2 0x0 0x0\n", Show("Code"));
        Assert.Equal("hidden", Show("ArgsPanel"));
        Assert.Equal(("0", "off"), (Show("Arg1"), Show("Reg1")));
    }

    [Fact]
    public void CancelClosesThePanelsAndABadArgumentBecomesZero()
    {
        // Cancel appends nothing to Code.
        Run("click SETPIN", "type Arg1 zz", "click Cancel");
        Assert.Equal(("hidden", ""), (Show("ArgsPanel"), Show("Code")));

        // A canceled FUNC panel adds nothing, and the LEDON line shows 0x0 for each argument
        // although 'zz' was the last text typed into Arg1.
        Run("click FUNC", "click Cancel", "click LEDON", "click Add");
        Assert.Equal(("hidden", "LEDON 0x0 0x0 0x0\n"), (Show("FuncsPanel"), Show("Code")));
    }

    [Fact]
    public void AddsFunctionLinesEachOnItsOwnLine()
    {
        // FUNC and CALL take their name from FuncName, ENDFUNC is added by its button alone, and
        // each line ends with a newline.
        Run("click FUNC", "type FuncName BLINK", "click Add", "click ENDFUNC",
            "click CALL", "type FuncName BLINK", "click Add");

        Assert.Equal("FUNC BLINK\nENDFUNC\nCALL BLINK\n", Show("Code"));
    }

    [Fact]
    public void ColoursTheCodeAndNumbersEachInstruction()
    {
        // The host turns each typed backslash-n into a line break.
        Run("type Code DIM LED 0x5\\nSETPIN LED #R1 0x0 /* on */\\n\\nENDTEST 0x0 0x0 0x0");

        // Keywords, names, opcodes, registers and comments each get their own colour tag, while
        // hex values stay untagged.
        Assert.Equal(
            "<color=#D7BA7D>DIM</color> <color=#9CDCFE>LED</color> 0x5\n" +
            "<color=#4FC3F7>SETPIN</color> <color=#9CDCFE>LED</color> <color=#B39DDB>#R1</color> 0x0 <color=#6A9955>/* on */</color>\n\n" +
            "<color=#4FC3F7>ENDTEST</color> 0x0 0x0 0x0", Show("Display"));
        // Only instruction lines are numbered: the DIM line and the blank line get an empty entry,
        // so SETPIN is 1 and ENDTEST 2.
        Assert.Equal("\n1:\n\n2:\n", Show("LineNumbers"));
        // CodeShadow holds the raw text without colour tags.
        Assert.Equal("DIM LED 0x5\nSETPIN LED #R1 0x0 /* on */\n\nENDTEST 0x0 0x0 0x0", Show("CodeShadow"));
    }

    [Fact]
    public void DisplayFollowsTheSourcesTextAndScroll()
    {
        // Code's text is copied into Display at once, but its scroll position only follows after
        // the 0.02 s wait.
        var code = Host.Scene.Find("Code").GetComponent<TMP_InputField>();
        var display = Host.Scene.Find("Display").GetComponent<TMP_InputField>();

        code.text = "LEDON 0x1 0x0 0x0";
        code.textViewport.anchoredPosition = new UnityEngine.Vector2(0, 120);
        Assert.Equal("LEDON 0x1 0x0 0x0", display.text);

        Run("wait 0.02");
        Assert.Equal(120, display.textViewport.anchoredPosition.y);
    }

    [Fact]
    public void ChecksTheCode()
    {
        // An unclosed LOOP is reported, and once ENDLOOP closes it the check passes even with no
        // ENDTEST in the code.
        Run("type Code LOOP 0x3 0x0 0x0\\nLEDON 0x1 0x0 0x0", "click Check");
        Assert.Equal("Error in instruction 1: LOOP without matching ENDLOOP.", Show("ErrorStatus"));

        Run("type Code LOOP 0x3 0x0 0x0\\nLEDON 0x1 0x0 0x0\\nENDLOOP 0x0 0x0 0x0", "click Check");
        Assert.Equal("No errors.", Show("ErrorStatus"));
    }

    [Fact]
    public void DarkModeSwitchesTheEditorColoursBothWays()
    {
        // Switching dark mode on and off sets both backgrounds to black and back to white.
        Run("toggle DarkMode on");
        Assert.Equal(("RGBA(0, 0, 0, 1)", "RGBA(0, 0, 0, 1)"), (Show("DisplayBackground"), Show("NumbersBackground")));

        Run("toggle DarkMode off");
        Assert.Equal(("RGBA(1, 1, 1, 1)", "RGBA(1, 1, 1, 1)"), (Show("DisplayBackground"), Show("NumbersBackground")));
    }

    [Fact]
    public void RightClickMenuCopiesCutsPastesAndSelectsAll()
    {
        // Selecting characters 0 to 5 selects LEDON, and copying it also closes the menu.
        Run("type Code LEDON 0x1 0x0 0x0", "rightclick Code");
        Assert.Equal("shown", Show("Menu"));

        Run("select Code 0 5", "click Copy");
        Assert.Equal(("LEDON", "hidden"), (Show("Clipboard"), Show("Menu")));

        // Each menu click closes the menu, so it is opened again before the next item.
        Run("rightclick Code", "click Select All", "rightclick Code", "click Cut");
        Assert.Equal(("", "LEDON 0x1 0x0 0x0"), (Show("Code"), Show("Clipboard")));

        // The clipboard survives a paste, so pasting twice into the emptied field gives the text
        // twice.
        Run("rightclick Code", "click Paste", "rightclick Code", "click Paste");
        Assert.Equal("LEDON 0x1 0x0 0x0LEDON 0x1 0x0 0x0", Show("Code"));
    }

    [Fact]
    public void RightClickMenuClosesOnEscapeAClickOutsideOrARightClickElsewhere()
    {
        // Escape, a click on another control and a right-click on another panel each close the
        // menu.
        Run("rightclick Code", "key Escape");
        Assert.Equal("hidden", Show("Menu"));

        Run("rightclick Code", "click Check");
        Assert.Equal("hidden", Show("Menu"));

        Run("rightclick Code", "rightclick ArgsPanel");
        Assert.Equal("hidden", Show("Menu"));
    }

    [Fact]
    public void TooltipShowsAfterTheHoverDelayAndHidesOnLeaving()
    {
        // The tooltip stays hidden after 0.5 s of hovering and shows by 1 s, then leaving for
        // another control hides it.
        Run("hover LEDON", "wait 0.5");
        Assert.Equal("hidden", Show("Tooltip"));

        Run("wait 0.5");
        Assert.Equal(("shown", "LEDON a b c"), (Show("Tooltip"), Show("TooltipText")));

        Run("hover Code");
        Assert.Equal("hidden", Show("Tooltip"));
    }

    [Fact]
    public void OnlyTheChosenScreenIsVisibleAndInteractable()
    {
        // Hidden screens are set to alpha 0 and made non-interactable, so the host refuses a click
        // on their buttons and reports it instead.
        Run("click Fonts");
        Assert.Equal(("alpha 1, interactable", "alpha 0, not interactable", "alpha 0, not interactable"),
            (Show("FontsScreen"), Show("ChipsScreen"), Show("ImagesScreen")));
        Assert.Contains("'Check' is not interactable", Run("click Check"));

        Run("click Images");
        Assert.Equal(("alpha 1, interactable", "alpha 0, not interactable"), (Show("ImagesScreen"), Show("FontsScreen")));

        Run("click Chips");
        Assert.Equal(("alpha 1, interactable", "alpha 0, not interactable"), (Show("ChipsScreen"), Show("ImagesScreen")));
    }
}
