namespace NorviNex;

/// <summary>The FNV-1a-64 fold of a node's values, in the
/// order they are fed. A fold that changes means the node's content changed.</summary>
public struct ContentSignature
{
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;
    private ulong _h;
    private bool _started;

    /// <summary>Fold one value's bits byte by byte; null is distinct from every value and all NaNs
    /// fold alike.</summary>
    public void Add(double? value)
    {
        if (!_started) { _h = Offset; _started = true; }
        // All NaNs fold to one pattern. Because that pattern is not all ones, the null marker can
        // never collide with a real value.
        ulong bits = value is { } v
            ? (ulong)(double.IsNaN(v) ? unchecked((long)0x7FF8000000000001L) : BitConverter.DoubleToInt64Bits(v))
            : unchecked((ulong)-1L);
        // Bytes are fed lowest first; the same values in another order give a different fold.
        for (int i = 0; i < 8; i++)
        {
            _h = (_h ^ ((bits >> (8 * i)) & 0xFF)) * Prime;
        }
    }

    /// <summary>
    /// An empty or default signature reports the FNV offset basis.
    /// </summary>
    public readonly ulong Value => _started ? _h : Offset;
}
