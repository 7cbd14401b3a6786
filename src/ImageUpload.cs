/*
 * Loads image and font description text files into UI fields, previews the image, and uploads
 * either asset to a device over a serial port chosen in a dropdown. Image files hold key=value
 * header lines and then a [data] section of "count high low" run triplets; font files hold the
 * same header and then comma-separated 0b bit rows. Each upload reads the on-screen text, not the
 * parsed objects, and builds a 128-byte metadata block. It sends that block and then the pixel
 * bytes through BEGIN, CHUNK and SAVE stages, each a COBS-framed CMD, SEQ, payload, CRC8 packet.
 * Every stage waits for a Done reply carrying the same sequence number, drawn from the shared
 * txSeq counter over the shared serial field.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Result of LoadImageTxt: header values plus the run triplets flattened into pixelData and the raw
/// data lines joined into dataText.
/// </summary>
public class ParsedImageFile
{
    public string name;
    public int width;
    public int height;
    public int size;
    /// <summary>
    /// Filled three bytes at a time, so Count stays a multiple of 3, which DecodeImageRLE relies on
    /// when it reads i + 1 and i + 2.
    /// </summary>
    public List<byte> pixelData = new List<byte>();
    public string dataText;
}


public class ImageUpload : MonoBehaviour
{
    /// <summary>
    /// Overwritten by Connect with the text of the selected dropdown option.
    /// </summary>
    public string currentPort = "";
    /// <summary>
    /// Read only when Connect creates the port, so a change applies from the next Connect.
    /// </summary>
    public int baudRate = 115200;
    public TMP_InputField imagePathInput;
    public string dataText;
    public TMP_InputField filePathInput;

    /// <summary>
    /// The image commands 0xA0 to 0xA5 and the font commands 0xC0 to 0xC5 are sent in the same
    /// order: meta begin, meta chunk, meta save, data begin, data chunk, data save.
    /// </summary>
    public const byte CMD_IMG_META_BEGIN = 0xA0;
    public const byte CMD_IMG_META_CHUNK = 0xA1;
    public const byte CMD_IMG_META_SAVE = 0xA2;
    public const byte CMD_IMG_DATA_BEGIN = 0xA3;
    public const byte CMD_IMG_DATA_CHUNK = 0xA4;
    public const byte CMD_IMG_DATA_SAVE = 0xA5;
    public const byte CMD_FONT_META_BEGIN = 0xC0;
    public const byte CMD_FONT_META_CHUNK = 0xC1;
    public const byte CMD_FONT_META_SAVE = 0xC2;
    public const byte CMD_FONT_DATA_BEGIN = 0xC3;
    public const byte CMD_FONT_DATA_CHUNK = 0xC4;
    public const byte CMD_FONT_DATA_SAVE = 0xC5;
    public const byte RESP_ACK = 0xB0;
    public const byte RESP_RETRY = 0xB1;
    public const byte RESP_DONE = 0xB2;
    public const byte RESP_FAIL = 0xB3;
    public const byte CMD_CHANGE_SCREEN = 0xB6;
    /// <summary>
    /// WaitForResponse maps RESP_UPLOAD_MODE_OK to ResponseType.UploadMode and RESP_UPLOAD_MODE_BAD
    /// to ResponseType.Fail.
    /// </summary>
    public const byte CMD_UPLOAD_MODE_CHECK = 0xAF;
    public const byte RESP_UPLOAD_MODE_OK = 0x05;
    public const byte RESP_UPLOAD_MODE_BAD = 0x06;

    /// <summary>
    /// Created by Connect, usually through EnsureConnected, and then shared by the send path and
    /// every read path.
    /// </summary>
    private SerialPort serial;
    private byte seq;
    public TMP_Dropdown portDropdown;
    public Modal modalPrefab;
    public GameObject modalParent;

    /// <summary>
    /// NextSeq increments before it returns, so the first packet goes out with sequence 2.
    /// </summary>
    private byte txSeq = 1;
    /// <summary>
    /// Keeps sequence numbers in 1..255 and never 0: from 255 the increment wraps to 0, which is
    /// replaced by 1. SendCOBSPacket relies on this, because it returns 0 to signal a failed
    /// connection.
    /// </summary>
    private byte NextSeq()
    {
        txSeq++;
        if (txSeq == 0) txSeq = 1;
        return txSeq;
    }
    private void Start()
    {

    }

    private void Update()
    {

    }
    /// <summary>
    /// Returns true at once if the port is already open; otherwise calls Connect. Any exception,
    /// such as a port in use, access denied or an empty dropdown, is logged and turned into false,
    /// so callers show a modal instead of throwing.
    /// </summary>
    private bool EnsureConnected()
    {
        if (serial != null && serial.IsOpen)
            return true;

        try
        {
            Connect();
            return serial != null && serial.IsOpen;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Connect failed: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Creates a new SerialPort from the selected dropdown option each time it runs and sets the
    /// timeouts after Open.
    /// </summary>
    public void Connect()
    {
        int optionNumber = portDropdown.value;
        currentPort = portDropdown.options[optionNumber].text;

        serial = new SerialPort(currentPort, baudRate);
        serial.Open();
        // With this timeout, serial.ReadByte throws TimeoutException after 4 s without a byte.
        // WaitForAck and WaitForAckOrDone catch that exception; inside WaitForResponse it is
        // swallowed by the frame-read catch.
        serial.ReadTimeout = 4000;
        serial.WriteTimeout = 4000;
        Debug.Log("Connected to " + currentPort);
    }

    /// <summary>
    /// Case-sensitive substring test: "cu.usbserial-10" returns true, but "USBSERIAL" does not.
    /// </summary>
    private bool IsRealUSBPort(string port)
    {
        return port.Contains("usbmodem") || port.Contains("usbserial");
    }

    /// <summary>
    /// Result type of WaitForAckOrDone. WaitForResponse uses the separate ResponseType instead.
    /// </summary>
    public enum AckResult { Ack, Done, Retry, Fail, Unexpected, Timeout }


    public TMP_InputField nameInput;
    public TMP_InputField widthInput;
    public TMP_InputField heightInput;
    public TMP_InputField sizeInput;
    public TMP_InputField codeInput;
    public RawImage previewImage;
    public RectTransform previewBox;

    /// <summary>
    /// Uses only the first selected file, and an empty selection leaves every field unchanged.
    /// Parsing happens once here; UploadImage later reads codeInput, not this ParsedImageFile.
    /// </summary>
    public void OnChooseImageFile()
    {
        string[] files = MacFileBrowser.OpenImageFilePanel("Select Image TXT");

        if (files.Length == 0)
            return;


        imagePathInput.text = files[0];

        // Load pixel data and build preview ONCE
        ParsedImageFile img = LoadImageTxt(files[0]);
        LoadImageUI(img);
    }

    /// <summary>
    /// Header lines set fields only until the [data] line, and unknown header lines are ignored.
    /// After [data], every non-blank trimmed line is kept for dataText, while only lines with
    /// exactly three space-separated tokens add pixel bytes: "12 248 0" adds 12, 248, 0. int.Parse
    /// and byte.Parse throw on bad text, and byte.Parse also throws on values outside 0..255.
    /// </summary>
    public ParsedImageFile LoadImageTxt(string path)
    {
        string[] lines = File.ReadAllLines(path);
        ParsedImageFile img = new ParsedImageFile();

        bool insideData = false;
        List<string> dataLines = new List<string>();

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // Parse header fields ONLY before [data]
            if (!insideData)
            {
                // Prefix matches are case-sensitive, and each Substring length equals its prefix
                // length: "name=" is 5 characters, "height=" is 7.
                if (line.StartsWith("name="))
                    img.name = line.Substring(5).Trim();
                else if (line.StartsWith("width="))
                    img.width = int.Parse(line.Substring(6));
                else if (line.StartsWith("height="))
                    img.height = int.Parse(line.Substring(7));
                else if (line.StartsWith("size="))
                    img.size = int.Parse(line.Substring(5));
                else if (line.StartsWith("[data]"))
                    insideData = true;

                // Skips storing the header lines and the [data] marker line itself.
                continue;
            }

            // Now store raw data lines for displaying in dataInput
            dataLines.Add(line);

            // Parse pixel data for preview & upload
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines with any other token count still appear in dataText but add no pixels.
            if (parts.Length == 3)
            {
                img.pixelData.Add(byte.Parse(parts[0]));
                img.pixelData.Add(byte.Parse(parts[1]));
                img.pixelData.Add(byte.Parse(parts[2]));
            }
        }

        // This text goes into codeInput, and BuildPixelData parses it again at upload time.
        img.dataText = string.Join("\n", dataLines);

        return img;
    }

    /// <summary>
    /// The preview comes from img.pixelData, so later edits in codeInput change what is uploaded
    /// but not the preview until a file is loaded again.
    /// </summary>
    public void LoadImageUI(ParsedImageFile img)
    {
        nameInput.text = img.name;
        widthInput.text = img.width.ToString();
        heightInput.text = img.height.ToString();
        sizeInput.text = img.size.ToString();

        // Raw data textbox
        codeInput.text = img.dataText;

        // Build preview (for display only)
        Texture2D tex = BuildPreviewTexture(img);
        previewImage.texture = tex;

        // Fit inside preview box
        FitIntoBox(tex);
    }

    /// <summary>
    /// Width and height are parsed as bytes, so a value above 255 throws before anything is sent.
    /// Six stages run in order, and each must receive Done for its own sequence number. Any other
    /// result, including Ack or Timeout, shows a modal naming the stage and skips all remaining
    /// stages.
    /// </summary>
    public void UploadImage()
    {

        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }
        string name = nameInput.text;
        byte width = byte.Parse(widthInput.text);
        byte height = byte.Parse(heightInput.text);


        // The run triplets come from the codeInput text as it stands now, not from the
        // ParsedImageFile loaded earlier.
        byte[] rleBytes = BuildPixelData();
        uint dataSize = (uint)rleBytes.Length;

        // Layout: offsets 0–1 hold the two fixed bytes, 2–33 the name, 34 the width, 35 the
        // height, 36–39 the data size, and 40–127 zeros.
        byte[] metadata = new byte[128];
        int p = 0;

        // Magic + version (keep)
        metadata[p++] = 0x5A;
        metadata[p++] = 0xA5;

        // NAME[32]
        byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(name);
        // Names longer than 32 bytes are cut to 32, and shorter names are zero-padded.
        // Encoding.ASCII turns non-ASCII characters into '?'.
        for (int i = 0; i < 32; i++)
            metadata[p++] = i < nameBytes.Length ? nameBytes[i] : (byte)0;

        // WIDTH / HEIGHT
        metadata[p++] = width;
        metadata[p++] = height;

        // DATA_SIZE (uint32 LE)
        BitConverter.GetBytes(dataSize).CopyTo(metadata, p);
        p += 4;

        // Reserved bytes
        while (p < 128)
            metadata[p++] = 0x00;

        byte seq;

        // 1) IMG_META_BEGIN
        ushort metaSize = 128;

        {
            seq = NextSeq();
            // The payload is the 2-byte metaSize 128, in host byte order from BitConverter.
            SendCOBSPacket(seq, CMD_IMG_META_BEGIN, BitConverter.GetBytes(metaSize));
            // expectedCodes only decides whether unknown codes are returned; Ack, Retry and Fail
            // are mapped regardless. Here only Done passes the check below.
            var r = WaitForResponse(seq, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done) { ShowModal("Failed: IMG_META_BEGIN"); return; }
        }

        // 2) IMG_META_CHUNK
        for (int i = 0; i < metadata.Length; i += 63)
        {
            int len = Mathf.Min(63, metadata.Length - i);
            byte[] chunk = new byte[len];
            Array.Copy(metadata, i, chunk, 0, len);

            seq = NextSeq();
            SendCOBSPacket(seq, CMD_IMG_META_CHUNK, chunk);
            var r = WaitForResponse(seq, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done) { ShowModal($"Failed: META_CHUNK @ {i}"); return; }
        }

        // 3) IMG_META_SAVE
        {
            seq = NextSeq();
            SendCOBSPacket(seq, CMD_IMG_META_SAVE, Array.Empty<byte>());
            var r = WaitForResponse(seq, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done) { ShowModal("Failed: IMG_META_SAVE"); return; }
        }

        // 4) IMG_DATA_BEGIN
        ushort dataLength = (ushort)rleBytes.Length;  // data_size = RLE length
        {
            seq = NextSeq();
            byte[] sizePayload = BitConverter.GetBytes(dataLength);
            SendCOBSPacket(seq, CMD_IMG_DATA_BEGIN, sizePayload);
            var r = WaitForResponse(seq, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done) { ShowModal("Failed: IMG_DATA_BEGIN"); return; }
        }

        // 5) IMG_DATA_CHUNK
        for (int i = 0; i < rleBytes.Length; i += 63)
        {
            int len = Mathf.Min(63, rleBytes.Length - i);
            byte[] chunk = new byte[len];
            Array.Copy(rleBytes, i, chunk, 0, len);

            seq = NextSeq();
            SendCOBSPacket(seq, CMD_IMG_DATA_CHUNK, chunk);
            var r = WaitForResponse(seq, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done) { ShowModal($"Failed: DATA_CHUNK @ {i}"); return; }
        }
        // 6) IMG_DATA_SAVE
        {
            seq = NextSeq();
            SendCOBSPacket(seq, CMD_IMG_DATA_SAVE, Array.Empty<byte>());
            var r = WaitForResponse(seq, new byte[] { RESP_DONE, RESP_FAIL }, 1500);
            if (r.Type != ResponseType.Done) { ShowModal("Failed: IMG_DATA_SAVE"); return; }
        }

        ShowModal("Image upload complete!");
    }

    public TMP_InputField fontPathInput;
    public TMP_InputField fontNameInput;
    public TMP_InputField fontWidthInput;
    public TMP_InputField fontHeightInput;
    public TMP_InputField fontSizeInput;
    public TMP_InputField fontDataInput;

    // Extracts the RLE pixel triplets (count, high, low) from the data textbox
    public byte[] BuildPixelData()
    {
        List<byte> pixels = new List<byte>();

        string[] lines = codeInput.text.Split('\n');

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 3)
            {
                if (byte.TryParse(parts[0], out byte count) &&
                    byte.TryParse(parts[1], out byte hi) &&
                    byte.TryParse(parts[2], out byte lo))
                {
                    pixels.Add(count);
                    pixels.Add(hi);
                    pixels.Add(lo);
                }
                else
                {
                    Debug.LogWarning("Invalid pixel data: " + line);
                }
            }
        }
        return pixels.ToArray();
    }
    /// <summary>
    /// Each triplet is a run length and a big-endian RGB565 color, and runs are written in order
    /// into a width*height array. Run pixels past the end are dropped. Pixels no run reaches keep
    /// the default Color32, which is transparent black. A count of 0 writes nothing. Example: high
    /// 0xF8, low 0x00 gives 0xF800, so r=31, g=0, b=0, which expands to (255, 0, 0).
    /// </summary>
    public Color32[] DecodeImageRLE(ParsedImageFile img)
    {
        Color32[] decoded = new Color32[img.width * img.height];

        int writeIndex = 0;

        for (int i = 0; i < img.pixelData.Count; i += 3)
        {
            byte count = img.pixelData[i];
            byte dataHigh = img.pixelData[i + 1];
            byte dataLow = img.pixelData[i + 2];

            // Big-endian RGB565
            ushort rgb565 = (ushort)((dataHigh << 8) | dataLow);

            // Extract RGB565 components
            byte r = (byte)((rgb565 >> 11) & 0x1F);
            byte g = (byte)((rgb565 >> 5) & 0x3F);
            byte b = (byte)(rgb565 & 0x1F);

            // Expand to 8-bit
            r = (byte)((r * 255) / 31);
            g = (byte)((g * 255) / 63);
            b = (byte)((b * 255) / 31);

            // Fill this run
            for (int c = 0; c < count; c++)
            {
                if (writeIndex < decoded.Length)
                    decoded[writeIndex++] = new Color32(r, g, b, 255);
            }
        }

        return decoded;
    }


    // ----------------------------------------------------------
    // Build preview from the SAME pixel data that will be uploaded
    // ----------------------------------------------------------
    public Texture2D BuildPreviewTexture(ParsedImageFile img)
    {
        Color32[] decoded = DecodeImageRLE(img);

        int width = img.width;
        int height = img.height;

        // No mipmaps are created, since the texture only feeds the preview image.
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color32[] final = new Color32[decoded.Length];

        for (int y = 0; y < height; y++)
        {
            int src = y * width;
            int dstRow = (height - 1 - y) * width;

            for (int x = 0; x < width; x++)
                final[dstRow + x] = decoded[src + x];
        }

        tex.SetPixels32(final);
        // Apply pushes the pixels set by SetPixels32 to the GPU; without it the texture would not
        // show them.
        tex.Apply();

        return tex;
    }

    // ----------------------------------------------------------
    // Fit image inside preview box
    // ----------------------------------------------------------
    public void FitIntoBox(Texture2D tex)
    {
        RectTransform r = previewImage.rectTransform;
        RectTransform box = previewBox;
        float boxW = box.rect.width;
        float boxH = box.rect.height;
        float texW = tex.width;
        float texH = tex.height;
        float texAR = texW / texH;
        float boxAR = boxW / boxH;
        float drawW, drawH;
        if (texAR > boxAR)
        {
            drawW = boxW;
            drawH = boxW / texAR;
        }
        else
        {
            drawH = boxH;
            drawW = boxH * texAR;
        }
        r.sizeDelta = new Vector2(drawW, drawH);
        r.anchoredPosition = Vector2.zero;
    }



    //------------------Fonts------------------
    public ParsedFontFile LoadFontTxt(string path)
    {
        string[] lines = File.ReadAllLines(path);
        ParsedFontFile font = new ParsedFontFile();

        bool insideData = false;

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // ------------------- HEADER FIELDS -------------------
            if (!insideData)
            {
                if (line.StartsWith("name="))
                    font.name = line.Substring(5).Trim();
                else if (line.StartsWith("width="))
                    font.width = int.Parse(line.Substring(6));
                else if (line.StartsWith("height="))
                    font.height = int.Parse(line.Substring(7));
                else if (line.StartsWith("size="))
                    font.size = int.Parse(line.Substring(5));
                else if (line.StartsWith("[data]"))
                    insideData = true;

                continue;
            }

            // ------------------- DATA SECTION -------------------
            font.rows.Add(line);   // Keep raw rows

            // Now split values separated by commas, before any "//" comment: {0b00000000, 0b01111110,...}
            string[] tokens = line.Split("//")[0].Split(',', StringSplitOptions.RemoveEmptyEntries);

            foreach (string token in tokens)
            {
                string t = token.Trim().Trim('{', '}').Trim();

                // Must start with 0b
                if (t.StartsWith("0b"))
                {
                    string binaryPart = t.Substring(2);

                    // Convert 8-bit binary to byte
                    byte value = Convert.ToByte(binaryPart, 2);
                    font.fontBytes.Add(value);
                }
            }
        }

        return font;
    }



    /// <summary>
    /// As with images, only the first selected file is used and an empty selection changes nothing.
    /// </summary>
    public void OnChooseFontFile()
    {
        string[] files = MacFileBrowser.OpenFontFilePanel("Choose Font TXT");

        if (files.Length == 0)
            return;


        // ------------------- LOAD ORIGINAL RAW FONT DATA -------------------
        fontPathInput.text = files[0];

        ParsedFontFile font = LoadFontTxt(files[0]);

        LoadFontUI(font);
    }


    /// <summary>
    /// Shows the raw rows, comments included; UploadFont strips them with CleanFontData before it
    /// packs bytes.
    /// </summary>
    public void LoadFontUI(ParsedFontFile f)
    {
        fontNameInput.text = f.name;
        fontWidthInput.text = f.width.ToString();
        fontHeightInput.text = f.height.ToString();
        fontSizeInput.text = f.size.ToString();

        // Show raw data in font preview box
        fontDataInput.text = string.Join("\n", f.rows);
    }


    /// <summary>
    /// Keeps only tokens of the form 0b followed by exactly 8 characters and returns their bit
    /// text, one per line, without the prefix. "0b101" and tokens without a prefix are dropped. The
    /// 8 characters are not checked to be binary; BuildFontPixelBytesFrom later treats any non-'1'
    /// character as 0.
    /// </summary>
    public string CleanFontData(string raw)
    {
        List<string> output = new List<string>();

        foreach (string line in raw.Split('\n'))
        {
            string l = line.Trim();
            if (l.Length == 0) continue;

            // Remove trailing comments "//"
            int commentPos = l.IndexOf("//");
            if (commentPos >= 0)
                l = l.Substring(0, commentPos).Trim();

            // Skip lines that held only a comment
            if (l.Length == 0) continue;

            // Now split by commas
            string[] tokens = l.Split(',');

            foreach (string t in tokens)
            {
                string trimmed = t.Trim().Trim('{', '}').Trim();

                // Must start with 0b
                if (trimmed.StartsWith("0b"))
                {
                    string bits = trimmed.Substring(2);

                    // Must be exactly 8 bits
                    if (bits.Length == 8)
                        output.Add(bits);
                }
            }
        }

        return string.Join("\n", output);
    }

    /// <summary>
    /// Replaces the font textbox with the cleaned form, one 8-character row per line.
    /// </summary>
    public void OnCleanFontData()
    {
        string raw = fontDataInput.text;
        string cleaned = CleanFontData(raw);
        fontDataInput.text = cleaned;
    }

    /// <summary>
    /// Same layout as the image metadata through offset 39, then the glyph count at 40 and bytes
    /// per glyph at 41, with zeros to 127. Casts to byte keep the low 8 bits, so 300 glyphs would
    /// be stored as 44.
    /// </summary>
    private byte[] BuildFontMetadata(string name, int width, int height, int dataSize, int glyphs, int bytesEach)
    {
        byte[] metadata = new byte[128];
        int p = 0;

        // Magic + Version
        metadata[p++] = 0x5A;
        metadata[p++] = 0xA5;

        // NAME[32]
        byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(name);
        for (int i = 0; i < 32; i++)
            metadata[p++] = i < nameBytes.Length ? nameBytes[i] : (byte)0;

        // WIDTH / HEIGHT
        metadata[p++] = (byte)width;
        metadata[p++] = (byte)height;

        // DATA_SIZE
        BitConverter.GetBytes((uint)dataSize).CopyTo(metadata, p);
        p += 4;

        // GLYPHS + BYTES/GLYPH
        metadata[p++] = (byte)glyphs;
        metadata[p++] = (byte)bytesEach;

        // PAD to 128 bytes
        while (p < 128)
            metadata[p++] = 0x00;

        return metadata;
    }
    /// <summary>
    /// Packs each 8-character line most significant bit first: "00011000" becomes 0x18 (24). Lines
    /// of any other length are logged and skipped, and any character other than '1' counts as 0.
    /// </summary>
    public byte[] BuildFontPixelBytesFrom(string cleanedText)
    {
        List<byte> output = new List<byte>();

        foreach (string raw in cleanedText.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            // Must be exactly 8 chars '0' or '1'
            if (line.Length != 8)
            {
                Debug.LogWarning("Skipping invalid line: " + line);
                continue;
            }

            byte val = 0;
            for (int i = 0; i < 8; i++)
            {
                val <<= 1;
                if (line[i] == '1')
                    val |= 1;
            }

            output.Add(val);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Runs the same six stages as UploadImage, but with a different timeout per stage. The glyph
    /// count uses integer division: 96 bytes at height 8 give 12 glyphs. With 100 bytes, the count
    /// is still 12, yet all 100 bytes are sent. A height of 0 throws DivideByZeroException before
    /// anything is sent.
    /// </summary>
    public void UploadFont()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }
        string name = fontNameInput.text;
        int width = int.Parse(fontWidthInput.text);
        int height = int.Parse(fontHeightInput.text);

        string fontText = CleanFontData(fontDataInput.text);

        // Build pixel data by byte
        byte[] fontPixelData = BuildFontPixelBytesFrom(fontText);
        int glyphCount = fontPixelData.Length / height;
        int bytesPerGlyph = height;

        byte[] metadata = BuildFontMetadata(
            name, width, height,
            fontPixelData.Length,
            glyphCount, bytesPerGlyph
        );

        // ----------------------------
        // 1) FONT_META_SIZE (128 bytes)
        // ----------------------------
        int metaSize = 128;

        {
            byte seq = NextSeq();
            byte[] payload = BitConverter.GetBytes((ushort)metaSize);
            SendCOBSPacket(seq, CMD_FONT_META_BEGIN, payload);

            // Only Done (0xB2) counts as success
            var r = WaitForResponse(seq, new byte[] { RESP_ACK, RESP_DONE }, 2000);
            if (r.Type != ResponseType.Done)
            {
                ShowModal("Font metadata begin failed."); return;
            }
        }

        // ------------------------------
        // 2) FONT_META_CHUNK (X 63-byte chunks)
        // ------------------------------
        for (int i = 0; i < metadata.Length; i += 63)
        {
            int len = Mathf.Min(63, metadata.Length - i);
            byte[] chunk = new byte[len];
            Array.Copy(metadata, i, chunk, 0, len);

            byte seq = NextSeq();
            SendCOBSPacket(seq, CMD_FONT_META_CHUNK, chunk);

            var r = WaitForResponse(seq, new byte[] { RESP_ACK, RESP_DONE }, 6000);
            if (r.Type != ResponseType.Done)
            {
                ShowModal($"Font metadata chunk failed @ {i}"); return;
            }
        }

        // ------------------------------
        // 3) FONT_META_SAVE
        // ------------------------------
        {
            byte seq = NextSeq();
            SendCOBSPacket(seq, CMD_FONT_META_SAVE, Array.Empty<byte>());

            var r = WaitForResponse(seq, new byte[] { RESP_ACK, RESP_DONE }, 1500);
            if (r.Type != ResponseType.Done)
            {
                ShowModal("Font metadata save failed."); return;
            }
        }

        // ------------------------------
        // 4) FONT_DATA_BEGIN
        // ------------------------------
        {
            // As with images, the ushort cast keeps only the low 16 bits of the byte count.
            ushort total = (ushort)fontPixelData.Length;
            byte seq = NextSeq();
            byte[] payload = BitConverter.GetBytes(total);
            SendCOBSPacket(seq, CMD_FONT_DATA_BEGIN, payload);

            var r = WaitForResponse(seq, new byte[] { RESP_ACK, RESP_DONE }, 5000);
            if (r.Type != ResponseType.Done)
            {
                ShowModal("Font data begin failed."); return;
            }
        }

        // ------------------------------
        // 5) FONT_DATA_CHUNK
        // ------------------------------
        for (int i = 0; i < fontPixelData.Length; i += 63)
        {
            int len = Mathf.Min(63, fontPixelData.Length - i);
            byte[] chunk = new byte[len];
            Array.Copy(fontPixelData, i, chunk, 0, len);

            byte seq = NextSeq();
            SendCOBSPacket(seq, CMD_FONT_DATA_CHUNK, chunk);

            var r = WaitForResponse(seq, new byte[] { RESP_ACK, RESP_DONE }, 1500);
            if (r.Type != ResponseType.Done)
            {
                ShowModal($"Font data chunk failed @ {i}"); return;
            }
        }

        // ------------------------------
        // 6) FONT_DATA_SAVE
        // ------------------------------
        {
            byte seq = NextSeq();
            SendCOBSPacket(seq, CMD_FONT_DATA_SAVE, Array.Empty<byte>());

            var r = WaitForResponse(seq, new byte[] { RESP_ACK, RESP_DONE }, 1500);
            if (r.Type != ResponseType.Done)
            {
                ShowModal("Font data save failed."); return;
            }
        }

        ShowModal("Font upload complete!");
    }

    // Extract ONLY the real font bytes (0b00000000 pixel rows)
    public byte[] BuildFontPixelBytes()
    {
        List<byte> output = new List<byte>();

        string[] lines = codeInput.text.Split('\n');

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            // Must be exactly 8 characters: "0" or "1"
            if (line.Length != 8)
            {
                Debug.LogWarning("Skipping invalid line (not 8 bits): " + line);
                continue;
            }

            // Convert 8-bit binary text into a byte
            byte val = 0;
            for (int i = 0; i < 8; i++)
            {
                val <<= 1;     // shift left
                if (line[i] == '1')
                    val |= 1;  // set LSB if '1'
            }

            output.Add(val);
        }

        return output.ToArray();
    }


    /// <summary>
    /// Reads one frame and does not match its SEQ against any request. frame[2] is checked against
    /// the CRC8 of CMD and SEQ. Ack and Done return true, with Done also showing a success modal;
    /// Fail and other codes show a modal and return false. Only TimeoutException is caught, so an
    /// invalid COBS frame throws to the caller.
    /// </summary>
    bool WaitForAck(string stage)
    {
        try
        {
            byte[] frame = ReadCOBSFrame();

            if (frame.Length < 3)
            {
                Debug.LogWarning($"[{stage}] Invalid frame length {frame.Length}");
                return false;
            }

            byte cmd = frame[0];
            byte seq = frame[1];
            byte recvCrc = frame[2];
            byte calcCrc = (byte)ComputeCRC8(frame, 2);

            if (calcCrc != recvCrc)
            {
                Debug.LogWarning($"[{stage}] CRC mismatch (got 0x{recvCrc:X2}, expected 0x{calcCrc:X2})");
                return false;
            }

            switch (cmd)
            {
                case RESP_ACK:
                    return true;

                case RESP_DONE:
                    ShowModal("Chip upload was successful!");
                    return true;

                case RESP_FAIL:
                    ShowModal("The device reported a failure.");
                    return false;

                default:
                    ShowModal($"[{stage}] Unexpected response 0x{cmd:X2} (SEQ={seq})");
                    return false;
            }
        }
        catch (TimeoutException)
        {
            ShowModal("No response received from device.");
            return false;
        }
    }

    /// <summary>
    /// MSB-first CRC-8 with polynomial 0x07, initial value 0 and no final XOR, computed over the
    /// first length bytes. For the single byte 0x01, seven shifts reach 0x80 and the eighth gives
    /// (0x100 ^ 0x07) &amp; 0xFF = 0x07.
    /// </summary>
    private int ComputeCRC8(byte[] data, int length)
    {
        int crc = 0;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
            {
                if ((crc & 0x80) != 0)
                    crc = ((crc << 1) ^ 0x07) & 0xFF;
                else
                    crc = (crc << 1) & 0xFF;
            }
        }
        return crc & 0xFF;
    }

    /// <summary>
    /// Each code byte is followed by code-1 data bytes, and a zero is added after the group unless
    /// the code is 0xFF or input has run out. Output never exceeds length bytes, so a buffer of
    /// length is enough. Returns -1 for a 0 code or a group running past length. Example: 03 11 22
    /// 02 33 decodes to 11 22 00 33.
    /// </summary>
    private static int COBS_Decode(byte[] input, int length, byte[] output)
    {
        int read = 0;
        int write = 0;

        while (read < length)
        {
            byte code = input[read++];

            // Invalid or missing data, or code won't fit in remaining bytes
            if (code == 0 || read + code - 1 > length)
                return -1;

            // Copy code-1 bytes
            for (int i = 1; i < code; i++)
                output[write++] = input[read++];

            // If code < 0xFF and not at end, add a zero
            if (code != 0xFF && read < length)
                output[write++] = 0x00;
        }

        return write;
    }

    /// <summary>
    /// Reserves output[0] for the first code byte and back-fills each code once its group closes at
    /// a zero or after 254 non-zero bytes (code 0xFF). It appends the 0x00 delimiter and returns
    /// the length including it. Example: 11 22 00 33 encodes to 03 11 22 02 33 00. Packets here are
    /// at most 66 bytes, so encoding adds only 2 bytes.
    /// </summary>
    private static int COBS_Encode(byte[] input, int length, byte[] output)
    {
        int read = 0;
        int write = 1;
        int codeIndex = 0;

        byte code = 1;

        while (read < length)
        {
            if (input[read] == 0)
            {
                output[codeIndex] = code;
                codeIndex = write++;
                code = 1;
                read++;
            }
            else
            {
                output[write++] = input[read++];
                code++;

                if (code == 0xFF)
                {
                    output[codeIndex] = code;
                    codeIndex = write++;
                    code = 1;
                }
            }
        }

        output[codeIndex] = code;
        output[write++] = 0x00;  // add frame delimiter
        return write;
    }

    // Reads a single COBS frame, decodes it, and returns { CMD, SEQ, CRC }
    private byte[] ReadCOBSFrame()
    {
        List<byte> coded = new List<byte>();

        // Read until we get a 0x00 (end delimiter)
        while (true)
        {
            int b = serial.ReadByte();
            if (b < 0) break;
            if (b == 0) break;

            coded.Add((byte)b);
        }

        byte[] codedBytes = coded.ToArray();
        byte[] decoded = new byte[codedBytes.Length];

        int len = COBS_Decode(codedBytes, codedBytes.Length, decoded);
        if (len <= 0)
            throw new Exception("Invalid COBS frame received");

        // Return only actual decoded frame
        byte[] result = new byte[len];
        Array.Copy(decoded, result, len);
        return result;
    }

    // Sends a packet using COBS framing with CMD, SEQ, PAYLOAD, CRC8
    public byte SendCOBSPacket(byte seq, byte cmd, byte[] payload)
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return 0;
        }

        if (payload == null)
            payload = Array.Empty<byte>();

        // Build raw frame: CMD + SEQ + PAYLOAD + CRC
        int rawLen = 2 + payload.Length + 1;
        byte[] raw = new byte[rawLen];
        int p = 0;

        raw[p++] = cmd;
        raw[p++] = seq;

        Array.Copy(payload, 0, raw, p, payload.Length);
        p += payload.Length;

        // CRC over CMD..PAYLOAD
        byte crc = (byte)ComputeCRC8(raw, p);
        raw[p++] = crc;

        // Encode with COBS
        byte[] encoded = new byte[rawLen + 4];
        int encodedLen = COBS_Encode(raw, rawLen, encoded);

        // Send
        serial.Write(encoded, 0, encodedLen);

        return seq;
    }
    /// <summary>
    /// Instantiates the modal under modalParent's RectTransform. Without a prefab, the message is
    /// not shown and onResult, if given, is called at once with false.
    /// </summary>
    void ShowModal(string message, bool showCancel = false, Action<bool> onResult = null)
    {
        if (modalPrefab != null)
        {
            var modal = Instantiate(modalPrefab, modalParent.GetComponent<RectTransform>());
            modal.ShowMessage(message, showCancel, onResult);
        }
        else
        {
            onResult?.Invoke(false);
        }
    }
    /// <summary>
    /// Reads one frame with no SEQ check. A timeout maps to Timeout; a frame shorter than three
    /// bytes or a failed CRC comparison maps to Unexpected. Other exceptions from ReadCOBSFrame
    /// reach the caller.
    /// </summary>
    AckResult WaitForAckOrDone(string stage)
    {
        byte[] frame;

        try
        {
            frame = ReadCOBSFrame();
        }
        catch (TimeoutException)
        {
            return AckResult.Timeout;
        }

        if (frame.Length < 3)
            return AckResult.Unexpected;

        byte cmd = frame[0];
        byte seq = frame[1];
        byte recvCrc = frame[2];

        byte calcCrc = (byte)ComputeCRC8(frame, frame.Length - 1); // CRC over CMD..LAST
        if (calcCrc != recvCrc)
            return AckResult.Unexpected;

        switch (cmd)
        {
            case RESP_ACK: return AckResult.Ack;
            case RESP_DONE: return AckResult.Done;
            case RESP_RETRY: return AckResult.Retry;
            case RESP_FAIL: return AckResult.Fail;
            default:   return AckResult.Unexpected;
        }
    }

    // ======================= WaitForResponse =======================
    // Waits for a response packet with a specific SEQ. Filters out stale ACKs.
    public Response WaitForResponse(byte seq, byte[] expectedCodes, int timeoutMs = 3000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // avoid busy spin
            if (serial.BytesToRead == 0)
            {
                System.Threading.Thread.Sleep(1);
                continue;
            }

            byte[] frame;
            try
            {
                frame = ReadCOBSFrame();
                // Logs every decoded frame as hyphen-separated hex.
                Debug.Log("RAW RESPONSE: " + BitConverter.ToString(frame));
            }
            catch
            {
                // Read or parse failure: skip that frame and read on until the timeout
                continue;
            }

            if (frame.Length < 3)
                continue;

            byte respCode = frame[0];
            byte respSeq  = frame[1];

            // Must match the request SEQ (filters stale ACKs)
            if (respSeq != seq)
            {
                System.Threading.Thread.Sleep(2);
                continue;
            }

            // ----- Map known statuses -----
            ResponseType type;
            switch (respCode)
            {
                case RESP_ACK:   type = ResponseType.Ack;        break;
                case RESP_DONE:  type = ResponseType.Done;       break;
                case RESP_RETRY: type = ResponseType.Retry;      break;
                case RESP_FAIL:  type = ResponseType.Fail;       break;

                // Upload mode probe responses
                case RESP_UPLOAD_MODE_OK:  type = ResponseType.UploadMode; break;
                case RESP_UPLOAD_MODE_BAD: type = ResponseType.Fail;        break;

                default:
                    // If caller expects this code, surface it; otherwise keep waiting
                    if (!Array.Exists(expectedCodes, c => c == respCode))
                        continue;
                    type = ResponseType.Unknown;
                    break;
            }

            int payloadLen = frame.Length - 2; // strip CMD + SEQ
            byte[] payload = new byte[payloadLen];
            if (payloadLen > 0)
                Array.Copy(frame, 2, payload, 0, payloadLen);

            return new Response
            {
                Type    = type,
                Seq     = respSeq,
                Payload = payload
            };
        }

        // After timeoutMs with no matching frame, returns Timeout, the requested seq and an empty
        // payload.
        return new Response
        {
            Type    = ResponseType.Timeout,
            Seq     = seq,
            Payload = Array.Empty<byte>()
        };
    }

    
    /// <summary>
    /// Done on the first read returns true, while Timeout, Fail and Retry return false. Ack or
    /// Unexpected leads to one more read, which must be Done.
    /// </summary>
    private bool WaitForCommandComplete(string stage)
    {
        var result = WaitForAckOrDone(stage);

        if (result == AckResult.Timeout ||
            result == AckResult.Fail)
        {
            return false;
        }

        // Retry means the device is busy
        if (result == AckResult.Retry)
        {
            return false;
        }

        // We got Done
        if (result == AckResult.Done)
        {
            return true;
        }

        // If we got an ACK first, wait for the real Done
        return WaitForAckOrDone(stage) == AckResult.Done;
    }
}
