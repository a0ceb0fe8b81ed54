namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// ファイアウォールの判定結果。
/// </summary>
public enum FirewallVerdict
{
    /// <summary>許可されている。</summary>
    Allowed,
    /// <summary>ブロックされている。</summary>
    Blocked,
    /// <summary>該当する規則が無い。</summary>
    NoRule,
    /// <summary>判定できない。</summary>
    Unknown,
}
