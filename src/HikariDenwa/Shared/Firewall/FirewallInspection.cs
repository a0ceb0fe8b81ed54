namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// ファイアウォールの確認結果。判定と、警告文に使う情報(プロファイル名、判定できなかった理由)を持つ。
/// </summary>
/// <param name="Profile">The adapter's firewall profile (Domain, Private or Public); empty when unread.</param>
/// <param name="Detail">Why the firewall could not be read; empty otherwise.</param>
public sealed record FirewallInspection(FirewallVerdict Verdict, string Profile, string Detail);
