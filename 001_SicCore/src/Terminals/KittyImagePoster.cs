/*
 * Turns parsed graphics commands into frontend messages and keeps an oldest-first list of shown
 * payloads so that a repeat post is answered by key instead of by payload. ToPageMessage matches
 * image posts against the list, registers new ones and evicts from the oldest end. Delete commands
 * and Clear go through Forget, and Resend looks a key back up when the frontend needs the full
 * image again. All reads and changes of the list and the byte total happen under one lock.
 */
using System.Linq;

namespace Sic.Core.Terminals;

/// <summary>
/// Frontend image handle table. Every Kitty graphics command that shows an
/// image goes through here first: when the same content, id and geometry were
/// posted recently, the frontend gets a short Again message carrying an opaque
/// key instead of the whole payload. A <c>a=d</c> of ours forgets the matching
/// entries too.
///
/// <para>Remembered payloads are bounded by both entry count and bytes so a
/// corrupt directive cannot turn the cache into an unbounded memory owner.
/// A payload larger than the byte limit is never remembered and always takes
/// the full image path.</para>
/// </summary>
public sealed class KittyImagePoster
{
    /// <summary>
    /// Eviction starts when either limit is passed: 48 entries or 8 MiB of remembered payload by
    /// default.
    /// </summary>
    public const int DefaultCapacity = 48;
    public const int DefaultByteLimit = 8 * 1024 * 1024;

    private readonly int _capacity;
    private readonly int _byteLimit;
    private readonly System.Threading.Lock _gate = new();
    private readonly System.Collections.Generic.List<Remembered> _remembered = [];
    /// <summary>
    /// Sum of the remembered payload lengths, compared against _byteLimit after each insert.
    /// </summary>
    private long _bytes;
    /// <summary>
    /// Each post that matches nothing takes the next key, whether or not its payload is then
    /// stored, so one instance never reuses a key.
    /// </summary>
    private long _lastKey;

    public KittyImagePoster(int capacity = DefaultCapacity,
                            int byteLimit = DefaultByteLimit)
    {
        // Zero is accepted for both. Capacity 0 turns remembering off, and byteLimit 0 lets only
        // empty payloads be stored.
        System.ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        System.ArgumentOutOfRangeException.ThrowIfNegative(byteLimit);
        _capacity = capacity;
        _byteLimit = byteLimit;
    }

    public int Count { get { using var _ = _gate.EnterScope(); return _remembered.Count; } }
    public long Bytes { get { using var _ = _gate.EnterScope(); return _bytes; } }

    /// <summary>
    /// The frontend message for one command: Again when content, id, and
    /// geometry all match a remembered entry; the full Image message (with a
    /// fresh key) otherwise; a Delete message for a delete command, which also
    /// forgets the deleted id. Other actions yield null.
    /// </summary>
    public string? ToPageMessage(KittyGraphicsCommand command)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        switch (command.PageAction)
        {
            case KittyPageAction.Image:
                var payload = command.PayloadArray;
                var id = command.ImageId;
                // Negative geometry is clamped to 0, so it compares equal in the lookup and is
                // sent as 0.
                var columns = System.Math.Max(0, command.Columns);
                var rows = System.Math.Max(0, command.Rows);
                // The hash only filters candidates quickly. A hit still needs the full byte
                // comparison below, so two payloads with the same hash cannot share a key.
                var hash = new System.HashCode();
                hash.AddBytes(payload);
                var contentHash = hash.ToHashCode();
                lock (_gate)
                {
                    for (var index = _remembered.Count - 1; index >= 0; index--)
                    {
                        var entry = _remembered[index];
                        if (entry.Hash == contentHash && entry.Id == id &&
                            entry.Columns == columns && entry.Rows == rows &&
                            entry.Payload.AsSpan().SequenceEqual(payload))
                        {
                            // LRU promote: the entry moves to the end, so cache
                            // pressure evicts the least recently posted entry.
                            _remembered.RemoveAt(index);
                            _remembered.Add(entry);
                            return KittyPageMessages.Again(id, entry.Key);
                        }
                    }
                    var key = ++_lastKey;
                    // A payload over the byte limit, or any payload when capacity is 0, is sent in
                    // full with its key but not stored, so a later Resend of that key returns
                    // null.
                    if (payload.Length <= _byteLimit && _capacity > 0)
                    {
                        _remembered.Add(new Remembered(key, id, columns, rows, contentHash, payload, command.Format, command.PixelWidth, command.PixelHeight));
                        _bytes += payload.Length;
                        // The new entry fits the byte limit and capacity is at least 1, so it
                        // always survives this loop. Example: with 7 MiB stored and the 8 MiB
                        // default, a 2 MiB post raises the total to 9 MiB, and the oldest entries
                        // are removed until at most 8 MiB remain.
                        while (_remembered.Count > _capacity || _bytes > _byteLimit)
                        {
                            _bytes -= _remembered[0].Payload.Length;
                            _remembered.RemoveAt(0);
                        }
                    }
                    return KittyPageMessages.Image(id, columns, rows, payload, key, false, command.Format, command.PixelWidth, command.PixelHeight);
                }
            // A delete carrying id 0 empties the whole table, because Forget reads 0 as every id.
            case KittyPageAction.Delete:
                Forget(command.DeletedId);
                return KittyPageMessages.Delete(command.DeletedId);
            default:
                // Transmit, put: no frontend-table effect of their own.
                return null;
        }
    }

    /// <summary>
    /// The full Image message for a remembered key, marked as a resend, or
    /// null when the key is no longer remembered.
    /// </summary>
    public string? Resend(long key)
    {
        Remembered? entry;
        lock (_gate)
        {
            // The lookup runs under the lock, but the message is built outside it, from the stored
            // record. A resend does not move the entry toward the newest end.
            entry = _remembered.FirstOrDefault(candidate => candidate.Key == key);
        }
        return entry is null
            ? null
            : KittyPageMessages.Image(entry.Id, entry.Columns, entry.Rows,
                entry.Payload, entry.Key, true, entry.Format, entry.Width, entry.Height);
    }

    /// <summary>
    /// Forgets every remembered image, so the next post of any content takes
    /// the full Image path.
    /// </summary>
    public void Clear() => Forget(id: 0);

    private void Forget(uint id)
    {
        lock (_gate)
        {
            // Id 0 means "every remembered image", not nothing.
            _remembered.RemoveAll(entry => id == 0 || entry.Id == id);
            // The total is recomputed from the entries that remain, so it stays exact however many
            // entries were removed.
            _bytes = _remembered.Sum(entry => (long)entry.Payload.Length);
        }
    }

    /// <summary>
    /// Key is the opaque value the frontend echoes back. Hash stores the content hash so lookups
    /// never rehash stored payloads.
    /// </summary>
    private sealed record Remembered(long Key, uint Id, int Columns, int Rows, int Hash, byte[] Payload, int Format, int Width, int Height);
}
