using System.Windows;

namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// ファイアウォールの確認結果を利用者へ伝える。遮断・規則なしは警告ボックスとログ、判定できないときはログのみ。
/// </summary>
public static class FirewallWarning
{
    /// <param name="blockedTraffic">What a blocking rule stops, e.g. "BRUからのSIP・FAX音声".</param>
    /// <param name="noRuleTraffic">What has no allowing rule.</param>
    /// <param name="peerName">Where that traffic comes from.</param>
    /// <param name="symptom">What the user would see if nothing is done.</param>
    public static void ShowIfNeeded(Window owner, FirewallInspection inspection, string localAddress, Action<string> log,
        string blockedTraffic, string noRuleTraffic, string peerName, string symptom)
    {
        string message;
        switch (inspection.Verdict)
        {
            case FirewallVerdict.Blocked:
                message = $"Windowsファイアウォール({inspection.Profile})の規則が、このアプリへの{blockedTraffic}を遮断しています。"
                    + $"{peerName}からこのPC({localAddress})への受信を許可してください。{symptom}";
                break;
            case FirewallVerdict.NoRule:
                message = $"Windowsファイアウォール({inspection.Profile})に、このアプリへの{noRuleTraffic}を許可する規則がありません。"
                    + $"{peerName}からこのPC({localAddress})への受信が止められるおそれがあります。{symptom}";
                break;
            case FirewallVerdict.Unknown:
                log($"[ファイアウォール] 設定を確認できませんでした({inspection.Detail})。");
                return;
            default:
                return;
        }

        log("[ファイアウォール] " + message);
        MessageBox.Show(owner, message, "ファイアウォールの確認", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
