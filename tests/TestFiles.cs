using System.Globalization;
using System.Text;

namespace CsPcdParser.Tests;

/// <summary>
/// Writes .PRB, .PRG and .ALN files to the layouts the parsers read: token strings are FF FE FF, a
/// one-byte length and UTF-16LE characters; the probe fields sit at the distances of prb-layout.md.
/// </summary>
internal sealed class FileWriter
{
    private readonly List<byte> _bytes = new();

    public FileWriter Token(string value)
    {
        _bytes.AddRange(new byte[] { 0xFF, 0xFE, 0xFF, (byte)value.Length });
        _bytes.AddRange(Encoding.Unicode.GetBytes(value));
        return this;
    }

    /// <summary>
    /// PRB tip definition: connection index (zero-based) at -236, tip index at -76, offset at
    /// -40/-32/-24 and diameter at -16 from the TIP token, then a nickname and a begin-tip token.
    /// </summary>
    public FileWriter Tip(int index, string stylus, double diameter, int connection = 0, string? nickname = null, double[]? offset = null)
    {
        int at = Block(240);
        Put(at - 236, BitConverter.GetBytes(connection));
        Put(at - 76, BitConverter.GetBytes(index));
        for (int axis = 0; axis < 3; axis++)
        {
            Put(at - 40 + axis * 8, BitConverter.GetBytes(offset?[axis] ?? double.NaN));
        }

        Put(at - 16, BitConverter.GetBytes(diameter));
        Token(stylus);
        if (nickname != null)
        {
            Token(nickname);
        }

        return Token("BeginTip");
    }

    /// <summary>
    /// PRB calibration slot: tip index at -352 and A/B/C at -340/-332/-324 from the date (or
    /// "Unknown") token, then the time token. A NaN A angle leaves the slot without angles.
    /// </summary>
    public FileWriter Slot(int index, string date, string? time = null, double a = double.NaN, double b = 0, double c = 0)
    {
        int at = Block(356);
        Put(at - 352, BitConverter.GetBytes(index));
        Put(at - 340, BitConverter.GetBytes(a));
        Put(at - 332, BitConverter.GetBytes(b));
        Put(at - 324, BitConverter.GetBytes(c));
        Token(date);
        return time == null ? this : Token(time);
    }

    /// <summary>
    /// PRG record: the command id is the 16-bit word six bytes before the record's marker.
    /// </summary>
    public FileWriter Record(string value, int commandId = 0)
    {
        _bytes.AddRange(BitConverter.GetBytes((short)commandId));
        _bytes.AddRange(new byte[4]);
        return Token(value);
    }

    /// <summary>
    /// PRG assignment: the command record, an empty separator, the name and the value.
    /// </summary>
    public FileWriter Assignment(string name, string value)
    {
        return Record("ASSIGN", 195).Record(string.Empty).Record(name).Record(value);
    }

    public FileWriter Bytes(params byte[] bytes)
    {
        _bytes.AddRange(bytes);
        return this;
    }

    public FileWriter Doubles(params double[] values)
    {
        foreach (double value in values)
        {
            _bytes.AddRange(BitConverter.GetBytes(value));
        }

        return this;
    }

    public string Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, _bytes.ToArray());
        return path;
    }

    /// <summary>
    /// ALN: the name's marker at byte 12, then the name, eight zero bytes and the doubles.
    /// </summary>
    public static string Alignment(string path, string name, params double[] values)
    {
        return new FileWriter().Bytes(new byte[12]).Token(name).Bytes(new byte[8]).Doubles(values).Write(path);
    }

    /// <summary>
    /// FIXED: tip 1 (diameter 4, nickname Front) calibrated yesterday at 08:30:00, tip 2 (diameter
    /// 2, connection 2) two days ago.
    /// </summary>
    public static string FixedProbe(string path, string header = "FIXED1")
    {
        return new FileWriter().Token(header)
            .Tip(1, "TIP1_D4", 4.0, nickname: "Front")
            .Tip(2, "TIP2_D2", 2.0, connection: 1)
            .Slot(1, Day(-1), "08:30:00")
            .Slot(2, Day(-2))
            .Write(path);
    }

    /// <summary>
    /// WRIST: one tip (diameter 3, connection 5, offset 1.5/-2/120) calibrated yesterday at A0B0 and
    /// A-22.5B90, and an Unknown slot at A90B180.
    /// </summary>
    public static string WristProbe(string path)
    {
        return new FileWriter().Token("WRIST1")
            .Tip(1, "TIP1_D3", 3.0, connection: 4, offset: [1.5, -2, 120])
            .Slot(1, Day(-1), "09:00:00", 0, 0)
            .Slot(1, Day(-1), "09:05:00", -22.5, 90)
            .Slot(1, "Unknown", null, 90, 180)
            .Write(path);
    }

    /// <summary>
    /// Loads WRIST1 by text (tips T1A0B0, T1A90B180), FIXED1 by command ids 61 and 60 with its tip
    /// given through the variable TIPVAR = "TIP2", and GHOST, which has no probe file.
    /// </summary>
    public static string Routine(string path)
    {
        return new FileWriter()
            .Assignment("TIPVAR", "\"TIP2\"")
            .Record("LOADPROBE/WRIST1").Record("TIP/T1A0B0").Record("TIP/T1A90B180")
            .Record("LOAD PROBE", 61).Record("FIXED1").Record("SET TIP", 60).Record("TIPVAR")
            .Record("LOADPROBE/GHOST").Record("TIP/TIP1")
            .Write(path);
    }

    public static string Day(int days) => DateTime.Today.AddDays(days).ToString("MM/dd/yy", CultureInfo.InvariantCulture);

    private int Block(int size)
    {
        _bytes.AddRange(new byte[size]);
        return _bytes.Count;
    }

    private void Put(int at, byte[] value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            _bytes[at + i] = value[i];
        }
    }
}

/// <summary>
/// A fresh folder for each test, deleted afterwards.
/// </summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("cspcd").FullName;

    protected string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
