/*
 * Runs a byte-level state machine over successive output chunks. Plain text is copied to the
 * returned array, and graphics APC sequences are lifted out as KittyGraphicsCommand objects added
 * to the caller's collection. The state, the control bytes and a pending command with its payload
 * persist between Split calls, so one sequence or one multi-part transmission can span any number
 * of chunks. Nothing is locked, so calls must come one at a time in stream order. Keys are parsed
 * at ';' or at the terminator, payload bytes are checked and appended, and EndCommand emits a
 * command once its last part ends with ESC \.
 */
using System.Buffers;
using System.Linq;

namespace Sic.Core.Terminals;

/// <summary>
/// Passes terminal attach output through unchanged unless a Kitty graphics
/// command arrives. A command extracted here carries its parsed control keys
/// and its base64 payload; malformed or oversized commands are consumed and
/// dropped. Generic APC strings that are not Kitty graphics stay byte-exact.
/// ESC disposition waits for the next byte because the APC introducer can be
/// split across PTY reads.
/// </summary>
public sealed class KittyGraphicsSplitter
{
    /// <summary>
    /// Caps the base64 text gathered for one command, counted across all of its continuation parts.
    /// </summary>
    public const int DefaultPayloadLimit = 4 * 1024 * 1024;
    private const int ControlLimit = 256;
    private const byte Escape = 0x1B;
    private static readonly byte[] ApcStart = [0x1B, (byte)'_'];
    private static readonly System.Buffers.SearchValues<byte> Base64 =
        System.Buffers.SearchValues.Create(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/="u8);
    /// <summary>
    /// ESC may begin the ESC \ terminator. 0x18 (CAN) and 0x1A (SUB) cancel a string in progress
    /// and are handed back to text.
    /// </summary>
    private static readonly System.Buffers.SearchValues<byte> PayloadStops =
        System.Buffers.SearchValues.Create(stackalloc byte[] { Escape, 0x18, 0x1A });

    /// <summary>
    /// Escape holds an ESC whose meaning depends on the next byte. StringEscape has seen an ESC
    /// inside a command and waits for the backslash, and Discard skips a rejected command to its
    /// end.
    /// </summary>
    private enum State
    {
        Text,
        Escape,
        ApcIntroducer,
        Control,
        Payload,
        Discard,
        StringEscape,
    }

    private readonly int _payloadLimit;
    /// <summary>
    /// Output buffer reused by every call. Split copies out of it before returning, so callers
    /// never keep a view into it.
    /// </summary>
    private readonly System.Buffers.ArrayBufferWriter<byte> _text = new(8192);
    private readonly byte[] _control = new byte[ControlLimit];
    private int _controlLength;
    private State _state;
    /// <summary>
    /// Set when the current command was rejected. The command is still consumed up to its
    /// terminator, and EndCommand then emits nothing.
    /// </summary>
    private bool _dropping;
    /// <summary>
    /// True once ';' was seen. By then the keys are already parsed, so EndCommand must not parse
    /// them again.
    /// </summary>
    private bool _keysParsed;
    /// <summary>
    /// Keys of the command being assembled. They outlive one APC, so continuation parts can add
    /// payload to them.
    /// </summary>
    private System.Collections.Generic.Dictionary<char, string>? _pending;
    private bool _more;
    /// <summary>
    /// Grows on demand up to the payload limit and is reused between commands, unless DropPending
    /// releases it.
    /// </summary>
    private byte[] _payload = System.Array.Empty<byte>();
    private int _payloadLength;

    public KittyGraphicsSplitter(int payloadLimit = DefaultPayloadLimit)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(payloadLimit);
        _payloadLimit = payloadLimit;
    }

    /// <summary>True when no escape or APC sequence is in progress, i.e. the
    /// splitter is in plain text.</summary>
    public bool Idle => _state == State.Text;

    public byte[] Split(
        byte[] chunk,
        System.Collections.Generic.ICollection<KittyGraphicsCommand> commands)
    {
        System.ArgumentNullException.ThrowIfNull(chunk);
        System.ArgumentNullException.ThrowIfNull(commands);
        // With no sequence in progress, a chunk that has no ESC _ and does not end in ESC is
        // returned as the same array, uncopied. A chunk ending in ESC must go through the loop so
        // that the ESC can be held for the next read.
        if (_state == State.Text &&
            (chunk.Length == 0 ||
             (chunk[chunk.Length - 1] != Escape &&
              chunk.AsSpan().IndexOf(ApcStart) < 0)))
        {
            return chunk;
        }

        var output = _text;
        output.ResetWrittenCount();
        var remaining = chunk.AsSpan();
        var offset = 0;
        while (offset < remaining.Length)
        {
            switch (_state)
            {
                case State.Text:
                {
                    var rest = remaining[offset..];
                    var start = rest.IndexOf(ApcStart);
                    if (start >= 0)
                    {
                        output.Write(rest[..start]);
                        offset += start + ApcStart.Length;
                        _state = State.ApcIntroducer;
                    }
                    else if (rest[^1] == Escape)
                    {
                        // A trailing ESC is held back instead of written, because the '_' that
                        // would make it an introducer may come in the next chunk.
                        output.Write(rest[..^1]);
                        offset = remaining.Length;
                        _state = State.Escape;
                    }
                    else
                    {
                        output.Write(rest);
                        offset = remaining.Length;
                    }
                    break;
                }
                case State.Escape:
                    if (remaining[offset] == Escape)
                    {
                        // The held ESC was ordinary output; the new one is held in its place.
                        output.Write(stackalloc byte[] { Escape });
                        offset++;
                    }
                    else if (remaining[offset] == (byte)'_')
                    {
                        offset++;
                        _state = State.ApcIntroducer;
                    }
                    else
                    {
                        // The held ESC was ordinary output, so it is written now. The current byte
                        // is not consumed and is processed again by the Text state.
                        output.Write(stackalloc byte[] { Escape });
                        _state = State.Text;
                    }
                    break;
                case State.ApcIntroducer:
                    if (remaining[offset] == (byte)'G')
                    {
                        offset++;
                        BeginCommand();
                    }
                    else if (remaining[offset] == Escape)
                    {
                        offset++;
                        _state = State.Escape;
                    }
                    else
                    {
                        // Not a graphics APC: ESC _ is written back unchanged and the current byte
                        // is reprocessed as text, so other APC strings pass through byte for byte.
                        output.Write(ApcStart);
                        _state = State.Text;
                    }
                    break;
                case State.Control:
                {
                    var value = remaining[offset];
                    // ESC here means the command has no payload section, and EndCommand parses the
                    // keys after the terminator.
                    if (value == Escape)
                    {
                        offset++;
                        _state = State.StringEscape;
                    }
                    else if (value is 0x18 or 0x1A)
                    {
                        // The CAN or SUB byte is left unconsumed, so Text writes it out, while the
                        // collected control bytes are discarded.
                        AbortCommand();
                    }
                    else
                    {
                        offset++;
                        if (value == (byte)';')
                        {
                            _keysParsed = true;
                            // A failed key parse, or a continuation with nothing pending, sends
                            // the rest of this command to Discard.
                            if (StartPayload())
                            {
                                _state = State.Payload;
                            }
                            else
                            {
                                DropCommand();
                            }
                        }
                        else if (_controlLength == ControlLimit)
                        {
                            DropCommand();
                        }
                        else
                        {
                            _control[_controlLength++] = value;
                        }
                    }
                    break;
                }
                case State.Payload:
                {
                    var rest = remaining[offset..];
                    // Takes the run up to the next stop byte in this chunk. The run is empty when
                    // a stop byte comes first.
                    var stop = rest.IndexOfAny(PayloadStops);
                    var piece = stop < 0 ? rest : rest[..stop];
                    // offset is not advanced on rejection, so Discard scans this same run again to
                    // find where the command ends.
                    if (piece.IndexOfAnyExcept(Base64) >= 0 || !AppendPayload(piece))
                    {
                        DropCommand();
                    }
                    else
                    {
                        offset += piece.Length;
                        if (stop >= 0)
                        {
                            if (rest[stop] == Escape)
                            {
                                offset++;
                                _state = State.StringEscape;
                            }
                            else
                            {
                                AbortCommand();
                            }
                        }
                    }
                    break;
                }
                case State.Discard:
                {
                    // With no stop byte in this chunk, the rest of the chunk is skipped and
                    // Discard carries over into the next call.
                    var stop = remaining[offset..].IndexOfAny(PayloadStops);
                    if (stop < 0)
                    {
                        offset = remaining.Length;
                    }
                    else
                    {
                        offset += stop;
                        if (remaining[offset] == Escape)
                        {
                            offset++;
                            _state = State.StringEscape;
                        }
                        else
                        {
                            AbortCommand();
                        }
                    }
                    break;
                }
                case State.StringEscape:
                    if (remaining[offset] == (byte)'\\')
                    {
                        offset++;
                        EndCommand(commands);
                        _state = State.Text;
                    }
                    else
                    {
                        // The ESC is treated as the start of a new sequence and the current byte
                        // is reprocessed in the Escape state. So ESC _ G inside a payload abandons
                        // the old command and begins a new one.
                        AbortCommand();
                        _state = State.Escape;
                    }
                    break;
            }
        }
        return output.WrittenCount == 0 ? [] : output.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Resets only the per-APC flags. _pending and the payload are kept so that a continuation part
    /// can extend them.
    /// </summary>
    private void BeginCommand()
    {
        _controlLength = 0;
        _dropping = false;
        _keysParsed = false;
        _more = false;
        _state = State.Control;
    }

    private void DropCommand()
    {
        DropPending();
        _dropping = true;
        _state = State.Discard;
    }

    /// <summary>
    /// Leaves the current byte unconsumed, and the callers rely on Text processing it next.
    /// </summary>
    private void AbortCommand()
    {
        DropPending();
        _state = State.Text;
    }

    /// <summary>
    /// Decides whether this APC starts a new command or continues the pending one. A key set made
    /// only of m and q, including an empty one, marks a continuation, which is valid only while a
    /// command is pending; its q is not merged into the pending keys. Any other key set replaces an
    /// unfinished pending command and its payload. Example: a=T,m=1;AAAA sets up a pending command,
    /// m=1;BBBB appends, and m=0;CCCC appends and ends it, giving one command with payload
    /// AAAABBBBCCCC.
    /// </summary>
    private bool StartPayload()
    {
        if (!TryParseKeys(_control.AsSpan(0, _controlLength), out var keys))
        {
            DropPending();
            return false;
        }
        _more = keys.TryGetValue('m', out var value) && value == "1";
        if (keys.Keys.All(key => key is 'm' or 'q'))
        {
            return _pending is not null;
        }
        _pending = keys;
        _payloadLength = 0;
        return true;
    }

    private bool AppendPayload(System.ReadOnlySpan<byte> piece)
    {
        if (piece.IsEmpty)
        {
            return true;
        }
        // Going over the limit also discards what earlier parts of the same command had gathered.
        if (_payloadLength + piece.Length > _payloadLimit)
        {
            DropPending();
            return false;
        }
        if (_payloadLength + piece.Length > _payload.Length)
        {
            // The buffer at least doubles, never starts below 4096 bytes, and is capped at the
            // limit. Example: a 4096-byte buffer holding 4000 bytes and given a 1000-byte piece
            // grows to 8192.
            System.Array.Resize(ref _payload, System.Math.Min(
                _payloadLimit,
                System.Math.Max(_payloadLength + piece.Length,
                    System.Math.Max(4096, _payload.Length * 2))));
        }
        piece.CopyTo(_payload.AsSpan(_payloadLength));
        _payloadLength += piece.Length;
        return true;
    }

    private void EndCommand(System.Collections.Generic.ICollection<KittyGraphicsCommand> commands)
    {
        if (_dropping)
        {
            return;
        }
        if (!_keysParsed)
        {
            // An APC with no payload section (`ESC _ G ... ESC \`) still has its
            // keys parsed here; it is consumed, never forwarded raw.
            if (!StartPayload())
            {
                return;
            }
        }
        if (_more)
        {
            return;
        }
        // Without a pending command there is nothing to emit.
        if (_pending is null)
        {
            return;
        }
        commands.Add(new KittyGraphicsCommand(
            _pending,
            _payloadLength == 0
                ? []
                : _payload.AsSpan(0, _payloadLength).ToArray()));
        DropPending();
    }

    private void DropPending()
    {
        _pending = null;
        _payloadLength = 0;
        // A buffer over 256 KiB is released rather than kept, so one large image does not hold
        // that memory between commands.
        if (_payload.Length > 256 * 1024)
        {
            _payload = [];
        }
    }

    /// <summary>
    /// Expects comma-separated k=v pairs. k is one ASCII letter, and v is ASCII letters and digits,
    /// with an optional leading '-' that must be followed by more characters. An empty control
    /// section yields an empty key set. Any malformed pair fails the whole list, including an empty
    /// pair from ',,' or a trailing comma. A repeated key keeps its last value. Example: a=T,i=-5
    /// gives a→T and i→-5, while i=- and x=1.5 fail.
    /// </summary>
    private static bool TryParseKeys(
        System.ReadOnlySpan<byte> control,
        out System.Collections.Generic.Dictionary<char, string> keys)
    {
        keys = new System.Collections.Generic.Dictionary<char, string>();
        if (control.IsEmpty)
        {
            return true;
        }
        foreach (var pair in control.Split((byte)','))
        {
            var span = control[pair];
            if (span.Length < 3 || !char.IsAsciiLetter((char)span[0]) ||
                span[1] != (byte)'=')
            {
                return false;
            }
            var value = span[2..];
            for (var i = 0; i < value.Length; i++)
            {
                var character = (char)value[i];
                if (!char.IsAsciiLetterOrDigit(character) &&
                    (character != '-' || i != 0 || value.Length <= 1))
                {
                    return false;
                }
            }
            keys[(char)span[0]] = System.Text.Encoding.ASCII.GetString(value);
        }
        return true;
    }
}
