using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using System.Collections;
using System.IO.Ports;


public class Chips : MonoBehaviour
{
    // Known instruction mnemonics
    private static readonly HashSet<string> Opcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SETPIN","SETIN","SETOUT","RDPIN",
        "MULTIO","MULTII","MULTIHI","MULTILO",
        "ASAFE","GOSTRT","ALLDIR","ALLEVEL",
        "DEFADDR","SETADDR","ADDRBIT","ADDRCLR",
        "LOOP","ENDLOOP","BRKLOOP",
        "DELUS","DELMS",
        "WHILE","ENDWHL","JMP",
        "DOUNTIL","ENDUNTIL","CLKST","CLKSTP",
        "IF","ENDIF",
        "LEDON","LEDOFF",
        "REGLOD","REGCLR","REGINC","REGDEC","ADD","SUBTR","MULT","DIV","RNG",
        "AND","OR","SHL","SHR","NOT","XOR",
        "BTNPR","BTNWT",
        "FILSCR","SHOSTR","TXTCOL","PROG",
        "UDSCRN",
        "PASSFAIL","ENDTEST",
        "BLINKON","BLINKOFF",
        "FANON","ARRADD","ARRGET","GETADDR","PHIZ","TOGPIN", "PIN2ARR", "DEF8", "SET8", "GET8", "DEFFUNC","FUNC","ENDFUNC","CALL"


    };

    /// <summary>
    /// The upload header built in UploadChip and UploadChips_Batch is CHIP_METADATA_SIZE + 1 = 41
    /// bytes. It holds two marker bytes, a 32-byte name, a 2-byte type, 1-byte pins, 1-byte image
    /// index, 2-byte code size and 1-byte string count. These are the first 41 of the 128 bytes
    /// that ChipMeta reads back, in the same order.
    /// </summary>
    public const int CHIP_METADATA_SIZE = 40;
    public const byte CMD_META_USB_TEST = 0xCA; // 202: save header + all strings
    public const byte CMD_LOAD_USB_TEST = 0xCB; // 203: send code chunks
    public const byte CMD_RUN_USB_TEST = 0xCC; // 204: start test
    public const byte CMD_SEND_IMG_NAME = 0xD4; // #212 saveImage
    /// <summary>
    /// Reply codes arrive as the first byte of a decoded frame. ReadFrameNoThrow and
    /// WaitForResponse map ACK, DONE, RETRY and FAIL to ResponseType values, and each wait method
    /// decides which of these ends a request.
    /// </summary>
    public const byte RESP_ACK = 0xB0; // 176
    public const byte RESP_RETRY = 0xB1; // 177
    public const byte RESP_DONE = 0xB2; // 178
    public const byte RESP_FAIL = 0xB3; // 179

    public const byte RESP_BAD_SIZE = 0xB4; // 180
    public const byte CMD_SAVE_CHIP_GUI = 0xC6; //198
    public const byte CMD_SAVE_CHIP_BATCH = 206;
    public const byte CMD_IMG_DATA_SAVE = 0xA5; // 165
    public const byte CMD_IMG_DATA_BEGIN = 0xA3; // 163
    public const byte CMD_IMG_DATA_CHUNK = 0xA4; // 164
    public const byte CMD_IMG_META_BEGIN = 0xA0;
    public const byte CMD_IMG_META_CHUNK = 0xA1;
    public const byte CMD_IMG_META_SAVE = 0xA2;
    public const byte CMD_TEST_LENGTH = 0xCD;

    public const byte RESP_IMAGE_NAME = 0xBB; // 187
    public const byte RESP_CHIP_NAME = 0xBA;
    public const byte CMD_SEND_CHIP_NAME = 0xD5;
    public const byte CMD_SEND_CHIP_META = 0xD6;
    public const byte CMD_SEND_CHIP_CODE = 0xD7;
    public const byte CMD_GET_CHIPS_GUI = 0xC7;
    public const byte CMD_CHIP_COUNT_GUI = 0xC8;
    public const byte RESP_CHIP_COUNT = 0xB9;
    public const byte RESP_CHIP_META = 0xBC;
    public const byte RESP_CHIP_CODE = 0xBD;
    public const byte CMD_CHIP_STR_BEGIN = 0xAC; // 172
    public const byte CMD_CHIP_STR_CHUNK = 0xAD; // 173
    public const byte CMD_SEND_CHIP_STRINGS = 0xD8; // #216
    public const byte CMD_CHIP_STR_SAVE = 0xAE; // 174
    public const byte CMD_CHIP_STRINGS_END = 0xD9; // #217
    public const byte CMD_ERASE_CHIP_ALL = 0xD3; // 211

    public const byte RESP_CHIP_STRINGS = 0xBE;
    public const byte CMD_SAVE_BATCH_DONE = 0xCF; // 207
    public const byte CMD_CHANGE_SCREEN = 0xB6;
    public const byte CMD_UPLOAD_MODE_CHECK = 0xAF; // #175
    /// <summary>
    /// Upload-mode replies use small values instead of the 0xB_ range. WaitForResponse maps 5 to
    /// ResponseType.UploadMode and 6 to Fail, and CheckUploadMode tests only for UploadMode.
    /// </summary>
    public const byte RESP_UPLOAD_MODE_OK = 0x05; // 5
    public const byte RESP_UPLOAD_MODE_BAD = 0x06; // 6

    public const byte CMD_DELETE_CHIP = 0xDA; // 218
    public const byte CMD_GET_VERSION = 0xDB; // 219
    public const byte RESP_VERSION = 0xBF; // 191

    [Header("UI Elements")]
    public TMP_InputField nameInput;        // Chip name
    [Header("UI Elements")]
    public TMP_InputField fileNameInput;        // Chip name
    public TMP_InputField codeInput;        // Chip machine code (hex)
    public TMP_Dropdown pinCountDropdown;   // Pin count
    public TMP_Dropdown imageDropdown;      // Image index
    public TMP_Dropdown typeDropdown;
    public Button saveButton;               // Save button
    public Modal modalPrefab;               // For error or confirmation popups
    public GameObject parentCanvas;
    private string savePath;
    /// <summary>
    /// One field per 64-byte string slot: field i fills slot i of chipStringBuffer and matches the
    /// 'i=' line of a chip file's [strings] section.
    /// </summary>
    public TMP_InputField[] stringInputs = new TMP_InputField[8];

    /// <summary>
    /// Working copy of the 512-byte strings block, made of eight 64-byte slots that each hold at
    /// most 63 ASCII bytes plus a zero. The SetChipString variants rewrite it, and the string
    /// upload methods send it in 63-byte chunks, so it has to be rebuilt before every upload.
    /// </summary>
    private byte[] chipStringBuffer = new byte[512];
    public Transform filesParent;             // Parent under the same RectTransform
    public GameObject listItemPrefab;
    public Transform contentParent;

    private Dictionary<int, string> strings = new Dictionary<int, string>();


    // ----------------------------
    // UI Fields (from Inspector)
    // ----------------------------

    public TMP_Dropdown portDropdown;
    public TMP_Dropdown fontPortDropdown;
    public TMP_Dropdown imagePortDropdown;

    

    /// <summary>
    /// Filled in Awake with the three port pickers so that RefreshPortList gives all of them the
    /// same options and selection; Connect reads only portDropdown.
    /// </summary>
    private readonly List<TMP_Dropdown> _portDropdowns = new List<TMP_Dropdown>();

    // ----------------------------
    // State
    // ----------------------------

    public int baudRate = 115200;
    
    /// <summary>
    /// Overwritten when Start runs RefreshPortList, which sets either a found port or an empty
    /// string, and again by Connect and OnPortChanged, so this initial text only matters before
    /// Start.
    /// </summary>
    public string currentPort = "/dev/tty.usbmodem203E346B44561";

    /// <summary>
    /// Null until Connect opens a port, and null again after Disconnect; EnsureConnected reopens it
    /// when needed, so device methods go through EnsureConnected before touching it.
    /// </summary>
    private SerialPort serial;
    private byte seq = 0;
    /// <summary>
    /// Last number handed out by NextSeq; starting at 1 makes the first request use 2.
    /// </summary>
    private byte txSeq = 1;
    


    /// <summary>
    /// Returns a fresh sequence number in the range 1 to 255. After 255 the byte wraps to 0, which
    /// is skipped, so the next value is 1. Because 0 is never handed out, the 0 that SendCOBSPacket
    /// returns on a connection failure never names a real request. A new number for each request
    /// lets the waits ignore late replies to earlier requests.
    /// </summary>
    private byte NextSeq()
    {
        txSeq++;
        if (txSeq == 0) txSeq = 1; // skip 0
        return txSeq;
    }
    


    [HideInInspector] public GameObject selectedItem = null;
    [HideInInspector] public string filePath = null;
    /// <summary>
    /// Filled by ParseBatchFile and LoadChipFile_ForBatch from a chip file, and read by
    /// BuildStringBlockBatch and BuildChipStringBufferFromFile. The multi-file upload does not use
    /// these fields: it loads each file into the form fields through LoadFile_Batch.
    /// </summary>
    private string batchName;
    private int batchPins;
    private int batchType;
    private int batchImageIndex;
    private string batchCodeText;
    private string[] batchStrings = new string[8];
    private byte globalSeq = 1;
    public ListBox listBox;
    public ListBox listSavedChips;
    public List<string> batchChipPaths = new List<string>();

    public int chipCount;
    public List<string> chipNames;
    public List<string> names;
    /// <summary>
    /// Full paths already listed in listBox, so ImportChipFiles skips a file that is picked twice;
    /// RemoveSelected rebuilds this set from the rows that are left.
    /// </summary>
    private HashSet<string> importedPaths = new HashSet<string>();

    /// <summary>
    /// Number of list rows counted when StartMultiUpload begins. Runner loops exactly this many
    /// times, so rows added during a run are not uploaded.
    /// </summary>
    private int fileUploadCount = 0;
    private int currentUploadCount = 0;

    /// <summary>
    /// Device-side chip index picked in listSavedChips, set by the callback that GetChipNames
    /// installs; it becomes -1 if the picked name is not in chipNames. LoadVetusChip and DeleteChip
    /// both send it.
    /// </summary>
    public int selectedChipIndex;

    /// <summary>
    /// Unity runs Awake before Start, so this list already exists when Start calls RefreshPortList.
    /// </summary>
    void Awake()
    {
        _portDropdowns.AddRange(new[] { portDropdown, fontPortDropdown, imagePortDropdown });

    }

    void Start()
    {
        
        RefreshPortList();
    }

    void Update()
    {
    

    


    }

    /// <summary>
    /// Writes one string into slot index of chipStringBuffer. The 64 bytes at index * 64 are zeroed
    /// first, then at most 63 ASCII bytes are copied, so the last byte of the slot is always zero.
    /// For index 2 and "ABC", bytes 128-130 get the letters and bytes 131-191 stay zero; a
    /// 70-character value keeps only its first 63. Out-of-range indexes are ignored, null is stored
    /// as an empty slot, and Encoding.ASCII turns non-ASCII characters into '?'.
    /// </summary>
    private void SetChipString(int index, string value)
    {
        if (index < 0 || index >= 8)
            return;

        if (value == null)
            value = "";

        int offset = index * 64;

        // encode ASCII
        byte[] raw = Encoding.ASCII.GetBytes(value);

        // copy up to 63 bytes (leave room for null terminator)
        int copyLen = Math.Min(raw.Length, 63);
        // clear the full 64-byte slot
        for (int i = 0; i < 64; i++)
            chipStringBuffer[offset + i] = 0;
        Array.Copy(raw, 0, chipStringBuffer, offset, copyLen);

        // null-terminate
        chipStringBuffer[offset + copyLen] = 0;
    }
    /// <summary>
    /// Builds the same layout, eight 64-byte slots, from the form into a new array instead of
    /// chipStringBuffer. A new array starts out zeroed, so only the copied bytes and their
    /// terminators are written.
    /// </summary>
    private byte[] BuildStringBlock()
    {
        // 8 strings × 64 bytes = 512 total
        byte[] block = new byte[8 * 64];
        int o = 0;

        for (int i = 0; i < 8; i++)
        {
            string s = stringInputs[i].text ?? "";
            byte[] raw = Encoding.ASCII.GetBytes(s);

            int copyLen = Math.Min(raw.Length, 63);
            Array.Copy(raw, 0, block, o, copyLen);
            block[o + copyLen] = 0; // null-terminate

            // Slots start every 64 bytes: slot 7 begins at 448 and ends at 511, which fills the
            // 512-byte block exactly.
            o += 64;  // NOTE: +64 NOT +65
        }

        return block;
    }

    /// <summary>
    /// Refreshes all eight slots of chipStringBuffer from stringInputs. Text left from an earlier
    /// chip is cleared because SetChipString zeroes each slot before it writes.
    /// </summary>
    private void BuildChipStringBufferFromUI()
    {
        for (int i = 0; i < 8; i++)
            SetChipString(i, stringInputs[i].text);
    }

    /// <summary>
    /// Sends the chip in the form to the device in four steps, and each step must get a DONE reply
    /// carrying its own sequence number. The steps are the 41-byte header, the 512-byte strings
    /// block, the two-byte code length, then the code in pieces of up to 63 bytes. Any failure
    /// shows a popup and stops, leaving whatever the device has already received. Success shows a
    /// popup, but no save command is sent; SaveCurrentChip sends that separately.
    /// </summary>
    public void UploadChip()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        // CheckUploadMode shows its own popup when the device is not in upload mode, so this line
        // only returns.
        if (!CheckUploadMode()) return;


        // ---------------------------------------
        // Build metadata
        // ---------------------------------------
        string name = nameInput.text;
        ushort pins = 0;
        // A pin label that does not parse leaves pins at 0. Only the low byte is stored in the
        // header, so a count of 300 would be sent as 44.
        ushort.TryParse(pinCountDropdown.options[pinCountDropdown.value].text, out pins);

        ushort type = (ushort)typeDropdown.value;
        // The image index is stored 1-based: dropdown entry 0 is sent as image 1, and the loaders
        // subtract 1 when they set the dropdown again.
        ushort imageIndex = (ushort)(imageDropdown.value + 1);

        // GetCodeBytes can throw on a malformed DIM line or on an opcode token that does not parse
        // as hex. Nothing here catches it, so the exception ends the upload before the header is
        // sent.
        byte[] codeBytes = GetCodeBytes(codeInput);

        // Build metadata buffer
        // format: 0x5A 0xA5 + name[32] + type + pins + imgIndex + codeSize + strCount
        byte[] meta = new byte[CHIP_METADATA_SIZE + 1];
        // o walks the header field by field and ends at 41, the full length of meta.
        int o = 0;

        // Two fixed marker bytes open the header; they take the same two bytes that ChipMeta reads
        // back as valid.
        meta[o++] = 0x5A;
        meta[o++] = 0xA5;

        // The name field is 32 bytes wide. A shorter name is zero-padded by this clear, and a
        // longer one is cut at 32 bytes with no terminator.
        Array.Clear(meta, o, 32);
        byte[] nb = Encoding.ASCII.GetBytes(name);
        Array.Copy(nb, 0, meta, o, Math.Min(32, nb.Length));
        o += 32;

        // BitConverter writes in the machine's byte order, which is little-endian on common
        // desktop CPUs, so type 3 becomes 03 00.
        BitConverter.GetBytes(type).CopyTo(meta, o); o += 2;
        meta[o++] = (byte)pins;
        meta[o++] = (byte)imageIndex;

        // The cast keeps the low 16 bits: a 5-instruction program gives 80, and a length above
        // 65535 would wrap.
        ushort codeSize = (ushort)codeBytes.Length;
        BitConverter.GetBytes(codeSize).CopyTo(meta, o); o += 2;

        // The string count is sent as 0; the eight strings are sent separately through
        // UploadAllStrings.
        meta[o++] = 0;  // strings_count

        // ---------------------------------------
        // SEND META header
        // ---------------------------------------
        byte seq = NextSeq();
        // The header needs a DONE reply. WaitUntilDone skips ACK frames for this number, and a
        // RETRY, a FAIL or a timeout all end the upload here.
        SendCOBSPacket(seq, CMD_META_USB_TEST, meta);

        var r = WaitUntilDone(seq, 2000);
        if (!r.IsDone)
        {
            ShowModal("Metadata upload failed.");
            return;
        }

        // Build and send strings
        BuildChipStringBufferFromUI();
        

        // UploadAllStrings rebuilds chipStringBuffer from the form again before sending it, so the
        // strings sent are the ones on screen at this moment.
        if (!UploadAllStrings())
        {
            ShowModal("String upload failed.");
            return;
        }
         
        // ---------------------------------------
        // SEND CODE (LOAD_USB_TEST)
        // ---------------------------------------

        byte chdr = NextSeq();
        // The code length goes out as two bytes in BitConverter order before any code chunk; 80
        // bytes of code are announced as 50 00.
        byte[] lenBytes = BitConverter.GetBytes(codeSize);
        SendCOBSPacket(chdr, CMD_TEST_LENGTH, lenBytes);

        if (!WaitUntilDone(chdr, 2000).IsDone)
        {
            ShowModal("Code header failed.");
            return;
        }
        int offset = 0;


        // Chunks are at most 63 bytes and do not follow instruction boundaries. 80 bytes of code
        // go as 63 then 17, so the second chunk starts at the last byte of the fourth 16-byte
        // instruction.
        while (offset < codeBytes.Length)
        {
            int chunk = Math.Min(63, codeBytes.Length - offset);
            byte[] data = new byte[chunk];
            Array.Copy(codeBytes, offset, data, 0, chunk);

            bool ok = false;
            while (!ok)
            {
                // Every attempt, including a resend after RETRY, takes a new sequence number, so a
                // late reply to an earlier attempt cannot be taken for this one. There is no retry
                // limit: the loop ends only on DONE, or on FAIL or a timeout, which abort the
                // upload.
                byte s = NextSeq();
                SendCOBSPacket(s, CMD_LOAD_USB_TEST, data);

                var resp = WaitUntilDone(s, 2000);

                if (resp.IsDone)
                {
                    ok = true;
                }
                else if (resp.IsRetry)
                {
                    Debug.Log($"Retry chunk at offset {offset}");
                    continue;
                }
                else
                {
                    ShowModal($"Upload failed at chunk {offset}");
                    return;
                }
            }

            offset += chunk;
        }

        // ---------------------------------------
        // SUCCESS
        // ---------------------------------------

        ShowModal("Chip upload complete!");
        Debug.Log("Chip upload complete.");

        





    }
    /// <summary>
    /// Sends chipStringBuffer as BEGIN, nine data chunks and END, and each step must be answered
    /// with DONE. Splitting 512 bytes at 63 gives chunks at offsets 0, 63, 126 up to 504, and the
    /// last chunk is 8 bytes long. A RETRY resends the same chunk under a new sequence number. A
    /// FAIL or timeout at any step returns false at once, and no END is sent in that case.
    /// </summary>
    private bool UploadAllStrings()
    {
        // Build full 512-byte buffer
        BuildChipStringBufferFromUI();

        // Send BEGIN
        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_CHIP_STR_BEGIN, new byte[0]);

        if (!WaitUntilDone(seq, 2000).IsDone)
            return false;

        // Send chunks of <=63 bytes
        for (int pos = 0; pos < 512;)
        {
            int chunkSize = Math.Min(63, 512 - pos);

            byte[] chunk = new byte[chunkSize];
            Array.Copy(chipStringBuffer, pos, chunk, 0, chunkSize);

            bool ok = false;

            while (!ok)
            {
                byte seq2 = NextSeq();
                SendCOBSPacket(seq2, CMD_CHIP_STR_CHUNK, chunk);

                var resp = WaitUntilDone(seq2, 2000);

                if (resp.IsDone)
                {
                    ok = true;
                }
                else if (resp.IsRetry)
                {
                    continue; // resend chunk
                }
                else
                {
                    return false;
                }
            }

            pos += chunkSize;
        }


        // Send END
        byte seq3 = NextSeq();
        SendCOBSPacket(seq3, CMD_CHIP_STRINGS_END, new byte[0]);

        if (!WaitUntilDone(seq3, 2000).IsDone)
            return false;

        return true;
    }






    /// <summary>
    /// Reads one frame and splits it into reply code, sequence byte and payload. It returns null
    /// instead of throwing on a read timeout, a bad COBS encoding or a frame shorter than two
    /// bytes. Codes other than ACK, DONE, RETRY and FAIL come back as Unknown. The payload is every
    /// byte after the sequence byte, so it still ends with the last decoded byte, which
    /// FetchChipCode treats as a CRC.
    /// </summary>
    private Response ReadFrameNoThrow()
    {
        try
        {
            var frame = ReadCOBSFrame();
            if (frame == null || frame.Length < 2)
                return null;

            byte rawType = frame[0];
            byte seq = frame[1];

            ResponseType type;
            switch (rawType)
            {
                case RESP_ACK: type = ResponseType.Ack; break;
                case RESP_DONE: type = ResponseType.Done; break;
                case RESP_RETRY: type = ResponseType.Retry; break;
                case RESP_FAIL: type = ResponseType.Fail; break;
                default: type = ResponseType.Unknown; break;
            }

            byte[] payload = new byte[Math.Max(0, frame.Length - 2)];
            if (payload.Length > 0)
                Array.Copy(frame, 2, payload, 0, payload.Length);

            return new Response
            {
                Type = type,
                Seq = seq,
                Payload = payload
            };
        }
        catch
        {
            return null; // timeout or broken frame
        }
    }

    /// <summary>
    /// Waits up to timeoutMs for a frame whose sequence byte equals seq and whose ResponseType,
    /// cast to a byte, is one of the values in accepted. Frames that fail either test are dropped
    /// and reading goes on. The test uses the enum's numeric values, not the raw reply codes, so
    /// accepted has to hold values that match ResponseType.
    /// </summary>
    private Response WaitForResponseClean(byte seq, byte[] accepted, int timeoutMs = 2000)
    {
        var sw = Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var r = ReadFrameNoThrow();
            if (r == null)
            {
                // When no frame has arrived, a 1 ms sleep stops the loop from spinning before the
                // deadline is checked again.
                Thread.Sleep(1);
                continue;
            }

            // Must match sequence
            if (r.Seq != seq)
                continue;

            // Must be one of the accepted message types
            foreach (var code in accepted)
            {
                if ((byte)r.Type == code)
                    return r; // VALID MESSAGE
            }

            // Anything else with correct seq = ignored (do NOT cause timeout)
            continue;
        }

        return new Response { Type = ResponseType.Timeout, Seq = seq, Payload = Array.Empty<byte>() };
    }






    // Flush serial input buffer
    private void DrainSerial()
    {
        // Read until idle for ~50 ms
        DateTime until = DateTime.Now.AddMilliseconds(50);

        // Reads and discards complete frames that are already waiting, so the next wait does not
        // start behind stale replies; it stops once no bytes are pending or about 50 ms have
        // passed. serial is used directly here, and every caller runs EnsureConnected first. A
        // frame whose remaining bytes have not arrived keeps ReadCOBSFrame blocked until the
        // port's ReadTimeout, and any read error is ignored.
        while (DateTime.Now < until)
        {
            if (serial.BytesToRead == 0)
                break; // no more bytes pending

            try
            {
                // Consume entire frame if any
                ReadCOBSFrame();
            }
            catch
            {
                // Ignore stray junk
            }
        }
    }


    /// <summary>
    /// Asks the device to save what it currently holds by sending CMD_SAVE_CHIP_GUI with an empty
    /// payload, after the connection and upload-mode checks. DONE and FAIL each show a popup, a
    /// timeout or RETRY returns silently, and any other reply type is reported by name. This method
    /// sends no chip data itself.
    /// </summary>
    public void SaveCurrentChip()
    {
        // Prepare serial

        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        if (!CheckUploadMode()) return;


        // Seq for all packets
        byte seq = NextSeq();

        // -----------------------------
        // SEND SAVE COMMAND (198)
        // -----------------------------
        SendCOBSPacket(seq, CMD_SAVE_CHIP_GUI, Array.Empty<byte>());

        // Wait for DONE or FAIL
        var r = WaitUntilDone(seq, timeoutMs: 2000);

        switch (r.Type)
        {
            case ResponseType.Done:
                ShowModal("Chip saved successfully!");
                break;

            case ResponseType.Fail:
                ShowModal("Chip save failed on device.");
                break;

            case ResponseType.Timeout:
                return;

            case ResponseType.Retry:
                return;

            default:
                ShowModal($"Unexpected response: {r.Type}");
                return;
        }
    }

    /// <summary>
    /// Waits for the final reply to request seq. DONE, FAIL or RETRY with a matching sequence byte
    /// ends the wait, while ACK, Unknown and frames for other numbers are skipped. With no such
    /// reply within timeoutMs it returns Timeout. ReadFrameNoThrow blocks in ReadByte until data
    /// arrives or the port's ReadTimeout (4000 ms after Connect) passes, so the elapsed time is
    /// only checked after each read returns.
    /// </summary>
    private Response WaitUntilDone(byte seq, int timeoutMs = 2000)
    {
        var sw = Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var r = ReadFrameNoThrow();
            if (r == null)
            {
                Thread.Sleep(1);
                continue;
            }

            if (r.Seq != seq)
                continue;

            if (r.Type == ResponseType.Done ||
                r.Type == ResponseType.Fail ||
                r.Type == ResponseType.Retry)
                return r;
        }

        return new Response
        {
            Type = ResponseType.Timeout,
            Seq = seq
        };
    }
    /// <summary>
    /// Fills the batch fields from a chip file. ParseBatchFile sets them first; they are then
    /// cleared and rebuilt by the loop below from a second read of the file, using the same section
    /// rules. A failure on the first read is only logged. Lines are trimmed and blank ones skipped,
    /// so code loses its indentation, and the first token of each code line is turned back into a
    /// mnemonic by ReverseNormalizeToken.
    /// </summary>
    public void LoadChipFile_ForBatch(string filePath)
    {
        Debug.Log(">>> LoadChipFile_ForBatch START: " + filePath);

        string[] lines = null;

        try
        {
            lines = File.ReadAllLines(filePath);
            Debug.Log(">>> ReadAllLines OK, line count = " + lines.Length);
        }
        catch (Exception ex)
        {
            Debug.LogError("READ FILE FAILED: " + ex.Message);
            Debug.LogError(ex.StackTrace);
            return;
        }

        // Parse the batch file
        ParseBatchFile(lines);

        // Reset
        batchName = "";
        batchPins = 0;
        batchType = 0;
        batchImageIndex = 0;
        batchCodeText = "";
        batchStrings = new string[8];
        for (int i = 0; i < 8; i++)
            batchStrings[i] = "";
        string[] allLines = File.ReadAllLines(filePath);

        // Parser
        string section = "";


        foreach (string rawLine in allLines)
        {
            string line = rawLine.Trim();

            if (line == "")
                continue;

            // Section detection
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Headers are matched by prefix after lower-casing, so '[META]' and '[meta data]'
                // both select meta. Any other bracketed line turns off parsing until a known
                // header appears.
                string sec = line.ToLowerInvariant();

                if (sec.StartsWith("[meta"))
                    section = "meta";

                else if (sec.StartsWith("[code"))
                    section = "code";

                else if (sec.StartsWith("[strings"))
                    section = "strings";

                else
                    section = "";   // unknown section

                continue;
            }


            // META SECTION
            if (section == "meta")
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;

                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();

                // Keys are lower-cased, so 'imageIndex' as written by OnSaveClicked matches
                // 'imageindex'. A value that fails int.TryParse sets its field to 0, and unknown
                // keys are ignored.
                if (key == "name") { batchName = val; continue; }
                if (key == "pins") { int.TryParse(val, out batchPins); continue; }
                if (key == "type") { int.TryParse(val, out batchType); continue; }
                if (key == "imageindex") { int.TryParse(val, out batchImageIndex); continue; }
            }
            // CODE SECTION
            else if (section == "code")
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // The line is split on single spaces and tabs without removing empty entries, so
                // doubled spaces become empty tokens and are joined back as they were. Only
                // two-digit hex opcodes are mapped back: '0x01 0x05 0x1 0x0' becomes 'SETPIN 0x05
                // 0x1 0x0', while a first token of '0x1' stays '0x1'.
                string[] parts = line.Split(new[] { ' ', '\t' });
                if (parts.Length > 0)
                    parts[0] = ReverseNormalizeToken(parts[0]);

                // Only the opcode token went through ReverseNormalizeToken. This Replace also
                // lowers the prefix on arguments, so '0X1F' becomes '0x1F'.
                string normalizedLine = string.Join(" ", parts).Replace("0X", "0x");

                batchCodeText += normalizedLine + "\n";
            }

            else if (section == "strings")
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;

                string idxStr = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();

                // Only indexes 0-7 are kept. A repeated index overwrites the earlier value, and a
                // key that is not a number is skipped.
                if (int.TryParse(idxStr, out int idx))
                {
                    if (idx >= 0 && idx < 8)
                        batchStrings[idx] = val;
                }
                continue;
            }


        }

        Debug.Log("BATCH CODE TEXT LOADED = \n" + batchCodeText);
        batchCodeText = batchCodeText.TrimEnd();
    }

    //SEND STRINGS FOR BATCH//////

    private bool UploadAllStringsBatch()
    {
        // BEGIN
        byte seq = NextSeq();
        // Runs the same BEGIN, chunks, END exchange as UploadAllStrings but does not rebuild
        // chipStringBuffer, so the caller fills it first, for example through
        // BuildChipStringBufferFromFile. The loop steps by 63, which equals chunkSize for every
        // chunk except the final 8-byte one.
        SendCOBSPacket(seq, CMD_CHIP_STR_BEGIN, new byte[0]);

        if (!WaitUntilDone(seq, 2000).IsDone)
            return false;

        // 512 bytes total → send in chunks of up to 63 bytes
        for (int pos = 0; pos < 512; pos += 63)
        {
            int chunkSize = Math.Min(63, 512 - pos);

            byte[] chunk = new byte[chunkSize];
            Array.Copy(chipStringBuffer, pos, chunk, 0, chunkSize);

            bool ok = false;

            while (!ok)
            {
                byte seq2 = NextSeq();
                SendCOBSPacket(seq2, CMD_CHIP_STR_CHUNK, chunk);

                var resp = WaitUntilDone(seq2, 2000);

                if (resp.IsDone)
                    ok = true;
                else if (resp.IsRetry)
                    continue;
                else
                    return false;
            }
        }

        // END
        byte seq3 = NextSeq();
        SendCOBSPacket(seq3, CMD_CHIP_STRINGS_END, new byte[0]);

        if (!WaitUntilDone(seq3, 2000).IsDone)
            return false;

        return true;
    }
    // Build 512-byte strings buffer




    private void SetChipStringBatch(int index, string value)
    {
        if (index < 0 || index >= 8) return;
        if (value == null) value = "";

        // Uses the same slot layout as SetChipString: index 7 writes bytes 448-511, the value is
        // capped at 63 ASCII bytes, and the slot is zeroed first so shorter text leaves nothing
        // behind.
        int offset = index * 64;
        byte[] raw = Encoding.ASCII.GetBytes(value);

        int copyLen = Math.Min(raw.Length, 63);

        // Zero only the 64-byte slot (cheap + safe)
        for (int i = 0; i < 64; i++)
            chipStringBuffer[offset + i] = 0;

        Array.Copy(raw, 0, chipStringBuffer, offset, copyLen);
        chipStringBuffer[offset + copyLen] = 0;
    }





    /// <summary>
    /// Builds a new 512-byte block from batchStrings with the same 64-byte slots; null entries
    /// become empty slots.
    /// </summary>
    private byte[] BuildStringBlockBatch()
    {
        byte[] block = new byte[8 * 64];  // 512 bytes
        int off = 0;

        for (int i = 0; i < 8; i++)
        {
            string s = batchStrings[i] ?? "";
            byte[] raw = Encoding.ASCII.GetBytes(s);

            int copyLen = Math.Min(raw.Length, 63);   // IMPORTANT
            Array.Copy(raw, 0, block, off, copyLen);
            block[off + copyLen] = 0;  // null byte

            off += 64;   // IMPORTANT = 64 (NOT 65)
        }

        return block;
    }


    /// <summary>
    /// Loads chipStringBuffer from batchStrings. ParseBatchFile sets all eight entries to empty
    /// strings before reading, so slots with no line in the file end up zeroed.
    /// </summary>
    private void BuildChipStringBufferFromFile()
    {
        for (int i = 0; i < 8; i++)
            SetChipStringBatch(i, batchStrings[i]);
    }



    /// <summary>
    /// Waits for a reply to seq and translates its first byte. ACK, DONE, RETRY, FAIL, 5 and 6 are
    /// returned whatever expectedCodes holds; any other code is returned as Unknown, and only if
    /// expectedCodes lists it. Data replies such as RESP_CHIP_NAME therefore reach callers as
    /// Unknown, with the payload intact. Frames under three bytes, broken frames and other sequence
    /// numbers are skipped, and after timeoutMs a Timeout with an empty payload is returned.
    /// </summary>
    public Response WaitForResponse(byte seq, byte[] expectedCodes, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // Checking BytesToRead first keeps ReadCOBSFrame from blocking on an idle port, so the
            // sleep and the deadline check keep running while nothing arrives.
            if (serial.BytesToRead == 0)
            {
                Thread.Sleep(1);
                continue;
            }

            byte[] frame;
            try
            {
                frame = ReadCOBSFrame();
                Debug.Log("RAW RESPONSE: " + System.BitConverter.ToString(frame));
            }
            catch
            {
                continue; // empty or broken frame: read on
            }

            // A frame needs at least a code, a sequence byte and one more byte. The payload built
            // below is everything after the sequence byte, including that last byte.
            if (frame.Length < 3)
                continue;

            byte respCode = frame[0];
            byte respSeq = frame[1];

            // Only accept frames matching the seq
            if (respSeq != seq)
            {
                // Old packet or junk → ignore
                Thread.Sleep(2);
                continue;
            }


            ResponseType type;

            // First translate firmware codes into ResponseType
            switch (respCode)
            {
                case RESP_ACK:
                    type = ResponseType.Ack;
                    break;

                case RESP_DONE:
                    type = ResponseType.Done;
                    break;

                case RESP_RETRY:
                    type = ResponseType.Retry;
                    break;

                case RESP_FAIL:
                    type = ResponseType.Fail;
                    break;

                case RESP_UPLOAD_MODE_OK:   // 5
                    type = ResponseType.UploadMode;
                    break;

                case RESP_UPLOAD_MODE_BAD:  // 6
                    type = ResponseType.Fail;
                    break;

                default:
                    // Reject if not in caller's allowed list
                    if (!Array.Exists(expectedCodes, c => c == respCode))
                        continue;

                    type = ResponseType.Unknown;
                    break;
            }

            int plen = frame.Length - 2;
            var payload = new byte[plen];
            if (plen > 0) Array.Copy(frame, 2, payload, 0, plen);

            return new Response
            {
                Type = type,
                Seq = respSeq,
                Payload = payload
            };

        }

        return new Response { Type = ResponseType.Timeout, Seq = seq, Payload = new byte[0] };
    }




    /// <summary>
    /// Clears every batch field, then reads the file's sections into them. From [meta] it takes the
    /// keys name, pins, type and imageindex; from [code] it takes lines with the opcode token
    /// turned back into a mnemonic; from [strings] it takes numbered entries 0-7. Headers match by
    /// lower-case prefix, and lines before the first known header are ignored. Code lines are
    /// trimmed, so indentation is lost, and the final TrimEnd drops the trailing newline. For
    /// example, '[Meta]' followed by 'Pins = 16' sets batchPins to 16.
    /// </summary>
    private void ParseBatchFile(string[] lines)
    {
        batchName = "";
        batchPins = 0;
        batchType = 0;
        batchImageIndex = 0;
        batchCodeText = "";
        batchStrings = new string[8];
        for (int i = 0; i < 8; i++) batchStrings[i] = "";

        string section = "";

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();

            if (line == "")
                continue;

            // SECTION HEADERS
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                string sec = line.ToLowerInvariant();

                if (sec.StartsWith("[meta"))
                    section = "meta";

                else if (sec.StartsWith("[code"))
                    section = "code";

                else if (sec.StartsWith("[strings"))
                    section = "strings";

                else
                    section = "";   // unknown section

                continue;
            }

            // META SECTION
            if (section == "meta")
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;

                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();

                if (key == "name") { batchName = val; continue; }
                if (key == "pins") { int.TryParse(val, out batchPins); continue; }
                if (key == "type") { int.TryParse(val, out batchType); continue; }
                if (key == "imageindex") { int.TryParse(val, out batchImageIndex); continue; }

                continue;
            }

            // CODE SECTION
            if (section == "code")
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string[] parts = line.Split(new[] { ' ', '\t' });
                if (parts.Length > 0)
                    parts[0] = ReverseNormalizeToken(parts[0]);

                // JOIN TOKENS BACK TOGETHER
                string normalizedLine = string.Join(" ", parts);

                // Lowercase x in hex prefix
                normalizedLine = normalizedLine.Replace("0X", "0x");

                batchCodeText += normalizedLine + "\n";

                continue;
            }


            // STRINGS SECTION
            if (section == "strings")
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;

                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();

                int idx;
                if (int.TryParse(key, out idx))
                {
                    if (idx >= 0 && idx < 8)
                        batchStrings[idx] = val;
                }
            }

        }

        batchCodeText = batchCodeText.TrimEnd();

        // SUCCESS LOGGING
        Debug.Log(">>> FINISHED PARSE:");
        Debug.Log(" Name=" + batchName);
        Debug.Log(" Pins=" + batchPins);
        Debug.Log(" Type=" + batchType);
        Debug.Log(" Img=" + batchImageIndex);
        Debug.Log(" Code Len=" + batchCodeText.Length);
    }



    /// <summary>
    /// Collects bytes up to the next 0x00 delimiter and COBS-decodes them. Nothing in the decoded
    /// bytes is verified here, so the last byte stays in place. Errors are thrown as exceptions: a
    /// failed or timed-out ReadByte becomes TimeoutException, a delimiter with nothing before it
    /// becomes 'Empty COBS frame', and a malformed encoding becomes 'Invalid COBS decode'. Callers
    /// either catch these or go through ReadFrameNoThrow.
    /// </summary>
    private byte[] ReadCOBSFrame()
    {
        var frame = new List<byte>();

        while (true)
        {
            int b;

            try
            {
                b = serial.ReadByte();
            }
            catch
            {
                throw new TimeoutException("Serial timeout reading byte.");
            }

            if (b < 0)
            {
                throw new TimeoutException("Serial returned negative byte.");
            }

            if (b == 0x00)
                break;

            frame.Add((byte)b);
        }

        if (frame.Count == 0)
            throw new System.Exception("Empty COBS frame.");

        byte[] enc = frame.ToArray();
        // COBS decoding never produces more bytes than the encoded input, so this buffer always
        // has room.
        byte[] dec = new byte[enc.Length + 1];

        int decLen = COBS_Decode(enc, enc.Length, dec);

        if (decLen <= 0)
            throw new System.Exception("Invalid COBS decode");

        byte[] final = new byte[decLen];
        Array.Copy(dec, final, decLen);
        return final;

    }



    /// <summary>
    /// Opens a picker for .chip files and adds each chosen path to listBox once, labelled with the
    /// file name and storing the full path in the row. Blank, missing and already imported paths
    /// are skipped without a message, so the reported count covers only new rows. The files are not
    /// read here; LoadChipFile or the multi-file upload open them later.
    /// </summary>
    public void ImportChipFiles()
    {
        string[] paths = null;
        

        // macOS native file picker
         paths = MacFileBrowser.OpenFilePanel("Select Chip Files", "", "chip");
        

        if (paths == null || paths.Length == 0)
        {
            ShowModal("No files selected.");
            return;
        }

        int added = 0;
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            if (!File.Exists(p)) continue;
            if (importedPaths.Contains(p)) continue;

            importedPaths.Add(p);
            added++;
             
            string fileName = Path.GetFileName(p);
            listBox.AddItem(fileName, p);  // store full path
        }

        ShowModal($"{added} file(s) added.");
    }
    

    /// <summary>
    /// After the selected row is removed, importedPaths is rebuilt from the rows still under
    /// listBox.contentParent. A removed file can then be imported again, while the remaining files
    /// are still blocked as duplicates.
    /// </summary>
    public void RemoveSelected()
    {
        listBox.RemoveSelected();

        importedPaths.Clear();
        foreach (Transform child in listBox.contentParent)
        {
            ListBoxItem item = child.GetComponent<ListBoxItem>();
            if (item != null)
                importedPaths.Add(item.filePath);   // full chip path
        }
    }


    /// <summary>
    /// Clears both the rows and the duplicate guard, so any file can be imported again.
    /// </summary>
    public void ClearChipList()
    {
        listBox.Clear();
        importedPaths.Clear();
    }

    public void OpenSelectedChipFile()
    {
        string path = listBox.GetSelectedFilePath();

        if (string.IsNullOrEmpty(path))
        {
            ShowModal("No file selected.");
            return;
        }

        LoadChipFile(path);
    }





    /// <summary>
    /// Fills the form from a chip file. Unlike the batch readers, it copies [code] lines untouched
    /// except for carriage returns, blank lines included, so indentation, comments and DIM lines
    /// are kept. Sections are matched only by their exact lower-case header. Meta values set the
    /// dropdowns only when they are in range. A string value keeps the spaces after '=' but not
    /// those at the end of the line, so '0= hi' gives ' hi'.
    /// </summary>
    public void LoadChipFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            ShowModal("File not found or invalid path.");
            return;
        }

        string[] lines = File.ReadAllLines(filePath);
        if (lines.Length == 0)
        {
            ShowModal("File is empty.");
            return;
        }

        string chipName = "";
        int pins = 0, type = 0, imageIndex = 0;
        StringBuilder codeBuilder = new StringBuilder(4096);
        string[] strs = new string[8];
        for (int i = 0; i < 8; i++) strs[i] = "";
        string section = "";

        foreach (string raw in lines)
        {
            string line = raw.Trim();

            // Section headers
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Headers match exactly here: '[meta]' and '[META]' both work, but lines under
                // '[meta data]' are ignored.
                section = line.ToLowerInvariant();
                continue;
            }

            switch (section)
            {
                case "[meta]":
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;

                        string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string val = line.Substring(eq + 1).Trim();

                        if (key == "name") { chipName = val; break; }
                        if (key == "pins") { int.TryParse(val, out pins); break; }
                        if (key == "type") { int.TryParse(val, out type); break; }
                        if (key == "imageindex") { int.TryParse(val, out imageIndex); break; }
                        break;
                    }

                case "[code]":
                    {

                        // IMPORTANT: do NOT reconstruct lines.
                        // Just copy the exact line from the file, minus CR.

                        string rawCode = raw.Replace("\r", "");            // keep original spacing/tabs
                        codeBuilder.AppendLine(rawCode);                   // preserve EXACT beginning, middle, end

                        break;
                    }

                case "[strings]":
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        int eq = line.IndexOf('=');
                        if (eq > 0)
                        {
                            string key = line.Substring(0, eq).Trim();
                            string val = line.Substring(eq + 1);
                            val = val.TrimEnd('\r', '\n');
                            int idx;
                            if (int.TryParse(key, out idx) && idx >= 0 && idx < 8)
                                strs[idx] = val;
                        }
                        break;
                    }
            }
        }

        // --- Fill UI ---
        nameInput.text = chipName;
        fileNameInput.text = chipName;

        // Trailing newlines are trimmed, but the blank line that OnSaveClicked writes after the
        // [code] header remains as a leading empty line.
        codeInput.text = codeBuilder.ToString().TrimEnd('\n');

        // pins
        if (pins > 0)
        {
            // A pin count missing from the dropdown is added as a new option, so the value from
            // the file is shown instead of dropped. A count of 0, or a parse failure, leaves the
            // dropdown unchanged.
            int pinIndex = pinCountDropdown.options.FindIndex(o => o.text == pins.ToString());
            if (pinIndex < 0)
            {
                // Add missing pin value if needed
                pinCountDropdown.options.Add(new TMP_Dropdown.OptionData(pins.ToString()));
                pinIndex = pinCountDropdown.options.Count - 1;
            }
            pinCountDropdown.value = pinIndex;
            pinCountDropdown.RefreshShownValue();
        }


        if (type >= 0 && type < typeDropdown.options.Count)
        {
            typeDropdown.value = type;
        }


        // Files store the image index 1-based: imageIndex 3 selects entry 2, while 0 or a value
        // past the end of the list keeps the current choice.
        if (imageIndex - 1 >= 0 && imageIndex - 1 < imageDropdown.options.Count)
        {
            imageDropdown.value = imageIndex - 1;
        }


        // strs has eight entries, so this loop needs stringInputs to have no more than eight
        // fields.
        for (int i = 0; i < stringInputs.Length; i++)
            stringInputs[i].text = strs[i];

        ShowModal($"Loaded {Path.GetFileName(filePath)} successfully!");
    }

    private string NormalizePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        string clean = raw.Trim();

        // Remove macOS/file URI prefix
        if (clean.StartsWith("file://"))
            clean = clean.Replace("file://", "");

        // Remove any weird whitespace
        clean = clean.Trim();

        return clean;
    }


    /// <summary>
    /// Writes the form to a .chip file chosen in a save dialog. Code lines are trimmed and runs of
    /// whitespace collapsed to one space. Every line except DIM, FUNC, CALL and ENDFUNC lines is
    /// forced to four tokens, padded with 0x00 or cut after the fourth token. The file has
    /// [chipfile] and [chips] preamble sections, then [meta], [code] and [strings], and ends with
    /// [ENDCHIPS]; the loaders read only [meta], [code] and [strings]. An empty name or empty code
    /// stops with a popup before the dialog opens.
    /// </summary>
    public void OnSaveClicked()
    {
        string chipName = nameInput.text.Trim();
        string code = codeInput.text.Trim();
        string[] strs = new string[stringInputs.Length];
        for (int i = 0; i < stringInputs.Length; i++)
            strs[i] = stringInputs[i].text.Trim();

        if (string.IsNullOrEmpty(chipName) || string.IsNullOrEmpty(code))
        {
            ShowModal("Missing chip name or code!");
            return;
        }

        // Pins
        int pinCount = int.Parse(pinCountDropdown.options[pinCountDropdown.value].text);

        // Image index
        int imageIndex = imageDropdown.value + 1;
        // The int.Parse above throws on a pin label that is not a number, where the uploaders use
        // TryParse. type is the dropdown position, and imageIndex is stored 1-based.
        int type = typeDropdown.value;

        // Normalize code formatting
        string[] lines = code.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        StringBuilder normalized = new StringBuilder();

        foreach (string rawLine in lines)
        {
            string cleaned = rawLine.Trim();
            cleaned = Regex.Replace(cleaned, @"\s+", " "); // collapse spaces

            if (string.IsNullOrWhiteSpace(cleaned))
                continue;

            string[] tokens = cleaned.Split(' ');
            // Lines starting with these words keep their own token count: 'DIM LED 0x0D' stays at
            // three tokens, which ExpandDimsForUpload requires, and 'ENDFUNC' stays at one. This
            // match ignores case, unlike the 'DIM ' check in ExpandDimsForUpload.
            if (Regex.IsMatch(tokens[0], "^(DIM|FUNC|CALL|ENDFUNC)$", RegexOptions.IgnoreCase))
            {
                normalized.AppendLine(cleaned); // a name and a value, a name, or nothing: not padded
                continue;
            }

            string[] args = new string[4];

            // 'SETPIN 0x05' becomes 'SETPIN 0x05 0x00 0x00', and 'A B C D E' keeps only 'A B C D'.
            for (int i = 0; i < 4; i++)
                args[i] = i < tokens.Length ? tokens[i].Trim() : "0x00";

            normalized.AppendLine($"{args[0]} {args[1]} {args[2]} {args[3]}");
        }

        // every line now has exactly 4 tokens
        code = normalized.ToString().TrimEnd();

        // Build chip file content
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("[chipfile]");
        sb.AppendLine("type = single");
        sb.AppendLine();
        sb.AppendLine("[chips]");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("[meta]");
        sb.AppendLine();
        sb.AppendLine("name = " + chipName);
        sb.AppendLine($"pins = {pinCount}");
        sb.AppendLine($"type = {type}");
        sb.AppendLine($"imageIndex = {imageIndex}");
        sb.AppendLine();
        sb.AppendLine("[code]");
        sb.AppendLine();
        sb.AppendLine(code);
        sb.AppendLine();
        sb.AppendLine("[strings]");
        sb.AppendLine();

        for (int i = 0; i < stringInputs.Length; i++)
        {
            // Each slot is written as 'index=value' with no spaces, and LoadChipFile reads it back
            // exactly because it takes everything after the '='.
            string value = stringInputs[i].text.Trim();
            sb.AppendLine($"{i}={value}");
        }
        sb.AppendLine();
        sb.AppendLine("[ENDCHIPS]");



        // Ask where to save the file
        string path = MacFileBrowser.OpenSavePanel(
            "Save Chip File",
            "Untitled.chip",
            "chip");

        if (string.IsNullOrEmpty(path))
        {
            ShowModal("Save canceled.");
            return;
        }


        // The file is written as UTF-8, but uploads encode names and strings as ASCII, so
        // non-ASCII text saved here is uploaded as '?'.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

        ShowModal($"Saved chip file:\n{path}");
    }


    // Replaces FUNC names with packed name words and CALL names with instruction addresses.
    private string CompileFunctions(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";

        // 1) Pass 1: build { FUNCNAME -> address } from FUNC lines
        string normalizedInput = raw.Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = normalizedInput.Split('\n');

        var funcTable = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        bool inBlockComment = false;
        // A line is counted when IsOpcodeWord accepts its first token. NormalizeToken turns
        // unknown words into 0x00, so this covers every non-blank line except one whose first
        // token starts with 0x and is not valid hex. GetCodeBytes emits one instruction per
        // non-blank line, so the two numberings line up.
        int instrAddr = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            string line = StripBlockComments(lines[i], ref inBlockComment);
            string trimmed = line.Trim();
            if (trimmed.Length == 0) continue;

            var toks = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length == 0) continue;

            if (!IsOpcodeWord(toks[0])) continue;

            instrAddr++;

            if (toks[0].Equals("FUNC", StringComparison.OrdinalIgnoreCase) && toks.Length >= 2)
            {
                string fname = toks[1].Trim().ToUpperInvariant();

                if (fname.Length > 0 && !funcTable.ContainsKey(fname))
                    funcTable[fname] = instrAddr;
            }
        }

        // 2) Pass 2: replace FUNC Fname -> FUNC 0xPACKED..., and CALL Fname -> CALL 0xADDR
        inBlockComment = false;
        // The comment state and the counter must restart exactly as in the first pass, or CALL
        // numbers and FUNC positions would drift apart.
        instrAddr = 0;

        var sbOut = new StringBuilder(normalizedInput.Length + 128);

        for (int i = 0; i < lines.Length; i++)
        {
            string original = lines[i];
            string stripped = StripBlockComments(original, ref inBlockComment);

            string trimmed = stripped.Trim();

            // blank line survives
            if (trimmed.Length == 0)
            {
                // Blank and comment-only lines are copied unchanged and not counted.
                sbOut.AppendLine(original);
                continue;
            }

            var toks = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length == 0)
            {
                sbOut.AppendLine(original);
                continue;
            }

            // count only opcode-ish lines
            if (IsOpcodeWord(toks[0]))
                instrAddr++;

            string op = toks[0].ToUpperInvariant();

            // keep indentation exactly as user typed
            string indent = GetIndent(original);

            // FUNC NAME -> FUNC 0xPACKED...
            if (op == "FUNC" && toks.Length >= 2)
            {
                // Only the name is packed: 'FUNC BLINK' becomes 'FUNC 0x4E494C42 0x4B 0x0', and
                // any tokens after the name are dropped.
                PackFuncName12(toks[1].Trim().ToUpperInvariant(), out uint w0, out uint w1, out uint w2);

                string newLine =
                    indent +
                    "FUNC " +
                    "0x" + w0.ToString("X") + " " +
                    "0x" + w1.ToString("X") + " " +
                    "0x" + w2.ToString("X");

                sbOut.AppendLine(newLine);
                continue;
            }

            // CALL NAME -> CALL 0xADDR 0x0 0x0
            if (op == "CALL" && toks.Length >= 2)
            {
                string key = toks[1].Trim().ToUpperInvariant();

                if (funcTable.TryGetValue(key, out int addr))
                {
                    string newLine =
                        indent +
                        "CALL " +
                        "0x" + addr.ToString("X") + " " +
                        "0x0 " +
                        "0x0";

                    sbOut.AppendLine(newLine);
                }
                else
                {
                    // leave it (upload will produce 0 and caller can debug)
                    sbOut.AppendLine(indent + "CALL 0x0 0x0 0x0");
                }

                continue;
            }

            // everything else keeps EXACT original line
            sbOut.AppendLine(original);
        }

        return sbOut.ToString().TrimEnd('\n');
    }










    /// <summary>
    /// Stores up to 12 characters of the upper-cased name, one byte per character and four to a
    /// word, with the first character in the low byte. 'BLINK' gives w0 = 0x4E494C42 (N, I, L, B
    /// from high byte to low), w1 = 0x4B and w2 = 0. Characters past the twelfth are cut off, and
    /// each character keeps only the low 8 bits of its code. UnpackName12 reverses this.
    /// </summary>
    private static void PackFuncName12(string name, out uint w0, out uint w1, out uint w2)
    {
        w0 = 0; w1 = 0; w2 = 0;

        if (string.IsNullOrWhiteSpace(name))
            return;

        name = name.Trim().ToUpperInvariant();
        if (name.Length > 12) name = name.Substring(0, 12);

        byte[] b = new byte[12];
        for (int i = 0; i < name.Length; i++)
            b[i] = (byte)name[i];

        w0 = (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
        w1 = (uint)(b[4] | (b[5] << 8) | (b[6] << 16) | (b[7] << 24));
        w2 = (uint)(b[8] | (b[9] << 8) | (b[10] << 16) | (b[11] << 24));
    }






    /// <summary>
    /// True when NormalizeToken's result parses as hex after its 0x prefix. Mnemonics, decimal
    /// numbers and unknown words all pass, the last ones as 0x00. It is false only for empty tokens
    /// and for 0x-prefixed tokens with no valid hex after the prefix, such as '0xG1' or a bare
    /// '0x'.
    /// </summary>
    bool IsOpcodeWord(string tok)
    {
        if (string.IsNullOrEmpty(tok)) return false;
        string norm;
        try { norm = NormalizeToken(tok); }
        catch { return false; }  // if NormalizeToken throws

        if (string.IsNullOrEmpty(norm)) return false;
        if (!norm.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return false;

        return uint.TryParse(norm.Substring(2),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out _);
    }







    /// <summary>
    /// Assembles the code box into bytes. DIM names are expanded and FUNC and CALL names resolved
    /// first; then each non-blank line becomes 16 bytes: the opcode word plus three argument words,
    /// with 0 for missing arguments. 'SETPIN #R2 0x1' gives 01 00 00 00, 02 00 00 80, 01 00 00 00,
    /// 00 00 00 00. Tokens after the fourth are ignored, and all words are written in BitConverter
    /// byte order.
    /// </summary>
    public byte[] GetCodeBytes(TMP_InputField codeText)
    {
        string raw = codeText.text ?? "";

        // expand DIM names into literal tokens
        raw = ExpandDimsForUpload(raw);

        // compile FUNC/CALL names into addresses
        raw = CompileFunctions(raw);

        string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        List<byte> bytes = new List<byte>();

        foreach (string line in lines)
        {
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;

            parts = PadArgs(parts);

            // Convert.ToUInt32 with base 16 accepts the 0x prefix. A first token such as '0xZZ'
            // makes it throw, and that ends the caller's upload.
            uint opcode = Convert.ToUInt32(NormalizeToken(parts[0]), 16);
            bytes.AddRange(BitConverter.GetBytes(opcode));

            for (int i = 1; i < 4; i++)
            {
                uint val = ParseWord(parts[i]);
                bytes.AddRange(BitConverter.GetBytes(val));
            }
        }

        return bytes.ToArray();
    }



    /// <summary>
    /// Computes a CRC-8 over the first length bytes, most significant bit first, with polynomial
    /// 0x07, a starting value of 0 and no final XOR. For the single byte 0x01, seven shifts move it
    /// to 0x80, and the eighth shift gives a result of 0x07.
    /// </summary>
    private byte ComputeCRC8(byte[] data, int length)
    {
        byte crc = 0;

        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];

            for (int j = 0; j < 8; j++)
            {
                if ((crc & 0x80) != 0)
                    crc = (byte)(((crc << 1) ^ 0x07) & 0xFF);
                else
                    crc = (byte)((crc << 1) & 0xFF);
            }
        }

        return crc;   // ← DO NOT INVERT
    }



    /// <summary>
    /// Frames one request as command, sequence, payload and a CRC-8 over those bytes, COBS-encodes
    /// it and writes it with its closing 0x00. A null payload is sent as empty. With a 63-byte
    /// chunk, the raw packet is 66 bytes and the encoded one 68. When the port cannot be opened it
    /// shows a popup and returns 0, a value NextSeq never hands out; otherwise it returns seq.
    /// </summary>
    public byte SendCOBSPacket(byte seq, byte cmd, byte[] payload)
    {


        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return 0;
        }

        if (payload == null) payload = Array.Empty<byte>();
        int rawLen = 2 + payload.Length + 1;

        byte[] raw = new byte[rawLen];
        int o = 0;

        raw[o++] = cmd;
        raw[o++] = seq;

        Buffer.BlockCopy(payload, 0, raw, o, payload.Length);
        o += payload.Length;

        byte crc = ComputeCRC8(raw, o);
        raw[o++] = crc;

        // COBS_Encode adds one code byte, plus one more for every 254 non-zero bytes in a row, and
        // then the 0x00 delimiter. The four spare bytes cover the delimiter, the first code byte
        // and up to two extra code bytes.
        byte[] outBuf = new byte[rawLen + 4];
        int enc = COBS_Encode(raw, rawLen, outBuf);

        serial.Write(outBuf, 0, enc);

        return seq;   // return for debugging
    }
    /// <summary>
    /// Reverses COBS_Encode. Each code byte n is followed by n - 1 data bytes, and a zero is
    /// inserted after the group unless n is 0xFF or the input is used up. The encoded bytes 03 11
    /// 22 02 33 decode to 11 22 00 33. A code of 0, or one that reaches past length, returns -1,
    /// which ReadCOBSFrame turns into an exception.
    /// </summary>
    private static int COBS_Decode(byte[] input, int length, byte[] output)
    {
        int read = 0, write = 0;

        while (read < length)
        {
            byte code = input[read++];
            if (code == 0 || read + code - 1 > length)
                return -1;

            for (int i = 1; i < code; i++)
                output[write++] = input[read++];

            if (code != 0xFF && read < length)
                output[write++] = 0;
        }

        return write;
    }
    /// <summary>
    /// Removes every zero from the input. code counts the bytes of the current group plus one, and
    /// it is written back at codePtr when a zero, or a run of 254 non-zero bytes, ends the group.
    /// The 0x00 delimiter is added last. 11 22 00 33 encodes to 03 11 22 02 33 00, and the return
    /// value, 6 here, includes the delimiter.
    /// </summary>
    private static int COBS_Encode(byte[] input, int length, byte[] output)
    {
        int read = 0;
        int write = 1;
        int codePtr = 0;
        byte code = 1;

        while (read < length)
        {
            if (input[read] == 0)
            {
                output[codePtr] = code;
                codePtr = write++;
                code = 1;
                read++;
            }
            else
            {
                output[write++] = input[read++];
                code++;

                // A full group of 254 non-zero bytes is closed with code 0xFF, which COBS_Decode
                // reads as a group with no zero after it.
                if (code == 0xFF)
                {
                    output[codePtr] = code;
                    codePtr = write++;
                    code = 1;
                }
            }
        }

        output[codePtr] = code;
        output[write++] = 0;

        return write;
    }



    // ------------------------------------------------
    // PARSE NUMERIC WORD
    // ------------------------------------------------
    private uint ParseWord(string token)
    {
        // Turns one argument token into a 32-bit word. '#RRn' sets the top two bits (0xC0000000 |
        // n), '#Rn' sets the top bit (0x80000000 | n), '0x' tokens parse as hex, and other tokens
        // parse as unsigned decimal. Anything that fails, such as '-1' or a hex value over 32
        // bits, becomes 0. So '#R3' gives 0x80000003, '#RR3' gives 0xC0000003 and '12' gives 12.
        if (string.IsNullOrWhiteSpace(token))
            return 0;

        token = token.Trim();

        // Register-register: #RRn
        if (token.StartsWith("#RR", StringComparison.OrdinalIgnoreCase))
        {
            // '#RR' must be tested before '#R'. '#RR3' also starts with '#R', and parsing the
            // rest, 'R3', would fail and give 0.
            if (int.TryParse(token.Substring(3), out int i))
                return 0xC0000000u | (uint)i;
            return 0;
        }

        // Register: #Rn
        if (token.StartsWith("#R", StringComparison.OrdinalIgnoreCase))
        {
            if (int.TryParse(token.Substring(2), out int i))
                return 0x80000000u | (uint)i;
            return 0;
        }

        if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            if (uint.TryParse(token.Substring(2),
                              System.Globalization.NumberStyles.HexNumber,
                              null, out var h))
                return h;
            return 0;
        }


        if (uint.TryParse(token, out uint u))
            return u;

        return 0;
    }

    /// <summary>
    /// Opens the port picked in portDropdown when none is open, returning false instead of throwing
    /// when that fails; exceptions from Connect are only logged. When 'No device found' is the only
    /// entry, that text is the port name Connect tries to open.
    /// </summary>
    private bool EnsureConnected()
    {
        // If already open, done
        if (serial != null && serial.IsOpen)
            return true;

        // Try to open the currently-selected port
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
    /// Opens the port named by the current portDropdown entry at baudRate and stores its name in
    /// currentPort. The 4000 ms read and write timeouts, set after Open, limit each ReadByte in
    /// ReadCOBSFrame and each write in SendCOBSPacket.
    /// </summary>
    public void Connect()
    {

        

        int portIndex = portDropdown.value;
        currentPort = portDropdown.options[portIndex].text;



            serial = new SerialPort(currentPort, baudRate);
            serial.Open();

            serial.ReadTimeout = 4000;
            serial.WriteTimeout = 4000;
            Debug.Log("Connected to " + currentPort);
        

    }

    /// <summary>
    /// Closing and clearing serial makes the next EnsureConnected call Connect again, which is how
    /// OnPortChanged switches ports.
    /// </summary>
    public void Disconnect()
    {
        if (serial != null) serial.Close();
        serial = null;
        Debug.Log("Serial disconnected.");
    }

    /// <summary>
    /// The caller passes the name lower-cased, so 'usbmodem' and 'usbserial' match whatever the
    /// original casing was.
    /// </summary>
    bool IsRealUSBPort(string port)
    {
        return port.Contains("usbmodem") || port.Contains("usbserial");
    }

    /// <summary>
    /// Lists serial ports whose names contain usbmodem or usbserial and puts the same list in all
    /// three port dropdowns. currentPort stays selected if it is still present; otherwise the first
    /// port is picked. With no matching port, each dropdown shows a single 'No device found' entry
    /// and currentPort is cleared. SetValueWithoutNotify changes the selection without raising the
    /// dropdown's change event, so OnPortChanged does not run and any open port stays open.
    /// </summary>
    public void RefreshPortList()
    {
        string[] ports = SerialPort.GetPortNames();
        List<string> filtered = new List<string>();

        foreach (string p in ports)
        {
            if (string.IsNullOrEmpty(p)) continue;

            if (IsRealUSBPort(p.ToLowerInvariant()))
                filtered.Add(p);   // keep original casing (no path added)
        }

        foreach (TMP_Dropdown dropdown in _portDropdowns)
            dropdown.ClearOptions();

        // Case 1 — NO DEVICE FOUND
        if (filtered.Count == 0)
        {
            foreach (TMP_Dropdown dropdown in _portDropdowns)
            {
                dropdown.AddOptions(new List<string> { "No device found" });
                dropdown.SetValueWithoutNotify(0);   // force UI to show it
                dropdown.RefreshShownValue();
            }

            currentPort = "";
            return;
        }

        // Case 2 — Real USB ports found
        foreach (TMP_Dropdown dropdown in _portDropdowns)
            dropdown.AddOptions(filtered);

        // Choose index using STRING SAFE compare
        int idx = filtered.IndexOf(currentPort);

        if (idx < 0)
            idx = 0;

        foreach (TMP_Dropdown dropdown in _portDropdowns)
        {
            dropdown.SetValueWithoutNotify(idx);   // force UI to show correct entry
            dropdown.RefreshShownValue();
        }

        currentPort = filtered[idx];   // update active port
    }






    /// <summary>
    /// Dropping the connection here means the next request opens the newly picked port.
    /// </summary>
    public void OnPortChanged(int index)
    {
        Disconnect();
        currentPort = portDropdown.options[index].text;
    }



    // ----------------------------
    // MODAL POPUP
    // ----------------------------
    private void ShowModal(string message)
    {
        // Each call creates a new popup under parentCanvas, so several messages from one operation
        // stack up; without a prefab the text goes only to the log.
        if (modalPrefab != null)
        {
            Modal modal = Instantiate(modalPrefab, parentCanvas.GetComponent<RectTransform>());
            modal.ShowMessage(message, false, null);
        }
        else
        {
            Debug.Log(message);
        }
    }




    // Convert textbox token into upload ready UInt32
    private static uint ConvertForUpload(string arg)
    {
        // 1. Register param → #Rn
        if (arg.StartsWith("#R"))
        {
            // Prefixes are matched with case here, unlike in ParseWord. '#R5' gives 0x80000005,
            // '0x1F' gives 31 (Convert.ToUInt32 with base 16 accepts the 0x prefix), and '0b101'
            // gives 5. Bad input throws from int.Parse, Convert or uint.Parse instead of returning
            // 0.
            int reg = int.Parse(arg.Substring(2));  // n
            return 0x80000000u | (uint)reg;      // #R param flag
        }

        // 2. Hex number → 0xNN
        if (arg.StartsWith("0x"))
            return Convert.ToUInt32(arg, 16);

        // 3. Binary number → 0bNN
        if (arg.StartsWith("0b"))
            return Convert.ToUInt32(arg.Substring(2), 2);

        // 4. Pure numeric fallback
        if (arg == "" || arg == null)
            return 0;

        return uint.Parse(arg);
    }

    /// <summary>
    /// The byte is formatted as two upper-case hex digits so it matches the '0X..' labels; 1
    /// becomes '0x01' and maps to SETPIN.
    /// </summary>
    private string ReverseNormalize(byte opcode)
    {
        string hex = "0x" + opcode.ToString("X2");
        return ReverseNormalizeToken(hex);
    }

    /// <summary>
    /// Maps an opcode token back to its mnemonic after trimming and upper-casing it. Only the
    /// two-digit forms listed below match, so '0x01' gives SETPIN, but '0x1' and '0x001' come back
    /// unchanged apart from the prefix. Any other token returns upper-cased with a lower-case 0x
    /// prefix, so 'setpin' gives 'SETPIN'. The pairs are the same ones NormalizeToken uses in the
    /// other direction.
    /// </summary>
    private string ReverseNormalizeToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return token;

        token = token.Trim().ToUpper();

        switch (token)
        {
            case "0X01": return "SETPIN";
            case "0X02": return "SETIN";
            case "0X09": return "SETOUT";
            case "0X03": return "RDPIN";
            case "0X05": return "MULTIO";
            case "0X06": return "MULTII";
            case "0X07": return "MULTIHI";
            case "0X08": return "MULTILO";
            case "0X0B": return "ASAFE";
            case "0X0D": return "GOSTRT";
            case "0X0E": return "ALLDIR";
            case "0X0F": return "ALLEVEL";

            // -------- ADDRESS LIBRARY --------
            case "0X22": return "DEFADDR";
            case "0X21": return "SETADDR";
            case "0X20": return "ADDRBIT";
            case "0X23": return "ADDRCLR";

            // -------- CONTROL FLOW --------
            case "0X10": return "LOOP";
            case "0X11": return "ENDLOOP";
            case "0X13": return "BRKLOOP";
            case "0X16": return "DELUS";
            case "0X17": return "DELMS";
            case "0X18": return "WHILE";
            case "0X19": return "ENDWHL";
            case "0X1A": return "JMP";
            case "0X1B": return "DOUNTIL";
            case "0X1C": return "ENDUNTIL";
            case "0X1D": return "CLKST";
            case "0X1E": return "CLKSTP";
            case "0X50": return "IF";
            case "0X51": return "ENDIF";
            // functions
            case "0XC0": return "DEFFUNC";
            case "0XC1": return "FUNC";
            case "0XC2": return "ENDFUNC";
            case "0XC3": return "CALL";

            // -------- LED --------
            case "0X6C": return "LEDON";
            case "0X6D": return "LEDOFF";

            // -------- REGISTERS / MATH --------
            case "0X40": return "REGLOD";
            case "0X41": return "REGCLR";
            case "0X42": return "REGINC";
            case "0X43": return "REGDEC";
            case "0X44": return "ADD";
            case "0X45": return "SUBTR";
            case "0X46": return "MULT";
            case "0X47": return "DIV";
            case "0X49": return "RNG";
            case "0X4A": return "AND";
            case "0X4B": return "OR";
            case "0X4C": return "SHL";
            case "0X4D": return "SHR";
            case "0X4E": return "NOT";
            case "0X4F": return "XOR";

            // -------- BUTTONS / UI --------
            case "0X6A": return "BTNPR";
            case "0X6B": return "BTNWT";
            case "0X61": return "FILSCR";
            case "0X60": return "SHOSTR";
            case "0X63": return "TXTCOL";
            case "0X64": return "PROG";
            case "0X6F": return "UDSCRN";
            case "0XF2": return "PASSFAIL";
            case "0XF0": return "ENDTEST";

            // -------- OTHER --------
            case "0X68": return "BLINKON";
            case "0X69": return "BLINKOFF";
            case "0X24": return "FANON";
            case "0X25": return "ARRADD";
            case "0X26": return "ARRGET";
            case "0X27": return "GETADDR";
            case "0X28": return "PHIZ";
            case "0X29": return "TOGPIN";
            case "0X2A": return "PIN2ARR";
            case "0X2B": return "DEF8";
            case "0X2C": return "SET8";
            case "0X2D": return "GET8";

            default:
                return token.Replace("0X", "0x");
        }
    }

    /// <summary>
    /// Upper-cases the token and turns a mnemonic into its opcode as a '0x..' string. A token that
    /// already starts with 0x is returned upper-cased, so '0x1f' gives '0X1F'. A decimal number is
    /// converted, so '16' gives '0x10' and '-1' gives '0xFFFFFFFF'. Any other word gives '0x00', so
    /// an unknown or misspelled mnemonic assembles as opcode 0.
    /// </summary>
    private string NormalizeToken(string token)
    {
        token = token.Trim().ToUpper();

        switch (token)
        {
            case "SETPIN": return "0x01";
            case "SETIN": return "0x02";
            case "SETOUT": return "0x09";
            case "RDPIN": return "0x03";

            case "MULTIO": return "0x05";
            case "MULTII": return "0x06";
            case "MULTIHI": return "0x07";
            case "MULTILO": return "0x08";

            case "ASAFE": return "0x0B";
            case "GOSTRT": return "0x0D";

            case "ALLDIR": return "0x0E";
            case "ALLEVEL": return "0x0F";

            // ---------------- ADDRESS ARRAY LIBRARY ----------------
            case "DEFADDR": return "0x22";  // persistent define address array
            case "SETADDR": return "0x21";  // set & commit one value
            case "ADDRBIT": return "0x20";  // set 1 / clear 0
            case "ADDRCLR": return "0x23";  // clear entire working array

            // loops / time
            case "LOOP": return "0x10";
            case "ENDLOOP": return "0x11";
            case "BRKLOOP": return "0x13";
            case "DELUS": return "0x16";
            case "DELMS": return "0x17";
            case "WHILE": return "0x18";
            case "ENDWHL": return "0x19";
            case "JMP": return "0x1A";
            case "DOUNTIL": return "0x1B";
            case "ENDUNTIL": return "0x1C";
            case "CLKST": return "0x1D";
            case "CLKSTP": return "0x1E";
            case "IF": return "0x50";
            case "ENDIF": return "0x51";
            //funcs
            case "DEFFUNC": return "0xC0";
            case "FUNC": return "0xC1";
            case "ENDFUNC": return "0xC2";
            case "CALL": return "0xC3";

            // LED
            case "LEDON": return "0x6C";
            case "LEDOFF": return "0x6D";

            // registers / math
            case "REGLOD": return "0x40";
            case "REGCLR": return "0x41";
            case "REGINC": return "0x42";
            case "REGDEC": return "0x43";
            case "ADD": return "0x44";
            case "SUBTR": return "0x45";
            case "MULT": return "0x46";
            case "DIV": return "0x47";
            case "RNG": return "0x49";

            case "AND": return "0x4A";
            case "OR": return "0x4B";
            case "SHL": return "0x4C";
            case "SHR": return "0x4D";
            case "NOT": return "0x4E";
            case "XOR": return "0x4F";

            // buttons / screen
            case "BTNPR": return "0x6A";
            case "BTNWT": return "0x6B";
            case "FILSCR": return "0x61";
            case "SHOSTR": return "0x60";
            case "TXTCOL": return "0x63";
            case "PROG": return "0x64";
            case "UDSCRN": return "0x6F";
            case "PASSFAIL": return "0xF2";
            case "ENDTEST": return "0xF0";

            // misc
            case "BLINKON": return "0x68";
            case "BLINKOFF": return "0x69";
            case "FANON": return "0x24";
            case "ARRADD": return "0x25";
            case "ARRGET": return "0x26";
            case "GETADDR": return "0x27";
            case "PHIZ": return "0x28";
            case "TOGPIN": return "0x29";
            case "PIN2ARR": return "0x2A";
            case "DEF8": return "0x2B";
            case "SET8": return "0x2C";
            case "GET8": return "0x2D";

            default:
                if (token.StartsWith("0X"))
                    return token;

                // numeric → hex token
                if (int.TryParse(token, out int val))
                    return $"0x{val:X}";

                return "0x00"; // safe fallback
        }
    }

    /// <summary>
    /// Sends CMD_ERASE_CHIP_ALL after clearing buffered serial data and confirming upload mode,
    /// then shows a popup for the final reply type. The local list of chip names is not refreshed
    /// here.
    /// </summary>
    public void DeleteAllChips()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open USB port (Access Denied / port in use).");
            return;
        }


        // Discarding both buffers drops stale replies and unsent bytes before the mode check, so
        // the check only reads fresh frames.
        FlushSerial();

        if (!CheckUploadMode()) return;

        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_ERASE_CHIP_ALL, Array.Empty<byte>());

        ShowModal("Erasing all chips... please wait.");

        var resp = WaitUntilDone(seq, 2000);

        switch (resp.Type)
        {
            case ResponseType.Done:
                ShowModal("All chips erased!");
                break;

            case ResponseType.Fail:
                ShowModal("Erase failed during EEPROM write.");
                break;

            case ResponseType.Timeout:
                ShowModal("Timeout waiting for erase completion.");
                break;

            case ResponseType.Retry:
                ShowModal("Device requested RETRY — erase canceled.");
                break;

            default:
                ShowModal("Unexpected erase response: " + resp.Type);
                break;
        }

    }
    /// <summary>
    /// Any error, including serial being null or closed, is swallowed, so this method never throws.
    /// </summary>
    void FlushSerial()
    {
        try
        {
            // Drain both RX and TX buffers
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();
        }
        catch { }
    }
    /// <summary>
    /// selectedChipIndex is cast to ushort, so -1 becomes 65535 and is requested as that index.
    /// </summary>
    public void LoadVetusChip()
    {
        LoadChipByIndex((ushort)selectedChipIndex);
    }

    /// <summary>
    /// Rebuilds listSavedChips from the device after the upload-mode check. FetchChipNames returns
    /// one entry per stored chip, with empty strings where a name could not be read, so list
    /// position equals device index. The selection callback maps a picked name back to an index
    /// with IndexOf, so if two chips share a name the first index is used.
    /// </summary>
    public void GetChipNames()
    {
        if (!CheckUploadMode()) return;

        chipNames.Clear();
        listSavedChips.Clear();
        chipNames = FetchChipNames();

        chipCount = chipNames.Count;

        for (int i = 0; i < chipNames.Count; i++)
            listSavedChips.AddItem(chipNames[i], null);

        listSavedChips.OnItemSelected = (selectedName) =>
        {
            selectedChipIndex = chipNames.IndexOf(selectedName);
        };
    }


    public void DeleteChip()
    {
        DeleteChipByIndex(selectedChipIndex);
    }

    /// <summary>
    /// Deletes one stored chip by index, sent as two bytes with the low byte first, so index 260
    /// goes as 04 01. There is no upload-mode check. DONE and unexpected replies reload the name
    /// list; FAIL returns without a popup.
    /// </summary>
    public void DeleteChipByIndex(int index)
    {

        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        // Stale frames are read off first, so the wait below sees replies to this request.
        DrainSerial();

        byte seq = NextSeq();
        byte[] payload = new byte[2]
        {
        (byte)(index & 0xFF),        // low byte
        (byte)((index >> 8) & 0xFF)  // high byte
        };

        SendCOBSPacket(seq, CMD_DELETE_CHIP, payload);

        var resp = WaitUntilDone(seq, 2000);

        switch (resp.Type)
        {
            case ResponseType.Done:
                GetChipNames();
                ShowModal("Chip erased");
                break;

            case ResponseType.Fail:
                return;

            case ResponseType.Timeout:
                ShowModal("Timeout waiting for erase completion.");
                break;

            case ResponseType.Retry:
                ShowModal("Device requested RETRY — erase canceled.");
                break;

            default:
                GetChipNames();
                ShowModal("Unexpected erase response: " + resp.Type);
                break;
        }
    }







    /// <summary>
    /// Reads chip index back from the device in three requests, for metadata, code and strings, and
    /// fills the form as each one arrives. Missing metadata stops before anything changes. Missing
    /// code stops after the meta fields are filled, leaving the code and strings fields as they
    /// were. The code comes back as one text line per 16-byte instruction, with FUNC and CALL names
    /// restored.
    /// </summary>
    public void LoadChipByIndex(ushort index)
    {


        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }


        byte[] metaBytes = FetchChipMeta(index);
        if (metaBytes == null || metaBytes.Length == 0)
        {
            Debug.LogWarning("No chip metadata received.");
            return;
        }

        // The 128 bytes are laid over ChipMeta, so name, type, pins, image index and code size are
        // read from the fixed offsets 2, 34, 36, 37 and 38.
        ChipMeta meta = BytesToStruct<ChipMeta>(metaBytes);
        // Fill UI

        nameInput.text = meta.name ?? "";

        // type is unsigned, so only the upper bound needs checking; a type out of range leaves the
        // dropdown as it was.
        if (meta.type < typeDropdown.options.Count)
        {
            typeDropdown.value = meta.type;
            typeDropdown.RefreshShownValue();
        }
        // A stored index of 1 selects the first entry; 0 leaves the dropdown unchanged.
        if (meta.imageIndex - 1 >= 0 && meta.imageIndex - 1 < imageDropdown.options.Count)
        {
            imageDropdown.value = meta.imageIndex - 1;
            imageDropdown.RefreshShownValue();
        }

        string targetPinText = meta.numPins.ToString();

        // Find index of that text in dropdown options
        int pinIndex = pinCountDropdown.options.FindIndex(o => o.text == targetPinText);

        // If the pin count isn't in the list, add it so it exists
        if (pinIndex == -1)
        {
            pinCountDropdown.options.Add(new TMP_Dropdown.OptionData(targetPinText));
            pinIndex = pinCountDropdown.options.Count - 1;
        }

        // Set dropdown value to that index
        pinCountDropdown.value = pinIndex;
        pinCountDropdown.RefreshShownValue();







        // CHIP CODE
        byte[] codeBytes = FetchChipCode(index);
        if (codeBytes == null)
        {
            Debug.LogWarning("No code received.");
            return;
        }

        string decompiled = FormatChipCode(codeBytes);
        decompiled = DecompileFuncNames(decompiled);

        codeInput.text = decompiled;


        // STRINGS
        string[] strs = FetchChipStrings(index);

        for (int i = 0; i < 8; i++)
        {
            var box = stringInputs[i];
            string s = (strs != null) ? strs[i] : "";
            box.text = (s == null) ? "" : s;
        }



    }
    // Get number of chips stored on device
    public int ChipCount()
    {

        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return 0;
        }




        // The reply is taken from the next frame whatever its sequence number, so this only works
        // if no other frames are waiting; FetchChipNames drains the port before calling it. The
        // frame must start with RESP_CHIP_COUNT. The count comes from the bytes between the
        // sequence byte and the final byte, read as ASCII digits when they parse, and otherwise as
        // two bytes with the low byte first.
        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_CHIP_COUNT_GUI, Array.Empty<byte>());

        byte[] frame;
        try
        {
            // just read reply; do NOT check seq here
            frame = ReadCOBSFrame();
        }
        catch
        {
            return 0;
        }

        // expect 0xB9 + count bytes
        if (frame.Length < 3 || frame[0] != RESP_CHIP_COUNT)
            return 0;

        // For example, B9 s 31 32 c gives payloadLen 2 and the text '12', so the count is 12. B9 s
        // 0C 00 c fails the text parse, and the binary fallback gives 0x000C = 12.
        int payloadLen = frame.Length - 3;
        if (payloadLen <= 0)
            return 0;

        // ASCII case: "1500"
        string s = Encoding.ASCII.GetString(frame, 2, payloadLen)
                            .Trim('\0', ' ', '\r', '\n');

        if (int.TryParse(s, out int asciiCount))
            return asciiCount;

        // Binary fallback: 2 bytes LSB first (0x?? 0x??)
        if (payloadLen >= 2)
        {
            ushort count =
                (ushort)(frame[2] | (frame[3] << 8));

            return count;
        }

        return 0;
    }





    // Fetch chip names from device
    public List<string> FetchChipNames()
    {
        // Asks for each name in turn, for indexes 0 to ChipCount - 1, each sent as two bytes with
        // the low byte first. Any reply other than a timeout, FAIL or RETRY is decoded as the
        // name; those three add an empty string instead. Once the count is read, the list
        // therefore has exactly that many entries. Names are decoded as ASCII, with trailing
        // zeros, spaces and line ends removed.
        List<string> chipNames = new List<string>();

        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return chipNames;
        }

        DrainSerial();

        int chipCount = ChipCount();
        if (chipCount <= 0) return chipNames;

        for (ushort i = 0; i < chipCount; i++)
        {
            byte[] payload = new byte[]
            {
            (byte)(i & 0xFF),
            (byte)((i >> 8) & 0xFF)
            };

            byte seq = NextSeq();
            SendCOBSPacket(seq, CMD_GET_CHIPS_GUI, payload);

            // allow chip name reply OR error/retry
            var r = WaitForResponse(
                seq,
                new byte[] { RESP_CHIP_NAME, RESP_FAIL, RESP_RETRY },
                1500
            );

            if (r.Type == ResponseType.Timeout ||
                r.Type == ResponseType.Fail ||
                r.Type == ResponseType.Retry)
            {
                Debug.LogWarning($"Failed name fetch @{i}");
                chipNames.Add("");
                continue;
            }

            string nm = Encoding.ASCII
                .GetString(r.Payload ?? Array.Empty<byte>())
                .TrimEnd('\0', ' ', '\r', '\n');

            Debug.Log($"NAME[{i}] => {nm}");
            chipNames.Add(nm);
        }

        return chipNames;
    }


    /// <summary>
    /// Copies the bytes into unmanaged memory and has the marshaller read T from it. Short input is
    /// padded with zeros so a truncated reply still gives a value, and bytes past the struct size
    /// are ignored. PtrToStructure has already copied the data by the time the memory is freed, so
    /// strct is unaffected.
    /// </summary>
    public static T BytesToStruct<T>(byte[] bytes) where T : struct
    {
        int size = Marshal.SizeOf(typeof(T));

        if (bytes.Length < size)
        {
            byte[] padded = new byte[size];
            Array.Copy(bytes, padded, bytes.Length);
            bytes = padded;
        }

        IntPtr unmanagedArray = Marshal.AllocHGlobal(size);
        Marshal.Copy(bytes, 0, unmanagedArray, size);
        T strct = Marshal.PtrToStructure<T>(unmanagedArray);
        Marshal.FreeHGlobal(unmanagedArray);

        return strct;
    }




    // Fetch chip metadata (128 bytes)


    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ChipMeta
    {
        /// <summary>
        /// Pack = 1 keeps the fields back to back: 2 + 32 + 2 + 1 + 1 + 2 + 1 + 87 = 128 bytes, the
        /// size FetchChipMeta gathers. This first field covers the two marker bytes that open the
        /// upload header.
        /// </summary>
        public ushort valid;

        [MarshalAs(
          UnmanagedType.ByValTStr,
          SizeConst = 32)]
        public string name;

        public ushort type;
        public byte numPins;
        public byte imageIndex;
        public ushort codeSize;
        public byte strings_count;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
        public byte[] reserved;
    }
    /// <summary>
    /// Requests the metadata for index, then pulls it in chunks by repeating CMD_SEND_CHIP_META
    /// with a fixed two-byte payload until 128 bytes are collected, draining the port before each
    /// request. Each chunk adds at most the bytes still missing. A failed chunk ends the loop, and
    /// the rest is filled with zeros. It returns null when the first request fails and an empty
    /// array when the port cannot be opened; LoadChipByIndex treats both as missing metadata.
    /// </summary>
    private byte[] FetchChipMeta(ushort index)
    {



        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return Array.Empty<byte>();
        }


        DrainSerial();

        // Request meta header with index
        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_SEND_CHIP_META, new byte[]
        {
        (byte)(index & 0xFF), (byte)((index >> 8) & 0xFF)
        });


        var r0 = WaitForResponse(seq, new byte[] { RESP_CHIP_META, RESP_FAIL, RESP_RETRY }, 1500);

        if (r0.Type == ResponseType.Timeout ||
            r0.Type == ResponseType.Fail ||
            r0.Type == ResponseType.Retry)
        {
            Debug.LogWarning("Meta header failed.");
            return null;
        }

        List<byte> buffer = new List<byte>(128);

        // Read chunks until 128 bytes
        while (buffer.Count < 128)
        {
            DrainSerial();

            byte s = NextSeq();
            SendCOBSPacket(s, CMD_SEND_CHIP_META, new byte[] { 0xAA, 0xAA });

            var resp = WaitForResponse(s, new byte[] { RESP_CHIP_META, RESP_FAIL, RESP_RETRY }, 1500);

            if (resp.Type == ResponseType.Timeout ||
                resp.Type == ResponseType.Fail ||
                resp.Type == ResponseType.Retry)
            {
                Debug.LogWarning("Meta chunk failed.");
                break;
            }

            // take only what is still missing
            if (resp.Payload != null && resp.Payload.Length > 0)
            {
                int need = 128 - buffer.Count;
                int take = Mathf.Min(resp.Payload.Length, need);
                buffer.AddRange(new ArraySegment<byte>(resp.Payload, 0, take));
            }
        }

        // Pad if needed (should not happen if device sends full)
        byte[] tmp = buffer.ToArray();
        if (tmp.Length < 128)
        {
            byte[] padded = new byte[128];
            Array.Copy(tmp, padded, tmp.Length);
            return padded;
        }
        if (tmp.Length > 128)
        {
            Array.Resize(ref tmp, 128);
        }
        return tmp;

    }

    /// <summary>
    /// Reads a chip's program. The payload of the first reply starts with the code size, two bytes
    /// with the low byte first, and chunk requests follow until that many bytes have arrived. Each
    /// chunk adds at most 48 bytes, never more than is still missing, and never the payload's last
    /// byte, so 100 bytes of code arrive as 48, 48 and 4. A first reply with fewer than two payload
    /// bytes, which includes a timeout, returns null. A failed chunk ends the loop and returns the
    /// bytes collected so far.
    /// </summary>
    private byte[] FetchChipCode(ushort index)
    {



        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return Array.Empty<byte>();
        }


        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_SEND_CHIP_CODE, new byte[]
        {
        (byte)(index & 0xFF), (byte)((index >> 8) & 0xFF)
        });

        var r = WaitForResponse(seq, new byte[] { RESP_CHIP_CODE }, 4000);

        // if header failed we can't trust codeSize -> do NOT allocate
        if (r.Type == ResponseType.Fail || r.Payload == null || r.Payload.Length < 2)
            return null;

        int codeSize = r.Payload[0] | (r.Payload[1] << 8);

        // nothing to fetch
        if (codeSize <= 0)
            return Array.Empty<byte>();

        List<byte> buf = new List<byte>(codeSize);

        while (buf.Count < codeSize)
        {

            byte s = NextSeq();
            // request next chunk
            SendCOBSPacket(s, CMD_SEND_CHIP_CODE, new byte[] { 0xAA, 0xAA });

            var resp = WaitForResponse(s, new byte[] { RESP_CHIP_CODE }, 4000);

            if (resp.Type == ResponseType.Fail || resp.Payload == null || resp.Payload.Length < 2)
                break;

            // at most 48 data bytes per chunk, only what's missing, and only what came before the CRC
            int toCopy = Mathf.Min(Mathf.Min(codeSize - buf.Count, 48), resp.Payload.Length - 1);

            for (int i = 0; i < toCopy; i++)
                buf.Add(resp.Payload[i]);
        }

        Debug.Log($"FetchChipCode: got {buf.Count}/{codeSize} bytes");
        return buf.ToArray();
    }


    /// <summary>
    /// Reverses ParseWord for one argument; the top two bits choose the form. 0x80000003 gives
    /// '#R3', 0xC0000003 gives '#RR3' and 0x1F gives '0x1F'. A value with only bit 30 set, such as
    /// 0x40000000, does not match either tag and prints as plain hex.
    /// </summary>
    private string PrettyValue(uint v)
    {
        uint tag = v & 0xC0000000;


        if (tag == 0x80000000) // register MOS_PARAM
            return $"#R{(v & 0x7FFFFFFF)}";

        if (tag == 0xC0000000) // register-register
            return $"#RR{(v & 0x3FFFFFFF)}";


        // Plain unsigned integer
        if (v == 0)
            return "0x0";

        return "0x" + v.ToString("X");
    }
    /// <summary>
    /// Adds '0x0' until there are four tokens, and leaves longer arrays as they are; GetCodeBytes
    /// reads only the first four tokens.
    /// </summary>
    private static string[] PadArgs(string[] parts)
    {
        var tmp = new List<string>(parts);
        while (tmp.Count < 4)
            tmp.Add("0x0");

        return tmp.ToArray();
    }
    /// <summary>
    /// Turns code bytes into text, one line per 16 bytes: the first word names the opcode through
    /// ReverseNormalizeToken, and the three arguments print as raw hex. 01 00 00 00 05 00 00 00 01
    /// 00 00 00 00 00 00 00 becomes 'SETPIN 0x5 0x1 0x0'. Register arguments show their tagged
    /// value, 0x80000002 instead of #R2, and ParseWord reads that back to the same word. Fewer than
    /// 16 bytes gives null, and bytes after the last whole instruction are dropped.
    /// </summary>
    public string FormatChipCode(byte[] codeBytes)
    {
        if (codeBytes == null || codeBytes.Length < 16)
            return null;

        int words = codeBytes.Length / 16;
        var sb = new System.Text.StringBuilder(words * 24);

        for (int i = 0; i < words; i++)
        {
            int o = i * 16;

            uint opRaw = BitConverter.ToUInt32(codeBytes, o + 0);
            uint a1 = BitConverter.ToUInt32(codeBytes, o + 4);
            uint a2 = BitConverter.ToUInt32(codeBytes, o + 8);
            uint a3 = BitConverter.ToUInt32(codeBytes, o + 12);

            // X2 pads to two digits so small opcodes match labels such as 0X01. Values above 0xFF
            // keep all their digits and come back as hex.
            string opHex = "0x" + opRaw.ToString("X2");
            string opStr = ReverseNormalizeToken(opHex);   // SETPIN, LEDON, ENDIF, PHIZ, etc.

            // arg1/2/3 stay as numbers/regs like before
            sb.Append(opStr).Append(' ')
              .Append("0x").Append(a1.ToString("X")).Append(' ')
              .Append("0x").Append(a2.ToString("X")).Append(' ')
              .Append("0x").Append(a3.ToString("X")).Append('\n');
        }

        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Requests the eight strings one at a time with a three-byte payload: index low byte, index
    /// high byte, slot number. Each slot is filled from the reply text up to its first zero byte. A
    /// failed or empty reply leaves that slot as an empty string, so once the port is open the
    /// result always has eight entries.
    /// </summary>
    private string[] FetchChipStrings(ushort index)
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return Array.Empty<string>();
        }

        string[] result = new string[8];

        for (int i = 0; i < 8; i++)
        {
            byte seq = NextSeq();
            SendCOBSPacket(seq, CMD_SEND_CHIP_STRINGS, new byte[]
            {
            (byte)(index & 0xFF),
            (byte)((index >> 8) & 0xFF),
            (byte)i
            });

            var r = WaitForResponse(seq, new byte[] { RESP_CHIP_STRINGS, RESP_FAIL, RESP_RETRY }, 1500);

            if (r.Type == ResponseType.Timeout ||
                r.Type == ResponseType.Fail ||
                r.Type == ResponseType.Retry)
            {
                result[i] = "";
                continue;
            }

            if (r.Payload == null || r.Payload.Length == 0)
            {
                result[i] = "";
                continue;
            }

            string s = CleanString(r.Payload);
            result[i] = s;


        }

        return result;
    }

    /// <summary>
    /// Decodes up to the first zero byte as ASCII. With no zero the whole payload is used,
    /// including its last byte; a payload that starts with zero gives an empty string.
    /// </summary>
    private string CleanString(byte[] raw)
    {
        if (raw == null || raw.Length == 0) return "";

        // Find first zero
        int n = Array.IndexOf(raw, (byte)0);

        // No zeros found → raw is fully valid
        if (n < 0)
            n = raw.Length;

        // Zero at index 0 → no valid string
        if (n == 0)
            return "";

        return Encoding.ASCII.GetString(raw, 0, n);
    }






    /// <summary>
    /// Assembles text without any DIM or FUNC/CALL handling. Lines with fewer than four tokens are
    /// skipped, and every token after the opcode adds a word, so a five-token line gives 20 bytes.
    /// Splitting is on spaces only, so a tab-separated line counts as fewer tokens.
    /// </summary>
    public byte[] GetCodeBytesString(string codeText)
    {
        string[] lines = codeText.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        List<byte> bytes = new List<byte>();

        foreach (string line in lines)
        {
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) continue;

            // Opcode normalize
            uint opcode = Convert.ToUInt32(NormalizeToken(parts[0]), 16);
            bytes.AddRange(BitConverter.GetBytes(opcode));

            // Arg0-3 = raw tokens unchanged
            for (int i = 1; i < parts.Length; i++)
            {
                // Convert hex to raw number
                uint val = ParseWord(parts[i]);
                bytes.AddRange(BitConverter.GetBytes(val));
            }
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// Prints an instruction from its opcode and three words, using a name table of its own.
    /// Several names differ from those NormalizeToken accepts: 0x44 prints as REGADD, while
    /// NormalizeToken maps ADD to 0x44. This table also names 0x04, 0x14 and 0x15. Opcodes not
    /// listed print as hex.
    /// </summary>
    private string FormatInstruction(uint opcode, uint a1, uint a2, uint a3)
    {
        switch (opcode)
        {

            case 0x01: return $"SETPIN 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x02: return $"SETIN 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x03: return $"RDPIN 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x04: return $"TEND 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x05: return $"MULTIO 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x06: return $"MULTII 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x07: return $"MULTIHI 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x08: return $"MULTILO 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x09: return $"SETOUT 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x0B: return $"ASAFE 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x0D: return $"GOSTRT 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x0E: return $"ALLDIR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x0F: return $"ALLEVEL 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x10: return $"LOOP 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x11: return $"ENDLOOP 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x13: return $"BRKLOOP 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x14: return $"WAITUS 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x15: return $"WAITMS 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x16: return $"DELUS 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x17: return $"DELMS 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x18: return $"WHILE 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x19: return $"ENDWHL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x1A: return $"JMP 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x1B: return $"DOUNTIL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x1C: return $"ENDUNTIL 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x1D: return $"CLKST 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x1E: return $"CLKSTP 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x20: return $"ADDRBIT 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x21: return $"SETADDR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x27: return $"GETADDR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x22: return $"DEFADDR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x28: return $"PHIZ 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x29: return $"TOGPIN 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x23: return $"ADDRCLR 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x25: return $"ARRADD 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x26: return $"ARRGET 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x2A: return $"PIN2ARR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x2B: return $"DEF8 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x2C: return $"SET8 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x2D: return $"GET8 0x{a1:X} 0x{a2:X} 0x{a3:X}";


            case 0x40: return $"REGLOD 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x41: return $"REGCLR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x42: return $"REGINC 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x43: return $"REGDEC 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x44: return $"REGADD 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x45: return $"REGSUB 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x46: return $"REGMUL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x47: return $"REGDIV 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x49: return $"RNG 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x4A: return $"BITAND 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x4B: return $"BITOR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x4C: return $"BITSHL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x4D: return $"BITSHR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x4E: return $"BITNOT 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x4F: return $"BITXOR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x50: return $"IF 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x51: return $"ENDIF 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x60: return $"SHOSTR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x61: return $"FILSCR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x63: return $"TXTCOL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x64: return $"PROG 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x68: return $"BLINKON 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x69: return $"BLINKOFF 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x6A: return $"BTNPR 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x6B: return $"BTNWT 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x6C: return $"LEDON 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0x6D: return $"LEDOFF 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0x6F: return $"UDSCRN 0x{a1:X} 0x{a2:X} 0x{a3:X}";

            case 0xF0: return $"ENDTEST 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0xF2: return $"PASSFAIL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0xC1: return $"FUNC 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0xC2: return $"ENDFUNC 0x{a1:X} 0x{a2:X} 0x{a3:X}";
            case 0xC3: return $"CALL 0x{a1:X} 0x{a2:X} 0x{a3:X}";
        }

        return $"0x{opcode:X} 0x{a1:X} 0x{a2:X} 0x{a3:X}";
    }



    /// <summary>
    /// Zero is handled first, since TrimStart('0') on "0" would leave an empty string; other values
    /// print without leading zeros.
    /// </summary>
    string FormatHex(uint value)
    {
        if (value == 0) return "0x0";
        return "0x" + value.ToString("X").TrimStart('0');
    }

    /// <summary>
    /// Any value with the top bit set prints as a register using only its low byte, so 0x80000105
    /// gives '#R5', and a value carrying the 0xC0000000 tag also prints as '#R'.
    /// </summary>
    string DecodeArg(uint value)
    {
        if ((value & 0x80000000) != 0)
        {
            int reg = (int)(value & 0xFF);
            return $"#R{reg}";
        }

        return $"0x{value:X}".Replace("0X", "0x");
    }
    /// <summary>
    /// Prints code as 32-bit words, four to a line, decoding register tags as PrettyValue does.
    /// Bytes past the last whole word are shown after '// tail'. With 18 bytes, one line of four
    /// words is followed by '// tail' and the last two bytes in hex.
    /// </summary>
    private string FormatCodeForTextBox(byte[] code)
    {
        if (code == null || code.Length == 0)
            return string.Empty;

        var sb = new StringBuilder(code.Length * 3);

        int wordCount = code.Length / 4;
        for (int i = 0; i < wordCount; i++)
        {
            uint w = BitConverter.ToUInt32(code, i * 4);

            string token;
            uint tag = w & 0xC0000000;

            if (tag == 0x80000000)
                token = $"#R{w & 0x7FFFFFFF}";
            else if (tag == 0xC0000000)
                token = $"#RR{w & 0x3FFFFFFF}";
            else if (w == 0)
                token = "0x0";
            else
                token = "0x" + w.ToString("X").TrimStart('0');

            sb.Append(token);

            if ((i + 1) % 4 == 0)
                sb.AppendLine();
            else
                sb.Append(' ');
        }

        // handle leftover bytes (not full 4)
        int tail = code.Length % 4;
        if (tail > 0)
        {
            if (wordCount % 4 != 0) sb.Append(' ');
            sb.Append("// tail ");
            for (int i = code.Length - tail; i < code.Length; i++)
            {
                sb.Append(code[i].ToString("X2"));
                if (i + 1 < code.Length) sb.Append(' ');
            }
        }

        return sb.ToString();
    }




    /// <summary>
    /// Works like FormatChipCode but decodes registers and reads opcodes through DecodeOpcode,
    /// which drops leading zeros. 0x50 gives IF, while 0x01 becomes '0x1', which matches no label
    /// and stays numeric. Fewer than 16 bytes give an empty string, and partial instructions are
    /// skipped.
    /// </summary>
    private string FormatDecodedCode(byte[] code)
    {
        if (code == null || code.Length < 16)
            return string.Empty;

        StringBuilder sb = new StringBuilder(code.Length * 3);
        int words = code.Length / 4;

        for (int i = 0; i + 3 < words; i += 4)
        {
            uint opRaw = BitConverter.ToUInt32(code, i * 4);
            uint a1Raw = BitConverter.ToUInt32(code, (i + 1) * 4);
            uint a2Raw = BitConverter.ToUInt32(code, (i + 2) * 4);
            uint a3Raw = BitConverter.ToUInt32(code, (i + 3) * 4);

            string op = DecodeOpcode(opRaw);
            string a1 = DecodeValue(a1Raw);
            string a2 = DecodeValue(a2Raw);
            string a3 = DecodeValue(a3Raw);

            sb.AppendLine($"{op} {a1} {a2} {a3}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds '0x' plus hex without leading zeros. Zero would be left as '0x' after trimming, so it
    /// is set back to '0x0'.
    /// </summary>
    private string DecodeOpcode(uint op)
    {
        string hex = "0x" + op.ToString("X").TrimStart('0');
        if (hex == "0x") hex = "0x0";

        // reuse ONE mapping table for both directions
        return ReverseNormalizeToken(hex);
    }


    /// <summary>
    /// Uses the same tag rules as PrettyValue, so the output parses back through ParseWord to the
    /// same word.
    /// </summary>
    private string DecodeValue(uint w)
    {
        uint tag = w & 0xC0000000;

        if (tag == 0x80000000)                 // #Rn
            return $"#R{(w & 0x7FFFFFFF)}";

        if (tag == 0xC0000000)                 // #RRn
            return $"#RR{(w & 0x3FFFFFFF)}";

        // plain unsigned
        if (w == 0)
            return "0x0";

        return "0x" + w.ToString("X").TrimStart('0');
    }

    /// <summary>
    /// Fills the form from a chip file for the multi-file upload. It uses the same exact lower-case
    /// headers as LoadChipFile, but it trims each line, skips blank ones and maps the first token
    /// of each code line back to a mnemonic. Code therefore loses its indentation and gains names,
    /// such as SETPIN for 0x01. Unlike LoadChipFile it shows no success popup. A missing or empty
    /// file shows a popup and leaves the form as it was.
    /// </summary>
    public void LoadFile_Batch(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            ShowModal("File not found or invalid path.");
            return;
        }

        string[] lines = File.ReadAllLines(filePath);
        if (lines.Length == 0)
        {
            ShowModal("File is empty.");
            return;
        }

        string chipName = "";
        int pins = 0, type = 0, imageIndex = 0;
        string codeText = "";
        string[] strs = new string[8];
        for (int i = 0; i < 8; i++) strs[i] = "";
        string section = "";

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();

            // Skip empty
            if (string.IsNullOrEmpty(line))
                continue;

            // Section headers
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.ToLowerInvariant();
                continue;
            }

            // META
            if (section == "[meta]")
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;

                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();

                if (key == "name") chipName = val;
                else if (key == "pins") int.TryParse(val, out pins);
                else if (key == "type") int.TryParse(val, out type);
                else if (key == "imageindex") int.TryParse(val, out imageIndex);

                continue;
            }

            // CODE
            if (section == "[code]")
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;


                string[] parts = line.Split(new[] { ' ', '\t' });
                if (parts.Length > 0)
                    parts[0] = ReverseNormalizeToken(parts[0]);

                // JOIN TOKENS BACK TOGETHER
                string normalizedLine = string.Join(" ", parts);

                // Lowercase x in hex prefix
                normalizedLine = normalizedLine.Replace("0X", "0x");

                codeText += normalizedLine + "\n";

                continue;
            }

            // STRINGS
            if (section == "[strings]")
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    string key = line.Substring(0, eq).Trim();
                    // The line is already trimmed, so the value keeps only the spaces right after
                    // '=': '0= hi' gives ' hi'.
                    string val = line.Substring(eq + 1).TrimEnd('\r', '\n');

                    if (int.TryParse(key, out int idx) && idx >= 0 && idx < 8)
                        strs[idx] = val;
                }

                continue;
            }
        }

        // Apply to UI
        nameInput.text = chipName;
        fileNameInput.text = chipName;

        codeInput.text = codeText.TrimEnd();

        if (pins > 0)
        {
            int pinIndex = pinCountDropdown.options.FindIndex(o => o.text == pins.ToString());
            if (pinIndex < 0)
            {
                pinCountDropdown.options.Add(new TMP_Dropdown.OptionData(pins.ToString()));
                pinIndex = pinCountDropdown.options.Count - 1;
            }

            pinCountDropdown.value = pinIndex;
            pinCountDropdown.RefreshShownValue();
        }

        if (type >= 0 && type < typeDropdown.options.Count)
            typeDropdown.value = type;

        if (imageIndex - 1 >= 0 && imageIndex - 1 < imageDropdown.options.Count)
            imageDropdown.value = imageIndex - 1;

        for (int i = 0; i < stringInputs.Length; i++)
            stringInputs[i].text = strs[i];
    }


    /// <summary>
    /// Performs UploadChip's header, strings, length and code steps for one file of a multi-file
    /// run. It skips the upload-mode check, which StartMultiUpload does once, and shows no success
    /// popup; a failure still shows a popup and stops this file. It reads the form, so
    /// LoadFile_Batch must run first, and it sends the strings through MultiUploadStrings.
    /// </summary>
    public void UploadChips_Batch()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        // Build metadata
        string name = nameInput.text;
        ushort pins = 0;
        ushort.TryParse(pinCountDropdown.options[pinCountDropdown.value].text, out pins);

        ushort type = (ushort)typeDropdown.value;
        ushort imageIndex = (ushort)(imageDropdown.value + 1);

        byte[] codeBytes = GetCodeBytes(codeInput);

        byte[] meta = new byte[CHIP_METADATA_SIZE + 1];
        int o = 0;

        meta[o++] = 0x5A;
        meta[o++] = 0xA5;

        Array.Clear(meta, o, 32);
        byte[] nb = Encoding.ASCII.GetBytes(name);
        Array.Copy(nb, 0, meta, o, Math.Min(32, nb.Length));
        o += 32;

        BitConverter.GetBytes(type).CopyTo(meta, o); o += 2;
        meta[o++] = (byte)pins;
        meta[o++] = (byte)imageIndex;

        ushort codeSize = (ushort)codeBytes.Length;
        BitConverter.GetBytes(codeSize).CopyTo(meta, o); o += 2;

        meta[o++] = 0;

        // Send META (same for all)
        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_META_USB_TEST, meta);
        if (!WaitUntilDone(seq, 2000).IsDone)
        {
            ShowModal("Metadata upload failed.");
            return;
        }

        BuildChipStringBuffer();
        if (!MultiUploadStrings())
        {
            ShowModal("String upload failed.");
            return;
        }

        byte chdr = NextSeq();
        byte[] lenBytes = BitConverter.GetBytes(codeSize);
        SendCOBSPacket(chdr, CMD_TEST_LENGTH, lenBytes);
        if (!WaitUntilDone(chdr, 2000).IsDone)
        {
            ShowModal("Code header failed.");
            return;
        }

        int offset = 0;
        while (offset < codeBytes.Length)
        {
            int chunk = Math.Min(63, codeBytes.Length - offset);
            byte[] data = new byte[chunk];
            Array.Copy(codeBytes, offset, data, 0, chunk);

            bool ok = false;
            while (!ok)
            {
                byte s = NextSeq();
                SendCOBSPacket(s, CMD_LOAD_USB_TEST, data);

                var resp = WaitUntilDone(s, 2000);

                if (resp.IsDone)
                {
                    ok = true;
                }
                else if (resp.IsRetry)
                {
                    Debug.Log($"Retry chunk at offset {offset}");
                    continue;
                }
                else
                {
                    ShowModal($"Upload failed at chunk {offset}");
                    return;
                }
            }

            offset += chunk;
        }

        // ---------------------------------------
        // SUCCESS
        // ---------------------------------------
        Debug.Log("Chip upload complete.");
    }

    /// <summary>
    /// Sends the save command for the chip just uploaded, the same CMD_SAVE_CHIP_GUI that
    /// SaveCurrentChip sends, and shows a popup only when no DONE comes back.
    /// </summary>
    public void SaveBatch()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }


        byte seq = NextSeq();

        SendCOBSPacket(seq, CMD_SAVE_CHIP_GUI, Array.Empty<byte>());
        if (!WaitUntilDone(seq, 2000).IsDone)
        {
            ShowModal("Code header failed.");
            return;
        }
    }

    /// <summary>
    /// Tells the device that the batch is finished with CMD_SAVE_BATCH_DONE; the reply is waited
    /// for but not checked.
    /// </summary>
    public void SaveBatchDone()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return;
        }

        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_SAVE_BATCH_DONE, Array.Empty<byte>());
        WaitUntilDone(seq, 2000);

    }



    /// <summary>
    /// Runs the per-file uploads one after another, and each DoMultiUpload finishes before the next
    /// starts. Then it waits one second and sends the batch-done command. The loop bound is
    /// fileUploadCount, which was fixed when the run started.
    /// </summary>
    private IEnumerator Runner()
    {
        for (int i = 0; i < fileUploadCount; i++)
        {
            Debug.Log($"RUNNER: Starting file {i + 1}/{fileUploadCount}");
            yield return StartCoroutine(DoMultiUpload(i));
        }

        yield return new WaitForSeconds(1f);
        yield return StartCoroutine(Co_SaveBatchDone());
        Debug.Log("RUNNER: All uploads complete.");
    }



    /// <summary>
    /// Checks upload mode once for the whole run, counts the rows under contentParent and starts
    /// Runner. With no rows it only logs a warning.
    /// </summary>
    public void StartMultiUpload()
    {
        if (!CheckUploadMode()) return;



        fileUploadCount = contentParent.childCount; // existing rows only
        if (fileUploadCount == 0)
        {
            Debug.LogWarning("No files to upload.");
            return;
        }

        StartCoroutine(Runner());
    }




    /// <summary>
    /// Handles list row fileNum: load its file into the form, wait 1 s, upload, wait 4 s, save,
    /// wait 0.5 s. Each step is a blocking call inside a coroutine that finishes in the same frame,
    /// so these waits are the only points where Unity can update the screen between steps.
    /// </summary>
    private IEnumerator DoMultiUpload(int fileNum)
    {
        Debug.Log($"UPLOAD #{fileNum}: Starting...");

        // Rows are looked up by position when this file starts, so removing rows during a run
        // changes which file each index reaches.
        ListBoxItem item = contentParent.GetChild(fileNum).GetComponent<ListBoxItem>();
        if (item == null || string.IsNullOrWhiteSpace(item.filePath))
        {
            Debug.LogWarning($"UPLOAD #{fileNum}: Missing ListBoxItem or filePath.");
            yield break;
        }

        string path = item.filePath;

        // Load + parse
        yield return StartCoroutine(Co_LoadFile_Batch(path));
        Debug.Log($"UPLOAD #{fileNum}: Loaded file.");

        yield return new WaitForSeconds(1f);

        yield return StartCoroutine(Co_UploadChipBatch());
        Debug.Log($"UPLOAD #{fileNum}: Uploaded.");

        yield return new WaitForSeconds(4f);

        yield return StartCoroutine(Co_SaveBatch());
        Debug.Log($"UPLOAD #{fileNum}: Saved.");

        yield return new WaitForSeconds(0.5f);

        Debug.Log($"UPLOAD #{fileNum}: COMPLETE.");
    }
    /// <summary>
    /// Waits one frame, runs SaveCurrentChip, then waits 0.25 s. done is already true when the loop
    /// is reached, so the coroutine ends after that wait.
    /// </summary>
    private IEnumerator SaveChipCoroutine()
    {
        bool done = false;

        yield return null; // let Unity breathe one frame

        SaveCurrentChip();

        // small wait so serial buffer clears
        yield return new WaitForSeconds(0.25f);

        done = true;

        while (!done)
            yield return null;
    }

    /// <summary>
    /// Like the three wrappers below, this runs its method immediately and ends in the same frame;
    /// it exists so callers can chain steps with yield return.
    /// </summary>
    private IEnumerator Co_LoadFile_Batch(string fileName)
    {
        LoadFile_Batch(fileName);
        yield break;
    }

    private IEnumerator Co_UploadChipBatch()
    {
        UploadChips_Batch();
        yield break;
    }

    private IEnumerator Co_SaveBatch()
    {
        SaveBatch();
        yield break;
    }

    private IEnumerator Co_SaveBatchDone()
    {
        SaveBatchDone();
        yield break;
    }



    /// <summary>
    /// Writes a slot the same way as SetChipString, for BuildChipStringBuffer in the batch path:
    /// index 0 covers bytes 0-63, and text is cut to 63 ASCII bytes after the slot is zeroed.
    /// </summary>
    private void SetChipStrings(int index, string value)
    {
        if (index < 0 || index >= 8)
            return;

        if (value == null)
            value = "";

        int offset = index * 64;

        // encode ASCII
        byte[] raw = Encoding.ASCII.GetBytes(value);

        // copy up to 63 bytes (leave room for null terminator)
        int copyLen = Math.Min(raw.Length, 63);

        // clear the full 64-byte slot
        for (int i = 0; i < 64; i++)
            chipStringBuffer[offset + i] = 0;

        Array.Copy(raw, 0, chipStringBuffer, offset, copyLen);

        // null-terminate
        chipStringBuffer[offset + copyLen] = 0;
    }



    private void BuildChipStringBuffer()
    {
        for (int i = 0; i < 8; i++)
            SetChipStrings(i, stringInputs[i].text);
    }

    /// <summary>
    /// Runs the same BEGIN, nine chunks, END exchange as UploadAllStrings, with its own connection
    /// check. It rebuilds chipStringBuffer from the form first, so it sends the strings that
    /// LoadFile_Batch just placed there.
    /// </summary>
    private bool MultiUploadStrings()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return false;
        }

        // Build the 512-byte strings payload
        BuildChipStringBuffer();

        // ---------------------------
        // 1) SEND STR_BEGIN
        // ---------------------------
        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_CHIP_STR_BEGIN, new byte[0]);

        if (!WaitUntilDone(seq, 2000).IsDone)
            return false;

        // ---------------------------
        // 2) SEND STRINGS CHUNKS
        // ---------------------------
        for (int pos = 0; pos < 512; pos += 63)
        {
            int chunkSize = Math.Min(63, 512 - pos);

            byte[] chunk = new byte[chunkSize];
            Array.Copy(chipStringBuffer, pos, chunk, 0, chunkSize);

            bool ok = false;

            while (!ok)
            {
                byte seq2 = NextSeq();
                SendCOBSPacket(seq2, CMD_CHIP_STR_CHUNK, chunk);

                // Wait for firmware to approve THIS sequence
                var resp = WaitUntilDone(seq2, 2000);

                if (resp.IsDone)
                    ok = true;
                else if (resp.IsRetry)
                    continue;            // resend same chunk
                else
                    return false;        // failure or timeout
            }
        }

        // ---------------------------
        // 3) SEND STR_END
        // ---------------------------
        byte seq3 = NextSeq();
        SendCOBSPacket(seq3, CMD_CHIP_STRINGS_END, new byte[0]);

        if (!WaitUntilDone(seq3, 2000).IsDone)
            return false;

        return true;
    }

    /// <summary>
    /// Asks whether the device is in upload mode and waits up to 1 s. Only reply code 5, which maps
    /// to UploadMode, passes. Code 6, a timeout, or a matching DONE, ACK, RETRY or FAIL all show
    /// the same popup and return false.
    /// </summary>
    private bool CheckUploadMode()
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return false;
        }


        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_UPLOAD_MODE_CHECK, Array.Empty<byte>());

        var r = WaitForResponse(seq, new byte[] { RESP_UPLOAD_MODE_OK, RESP_UPLOAD_MODE_BAD }, 1000);
        if (r.Type == ResponseType.UploadMode)
            return true;

        ShowModal("Device is NOT in upload mode.\nEnable upload mode on the PCB first.");
        return false;
    }


    /// <summary>
    /// Checks only for the 0x prefix and at least one more character; the digits themselves are not
    /// checked.
    /// </summary>
    static bool IsHexToken(string tok)
    {
        return tok.Length >= 3 && tok[0] == '0' && (tok[1] == 'x' || tok[1] == 'X');
    }

    /// <summary>
    /// Accepts '#R' or '#r' followed by one or more digits and nothing else. '#RR5' fails because
    /// its third character is not a digit, so DIM values cannot use the #RR form.
    /// </summary>
    static bool IsRegisterToken(string tok)
    {
        // Supports #Rn
        if (tok.Length < 3) return false;
        if (tok[0] != '#') return false;
        if (!(tok[1] == 'R' || tok[1] == 'r')) return false;

        for (int i = 2; i < tok.Length; i++)
            if (!char.IsDigit(tok[i])) return false;

        return true;
    }
    /// <summary>
    /// Removes block comments and 'DIM NAME VALUE' lines, then replaces every token equal to a DIM
    /// name, on any line and in any position, with its value. All DIMs are collected before any
    /// replacement, so a name can be used above its definition. 'DIM LED 0x0D' plus 'SETPIN LED
    /// 0x1' gives 'SETPIN 0x0D 0x1'. Names match with case, only lines starting with upper-case
    /// 'DIM ' count as definitions, and a malformed, non-hex/register or repeated DIM throws with
    /// its 1-based line number.
    /// </summary>
    static string ExpandDimsForUpload(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";

        // Normalize newlines and split
        string[] lines = raw
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n');

        // strip /* ... */ block comments (multi-line supported)
        bool inComment = false;
        for (int i = 0; i < lines.Length; i++)
            lines[i] = StripBlockComments(lines[i], ref inComment);

        var dims = new Dictionary<string, string>(StringComparer.Ordinal);

        var outLines = new List<string>(lines.Length);

        // PASS 1: collect DIMs + build outLines WITHOUT DIM lines
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            string trimmed = line.Trim();

            if (trimmed.StartsWith("DIM ", StringComparison.Ordinal))
            {
                var toks = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (toks.Length != 3)
                    throw new Exception($"DIM syntax error on line {i + 1}: expected 'DIM NAME VALUE'");

                string name = toks[1];
                string value = toks[2];

                if (!IsHexToken(value) && !IsRegisterToken(value))
                    throw new Exception($"DIM '{name}' value must be 0x.. or #R.. (line {i + 1})");

                if (dims.ContainsKey(name))
                    throw new Exception($"DIM '{name}' redefined (line {i + 1})");

                dims[name] = value;

                // IMPORTANT: DO NOT RE-ADD THIS DIM LINE TO OUTPUT
                continue;
            }

            outLines.Add(line);
        }

        // PASS 2: replace tokens in EVERY remaining line (including JMP-only lines)
        for (int li = 0; li < outLines.Count; li++)
        {
            string line = outLines[li];
            if (string.IsNullOrWhiteSpace(line)) continue;

            var toks = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int t = 0; t < toks.Length; t++)
            {
                if (dims.TryGetValue(toks[t], out string val))
                    toks[t] = val;
            }

            // Rejoining with single spaces drops indentation and turns tabs into spaces, so later
            // steps see tokens separated by one space.
            outLines[li] = string.Join(" ", toks);
        }

        return string.Join("\n", outLines);
    }








    private string DecompileFuncNames(string raw)
    {
        string normalized = (raw ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = normalized.Split('\n');

        // Track instruction address so CALL addr -> matching FUNC
        var addrToFunc = new Dictionary<int, string>();
        int instrAddr = 0;

        // PASS 0: find "FUNC 0x... 0x... 0x..." lines
        for (int i = 0; i < lines.Length; i++)
        {
            string t = lines[i].Trim();
            if (t.Length == 0) continue;

            instrAddr++; // each opcode line counts as one 16-byte entry

            var toks = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length >= 4 &&
                toks[0].Equals("FUNC", StringComparison.OrdinalIgnoreCase) &&
                TryParseHexU32(toks[1], out uint w0) &&
                TryParseHexU32(toks[2], out uint w1) &&
                TryParseHexU32(toks[3], out uint w2))
            {
                string fname = UnpackName12(w0, w1, w2);
                if (!string.IsNullOrEmpty(fname) && !addrToFunc.ContainsKey(instrAddr))
                    addrToFunc[instrAddr] = fname;
            }
        }

        // PASS 1: rewrite
        var sb = new StringBuilder(normalized.Length + 64);

        instrAddr = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            string original = lines[i];
            string t = original.Trim();

            if (t.Length == 0)
            {
                sb.AppendLine(original);
                continue;
            }

            instrAddr++; // count this executable line

            var toks = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (toks.Length == 0)
            {
                sb.AppendLine(original);
                continue;
            }

            string op = toks[0];

            // Convert FUNC addr...
            if (op.Equals("FUNC", StringComparison.OrdinalIgnoreCase) &&
                toks.Length >= 4 &&
                TryParseHexU32(toks[1], out uint fw0) &&
                TryParseHexU32(toks[2], out uint fw1) &&
                TryParseHexU32(toks[3], out uint fw2))
            {
                string fname = UnpackName12(fw0, fw1, fw2);
                if (!string.IsNullOrEmpty(fname))
                {
                    sb.Append("FUNC ").Append(fname).AppendLine();
                    continue;
                }
            }

            // Convert ENDFUNC addr...
            if (op.Equals("ENDFUNC", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("ENDFUNC").AppendLine();
                continue;
            }

            // Convert CALL addr -> CALL NAME (using addr lookup)
            if ((op.Equals("CALL", StringComparison.OrdinalIgnoreCase) ||
                 op.Equals("CALL_FUNC", StringComparison.OrdinalIgnoreCase)) &&
                toks.Length >= 2 &&
                TryParseHexRow(toks[1], out int targetRow))
            {


                if (addrToFunc.TryGetValue(targetRow, out string callName))
                {
                    sb.Append("CALL ").Append(callName).AppendLine();
                    continue;
                }
            }

            // everything else unchanged
            sb.AppendLine(original);
        }

        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// True for non-empty tokens made only of upper-case letters, digits and underscores;
    /// lower-case letters fail.
    /// </summary>
    static bool LooksLikeOpcodeToken(string tok)
    {
        if (string.IsNullOrEmpty(tok)) return false;
        for (int i = 0; i < tok.Length; i++)
        {
            char c = tok[i];
            bool ok = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
            if (!ok) return false;
        }
        return true;
    }

    // expects "0x...."
    static bool TryParseHexU32(string tok, out uint value)
    {
        // Needs a 0x or 0X prefix followed by hex digits whose value fits in 32 bits; '0x' alone
        // fails.
        value = 0;
        if (string.IsNullOrEmpty(tok)) return false;
        if (!tok.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return false;

        return uint.TryParse(
            tok.Substring(2),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out value
        );
    }

    // expects "0x...." and returns instruction row number (1-based)
    static bool TryParseHexRow(string tok, out int row)
    {
        // Hex values with the top bit set parse as negative ints, and they are rejected along with
        // 0. An unresolved 'CALL 0x0 0x0 0x0' is therefore left as it is.
        row = 0;
        if (string.IsNullOrEmpty(tok)) return false;
        if (!tok.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return false;

        if (!int.TryParse(
            tok.Substring(2),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out row))
            return false;

        return row > 0;
    }

    // Reverse PackFuncName12 exactly (w0,w1,w2 -> "NAME")
    static string UnpackName12(uint w0, uint w1, uint w2)
    {
        // Spreads the three words back into 12 bytes, low byte first, and decodes up to the first
        // zero byte: 0x4E494C42, 0x4B, 0 give 'BLINK'. Bytes above 0x7F decode as '?' under ASCII.
        // The result is trimmed and upper-cased, and a zero in the first byte gives an empty name.
        byte[] b = new byte[12];
        b[0] = (byte)(w0 & 0xFF);
        b[1] = (byte)((w0 >> 8) & 0xFF);
        b[2] = (byte)((w0 >> 16) & 0xFF);
        b[3] = (byte)((w0 >> 24) & 0xFF);

        b[4] = (byte)(w1 & 0xFF);
        b[5] = (byte)((w1 >> 8) & 0xFF);
        b[6] = (byte)((w1 >> 16) & 0xFF);
        b[7] = (byte)((w1 >> 24) & 0xFF);

        b[8] = (byte)(w2 & 0xFF);
        b[9] = (byte)((w2 >> 8) & 0xFF);
        b[10] = (byte)((w2 >> 16) & 0xFF);
        b[11] = (byte)((w2 >> 24) & 0xFF);

        // stop at the first zero byte
        int len = 0;
        while (len < b.Length && b[len] != 0) len++;
        if (len == 0) return "";

        string s = System.Text.Encoding.ASCII.GetString(b, 0, len).Trim();
        return s.ToUpperInvariant();
    }


    static string StripBlockComments(string line, ref bool inComment)
    {
        if (string.IsNullOrEmpty(line)) return "";

        var outSB = new StringBuilder(line.Length);

        int i = 0;
        while (i < line.Length)
        {
            if (!inComment)
            {
                // start /*
                if (i + 1 < line.Length && line[i] == '/' && line[i + 1] == '*')
                {
                    inComment = true;
                    i += 2;
                }
                else
                {
                    outSB.Append(line[i]);
                    i++;
                }
            }
            else
            {
                // end */
                int end = line.IndexOf("*/", i, StringComparison.Ordinal);
                if (end < 0)
                {
                    // still inside comment through end of line
                    return outSB.ToString();
                }

                i = end + 2;
                inComment = false;
            }
        }

        return outSB.ToString();
    }
    /// <summary>
    /// Returns the leading whitespace other than CR and LF, so a mixed tab-and-space indent is
    /// copied exactly; a line of only whitespace returns the whole line.
    /// </summary>
    static string GetIndent(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i]) && s[i] != '\n' && s[i] != '\r') i++;
        return s.Substring(0, i);
    }

    /// <summary>
    /// Asks for the firmware version and builds 'major.minor.build' from payload bytes 3, 2 and 1,
    /// so a payload of x, 7, 2, 1 gives '1.2.7'. No reply, or fewer than four payload bytes, shows
    /// a popup and returns null; a port that cannot be opened returns an empty string.
    /// OnGetFirmwareVersionClicked shows nothing in either case.
    /// </summary>
    public string GetFirmwareVersionString(int timeoutMs = 1500)
    {
        if (!EnsureConnected())
        {
            ShowModal("Could not open COM port (Access Denied / port in use).");
            return "";
        }

        byte seq = NextSeq();
        SendCOBSPacket(seq, CMD_GET_VERSION, Array.Empty<byte>());

        var r = WaitForResponse(seq, new byte[] { RESP_VERSION }, timeoutMs);

        if (r.Payload == null || r.Payload.Length < 4)
        {
            ShowModal("No firmware version received.");
            return null;
        }

        // Payload = [code] [build] [minor] [major]
        byte major = r.Payload[3];
        byte minor = r.Payload[2];
        byte build = r.Payload[1];

        return $"{major}.{minor}.{build}";
    }


    public void OnGetFirmwareVersionClicked()
    {
        string v = GetFirmwareVersionString(1500);
        if (!string.IsNullOrEmpty(v))
            ShowModal("Firmware: " + v);
    }

}
