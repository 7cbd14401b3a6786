/*
 * Checks the chip code compiler from both ends and the error checker. A script using DIM, a
 * register argument, CALL, ENDTEST and a FUNC block is compiled by Chips.GetCodeBytes and compared
 * with ScriptCode, and the same bytes are then formatted back into mnemonic lines by
 * FormatChipCode. DisplayOpcodeColorizer is then run on faulty sources to compare its status text.
 * Script and ScriptCode are public because TesterTests types the same chip and expects the same
 * bytes from the tester.
 */
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The chip code compiler, its reverse, and the checker's rules.
public class CodeTests
{
    /// <summary>
    /// DIM emits no instruction, so six instructions remain, and at 16 bytes each the code is 96
    /// bytes, the code=96 the tester logs for this chip.
    /// </summary>
    public const string Script =
        "DIM LED 0x5\n" +
        "SETPIN LED #R2 0x1A\n" +
        "CALL BLINK\n" +
        "ENDTEST 0x0 0x0 0x0\n" +
        "FUNC BLINK\n" +
        "LEDON LED 0x0 0x0\n" +
        "ENDFUNC";

    /// <summary>
    /// Each row is one instruction of four uint words, an opcode then three arguments, so missing
    /// arguments still take their zero words.
    /// </summary>
    public static readonly byte[] ScriptCode = Words(
        0x01, 0x5, 0x80000002, 0x1A,        // SETPIN with the DIM value and register #R2
        0xC3, 0x4, 0x0, 0x0,                // CALL to instruction 4
        0xF0, 0x0, 0x0, 0x0,                // ENDTEST
        0xC1, 0x4E494C42, 0x4B, 0x0,        // FUNC with "BLINK" packed
        0x6C, 0x5, 0x0, 0x0,                // LEDON
        0xC2, 0x0, 0x0, 0x0);               // ENDFUNC, args padded

    /// <summary>
    /// Each call puts the component on its own new GameObject named after the type, so checker,
    /// field and status text never share an object.
    /// </summary>
    static T Make<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    static TMP_InputField Field(string text)
    {
        var field = Make<TMP_InputField>();
        field.text = text;
        return field;
    }

    /// <summary>
    /// Concatenates each word's BitConverter bytes in machine order; on a little-endian machine
    /// Words(0x1A) gives 1A 00 00 00, as the tester's logs show.
    /// </summary>
    public static byte[] Words(params uint[] words) => words.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void CompilesDimFuncCallRegistersAndHexIntoSixteenByteWords()
    {
        Assert.Equal(ScriptCode, Make<Chips>().GetCodeBytes(Field(Script)));
    }

    [Fact]
    public void FormatsCompiledCodeBackIntoMnemonicLines()
    {
        // The formatter writes every argument as hex from the bytes alone, so DIM names vanish,
        // the CALL shows its numeric target and the argument-less ENDFUNC gets three zero
        // arguments.
        var chips = Make<Chips>();

        Assert.Equal(
            "SETPIN 0x5 0x80000002 0x1A\n" +
            "CALL 0x4 0x0 0x0\n" +
            "ENDTEST 0x0 0x0 0x0\n" +
            "FUNC 0x4E494C42 0x4B 0x0\n" +
            "LEDON 0x5 0x0 0x0\n" +
            "ENDFUNC 0x0 0x0 0x0", chips.FormatChipCode(chips.GetCodeBytes(Field(Script))));
    }

    /// <summary>
    /// Instruction errors count instructions from 1 and carry a fixed prefix, while a malformed DIM
    /// is reported by its source line under a separate prefix.
    /// </summary>
    [Theory]
    [InlineData("IF 0x1 0x0 0x0\nENDTEST 0x0 0x0 0x0", "Error in instruction 1: IF without matching ENDIF.")]
    [InlineData("SETPIN 0x1 0xZZ 0x0", "Error in instruction 1: Invalid argument '0xZZ'. Expected hex (0x...) or register (#R...).")]
    [InlineData("CALL NOPE\nENDTEST 0x0 0x0 0x0", "Error in instruction 1: CALL to unknown function 'NOPE'. No matching FUNC found.")]
    [InlineData("DIM LED\nSETPIN LED 0x0 0x0", "DIM error: DIM syntax error on line 1: expected 'DIM NAME VALUE'")]
    public void ChecksTheCodeAndReportsEachKindOfError(string code, string expected)
    {
        // Both source and errorStatus must be set before CheckErrorsNow, which reads the first and
        // writes its result into the second.
        var checker = new GameObject("Checker").AddComponent<DisplayOpcodeColorizer>();
        checker.source = Field(code);
        checker.errorStatus = Make<TextMeshProUGUI>();

        checker.CheckErrorsNow();

        Assert.Equal(expected, checker.errorStatus.text);
    }
}
