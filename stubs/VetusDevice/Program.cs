// Stand-in for the Vetus chip tester, the device end of the serial link. It answers every command
// that the client sends (read off src/Chips.cs and src/ImageUpload.cs), keeps chips, images and
// fonts in memory while it runs, and prints one line per command.
// Usage: VetusDevice SERIAL-PATH [--upload-mode off] [--code-chunk N]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        string Option(string name) => Array.IndexOf(args, name) is int i and > 0 && i + 1 < args.Length ? args[i + 1] : null;
        bool uploadMode = Option("--upload-mode") != "off";
        using var port = new SerialPort(args[0], 115200) { ReadTimeout = SerialPort.InfiniteTimeout };
        port.Open();
        var tester = new Tester(uploadMode, int.Parse(Option("--code-chunk") ?? "48"));
        Console.WriteLine($"tester on {args[0]}, upload mode {(uploadMode ? "on" : "off")}");
        var frame = new List<byte>();
        while (true)
        {
            int b = port.ReadByte();
            if (b != 0)
            {
                frame.Add((byte)b);
                continue;
            }
            byte[] raw = Frames.Decode(frame.ToArray());
            frame.Clear();
            if (raw == null || raw.Length < 3 || Frames.Crc8(raw, raw.Length - 1) != raw[^1])
            {
                Console.WriteLine("dropped a bad frame");
                continue;
            }
            byte[] reply = Frames.Encode(tester.Handle(raw[0], raw[1], raw[2..^1]));
            port.Write(reply, 0, reply.Length);
        }
    }
}

static class Frames
{
    public static byte Crc8(byte[] data, int length)
    {
        byte crc = 0;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return crc;
    }

    // COBS: each block starts with the distance to the next zero; 0xFF means a full block without one.
    public static byte[] Encode(byte[] data)
    {
        var output = new List<byte> { 0 };
        int code = 0;
        foreach (byte b in data)
        {
            if (b == 0)
            {
                output[code] = (byte)(output.Count - code);
                code = output.Count;
                output.Add(0);
                continue;
            }
            output.Add(b);
            if (output.Count - code == 0xFF)
            {
                output[code] = 0xFF;
                code = output.Count;
                output.Add(0);
            }
        }
        output[code] = (byte)(output.Count - code);
        output.Add(0);
        return output.ToArray();
    }

    public static byte[] Decode(byte[] data)
    {
        var output = new List<byte>();
        for (int i = 0; i < data.Length;)
        {
            int code = data[i++];
            if (code == 0 || i + code - 1 > data.Length) return null;
            output.AddRange(data.Skip(i).Take(code - 1));
            i += code - 1;
            if (code != 0xFF && i < data.Length) output.Add(0);
        }
        return output.ToArray();
    }
}

sealed class Chip
{
    public byte[] Meta;
    public string[] Strings;
    public byte[] Code;

    public string Name => Tester.Text(Meta, 2, 32);
}

sealed class Tester
{
    const byte Done = 0xB2;
    const byte Fail = 0xB3;
    static readonly byte[] Next = { 0xAA, 0xAA };
    static readonly byte[] Version = { 0, 2, 4, 1 };   // [0][build][minor][major]: 1.4.2

    readonly bool uploadMode;
    readonly int codeChunk;   // code bytes a chunk, at most the 48 the client takes
    readonly List<Chip> chips = new List<Chip>();
    readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
    readonly Dictionary<string, byte[]> fonts = new Dictionary<string, byte[]>();
    byte[] pendingMeta;
    string[] pendingStrings = new string[8];
    readonly List<byte> strings = new List<byte>();
    readonly List<byte> code = new List<byte>();
    readonly List<byte> assetMeta = new List<byte>();
    readonly List<byte> assetData = new List<byte>();
    byte[] savedAssetMeta;
    Chip metaChip;
    Chip codeChip;
    int codeSent;

    public Tester(bool uploadMode, int codeChunk) => (this.uploadMode, this.codeChunk) = (uploadMode, codeChunk);

    public static string Text(byte[] bytes, int offset, int length) =>
        Encoding.ASCII.GetString(bytes, offset, length).Split('\0')[0];

    static int U16(byte[] p, int offset) => p[offset] | p[offset + 1] << 8;

    static string Hex(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

    static byte[] Reply(byte code, byte seq, byte[] payload = null, bool crc = true)
    {
        byte[] frame = new byte[] { code, seq }.Concat(payload ?? Array.Empty<byte>()).ToArray();
        return crc ? frame.Append(Frames.Crc8(frame, frame.Length)).ToArray() : frame;
    }

    byte[] Log(string line, byte reply, byte seq)
    {
        Console.WriteLine(line);
        return Reply(reply, seq);
    }

    bool TryChip(byte[] p, out Chip chip, out int index)
    {
        index = U16(p, 0);
        chip = index < chips.Count ? chips[index] : null;
        if (chip == null) Console.WriteLine($"no chip {index}");
        return chip != null;
    }

    public byte[] Handle(byte cmd, byte seq, byte[] p)
    {
        Chip chip;
        int i;
        switch (cmd)
        {
            case 0xAF:
                return Log("upload mode " + (uploadMode ? "on" : "off"), uploadMode ? (byte)0x05 : (byte)0x06, seq);
            case 0xCA:
                pendingMeta = p;
                return Log($"test meta '{Text(p, 2, 32)}' pins={p[36]} type={U16(p, 34)} image={p[37]} code={U16(p, 38)} bytes", Done, seq);
            case 0xAC:
                strings.Clear();
                return Log("strings begin", Done, seq);
            case 0xAD:
                strings.AddRange(p);
                return Log($"strings chunk {p.Length} bytes", Done, seq);
            case 0xD9:
                byte[] block = strings.Concat(new byte[512]).Take(512).ToArray();
                pendingStrings = Enumerable.Range(0, 8).Select(s => Text(block, s * 64, 64)).ToArray();
                return Log("strings " + string.Join(" ", pendingStrings.Select(s => $"'{s}'")), Done, seq);
            case 0xCD:
                code.Clear();
                return Log($"code length {U16(p, 0)} bytes", Done, seq);
            case 0xCB:
                code.AddRange(p);
                return Log($"code chunk {p.Length} bytes", Done, seq);
            case 0xC6:
                if (pendingMeta == null) return Log("save chip: no chip pending", Fail, seq);
                chip = new Chip { Meta = pendingMeta.Concat(new byte[128]).Take(128).ToArray(), Strings = pendingStrings, Code = code.ToArray() };
                chips.Add(chip);
                pendingMeta = null;
                return Log($"saved chip {chips.Count - 1} '{chip.Name}' pins={chip.Meta[36]} type={U16(chip.Meta, 34)} image={chip.Meta[37]} code={chip.Code.Length} bytes: {Hex(chip.Code)}", Done, seq);
            case 0xCF:
                return Log("batch done", Done, seq);
            case 0xC8:
                Console.WriteLine($"count {chips.Count}");
                return Reply(0xB9, seq, Encoding.ASCII.GetBytes(chips.Count.ToString()));
            case 0xC7:
                if (!TryChip(p, out chip, out i)) return Reply(Fail, seq);
                Console.WriteLine($"name {i} '{chip.Name}'");
                return Reply(0xBA, seq, Encoding.ASCII.GetBytes(chip.Name).Append((byte)0).ToArray(), crc: false);
            case 0xD6:
                if (p.SequenceEqual(Next) && metaChip != null)
                {
                    Console.WriteLine($"meta of '{metaChip.Name}'");
                    return Reply(0xBC, seq, metaChip.Meta);
                }
                if (!TryChip(p, out metaChip, out i)) return Reply(Fail, seq);
                Console.WriteLine($"meta: chip {i} chosen");
                return Reply(0xBC, seq, new byte[] { 0 });
            case 0xD7:
                if (p.SequenceEqual(Next) && codeChip != null)
                {
                    byte[] chunk = codeChip.Code.Skip(codeSent).Take(codeChunk).ToArray();
                    codeSent += chunk.Length;
                    Console.WriteLine($"code of '{codeChip.Name}': {codeSent}/{codeChip.Code.Length} bytes");
                    return Reply(0xBD, seq, chunk);
                }
                if (!TryChip(p, out codeChip, out i)) return Reply(Fail, seq);
                codeSent = 0;
                Console.WriteLine($"code: chip {i} chosen, {codeChip.Code.Length} bytes");
                return Reply(0xBD, seq, BitConverter.GetBytes((ushort)codeChip.Code.Length));
            case 0xD8:
                if (!TryChip(p, out chip, out i)) return Reply(Fail, seq);
                string text = chip.Strings[p[2] % 8];
                Console.WriteLine($"string {p[2]} of chip {i}: '{text}'");
                return Reply(0xBE, seq, Encoding.ASCII.GetBytes(text).Append((byte)0).ToArray());
            case 0xDA:
                if (!TryChip(p, out chip, out i)) return Reply(Fail, seq);
                chips.RemoveAt(i);
                return Log($"deleted chip {i} '{chip.Name}'", Done, seq);
            case 0xD3:
                chips.Clear();
                return Log("erased all chips", Done, seq);
            case 0xDB:
                Console.WriteLine($"version {Version[3]}.{Version[2]}.{Version[1]}");
                return Reply(0xBF, seq, Version);
            case 0xA0: case 0xC0:
                assetMeta.Clear();
                return Log($"{Kind(cmd)} meta begin, {U16(p, 0)} bytes", Done, seq);
            case 0xA1: case 0xC1:
                assetMeta.AddRange(p);
                return Log($"{Kind(cmd)} meta chunk {p.Length} bytes", Done, seq);
            case 0xA2: case 0xC2:
                savedAssetMeta = assetMeta.ToArray();
                return Log($"{Kind(cmd)} meta saved", Done, seq);
            case 0xA3: case 0xC3:
                assetData.Clear();
                return Log($"{Kind(cmd)} data begin, {U16(p, 0)} bytes", Done, seq);
            case 0xA4: case 0xC4:
                assetData.AddRange(p);
                return Log($"{Kind(cmd)} data chunk {p.Length} bytes", Done, seq);
            case 0xA5: case 0xC5:
                return SaveAsset(cmd, seq);
            default:
                return Log($"unknown command 0x{cmd:X2}", Fail, seq);
        }
    }

    static string Kind(byte cmd) => cmd < 0xC0 ? "image" : "font";

    // Image meta: 5A A5, name[32], width, height, data size u32; a font's adds glyph count and bytes per glyph.
    byte[] SaveAsset(byte cmd, byte seq)
    {
        byte[] m = savedAssetMeta ?? new byte[128];
        string name = Text(m, 2, 32);
        string shape = $"'{name}' {m[34]}x{m[35]} size={BitConverter.ToUInt32(m, 36)}";
        if (cmd == 0xC5)
        {
            fonts[name] = assetData.ToArray();
            shape += $" glyphs={m[40]} bytes/glyph={m[41]}";
        }
        else
            images[name] = assetData.ToArray();
        return Log($"saved {Kind(cmd)} {shape} data={assetData.Count} bytes: {Hex(assetData)}", Done, seq);
    }
}
