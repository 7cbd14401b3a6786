using UnityEngine;
using TMPro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.UI;


/// <summary>
/// Needs both source and display assigned; if either is missing, Awake logs an error and disables
/// the component, so LateUpdate never runs.
/// </summary>
public class DisplayOpcodeColorizer : MonoBehaviour
{
    
    /// <summary>
    /// Awake subscribes to its onValueChanged and OnDestroy unsubscribes; only its text feeds the
    /// colorizer, the gutter and the error check.
    /// </summary>
    public TMP_InputField source;       // editable logic
    /// <summary>
    /// Awake turns rich text on for both the field and its text component, so the color tags
    /// written into it show as formatting.
    /// </summary>
    public TMP_InputField display;      // colored output (readOnly)
    public TMP_Text lineNumbersText;   // optional (old)
    /// <summary>
    /// Awake turns its rich text off so the numbers show as plain text; when lineNumbersText is
    /// also set, both get the same gutter text.
    /// </summary>
    public TMP_InputField lineNumbersInput; // read-only gutter aligned like the display
    /// <summary>
    /// When false, LateUpdate clears the gutter instead of building numbers.
    /// </summary>
    public bool showLineNumbers = true;
    /// <summary>
    /// Each of these hex strings is written verbatim inside a &lt;color=...&gt; tag around the
    /// matching token.
    /// </summary>
    public string opcodeColorHex = "#4FC3F7";   // light blue
    public string registerColorHex = "#B39DDB"; // violet
    public string commentColorHex = "#6A9955";
    /// <summary>
    /// Used for the DIM keyword itself, which is matched case-insensitively.
    /// </summary>
    public string dimKeywordColorHex = "#D7BA7D";
    /// <summary>
    /// Used for tokens that match a name collected from a DIM line exactly, case-sensitive.
    /// </summary>
    public string dimNameColorHex = "#9CDCFE";

    /// <summary>
    /// Replaced from the whole text on every refresh, so removing a DIM line stops coloring its
    /// name on the next rebuild.
    /// </summary>
    private HashSet<string> _dimNames = new HashSet<string>(StringComparer.Ordinal);






    [Header("Dark Mode")]
    public Toggle darkModeToggle;
    public Color lightBgColor = Color.white;
    public Color darkBgColor  = Color.black;
    public Color lightTextColor = Color.black;
    public Color darkTextColor  = Color.white;

    /// <summary>
    /// Optional; when assigned, it is tinted with the background color of the current mode.
    /// </summary>
    public Image displayBackground;
    /// <summary>
    /// Optional gutter background, tinted the same way as displayBackground.
    /// </summary>
    public Image numbersBG;










    /// <summary>
    /// Set by Awake and by every source edit, cleared by LateUpdate; several edits in one frame
    /// lead to a single rebuild.
    /// </summary>
    private bool _dirty = false;




    /// <summary>
    /// Both status outputs are optional; CheckErrorsNow writes the same message to each one that is
    /// assigned.
    /// </summary>
    public TMP_Text errorStatus;            // (legacy) status text
    public TMP_InputField errorStatus2;     // the HUGE INPUT FIELD (allows selectable/copyable text)

    /// <summary>
    /// Latest text received from the source; null is stored as an empty string.
    /// </summary>
    private string _pendingRaw = "";

    /// <summary>
    /// Setup order matters: the display is configured before any refresh, the initial text is
    /// queued with the dirty flag so the first LateUpdate renders it before any edit, and only then
    /// is the change listener added.
    /// </summary>
    void Awake()
    {
        if (!source || !display) { Debug.LogError("DisplayOpcodeColorizer: Source or Display not assigned."); enabled = false; return; }
        // The display is never typed into; it only receives text built by ColorizeOpcodes.
        display.readOnly = true;
        display.richText  = true;
        display.textComponent.richText = true;
        display.characterValidation = TMP_InputField.CharacterValidation.None;
        display.contentType = TMP_InputField.ContentType.Standard;
        // With validation set to None and onValidateInput cleared, no per-character filter can
        // alter the tagged text.
        display.onValidateInput = null;
        // The gutter field gets the same read-only, unfiltered setup but stays plain text.
        if (lineNumbersInput != null)
        {
            lineNumbersInput.readOnly = true;
            lineNumbersInput.richText = false; // we want plain text (full line numbers)
            lineNumbersInput.characterValidation = TMP_InputField.CharacterValidation.None;
            lineNumbersInput.contentType = TMP_InputField.ContentType.Standard;
            lineNumbersInput.onValidateInput = null;
        }

        // The text already in the field is captured here, because the listener added below only
        // reports later changes.
        _pendingRaw = source.text ?? "";
        _dirty = true;
        source.onValueChanged.AddListener(OnSourceChanged);

        if (darkModeToggle != null)
        {
            // Applies light mode once at startup, and only when a toggle is assigned.
            DarkMode(false);
        }

    }

    /// <summary>
    /// Removes the listener, so a source field that outlives this component no longer calls into
    /// it.
    /// </summary>
    void OnDestroy()
    {
        if (source != null) source.onValueChanged.RemoveListener(OnSourceChanged);
    }

    /// <summary>
    /// Does no parsing itself; all rebuilding waits for LateUpdate.
    /// </summary>
    private void OnSourceChanged(string raw)
    {
        _pendingRaw = raw ?? "";
        _dirty = true;
    }

    /// <summary>
    /// The flag is cleared before the rebuild begins, so each queued change is rendered exactly
    /// once.
    /// </summary>
    void LateUpdate()
    {
        if (!_dirty) return;
        _dirty = false;

        // Rebuild order matters: ColorizeOpcodes reads _dimNames, so the names are collected from
        // this same text just before it.
        string raw = _pendingRaw ?? "";

        // Collect DIM names first (so colorization can mark them)
        _dimNames = ExtractDimNames(raw);

        // Colorize
        string colored = ColorizeOpcodes(raw);
        // SetTextWithoutNotify keeps the display's own change events quiet; ForceLabelUpdate
        // redraws the label in the same frame.
        display.SetTextWithoutNotify(colored);
        display.ForceLabelUpdate();

        // Gutter
        if (!showLineNumbers)
        {
            // Clearing still goes through SetGutterText, so a missing gutter target is logged here
            // too.
            SetGutterText("");
            return;
        }

        string ln = BuildLineNumbersOpcodeUnits(raw);
        SetGutterText(ln);
    }

    /// <summary>
    /// Writes the same text to both gutter targets when both are set, and logs an error on every
    /// call when neither is assigned.
    /// </summary>
    private void SetGutterText(string ln)
    {
        bool wroteSomething = false;

        // Old path (if you still use TMP_Text)
        if (lineNumbersText != null)
        {
            lineNumbersText.text = ln;
            wroteSomething = true;
        }

        // New path (TMP_InputField gutter)
        if (lineNumbersInput != null)
        {
            lineNumbersInput.SetTextWithoutNotify(ln);
            lineNumbersInput.ForceLabelUpdate();
            wroteSomething = true;
        }

        if (!wroteSomething)
        {
            Debug.LogError("DisplayOpcodeColorizer: Assign either lineNumbersText (TMP_Text) OR lineNumbersInput (TMP_InputField).");
        }
    }

    /// <summary>
    /// Accepts '#', then R or r, then one or more characters that char.IsDigit accepts: '#R12' and
    /// '#r0' pass, '#R' and '#RA' fail. No upper limit on the number is checked.
    /// </summary>
    private bool IsRegister(string tok)
    {
        if (tok.Length < 3) return false;
        if (tok[0] != '#') return false;
        if (tok[1] != 'R' && tok[1] != 'r') return false;
        for (int i = 2; i < tok.Length; i++)
            if (!char.IsDigit(tok[i])) return false;
        return true;
    }

    /// <summary>
    /// Shared by the colorizer, both gutter builders, the checker and the DIM reserved-name check;
    /// OrdinalIgnoreCase means 'loop' and 'Loop' count as LOOP everywhere.
    /// </summary>
    private static readonly HashSet<string> Opcodes =
    new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SETPIN","SETIN","SETOUT","RDPIN","MULTIO","MULTII","MULTIHI","MULTILO","ASAFE","GOSTRT",
        "ALLDIR","ALLEVEL","DEFADDR","SETADDR","ADDRBIT","ADDRCLR",
        "LOOP","ENDLOOP","BRKLOOP","DELUS","DELMS","WHILE","ENDWHL","JMP","DOUNTIL","ENDUNTIL",
        "CLKST","CLKSTP","IF","ENDIF",
        "LEDON","LEDOFF",
        "REGLOD","REGCLR","REGINC","REGDEC",
        "ADD","SUBTR","MULT","DIV","RNG","AND","OR","SHL","SHR","NOT","XOR",
        "BTNPR","BTNWT","FILSCR","SHOSTR","TXTCOL","PROG","UDSCRN","PASSFAIL","ENDTEST",
        "BLINKON","BLINKOFF","FANON",
        "ARRADD","ARRGET","GETADDR","PHIZ","TOGPIN","PIN2ARR","DEF8","SET8","GET8",
        "DEFFUNC", "FUNC", "ENDFUNC", "CALL"
    };

    private string ColorizeOpcodes(string raw)
    {
        // Folding line endings keeps the newline positions identical to those the gutter builder
        // splits on.
        string normalized = (raw ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
        var sb = new StringBuilder(normalized.Length + 256);

        bool inBlockComment = false;

        int i = 0;
        while (i < normalized.Length)
        {
            // ---- block comment handling ----
            if (inBlockComment)
            {
                int end = normalized.IndexOf("*/", i, StringComparison.Ordinal);
                if (end < 0)
                {
                    sb.Append("<color=").Append(commentColorHex).Append(">")
                    .Append(EscapeRich(normalized.Substring(i)))
                    .Append("</color>");
                    break;
                }
                string comment = normalized.Substring(i, (end + 2) - i);
                sb.Append("<color=").Append(commentColorHex).Append(">")
                .Append(EscapeRich(comment))
                .Append("</color>");
                i = end + 2;
                inBlockComment = false;
                continue;
            }

            // start of block comment
            if (i + 1 < normalized.Length && normalized[i] == '/' && normalized[i + 1] == '*')
            {
                inBlockComment = true;
                // let loop handle next iteration to return to in-comment path
                continue;
            }

            char c = normalized[i];

            // newline / whitespace passthrough
            if (c == '\n' || char.IsWhiteSpace(c))
            {
                // Whitespace is copied unchanged and uncolored, which keeps the line breaks
                // aligned with the gutter.
                sb.Append(c);
                i++;
                continue;
            }

            // token start
            int tokStart = i;

            // read token up to whitespace or comment start
            while (i < normalized.Length)
            {
                if (normalized[i] == '\n' || char.IsWhiteSpace(normalized[i]))
                    break;
                if (i + 1 < normalized.Length && normalized[i] == '/' && normalized[i + 1] == '*')
                    break; // token ends right before comment begins

                i++;
            }

            string tok = normalized.Substring(tokStart, i - tokStart);

            if (tok.Equals("DIM", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("<color=").Append(dimKeywordColorHex).Append(">")
                .Append(EscapeRich(tok))
                .Append("</color>");
            }
            else if (_dimNames != null && _dimNames.Contains(tok))
            {
                // DIM names are checked before opcodes, so a name equal to an opcode is shown in
                // the DIM-name color.
                sb.Append("<color=").Append(dimNameColorHex).Append(">")
                .Append(EscapeRich(tok))
                .Append("</color>");
            }
            else if (Opcodes.Contains(tok))
            {
                sb.Append("<color=").Append(opcodeColorHex).Append(">")
                .Append(EscapeRich(tok))
                .Append("</color>");
            }
            else if (IsRegister(tok))
            {
                sb.Append("<color=").Append(registerColorHex).Append(">")
                .Append(EscapeRich(tok))
                .Append("</color>");
            }
            else
            {
                // Unrecognized tokens, such as hex values, are escaped but keep the default text
                // color.
                sb.Append(EscapeRich(tok));
            }
        }

        return sb.ToString();
    }



    /// <summary>
    /// Alternative gutter: numbers a line only when, after comments are removed, its first token is
    /// an opcode and the line has at most four tokens. 'LOOP 0x1 0x2 0x3' gets '1:', while 'LOOP
    /// 0x1 0x2 0x3 0x4' and a line starting with an argument get nothing. Each input line gives one
    /// output line.
    /// </summary>
    private string BuildLineNumbersSimple(string raw)
    {
        // Use \n only. (CRLF would break this against a TMP text area layout)
        var lines = (raw ?? "")
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n');

        var sb = new StringBuilder(lines.Length * 4);
        bool inComment = false;

        int opcodeIndex = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            // inComment carries an open block comment into the following lines.
            string stripped = StripCommentsFromLine(lines[i], ref inComment);
            GetFirstTokenAndCount(stripped, out string firstTok, out int tokenCount);

            bool isOpcodeLine =
                !string.IsNullOrEmpty(firstTok) &&
                Opcodes.Contains(firstTok) &&
                tokenCount <= 4;

            if (isOpcodeLine)
            {
                // increment opcode counter BEFORE printing on that opcode line
                opcodeIndex++;
                sb.Append(opcodeIndex).Append(":");
            }

            // newline always
            sb.Append('\n');
        }

        return sb.ToString();
    }
    
    static string StripCommentsFromLine(string line, ref bool inComment)
    {
        if (string.IsNullOrEmpty(line)) return "";

        StringBuilder sb = new StringBuilder(line.Length);
        int i = 0;

        while (i < line.Length)
        {
            if (!inComment)
            {
                // start comment
                if (i + 1 < line.Length && line[i] == '/' && line[i + 1] == '*')
                {
                    inComment = true;
                    i += 2;
                    continue;
                }

                // normal char
                sb.Append(line[i]);
                i++;
            }
            else
            {
                // end comment
                int end = line.IndexOf("*/", i, StringComparison.Ordinal);
                if (end < 0) return sb.ToString(); // comment continues past this line

                i = end + 2;
                inComment = false;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Counts whitespace-separated tokens and keeps the first: 'SETPIN  0x1 #R2' gives 'SETPIN' and
    /// 3. Empty or all-whitespace input leaves firstTok null and the count at 0.
    /// </summary>
    static void GetFirstTokenAndCount(string line, out string firstTok, out int tokenCount)
    {
        firstTok = null;
        tokenCount = 0;

        if (string.IsNullOrEmpty(line)) return;

        int i = 0;
        int n = line.Length;

        while (i < n)
        {
            // skip whitespace
            while (i < n && char.IsWhiteSpace(line[i])) i++;
            if (i >= n) break;

            int start = i;
            while (i < n && !char.IsWhiteSpace(line[i])) i++;

            tokenCount++;
            if (tokenCount == 1)
                firstTok = line.Substring(start, i - start);
        }
    }

    /// <summary>
    /// Replaces angle brackets with &amp;lt; and &amp;gt; so the user's text cannot open or close a
    /// rich-text tag in the colored output; null or empty input returns an empty string.
    /// </summary>
    static string EscapeRich(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("<", "&lt;").Replace(">", "&gt;");
    }

    /// <summary>
    /// Applies the mode that matches the toggle's current isOn state.
    /// </summary>
    public void SetDarkMode()
    {
         if (darkModeToggle.isOn)
            DarkMode(true);
        else
            DarkMode(false);
    }

    /// <summary>
    /// Sets background and text colors for the given mode; the two images and the gutter field are
    /// skipped when unassigned, while display and source are used unconditionally.
    /// </summary>
    private void DarkMode(bool dark)
    {
        // Background behind the editor (whatever Image you want to tint)
        if (displayBackground != null)
            displayBackground.color = dark ? darkBgColor : lightBgColor;

        // Text that is visible (display) must be brightened/dimmed
        display.textComponent.color = dark ? darkTextColor : lightTextColor;

        // Text that is visible (numbers) must be brightened/dimmed
        if (numbersBG != null)
            numbersBG.color = dark ? darkBgColor : lightBgColor;
        if (lineNumbersInput != null)
            lineNumbersInput.textComponent.color = dark ? darkTextColor : lightTextColor;

         // Optional: keep the other stuff readable
        source.caretColor = dark ? darkTextColor : lightTextColor;
        // Both modes use the same blue selection color, slightly more opaque in dark mode.
        source.selectionColor = dark ? new Color(0.25f, 0.45f, 0.85f, 0.35f)
                                    : new Color(0.25f, 0.45f, 0.85f, 0.25f);
    }

    /// <summary>
    /// Gutter that LateUpdate uses: numbers each line holding at least one opcode token outside
    /// comments, with one running count across the whole text. 'IF #R1 0x0 0x1 ENDIF' gets a single
    /// number, so the count rises once per such line, not once per opcode. Lines holding only
    /// arguments, comments or nothing get an empty entry.
    /// </summary>
    private string BuildLineNumbersOpcodeUnits(string raw)
    {
        var lines = (raw ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        var sb = new StringBuilder(lines.Length * 4);

        bool inComment = false;
        int opcodeUnit = 0;

        // Extended-line tracking (for args spilling to next lines)
        bool inInstruction = false;
        int tokensLeftOnThisInstruction = 0;

        for (int li = 0; li < lines.Length; li++)
        {
            string line = lines[li];

            string gutterOpcodeNum = ""; // current code, struct, or arg line to show

            int k = 0;
            while (k < line.Length)
            {
                // block comment skip
                if (!inComment && k + 1 < line.Length && line[k] == '/' && line[k + 1] == '*')
                {
                    inComment = true;
                    k += 2;
                    continue;
                }

                if (inComment)
                {
                    int end = line.IndexOf("*/", k, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        k = line.Length; // rest is comment
                        break;
                    }
                    k = end + 2;
                    inComment = false;
                    continue;
                }

                // skip whitespace
                while (k < line.Length && char.IsWhiteSpace(line[k])) k++;
                if (k >= line.Length) break;

                // token
                int start = k;
                while (k < line.Length && !char.IsWhiteSpace(line[k]))
                {
                    if (k + 1 < line.Length && line[k] == '/' && line[k + 1] == '*')
                        break; // comment begins mid-token
                    k++;
                }

                string tok = line.Substring(start, k - start);
                if (tok.Length == 0) continue;

                // Detect NEW opcode/struct start
                if (Opcodes.Contains(tok))
                {
                    inInstruction = true;
                    tokensLeftOnThisInstruction = 3; // opcode + up to 3 args

                    // Number this line only once (first opcode on the line wins)
                    if (string.IsNullOrEmpty(gutterOpcodeNum))
                    {
                        // Only the first opcode on a line raises the counter.
                        opcodeUnit++;
                        gutterOpcodeNum = $"{opcodeUnit}:";
                    }
                }
                else
                {
                    // If we're still within 4 tokens total for the current instruction,
                    // and it's not a new opcode, treat as argument token.
                    if (inInstruction)
                    {
                        tokensLeftOnThisInstruction--;

                        if (tokensLeftOnThisInstruction <= 0)
                        {
                            inInstruction = false;
                            tokensLeftOnThisInstruction = 0;
                        }
                    }
                }
            }


            sb.Append(gutterOpcodeNum);
            // Every line gets exactly one newline, numbered or not, so the gutter has as many
            // lines as the display.
            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Accepts only two forms: '#' then R or r then one or more digits, or '0' then x or X then one
    /// or more hex digits. '#R3', '0x1F' and '0XaB' pass; '0x', '12', 'R3' and any DIM name fail,
    /// which is why DIMs are substituted before validation.
    /// </summary>
    bool IsValidArg(string tok)
    {
        if (string.IsNullOrEmpty(tok)) return false;

        // Register: #R0..#R15
        if (tok.Length >= 3 && tok[0] == '#' && (tok[1] == 'R' || tok[1] == 'r'))
        {
            for (int i = 2; i < tok.Length; i++)
                if (!char.IsDigit(tok[i])) return false;
            return true;
        }

        // Hex: 0xFF
        if (tok.Length >= 3 && tok[0] == '0' && (tok[1] == 'x' || tok[1] == 'X'))
        {
            for (int i = 2; i < tok.Length; i++)
            {
                char ch = tok[i];
                bool hex = (ch >= '0' && ch <= '9') ||
                        (ch >= 'a' && ch <= 'f') ||
                        (ch >= 'A' && ch <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Outcome of ValidateScript: ok with zeroed fields on success, otherwise the instruction
    /// number, position and message of the first problem found.
    /// </summary>
    struct ValidateResult
    {
        public bool ok;
        public int instructionNo; // 1-based instruction index
        public int charIndex;     // index into raw string (0 = start)
        public string message;
    }

    /// <summary>
    /// One left-to-right scan that stops at the first error. Each opcode token starts a new
    /// instruction and raises the 1-based counter; any opcode other than FUNC, ENDFUNC and CALL
    /// must be followed by exactly three arguments that IsValidArg accepts. FUNC and CALL take
    /// exactly one name token, and ENDFUNC takes none. Each kind of block pair has its own stack
    /// and is matched on its own. CALL targets are only checked at the end, so a CALL may come
    /// before the FUNC it names.
    /// </summary>
    private ValidateResult ValidateScript(string raw)
    {
        // Local helper function
        bool IsValidFuncName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Length > 12) return false;

            foreach (char c in name)
            {
                bool ok =
                    (c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') ||
                    c == '_';

                if (!ok) return false;
            }

            return true;
        }

        // Each stack holds the instruction numbers of IF, LOOP, WHILE or DOUNTIL openers that are
        // still open.
        var ifStack = new Stack<int>();
        var loopStack = new Stack<int>();
        var whileStack = new Stack<int>();
        var untilStack = new Stack<int>();

        // FUNC is accepted only after an ENDTEST has appeared earlier in the text.
        bool sawEndTest = false;
        bool inFunc = false;
        int funcStartInstr = 0;

        // User-defined function tables / validation state
        var definedFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each call is stored with its instruction number and name position, then checked after
        // the scan against definedFuncs, which compares names case-insensitively.
        var callSites = new List<(string name, int instr, int ci)>();

        // Name-definition context
        bool expectNameToken = false;   // next non-opcode token is required
        string expectNameKind = null;   // "FUNC" or "CALL"
        int expectNameInstr = 0;
        int expectNameCharI = 0;

        // After the name: no further tokens allowed until the next opcode
        bool nameDone = false;
        // Once a FUNC or CALL name has been read, any further token before the next opcode is an
        // error that names this kind.
        string nameDoneKind = null;

        // Instruction arg count tracking
        bool inInstruction = false;
        // Arguments the current ordinary instruction still needs; starts at 3 and counts down.
        int expectedArgsForThis = 0;

        // Positions reported below count characters in this folded text.
        var normalized = (raw ?? "").Replace("\r\n", "\n").Replace("\r", "\n");

        bool inBlockComment = false;
        int instructionNo = 0;
        // Position of the latest opcode, used when the text ends while an instruction still lacks
        // arguments.
        int instructionStartChar = -1;

        int i = 0;
        while (i < normalized.Length)
        {
            // block comment start
            if (!inBlockComment && i + 1 < normalized.Length && normalized[i] == '/' && normalized[i + 1] == '*')
            {
                inBlockComment = true;
                i += 2;
                continue;
            }

            if (inBlockComment)
            {
                int end = normalized.IndexOf("*/", i, StringComparison.Ordinal);
                if (end < 0)
                    return new ValidateResult
                    {
                        ok = false,
                        instructionNo = Math.Max(instructionNo, 1),
                        charIndex = i,
                        message = "Unterminated block comment (missing */)."
                    };
                i = end + 2;
                inBlockComment = false;
                continue;
            }

            // skip whitespace
            if (char.IsWhiteSpace(normalized[i])) { i++; continue; }

            // read token (and stop at comment start)
            int tokStart = i;
            while (i < normalized.Length && !char.IsWhiteSpace(normalized[i]))
            {
                if (i + 1 < normalized.Length && normalized[i] == '/' && normalized[i + 1] == '*')
                    break;
                i++;
            }

            int tokLen = i - tokStart;
            if (tokLen <= 0) continue;

            string tok = normalized.Substring(tokStart, tokLen);

            // FUNC/CALL take only their name
            if (nameDone && !Opcodes.Contains(tok))
            {
                // Checked first so that after 'CALL Blink' a stray 'x' reports that CALL takes
                // only a name rather than an unexpected token.
                return new ValidateResult
                {
                    ok = false,
                    instructionNo = Math.Max(instructionNo, 1),
                    charIndex = tokStart,
                    message = nameDoneKind + " takes only a name. Remove extra token '" + tok + "'."
                };
            }

            // ---------------------------------------------------------------
            // NAME TOKEN MODE: token right after FUNC or CALL must exist
            // and must NOT be an opcode (so missing FUNC name errors earlier)
            // ---------------------------------------------------------------
            if (expectNameToken)
            {
                // An opcode where the name belongs means the name is missing, and the error points
                // at the FUNC or CALL itself: 'FUNC ENDFUNC' fails here.
                if (Opcodes.Contains(tok))
                {
                    return new ValidateResult
                    {
                        ok = false,
                        instructionNo = expectNameInstr,
                        charIndex = expectNameCharI,
                        message = expectNameKind + " missing function name."
                    };
                }

                string name = tok.Trim();

                if (!IsValidFuncName(name))
                {
                    return new ValidateResult
                    {
                        ok = false,
                        instructionNo = expectNameInstr,
                        charIndex = tokStart,
                        message = "Invalid function name '" + name + "'. Use 1–12 chars: A–Z, 0–9, _"
                    };
                }

                if (expectNameKind == "FUNC")
                {
                    if (definedFuncs.Contains(name))
                    {
                        return new ValidateResult
                        {
                            ok = false,
                            instructionNo = expectNameInstr,
                            charIndex = tokStart,
                            message = "Duplicate FUNC name '" + name + "'."
                        };
                    }
                    definedFuncs.Add(name);
                }
                else // CALL
                {
                    // CALL names are only recorded here; whether a matching FUNC exists is decided
                    // after the whole text is read.
                    callSites.Add((name, expectNameInstr, tokStart));
                }

                nameDone = true;
                nameDoneKind = expectNameKind;

                expectNameToken = false;
                expectNameKind = null;
                expectNameInstr = 0;
                expectNameCharI = 0;

                inInstruction = false;
                expectedArgsForThis = 0; // FUNC/CALL have no args

                continue;
            }
            // ---------------------------------------------------------------

            // OPCODE TOKEN
            if (Opcodes.Contains(tok))
            {
                // Any opcode ends the name-only state left by FUNC or CALL.
                nameDone = false;
                nameDoneKind = null;

                // An opcode that arrives while the previous instruction still lacks arguments
                // fails: in 'LOOP 0x1 IF' the error reports 2 missing args against the LOOP, since
                // the counter has not yet moved on.
                if (inInstruction && expectedArgsForThis > 0)
                {
                    return new ValidateResult
                    {
                        ok = false,
                        instructionNo = instructionNo,
                        charIndex = tokStart,
                        message = $"New opcode '{tok}' started before previous instruction finished (missing {expectedArgsForThis} arg(s))."
                    };
                }

                instructionNo++;
                instructionStartChar = tokStart;

                string opU = tok.ToUpperInvariant();

                // ENDTEST is flagged here but then takes the ordinary path, so it too needs three
                // arguments.
                if (opU == "ENDTEST") sawEndTest = true;

                if (opU == "FUNC")
                {
                    // FUNC blocks may only follow ENDTEST and cannot nest; ENDFUNC closes the open
                    // one.
                    if (!sawEndTest) return Err(instructionNo, tokStart, "FUNC must appear after ENDTEST.");
                    if (inFunc) return Err(instructionNo, tokStart, "Nested FUNC is not allowed.");
                    inFunc = true;
                    funcStartInstr = instructionNo;

                    // require FUNC name
                    expectNameToken = true;
                    expectNameKind = "FUNC";
                    expectNameInstr = instructionNo;
                    expectNameCharI = tokStart;

                    inInstruction = false;              // count starts AFTER name token
                    expectedArgsForThis = 0;
                    continue;
                }
                else if (opU == "ENDFUNC")
                {
                    if (!inFunc) return Err(instructionNo, tokStart, "ENDFUNC without matching FUNC.");
                    inFunc = false;
                    funcStartInstr = 0;
                    inInstruction = false;
                    expectedArgsForThis = 0;
                    continue;
                }
                else if (opU == "CALL")
                {
                    // require CALL name (and once-parse-only in inside-FUNC block)
                    if (inFunc) return Err(instructionNo, tokStart, "CALL inside a FUNC is not allowed.");

                    expectNameToken = true;
                    expectNameKind = "CALL";
                    expectNameInstr = instructionNo;
                    expectNameCharI = tokStart;

                    inInstruction = false;
                    expectedArgsForThis = 0;
                    continue;
                }

                // control stack updates...
                switch (opU)
                {
                    case "IF": ifStack.Push(instructionNo); break;
                    case "ENDIF":
                        // A closer is matched only against the stack of its own kind; an empty
                        // stack is an error at the closer.
                        if (ifStack.Count == 0) return Err(instructionNo, tokStart, "ENDIF without matching IF.");
                        ifStack.Pop();
                        break;

                    case "LOOP": loopStack.Push(instructionNo); break;
                    case "ENDLOOP":
                        if (loopStack.Count == 0) return Err(instructionNo, tokStart, "ENDLOOP without matching LOOP.");
                        loopStack.Pop();
                        break;

                    case "WHILE": whileStack.Push(instructionNo); break;
                    case "ENDWHL":
                        if (whileStack.Count == 0) return Err(instructionNo, tokStart, "ENDWHL without matching WHILE.");
                        whileStack.Pop();
                        break;

                    case "DOUNTIL": untilStack.Push(instructionNo); break;
                    case "ENDUNTIL":
                        if (untilStack.Count == 0) return Err(instructionNo, tokStart, "ENDUNTIL without matching DOUNTIL.");
                        untilStack.Pop();
                        break;
                }

                // Every opcode that reaches here, closers included, then needs three arguments:
                // 'ENDIF 0x0 0x0 0x0' is complete, while a bare ENDIF followed by another opcode
                // is not.
                inInstruction = true;
                expectedArgsForThis = 3; // ordinary opcodes require exactly 3 args
                continue;
            }

            // ARG TOKEN
            if (inInstruction)
            {
                // Arguments are checked one at a time; after the third, inInstruction is cleared,
                // so a fourth token falls through to the unknown-token checks below.
                if (!IsValidArg(tok))
                {
                    return new ValidateResult
                    {
                        ok = false,
                        instructionNo = instructionNo,
                        charIndex = tokStart,
                        message = $"Invalid argument '{tok}'. Expected hex (0x...) or register (#R...)."
                    };
                }

                expectedArgsForThis--;
                if (expectedArgsForThis <= 0)
                {
                    inInstruction = false;
                    expectedArgsForThis = 0;
                }
                continue;
            }

            // Unknown token outside instruction/comment
            if (LooksLikeOpcode(tok))
            {
                // A token made only of capitals and digits is reported as an unknown opcode and
                // charged to the next instruction number: 'FOO' gives Unknown opcode, while 'foo'
                // or a fourth '0x1' gives Unexpected token.
                return new ValidateResult
                {
                    ok = false,
                    instructionNo = Math.Max(instructionNo + 1, 1),
                    charIndex = tokStart,
                    message = $"Unknown opcode '{tok}'."
                };
            }
            return new ValidateResult
            {
                ok = false,
                instructionNo = Math.Max(instructionNo, 1),
                charIndex = tokStart,
                message = $"Unexpected token '{tok}'."
            };
        }

        // EOF checks...
        if (expectNameToken)
        {
            // End-of-text checks run in a fixed order and only the first failure is reported:
            // missing name, open FUNC, short instruction, open blocks, then unknown CALL targets.
            return Err(expectNameInstr, expectNameCharI, expectNameKind + " missing function name.");
        }

        // Reported against the FUNC's own instruction number with position 0.
        if (inFunc) return Err(funcStartInstr, 0, "Missing ENDFUNC for FUNC.");

        if (inInstruction && expectedArgsForThis > 0)
        {
            return new ValidateResult
            {
                ok = false,
                instructionNo = instructionNo,
                charIndex = Math.Max(instructionStartChar, 0),
                message = $"Instruction incomplete at end of file (missing {expectedArgsForThis} arg(s))."
            };
        }

        // Peek gives the most recently opened unmatched block of each kind; IF is checked before
        // LOOP, WHILE and DOUNTIL.
        if (ifStack.Count > 0) return Err(ifStack.Peek(), 0, "IF without matching ENDIF.");
        if (loopStack.Count > 0) return Err(loopStack.Peek(), 0, "LOOP without matching ENDLOOP.");
        if (whileStack.Count > 0) return Err(whileStack.Peek(), 0, "WHILE without matching ENDWHL.");
        if (untilStack.Count > 0) return Err(untilStack.Peek(), 0, "DOUNTIL without matching ENDUNTIL.");

        // CALL-to-unknown function validation
        for (int k = 0; k < callSites.Count; k++)
        {
            // Call sites are checked in the order they appeared, so the first unknown CALL is the
            // one reported.
            var cs = callSites[k];
            if (!definedFuncs.Contains(cs.name))
            {
                return new ValidateResult
                {
                    ok = false,
                    instructionNo = cs.instr,
                    charIndex = cs.ci,
                    message = "CALL to unknown function '" + cs.name + "'. No matching FUNC found."
                };
            }
        }

        return new ValidateResult { ok = true, instructionNo = 0, charIndex = 0, message = "" };

        // Local helper that clamps the instruction number to at least 1 and the position to at
        // least 0.
        ValidateResult Err(int instr, int charIndex, string msg)
        {
            return new ValidateResult
            {
                ok = false,
                instructionNo = Math.Max(instr, 1),
                charIndex = Math.Max(charIndex, 0),
                message = msg
            };
        }
    }


    /// <summary>
    /// True only for a non-empty token made entirely of ASCII capitals and digits, such as 'FOO' or
    /// 'X2'; any lowercase letter or symbol makes it false.
    /// </summary>
    bool LooksLikeOpcode(string tok)
    {
        if (string.IsNullOrEmpty(tok)) return false;
        for (int i = 0; i < tok.Length; i++)
        {
            char c = tok[i];
            if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
        }
        return true;
    }

    /// <summary>
    /// Public entry point for the error check. It reads source.text at call time rather than the
    /// pending copy, validates a DIM-expanded copy so names become literal arguments, and writes
    /// one message to each assigned status output and to the Unity log. A DIM error stops before
    /// ValidateScript runs.
    /// </summary>
    public void CheckErrorsNow()
    {
        string raw = source != null ? source.text : "";

        // 1) DIM EXPANSION (for VALIDATION ONLY)
        string validationSource = ExpandDimsForValidation(raw, out string dimError);

        if (!string.IsNullOrEmpty(dimError))
        {
            string msg = "DIM error: " + dimError;
            if (errorStatus) errorStatus.text = msg;
            if (errorStatus2) errorStatus2.text = msg;
            Debug.LogWarning(msg);
            return;
        }

        // 2) Structural / control-flow validation
        var result = ValidateScript(validationSource);

        if (result.ok)
        {
            if (errorStatus) errorStatus.text = "No errors.";
            if (errorStatus2) errorStatus2.text = "No errors.";
            Debug.Log("Script check: OK");
        }
        else
        {
            // Only the instruction number and message are shown; the character position is not
            // used here.
            string msg = $"Error in instruction {result.instructionNo}: {result.message}";
            if (errorStatus) errorStatus.text = msg;
            if (errorStatus2) errorStatus2.text = msg;
            Debug.LogWarning(msg);
        }
    }


    /// <summary>
    /// Collects the second word of every comment-free line that starts with 'DIM ' after trimming,
    /// in any case, without checking that a value follows: 'DIM LED' still adds 'LED'. LateUpdate
    /// uses the result for coloring only.
    /// </summary>
    HashSet<string> ExtractDimNames(string raw)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(raw)) return names;

        string normalized = raw.Replace("\r\n", "\n").Replace("\r", "\n");

        bool inBlockComment = false;

        // We parse line-by-line but must not treat comments as content.
        // Comment characters (including their newlines) are dropped; each
        // newline outside a comment ends the current line.

        StringBuilder cleaned = new StringBuilder(256);
        // The loop runs one step past the end and treats it as a newline, so the last line is
        // handled even without a trailing line break.
        for (int i = 0; i <= normalized.Length; i++)
        {
            char c = (i < normalized.Length) ? normalized[i] : '\n';

            // block comment handling
            if (!inBlockComment && i + 1 < normalized.Length && normalized[i] == '/' && normalized[i + 1] == '*')
            {
                // Comment characters, including newlines inside the comment, are dropped, so the
                // text before and after a multi-line comment joins into one logical line.
                inBlockComment = true;
                i++;
                continue;
            }
            if (inBlockComment)
            {
                if (i + 1 < normalized.Length && normalized[i] == '*' && normalized[i + 1] == '/')
                {
                    inBlockComment = false;
                    i++;
                }
                continue;
            }

            if (c == '\n')
            {
                string line = cleaned.ToString().Trim();
                cleaned.Length = 0;

                // Must begin with DIM
                if (line.StartsWith("DIM ", StringComparison.OrdinalIgnoreCase))
                {
                    // Splitting on spaces and tabs ignores repeated spacing: 'DIM  LED   0x05'
                    // yields LED.
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Expect: DIM NAME VALUE
                    if (parts.Length >= 2)
                    {
                        names.Add(parts[1]);
                    }
                }
                continue;
            }

            cleaned.Append(c);
        }

        return names;
    }

    /// <summary>
    /// Two passes over the same \n-split lines. The first collects DIM NAME VALUE definitions and,
    /// at the first bad one, returns the raw text unchanged with dimError set. The second drops DIM
    /// lines and replaces each whole token equal to a DIM name with its value, so with 'DIM LED
    /// 0x05' the line 'SETPIN LED 0x1 0x0' becomes 'SETPIN 0x05 0x1 0x0'. Null or empty input
    /// returns an empty string with no error.
    /// </summary>
    private string ExpandDimsForValidation(string raw, out string dimError)
    {
        dimError = null;
        if (string.IsNullOrEmpty(raw)) return "";

        string normalized = raw.Replace("\r\n", "\n").Replace("\r", "\n");

        // --- PASS 1: collect DIM definitions ---
        var lines = normalized.Split('\n');
        var dims = new Dictionary<string, string>(StringComparer.Ordinal); // NAME -> VALUE
        bool inComment = false;

        for (int li = 0; li < lines.Length; li++)
        {
            // Line numbers in DIM errors count \n-separated lines from 1, comment-only and blank
            // lines included.
            string line = StripCommentsFromLine(lines[li], ref inComment)?.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            if (!line.StartsWith("DIM ", StringComparison.OrdinalIgnoreCase))
                continue;

            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three words are required, so nothing may follow the value on the line.
            if (parts.Length != 3)
            {
                dimError = $"DIM syntax error on line {li + 1}: expected 'DIM NAME VALUE'";
                return raw; // fail loudly
            }

            string name  = parts[1];
            string value = parts[2];

            // Opcode names and DIM itself are rejected as names, ignoring case.
            if (Opcodes.Contains(name) || name.Equals("DIM", StringComparison.OrdinalIgnoreCase))
            {
                dimError = $"DIM name '{name}' is reserved (line {li + 1}).";
                return raw;
            }

            // The value must already be a literal argument, so one DIM cannot refer to another.
            if (!IsValidArg(value))
            {
                dimError = $"DIM '{name}' has invalid value '{value}' (line {li + 1}). Use 0x.. or #R..";
                return raw;
            }

            // Redefinition is checked by exact case, so 'LED' and 'led' are separate names.
            if (dims.ContainsKey(name))
            {
                dimError = $"DIM '{name}' redefined (line {li + 1}).";
                return raw;
            }

            dims[name] = value;
        }

        // --- PASS 2: rewrite, removing DIM lines and substituting usages ---
        var sb = new StringBuilder(normalized.Length + 64);
        // Comment state is reset because pass 2 walks the lines again from the top.
        inComment = false;

        for (int li = 0; li < lines.Length; li++)
        {
            string rawLine = lines[li];

            // Remove DIM lines entirely (don’t pass empty line into validator)
            string strippedForDecision = StripCommentsFromLine(rawLine, ref inComment)?.Trim() ?? "";
            if (strippedForDecision.StartsWith("DIM ", StringComparison.OrdinalIgnoreCase))
            {
                // keep a block comment that the DIM line opens, so its next lines stay comment
                if (inComment) sb.Append(rawLine.Substring(rawLine.LastIndexOf("/*"))).Append('\n');
                continue;
            }

            // We must preserve comments and whitespace for error reporting.
            // Tokenize the raw line, substitute DIM names while preserving tokens.
            var parts = rawLine.Split(new[] { ' ', '\t' }, StringSplitOptions.None);

            for (int pi = 0; pi < parts.Length; pi++)
            {
                if (string.IsNullOrEmpty(parts[pi]))
                    continue;

                // Start of block comment => stop scanning this line
                if (parts[pi].Contains("/*"))
                    break;

                // Replaces whole tokens by exact case only; 'LEDX' and 'led' stay as written.
                if (dims.TryGetValue(parts[pi], out string replacement))
                    parts[pi] = replacement;
            }

            // Rejoining with single spaces turns tabs into spaces; empty parts keep repeated
            // spaces, and trailing whitespace is dropped.
            sb.Append(string.Join(" ", parts).TrimEnd()); // keep some normalization, but preserve comment tokens
            sb.Append('\n');
        }

        return sb.ToString();
    }

}
