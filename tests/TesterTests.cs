/*
 * Runs the serial jobs against a tester process on a pseudo-terminal: port lists, chip upload,
 * saving, listing, loading and deleting chips on the tester, erasing them all, firmware, image and
 * font uploads, and the failures with no tester or with its upload switch off. Results are checked
 * in the app's modal text and in the lines the tester writes to its log, watched by the printed
 * function made when each test instance is built. TypeChip types CodeTests.Script, so the expected
 * code bytes are those CodeTests pins down.
 */
using Xunit;

// Jobs 13 to 20, 22 and 25: the app and the tester over the serial port (run under stubs/run).
public class TesterTests : SceneTest
{
    /// <summary>
    /// The tester port the app lists and selects at start.
    /// </summary>
    const string Port = "/dev/tty.usbmodemVETUS";

    /// <summary>
    /// Built per test instance before any action, so it only sees that test's log lines.
    /// </summary>
    readonly Func<string, bool> printed = Tester.PrintsFromNow();

    /// <summary>
    /// Formats bytes as the tester logs them, e.g. 01 00 00 00.
    /// </summary>
    static string Hex(byte[] bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

    // A chip whose code has a DIM, a FUNC and a CALL, and registers.
    string[] TypeChip(string name = "7400", string pins = "14") =>
        new[] { "type ChipName " + name, "pick Pins " + pins, "pick Type 1", "pick Image 3", "type String0 Quad NAND", "type String1 Gate A",
                "type Code " + CodeTests.Script.Replace("\n", "\\n") };

    /// <summary>
    /// Erases every chip first, then uploads and saves each name in turn, closing each modal with
    /// OK, so the chips take consecutive slots in the given order.
    /// </summary>
    void SaveChips(params string[] names)
    {
        Run("click Delete All", "click OK", "click OK");
        foreach (string name in names)
            Run(TypeChip(name).Concat(new[] { "click Upload Chip", "click OK", "click Save Chip", "click OK" }).ToArray());
    }

    [Fact]
    public void PortListsOfAllThreeScreensShowTheTester()
    {
        // Show prints a port list as the selected entry, then all options in brackets.
        string listed = $"{Port} of [{Port}]";
        Assert.Equal((listed, listed, listed), (Show("Port"), Show("FontPort"), Show("ImagePort")));
    }

    [Fact]
    public void UploadsTheChipAsATest()
    {
        Assert.Contains("modal: Chip upload complete!", Run(TypeChip().Append("click Upload Chip").ToArray()));
        Assert.True(printed("test meta '7400' pins=14 type=1 image=3 code=96 bytes"));
        Assert.True(printed("strings 'Quad NAND' 'Gate A' '' '' '' '' '' ''"));
        Assert.True(printed("code length 96 bytes"));
    }

    [Fact]
    public void SavesTheUploadedChipOnTheTester()
    {
        // Erasing before the upload puts the saved chip into slot 0.
        Run(TypeChip().Concat(new[] { "click Delete All", "click OK", "click OK", "click Upload Chip", "click OK" }).ToArray());

        Assert.Contains("modal: Chip saved successfully!", Run("click Save Chip"));
        Assert.True(printed($"saved chip 0 '7400' pins=14 type=1 image=3 code=96 bytes: {Hex(CodeTests.ScriptCode)}"));
    }

    [Fact]
    public void ListsTheTestersChips()
    {
        SaveChips("7400", "4017");

        Run("click Get Chips");

        Assert.Equal("7400, 4017", Show("TesterChips"));
    }

    [Fact]
    public void LoadsAChipBackIntoTheEditor()
    {
        // The order is reversed and the editor filled with junk, so loading must pick the chip by
        // name and overwrite every field.
        SaveChips("4017", "7400");
        Run("type ChipName x", "pick Pins 8", "pick Type 0", "pick Image 1", "type String0 x", "type String1 x", "type Code x");

        Run("click Get Chips", "click 7400", "click Load Chip");

        Assert.Equal(("7400", "14", "1", "3", "Quad NAND", "Gate A"),
            (Show("ChipName"), Show("Pins")[..2], Show("Type")[..1], Show("Image")[..1], Show("String0"), Show("String1")));
        // The DIM name is replaced by its value 0x5, but CALL and FUNC get the name BLINK back,
        // unlike FormatChipCode's output.
        string code = "SETPIN 0x5 0x80000002 0x1A\nCALL BLINK\nENDTEST 0x0 0x0 0x0\nFUNC BLINK\nLEDON 0x5 0x0 0x0\nENDFUNC";
        Assert.Equal(code, Show("Code"));

        // A tester that sends the code in smaller chunks gives the same code back.
        using (Tester.PlugSecond("tty.usbmodemVETUS2", uploadMode: true, codeChunk: 20))
        {
            Run("click Refresh Ports", "pick Port /dev/tty.usbmodemVETUS2");
            SaveChips("7400");
            // Code is overwritten first so the comparison cannot pass on the earlier text.
            Run("type Code x", "click Get Chips", "click 7400", "click Load Chip");
            Assert.Equal(code, Show("Code"));
        }
    }

    [Fact]
    public void DeletesTheSelectedChip()
    {
        SaveChips("7400", "4017", "4040");

        // The chip between the other two is erased, and they keep their order.
        Assert.Contains("modal: Chip erased", Run("click Get Chips", "click 4017", "click Delete Chip"));

        Run("click Get Chips");
        Assert.Equal("7400, 4040", Show("TesterChips"));
    }

    [Fact]
    public void ErasesAllChips()
    {
        SaveChips("7400");

        Assert.Contains("modal: All chips erased!", Run("click Delete All"));

        Run("click Get Chips");
        Assert.Equal("", Show("TesterChips"));
    }

    [Fact]
    public void ShowsTheFirmwareVersion()
    {
        Assert.Contains("modal: Firmware: 1.4.2", Run("click Firmware"));
    }

    [Fact]
    public void UploadsAnImageTypedIntoItsScreen()
    {
        // Each decimal value becomes one byte, so 248 is F8 and six values give size=6.
        Run("click Images", "type ImageName logo", "type ImageWidth 4", "type ImageHeight 2", "type ImageData 4 248 0\\n4 7 224");

        Assert.Contains("modal: Image upload complete!", Run("click Upload Image"));
        Assert.True(printed("saved image 'logo' 4x2 size=6 data=6 bytes: 04 F8 00 04 07 E0"));
    }

    [Fact]
    public void UploadsAFontTypedIntoItsScreen()
    {
        // Binary literals with commas, comments and line breaks, as a font file holds them.
        Run("click Fonts", "type FontName tiny", "type FontWidth 8", "type FontHeight 2",
            "type FontData 0b00011000, 0b00100100, // A\\n0b01111110,\\n0b10000001 // B");

        Assert.Contains("modal: Font upload complete!", Run("click Upload Font"));
        // Each 8-bit literal becomes one byte, so 0b00011000 is 18, and width 8 by height 2 gives
        // 2 bytes a glyph, so 4 bytes make 2 glyphs.
        Assert.True(printed("saved font 'tiny' 8x2 size=4 glyphs=2 bytes/glyph=2 data=4 bytes: 18 24 7E 81"));
    }

    [Fact]
    public void WithNoTesterPluggedInTheJobsCannotOpenThePort()
    {
        // The listing entry comes back when the using block ends.
        using (Tester.Unplug())
        {
            // The scene is rebuilt so the port list is read again without the tester.
            Reload();
            Assert.Equal("No device found of [No device found]", Show("Port"));
            Assert.Contains("modal: Could not open COM port (Access Denied / port in use).", Run("click Upload Chip"));
        }
    }

    [Fact]
    public void ATesterWhoseUploadSwitchIsOffIsChosenAndRefusesTheUpload()
    {
        // The second tester is listed beside the first until the block ends.
        using (Tester.PlugSecond("tty.usbmodemVETUS2", uploadMode: false))
        {
            // picked after the first tester's port was opened
            Run("click Firmware", "click OK", "click Refresh Ports", "pick Port /dev/tty.usbmodemVETUS2");

            // The upload is refused by the tester picked last, not by the first one.
            Assert.Contains("modal: Device is NOT in upload mode.\nEnable upload mode on the PCB first.",
                Run(TypeChip().Append("click Upload Chip").ToArray()));
        }
    }
}
