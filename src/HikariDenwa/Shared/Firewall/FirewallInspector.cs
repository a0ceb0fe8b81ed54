using System.Diagnostics;

namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// Windows Defender ファイアウォールに、このプログラムへの受信がアダプターのネットワークで通るかを問い合わせる。
/// </summary>
public static class FirewallInspector
{
    /// <summary>
    /// One PowerShell (NetSecurity) call prints three lines: the adapter's profile, whether the
    /// firewall is on in that profile, and the actions of the enabled inbound rules for the program
    /// in that profile. Whatever cannot be run or read gives Unknown, never an exception.
    /// </summary>
    public static Task<FirewallInspection> InspectAsync(string programPath, string adapterName) => Task.Run(() =>
    {
        string script = $@"$ErrorActionPreference = 'Stop'
$c = (Get-NetConnectionProfile -InterfaceAlias {Quote(adapterName)}).NetworkCategory
$p = if (""$c"" -eq 'DomainAuthenticated') {{ 'Domain' }} else {{ ""$c"" }}
$p
(Get-NetFirewallProfile -Name $p).Enabled
(Get-NetFirewallApplicationFilter -Program {Quote(programPath)} | Get-NetFirewallRule |
  Where-Object {{ ""$($_.Enabled)"" -eq 'True' -and ""$($_.Direction)"" -eq 'Inbound' -and (""$($_.Profile)"" -eq 'Any' -or ""$($_.Profile)"" -match $p) }} |
  ForEach-Object {{ ""$($_.Action)"" }}) -join ','";
        try
        {
            var startInfo = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
                startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo)!;
            var stderr = process.StandardError.ReadToEndAsync();
            string[] lines = process.StandardOutput.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            process.WaitForExit();
            if (process.ExitCode != 0 || lines.Length < 2)
                return new FirewallInspection(FirewallVerdict.Unknown, "", stderr.Result.Trim());

            string profile = lines[0];
            // With the firewall off in this profile nothing is blocked. A blocking rule wins over
            // an allowing one, as in Windows Defender Firewall.
            string actions = lines.Length > 2 ? lines[2] : "";
            FirewallVerdict verdict = lines[1] == "False" ? FirewallVerdict.Allowed
                : actions.Contains("Block") ? FirewallVerdict.Blocked
                : actions.Contains("Allow") ? FirewallVerdict.Allowed
                : FirewallVerdict.NoRule;
            return new FirewallInspection(verdict, profile, "");
        }
        catch (Exception ex)
        {
            return new FirewallInspection(FirewallVerdict.Unknown, "", $"{ex.GetType().Name}: {ex.Message}");
        }
    });

    // PowerShellの単一引用符文字列にする(中の ' は '' に重ねる)。
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
