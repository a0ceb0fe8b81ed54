// Stands in for SIPSorcery (its NuGet package is not served here): a range of local ports for RTP.
namespace SIPSorcery.Sys;

/// <summary>RTPに使うローカルポートの範囲(両端を含む)。</summary>
public sealed class PortRange
{
    private readonly int _start, _end;
    private readonly bool _shuffle;

    /// <param name="shuffle">Start trying at a random port of the range instead of at start.</param>
    public PortRange(int start, int end, bool shuffle)
    {
        if (start is < 1 or > 65535 || end < start || end > 65535)
            throw new ArgumentOutOfRangeException(nameof(start), $"Invalid port range {start}-{end}.");
        _start = start;
        _end = end;
        _shuffle = shuffle;
    }

    /// <summary>Every port of the range once, in the order to try them.</summary>
    internal IEnumerable<int> Candidates()
    {
        var count = _end - _start + 1;
        var first = _shuffle ? Random.Shared.Next(count) : 0;
        for (var i = 0; i < count; i++) yield return _start + (first + i) % count;
    }
}
