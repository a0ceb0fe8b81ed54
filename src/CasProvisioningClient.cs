/*
 * Obtains a free extension and its SIP password from the BRU's built-in HTTP registration server
 * and writes them into the given config. TryAutoProvisionAsync finds the MAC of the NIC holding
 * the local address, asks cas_tel_list/ for free numbers, then posts the MAC and the first free
 * number to cas_tel_conf/. Both replies are Key=Value lines read by ParseFields. Each failure is
 * logged and returns false, and config changes only once the second reply has ResultCode 0000 plus
 * username and password.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace HikariDenwaFaxTester;

/// <summary>
/// BRU組み込みのCAS(内線登録サーバ)HTTP API(http://&lt;bru-ip&gt;/cas_tel_list/, cas_tel_conf/)から
/// 空き内線番号・SIPパスワードを取得し、FaxToolConfigへ反映する。
/// 手動でconfig.jsonを編集する従来の設定ももちろん使える。
/// </summary>
public static class CasProvisioningClient
{
    /// <summary>
    /// 内線番号の取得結果を、ネットワークや呼び出し元に依存しない純粋な判定として分けて返す。
    /// 「空きがない」(ConfListが空で応答は正常)と「応答がおかしい」(ResultCodeが0000以外、
    /// または定義どおりの項目が無い)は別の状態として扱う。
    /// </summary>
    public enum CasListResult
    {
        Ok,                  // ResultCode=0000、空き番号あり
        NoFreeNumber,        // ResultCode=0000だがConfListが空
        AbnormalResponse,    // ResultCode=0000以外、またはConfListが無い等おかしい応答
    }

    public static async Task<bool> TryAutoProvisionAsync(FaxToolConfig config,
                                                          IPAddress localAddress, Action<string>? onLog)
    {
        var macAddress = FindMacAddress(localAddress);
        if (macAddress == null)
        {
            onLog?.Invoke("[自動設定] ローカルIPに対応するMACアドレスが見つかりませんでした。");
            return false;
        }

        // One client with a five-second timeout serves both requests; an expired timeout surfaces
        // as TaskCanceledException, which DescribeHttpFailure reports as no reply in time.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        IReadOnlyList<string> availableNumbers;
        try
        {
            // GetStringAsync throws on a non-success HTTP status, so that case also lands in the
            // catch below.
            var listBody = await http.GetStringAsync($"http://{config.BruHost}/cas_tel_list/");
            // Ok has no case and falls through; it guarantees at least one number, so taking the
            // first one afterwards cannot fail.
            switch (ClassifyListResponse(listBody, out availableNumbers))
            {
                case CasListResult.NoFreeNumber:
                    onLog?.Invoke("[自動設定] BRUに空いている内線番号がありません。BRUの「IP端末設定」に空きを作ってからやり直してください（古い端末の登録が残っている場合があります）。");
                    return false;
                case CasListResult.AbnormalResponse:
                    onLog?.Invoke($"[自動設定] 空き内線番号を取得できませんでした（応答: {FormatBody(listBody)}）。");
                    return false;
            }
        }
        catch (Exception ex)
        {
            onLog?.Invoke($"[自動設定] {DescribeHttpFailure(ex, config.BruHost)}（cas_tel_list/、{ex.GetType().Name}: {ex.Message}）");
            return false;
        }

        // 複数番号が返った場合は先頭を使う。
        var candidate = availableNumbers[0];

        onLog?.Invoke($"[自動設定] 空き内線番号 {string.Join(",", availableNumbers)} のうち {candidate} を使用します。");

        try
        {
            // The id is the MAC as uppercase hex without separators, as FindMacAddress builds it.
            var sendContent = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["id"] = macAddress,
                ["ip_tel_num"] = candidate,
                ["term_type"] = "1",
            });
            // PostAsync does not throw on an error status, so an error page is rejected by its
            // missing or wrong ResultCode instead.
            using var response = await http.PostAsync($"http://{config.BruHost}/cas_tel_conf/", sendContent);
            var body = await response.Content.ReadAsStringAsync();
            var fields = ParseFields(body);
            if (!fields.TryGetValue("ResultCode", out var resultCode) || resultCode != "0000")
            {
                onLog?.Invoke($"[自動設定] cas_tel_conf/が異常応答を返しました（応答: {FormatBody(body)}）。");
                return false;
            }
            if (!fields.TryGetValue("username", out var username) || !fields.TryGetValue("password", out var password))
            {
                onLog?.Invoke("[自動設定] 応答にusername/passwordが含まれていませんでした。");
                return false;
            }

            // Credentials are written first; host and port change only when the reply carries a
            // non-blank address or a port that parses as an integer.
            config.ExtensionNumber = username;
            config.DigestPassword = password;
            if (fields.TryGetValue("sipsv_addr", out var addr) && !string.IsNullOrWhiteSpace(addr))
            {
                config.BruHost = addr;
            }
            if (fields.TryGetValue("sipsv_port", out var port) && int.TryParse(port, out var portNum))
            {
                config.BruSipPort = portNum;
            }

            onLog?.Invoke($"[自動設定] 内線{config.ExtensionNumber}として割り当てられました({config.BruHost}:{config.BruSipPort})。");
            return true;
        }
        catch (Exception ex)
        {
            onLog?.Invoke($"[自動設定] {DescribeHttpFailure(ex, config.BruHost)}（cas_tel_conf/、{ex.GetType().Name}: {ex.Message}）");
            return false;
        }
    }

    /// <summary>
    /// cas_tel_list/の応答本文を分類し、空き内線番号の一覧を返す。
    /// ネットワーク接続に依存しない純粋な判定としてテストできるよう分けている。
    /// </summary>
    public static CasListResult ClassifyListResponse(string body, out IReadOnlyList<string> availableNumbers)
    {
        // availableNumbers stays empty on every abnormal result.
        availableNumbers = Array.Empty<string>();

        var fields = ParseFields(body);
        if (!fields.TryGetValue("ResultCode", out var resultCode) || resultCode != "0000")
        {
            return CasListResult.AbnormalResponse;
        }
        if (!fields.TryGetValue("ConfList", out var confList))
        {
            return CasListResult.AbnormalResponse;
        }

        // Blank entries are dropped: "ConfList=101, ,102," gives ["101","102"] and Ok, while
        // "ConfList=" gives an empty list and NoFreeNumber.
        availableNumbers = confList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return availableNumbers.Count == 0 ? CasListResult.NoFreeNumber : CasListResult.Ok;
    }

    /// <summary>
    /// TaskCanceledExceptionはタイムアウト、HttpRequestExceptionは接続失敗として、
    /// 原因ごとに文言を使い分ける。
    /// </summary>
    public static string DescribeHttpFailure(Exception ex, string bruHost)
    {
        // Timeout is checked before connection failure; any other exception gets the generic
        // message.
        if (ex is TaskCanceledException)
        {
            // タイムアウト
            return $"BRU({bruHost})から時間内に応答がありませんでした。BRU IPアドレスと、選んだNICがBRUにつながっているかを確認してください。";
        }
        if (ex is HttpRequestException)
        {
            return $"BRU({bruHost})に接続できませんでした。BRU IPアドレスと、選んだNICがBRUにつながっているかを確認してください。";
        }
        return $"BRU({bruHost})とのやり取りでエラーが発生しました。";
    }

    /// <summary>
    /// ログへ出す応答本文を、パスワードらしい値を隠したうえで1行にまとめる。
    /// </summary>
    private static string FormatBody(string body)
    {
        var masked = FaxTestStages.MaskSecrets(body);
        // Only CRLF breaks become " / ": "ResultCode=0001\r\npassword=x" is logged as
        // "ResultCode=0001 / password=****".
        return masked.Replace("\r\n", " / ");
    }

    /// <summary>
    /// localAddressに対応するネットワークインターフェイスのMACアドレスを返す。
    /// </summary>
    private static string? FindMacAddress(IPAddress localAddress)
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses
                .Any(a => a.Address.Equals(localAddress)));
        if (nic == null) return null;

        var bytes = nic.GetPhysicalAddress().GetAddressBytes();
        // Bytes {0x0A, 0xBC} would read "0ABC"; an empty physical address, like a missing NIC,
        // gives null.
        return bytes.Length == 0 ? null : Convert.ToHexString(bytes);
    }

    /// <summary>
    /// CGI戻り値の"Key=Value"形式の行を、辞書へ変換する。
    /// </summary>
    private static Dictionary<string, string> ParseFields(string body)
    {
        var fields = new Dictionary<string, string>();
        // Lines split only on CRLF and at the first '=', so a value may itself contain '='; lines
        // without '=' are skipped, a repeated key keeps its last value, and keys match
        // case-sensitively.
        foreach (var line in body.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = line.IndexOf('=');
            if (eq >= 0)
            {
                fields[line[..eq]] = line[(eq + 1)..];
            }
        }
        return fields;
    }
}
