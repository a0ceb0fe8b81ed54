/*
 * Display status categories, covering idle and call states as well as result levels.
 */
namespace HikariDenwa.Core.Theme;

/// <summary>
/// 表示上の状態区分。
/// </summary>
public enum StatusState
{
    Idle,
    Ringing,
    Talking,
    Ok,
    Warn,
    Error,
    Info,
}
