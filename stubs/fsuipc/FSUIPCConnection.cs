// Stand-in for the FSUIPC client library for .NET (NuGet package FSUIPCClientDLL), which is not
// to be had here. It holds only the members that DalraBex.Bridge's FsuipcConnection calls, and it
// answers from a state file instead of a running simulator: FSUIPC_STATE_FILE names the file, with
// one value a line, an offset in hex or an LVar name, then the raw value:
//   0x0366 1
//   0x3500 A20N
//   L:FSDT_GSX_BOARDING_STATE 5
// The file is re-read on every Process(); without it there is no simulator. On Windows the real
// package takes this project's place.
using System.Globalization;

namespace FSUIPC;

public static class FSUIPCConnection
{
    private const string StateFileVariable = "FSUIPC_STATE_FILE";

    private static readonly object Sync = new();
    private static readonly List<IStateOffset> CreatedOffsets = [];
    private static readonly Dictionary<string, double> WrittenLVars = [];
    private static Dictionary<string, string> _lvarValues = [];
    private static string? _stateFile;

    /// <summary>Connects to the "simulator": succeeds when the state file exists.</summary>
    public static void Open()
    {
        var stateFile = Environment.GetEnvironmentVariable(StateFileVariable);
        if (string.IsNullOrEmpty(stateFile) || !File.Exists(stateFile))
        {
            throw new InvalidOperationException($"No simulator is running: {StateFileVariable} names no state file.");
        }

        _stateFile = stateFile;
    }

    public static void Close() => _stateFile = null;

    /// <summary>Re-reads the state file and sets every offset created so far; an offset the file lacks reads 0 or empty.</summary>
    public static void Process()
    {
        var stateFile = _stateFile ?? throw new InvalidOperationException("The FSUIPC connection is not open.");
        var lines = File.ReadAllLines(stateFile);

        lock (Sync)
        {
            var offsetValues = new Dictionary<int, string>();
            _lvarValues = [];
            foreach (var line in lines)
            {
                var parts = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }

                if (parts[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    offsetValues[int.Parse(parts[0][2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)] = parts[1];
                }
                else
                {
                    _lvarValues[parts[0]] = parts[1];
                }
            }

            foreach (var offset in CreatedOffsets)
            {
                offset.SetValue(offsetValues.GetValueOrDefault(offset.Address));
            }
        }
    }

    /// <summary>An LVar's value as the last Process() read it; a written value wins over the file.</summary>
    public static double ReadLVar(string name)
    {
        lock (Sync)
        {
            if (WrittenLVars.TryGetValue(name, out var written))
            {
                return written;
            }

            return _lvarValues.TryGetValue(name, out var text) ? double.Parse(text, CultureInfo.InvariantCulture) : 0;
        }
    }

    public static void WriteLVar(string name, double value)
    {
        if (_stateFile is null)
        {
            throw new InvalidOperationException("The FSUIPC connection is not open.");
        }

        lock (Sync)
        {
            WrittenLVars[name] = value;
        }
    }

    internal static void Register(IStateOffset offset)
    {
        lock (Sync)
        {
            CreatedOffsets.Add(offset);
        }
    }
}

internal interface IStateOffset
{
    int Address { get; }

    void SetValue(string? text);
}

/// <summary>A value at an FSUIPC offset, of the size of <typeparamref name="T"/> (or of the given length for text).</summary>
public sealed class Offset<T> : IStateOffset
{
    private readonly int _address;
    private readonly int _length;

    public Offset(int address)
        : this(address, 0)
    {
    }

    public Offset(int address, int length)
    {
        _address = address;
        _length = length;
        FSUIPCConnection.Register(this);
    }

    int IStateOffset.Address => _address;

    public T Value { get; private set; } = default!;

    void IStateOffset.SetValue(string? text)
    {
        if (typeof(T) == typeof(string))
        {
            text ??= string.Empty;
            Value = (T)(object)(text.Length > _length ? text[.._length] : text);
            return;
        }

        Value = text is null
            ? default!
            : (T)Convert.ChangeType(long.Parse(text, CultureInfo.InvariantCulture), typeof(T), CultureInfo.InvariantCulture);
    }
}
