/*
 * Exercises the file jobs: saving the chip to a .chip file, importing, removing and clearing files
 * in a list, opening a listed file in the editor, uploading the list to the tester as a batch, and
 * opening image and font text files. Each file dialog takes its answer from the file Answer
 * writes, one dialog per line in order, an empty line canceling and several paths in one answer
 * joined by '|'. Sample files come from the data folder beside the test binaries, and written
 * files go to a temporary folder made for each test instance.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Jobs 9 to 12, 21, 23 and 24: files chosen in the macOS dialogs (osascript's stand-in, under stubs/run).
public class FileTests : SceneTest
{
    /// <summary>
    /// Sample chip, image and font files read by these tests.
    /// </summary>
    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    // What the user will choose in the next dialogs, one a line; "" cancels.
    static void Answer(params string[] choices)
    {
        // The answers go through an environment variable of the whole process, which is why the
        // assembly turns test parallelization off.
        string answers = Path.GetTempFileName();
        File.WriteAllLines(answers, choices);
        Environment.SetEnvironmentVariable("OSASCRIPT_ANSWERS", answers);
    }

    /// <summary>
    /// Chip("7400") is the 7400.chip file in the data folder.
    /// </summary>
    static string Chip(string name) => Path.Combine(Data, name + ".chip");

    [Fact]
    public void SavesTheChipAsAChipFile()
    {
        // The save dialog gets a name without extension and the app adds .chip; the second answer
        // is for the later Import Files dialog.
        Answer(Path.Combine(dir, "mine"), Path.Combine(dir, "mine.chip"));
        // The code has a doubled space and a LEDOFF with one argument, both normalised in the
        // saved file.
        Run("type ChipName 555", "pick Pins 8", "pick Type 2", "pick Image 4", "type String0 Timer", "type String7 last",
            "type Code DIM LEDX 0x5\\nLEDON  LEDX 0x0 0x0\\nCALL BLINK\\nENDTEST 0x0 0x0 0x0\\nFUNC BLINK\\nLEDOFF 0x1\\nENDFUNC");

        Assert.Contains($"modal: Saved chip file:\n{dir}/mine.chip", Run("click Save File"));
        // The saved code keeps DIM, CALL and FUNC lines as written, collapses the doubled space
        // and pads LEDOFF with 0x00 0x00, and all eight strings are written even when empty.
        Assert.Equal(
            "[chipfile]\ntype = single\n\n[chips]\n\n---\n\n" +
            "[meta]\n\nname = 555\npins = 8\ntype = 2\nimageIndex = 4\n\n" +
            "[code]\n\nDIM LEDX 0x5\nLEDON LEDX 0x0 0x0\nCALL BLINK\nENDTEST 0x0 0x0 0x0\nFUNC BLINK\nLEDOFF 0x1 0x00 0x00\nENDFUNC\n\n" +
            "[strings]\n\n0=Timer\n1=\n2=\n3=\n4=\n5=\n6=\n7=last\n\n[ENDCHIPS]\n", File.ReadAllText(Path.Combine(dir, "mine.chip")));

        // Only instructions are padded to three arguments: the saved file opens and checks clean.
        Run("click OK", "click Import Files", "click OK", "click mine.chip", "click Open File", "click OK", "click Check");
        Assert.Equal("No errors.", Show("ErrorStatus"));
    }

    [Fact]
    public void SaveNeedsANameAndCodeAndCanBeCanceled()
    {
        // The first Save stops at the missing name, so only the second one reaches the dialog and
        // reads the empty answer.
        Answer("");
        Assert.Contains("modal: Missing chip name or code!", Run("type Code LEDON 0x1 0x0 0x0", "click Save File", "click OK"));
        Assert.Contains("modal: Save canceled.", Run("type ChipName 555", "click Save File"));
    }

    [Fact]
    public void ImportsChosenFilesOnceAndRemovesAndClearsThem()
    {
        // A folder name containing a comma and space, the same separator the Files list uses when
        // shown.
        string commaFolder = Directory.CreateDirectory(Path.Combine(dir, "chips, old")).FullName;
        File.Copy(Chip("7400"), Path.Combine(commaFolder, "7400.chip"));
        // Five answers: two files, the same 7400 twice more, a cancel, then a 7400 copy in the
        // comma folder.
        Answer(Chip("7400") + "|" + Chip("4017"), Chip("7400"), Chip("7400"), "", Path.Combine(commaFolder, "7400.chip"));

        Assert.Contains("modal: 2 file(s) added.", Run("click Import Files", "click OK"));
        Run("click Import Files", "click OK");
        // Importing an already listed file adds no second entry.
        Assert.Equal("7400.chip, 4017.chip", Show("Files"));

        Run("click 7400.chip", "click Remove File");
        Assert.Equal("4017.chip", Show("Files"));

        Run("click Import Files", "click OK");
        // A file imported again after removal goes to the end of the list.
        Assert.Equal("4017.chip, 7400.chip", Show("Files"));

        // Clearing empties the list, and the canceled dialog then reports no files.
        Assert.Contains("modal: No files selected.", Run("click Clear Files", "click Import Files"));
        Assert.Equal("", Show("Files"));

        Run("click OK", "click Import Files", "click OK");
        // The file in the comma folder is listed by its bare name.
        Assert.Equal("7400.chip", Show("Files"));
    }

    [Fact]
    public void OpensTheListedFileInTheEditor()
    {
        Answer(Chip("7400") + "|" + Chip("4017"));
        Run("click Import Files", "click OK", "click 4017.chip");

        Assert.Contains("modal: Loaded 4017.chip successfully!", Run("click Open File"));
        // Show's dropdown texts carry more than the chosen value, so only their leading characters
        // are compared.
        Assert.Equal(("4017", "16", "2", "5", "Decade counter"),
            (Show("ChipName"), Show("Pins")[..2], Show("Type")[..1], Show("Image")[..1], Show("String0")));
        Assert.Equal("\nLOOP 0xA 0x0 0x0\nLEDON 0x1 0x0 0x0\nENDLOOP 0x0 0x0 0x0\nENDTEST 0x0 0x0 0x0", Show("Code"));
    }

    [Fact]
    public void UploadsTheListedFilesToTheTesterAsABatch()
    {
        // The mark is taken before any action, so only log lines from this test count.
        Func<string, bool> printed = Tester.PrintsFromNow();
        Answer(Chip("7400") + "|" + Chip("4017"));
        // Erasing all chips first makes the batch save into slots 0 and 1 in list order.
        Run("click Delete All", "click OK", "click OK", "click Import Files", "click OK");

        // The batch runs over the serial port, and the 13 s wait gives it time to finish.
        Run("click Upload Files", "wait 13");

        Assert.True(printed("saved chip 0 '7400' pins=14 type=1 image=3 code=96 bytes: " +
            "01 00 00 00 01 00 00 00 02 00 00 80 1A 00 00 00 C3 00 00 00 04 00 00 00 00 00 00 00 00 00 00 00 " +
            "F0 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C1 00 00 00 42 4C 49 4E 4B 00 00 00 00 00 00 00 " +
            "6C 00 00 00 05 00 00 00 00 00 00 00 00 00 00 00 C2 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00"));
        Assert.True(printed("strings 'Decade counter' '' '' '' '' '' '' ''"));
        Assert.True(printed("saved chip 1 '4017' pins=16 type=2 image=5 code=64 bytes: " +
            "10 00 00 00 0A 00 00 00 00 00 00 00 00 00 00 00 6C 00 00 00 01 00 00 00 00 00 00 00 00 00 00 00 " +
            "11 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 F0 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00"));
        Assert.True(printed("batch done"));
    }

    [Fact]
    public void OpensAnImageFileWithItsPreview()
    {
        string commaFolder = Directory.CreateDirectory(Path.Combine(dir, "images, old")).FullName;
        File.Copy(Path.Combine(Data, "logo.txt"), Path.Combine(commaFolder, "logo.txt"));
        Answer(Path.Combine(commaFolder, "logo.txt"));

        Run("click Images", "click Choose Image");

        // Name is the file name without extension, and size 6 is width 4 times height 2 data lines
        // of three values each.
        Assert.Equal(("logo", "4", "2", "6", "4 248 0\n4 7 224"),
            (Show("ImageName"), Show("ImageWidth"), Show("ImageHeight"), Show("ImageSize"), Show("ImageData")));
        Assert.Equal("4x2 texture shown at (200, 100)", Show("Preview"));
        // GetPixels32 starts at the bottom-left, so pixels 0 to 3 are the bottom row and 4 to 7
        // the top.
        Color32[] pixels = ((Texture2D)Host.Scene.Find("Preview").GetComponent<RawImage>().texture).GetPixels32();
        Assert.Equal((0, 255, 0), (pixels[0].r, pixels[0].g, pixels[0].b));      // bottom row: the file's second run
        Assert.Equal((255, 0, 0), (pixels[7].r, pixels[7].g, pixels[7].b));      // top row: its first
    }

    [Fact]
    public void OpensAFontFileAndCleansItsData()
    {
        Answer(Path.Combine(Data, "tiny.txt"));

        Run("click Fonts", "click Choose Font");
        // An 8-pixel width fits one byte per row, so 2 rows give 2 bytes a glyph and the 4 listed
        // values make 4 bytes.
        Assert.Equal(("tiny", "8", "2", "4"), (Show("FontName"), Show("FontWidth"), Show("FontHeight"), Show("FontSize")));
        Assert.Equal("{0b00011000, 0b00100100, // A\n0b01111110, 0b10000001} // B", Show("FontData"));

        // Cleaning drops braces, commas, comments and 0b prefixes, leaving one binary row per
        // line.
        Run("click Clean Font");
        Assert.Equal("00011000\n00100100\n01111110\n10000001", Show("FontData"));
    }
}
