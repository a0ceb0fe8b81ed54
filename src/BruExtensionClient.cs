/*
 * Acts as one SIP extension of the BRU over a single UDP channel on a chosen local IPv4 address
 * and port, and keeps that extension registered. A trace handler edits every outgoing request in
 * place: the Via rport parameter, the SDP origin address, Content-Length and Content-Type,
 * User-Agent, and extra headers for INVITE and REGISTER. StartRegistration replaces any earlier
 * registration agent and turns its events into log text, a registered flag and the numbers found
 * in the 200 OK. UnregisterAsync and Dispose stop the agent and wait up to two seconds on a shared
 * signal that only the current agent's removal event sets.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaFaxTester;

/// <summary>
/// BRU(SPA-56xT)のIP電話1回線(通称「内線」)として振る舞うクライアント。
/// SIPトランスポート(BIND)の管理と、REGISTER登録／解除を担当する。
/// 発信・着信などの通話そのものはFaxCallAgentが担当する。
/// </summary>
public sealed class BruExtensionClient : IDisposable
{
    private readonly SIPTransport _sipTransport;
    private readonly IPAddress _localAddress;
    private readonly int _localPort;   // Contact URIに入れる自分のポート
    /// <summary>
    /// Replaced by each StartRegistration after the earlier agent is stopped, and left non-null
    /// after unregistering, so Dispose stops it once more.
    /// </summary>
    private SIPRegistrationUserAgent? _registrationAgent;
    /// <summary>
    /// Set only by the current agent's removal event and never cleared there, so a Dispose after a
    /// successful unregister returns without waiting.
    /// </summary>
    private readonly ManualResetEventSlim _unregisteredSignal = new(false);

    public SIPTransport Transport => _sipTransport;
    public IPAddress LocalAddress => _localAddress;

    public event Action<string>? OnLog;
    public event Action<bool>? OnRegistrationStateChanged;
    public event Action<IReadOnlyList<string>>? OnAssociatedNumbersFound;

    public BruExtensionClient(FaxToolConfig config)
        : this(config, ResolveLocalAddress(config))
    {
    }

    // 送受信NICが異なる等の構成では、手動エントリのLocalSipAddressを渡して明示指定できるようにする。
    internal BruExtensionClient(FaxToolConfig config, IPAddress localAddress)
    {
        _localAddress = localAddress;
        _localPort = config.LocalSipPort;

        // IPv4のUDPでBRUと通信する。
        _sipTransport = new SIPTransport();
        _sipTransport.AddSIPChannel(new SIPUDPChannel(_localAddress, _localPort));

        // config is captured by reference, so a BruHost changed later on the same config object is
        // the host the REGISTER route uses.
        _sipTransport.SIPRequestOutTraceEvent += (localEP, remoteEP, req) =>
        {
            req.Header.Vias.TopViaHeader.ViaParameters.Remove("rport");

            // The origin fix runs before the Content-Type check, and both leave requests without a
            // body untouched.
            req.Body = FixSdpOriginAddress(req.Body, req.Header);
            EnsureSdpContentType(req.Body, req.Header);

            req.Header.UserAgent = null;

            if (req.Method == SIPMethodsEnum.INVITE)
            {
                req.Header.Allow = "INVITE, ACK, BYE, CANCEL, PRACK, UPDATE";
            }

            if (req.Method == SIPMethodsEnum.REGISTER)
            {
                req.Header.Supported = "path";
                req.Header.Routes = new SIPRouteSet();
                req.Header.Routes.PushRoute(new SIPRoute($"<sip:{config.BruHost};lr>"));
            }
        };
    }

    /// <summary>
    /// SDPのo=行に127.0.0.1と書かれたまま送信しないよう、自分のNICアドレスに差し替える
    /// (127.0.0.1のままだとBRUが無音発話を返し、片方向通話になることがある)。
    /// </summary>
    private string FixSdpOriginAddress(string body, SIPHeader header)
    {
        if (string.IsNullOrEmpty(body)) return body;
        var fixedBody = Regex.Replace(body, @"(?<=^o=.*IN IP4 )127\.0\.0\.1(?=\r?$)", _localAddress.ToString(), RegexOptions.Multiline);
        // Content-Lengthを、置換した分の差し替え後のバイト数に更新する。
        if (!ReferenceEquals(fixedBody, body))
        {
            // Regex.Replace returns the same instance when nothing matched, so only a changed body
            // updates Content-Length, which is counted in UTF-8 bytes rather than characters.
            header.ContentLength = Encoding.UTF8.GetByteCount(fixedBody);
        }
        return fixedBody;
    }

    private static void EnsureSdpContentType(string? body, SIPHeader header)
    {
        if (string.IsNullOrEmpty(body)) return;
        if (string.IsNullOrEmpty(header.ContentType))
        {
            header.ContentType = "application/sdp";
        }
    }

    /// <summary>
    /// 200 OKのP-Associated-URIヘッダから、BRUが紐付ける番号(8桁以上)を抜き出す。
    /// </summary>
    private static IReadOnlyList<string> ExtractAssociatedNumbers(SIPResponse resp)
    {
        // UnknownHeaders holds whole header lines, so the name is matched as a case-insensitive
        // prefix and only the first such line is read; a null list or no match gives an empty
        // result.
        var header = resp.Header.UnknownHeaders
            ?.FirstOrDefault(h => h.StartsWith("P-Associated-URI", StringComparison.OrdinalIgnoreCase));
        if (header == null) return Array.Empty<string>();

        var numbers = new List<string>();
        // For "<sip:0312345678@bru>, <sip:201@bru>" only "0312345678" is kept, because "201" is
        // shorter than eight digits; a repeated number is kept once, in first-seen order.
        foreach (Match m in Regex.Matches(header, @"sip:(\d+)@"))
        {
            var num = m.Groups[1].Value;
            if (num.Length >= 8 && !numbers.Contains(num)) numbers.Add(num);
        }
        return numbers;
    }

    internal static IPAddress ResolveLocalAddress(FaxToolConfig config)
    {
        if (!string.IsNullOrEmpty(config.NetworkInterfaceName))
        {
            var resolved = NicAddressResolver.ResolveIPv4Address(config.NetworkInterfaceName);
            if (resolved != null) return resolved;
        }

        return DetermineLocalAddress(config.BruHost, config.BruSipPort);
    }

    private static IPAddress DetermineLocalAddress(string? remoteHost, int remotePort)
    {
        try
        {
            using var sock = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // Connecting a UDP socket sends nothing; it only makes the OS pick the source address
            // it would use toward the BRU, which is read back from LocalEndPoint.
            sock.Connect(remoteHost!, remotePort);
            return ((IPEndPoint)sock.LocalEndPoint!).Address;
        }
        catch
        {
            // Any failure, including a null or unresolvable host, yields IPAddress.Any, which then
            // also goes into the channel binding and the Contact URI.
            return IPAddress.Any;
        }
    }

    public void StartRegistration(FaxToolConfig config)
    {
        _registrationAgent?.Stop(true);
        _unregisteredSignal.Reset();

        try
        {
            // On the default SIP port the authority is the bare host, e.g. "bru"; on 5070 it is
            // "bru:5070". The same string serves as the request URI host and the registrar host.
            var bruAuthority = config.BruSipPort == SIPConstants.DEFAULT_SIP_PORT
                ? config.BruHost
                : $"{config.BruHost}:{config.BruSipPort}";
            var serverUri = SIPURI.ParseSIPURI($"sip:{config.ExtensionNumber}@{bruAuthority}");
            var contactUri = SIPURI.ParseSIPURI($"sip:{config.ExtensionNumber}@{_localAddress}:{_localPort}");

            // The local copy agent is what the removal handler compares with the field, so a
            // stopped agent's late event is ignored.
            var agent = _registrationAgent = new SIPRegistrationUserAgent(
                _sipTransport,
                null,          // outbound proxy
                serverUri,     // registrar/要求先URI
                config.ExtensionNumber,
                config.DigestPassword,
                null,          // realm
                bruAuthority,  // registrar host:port
                contactUri,    // contact URI
                config.RegistrationExpirySeconds,
                (string[]?)null, // custom headers
                60,
                300,
                3,
                true);

            _registrationAgent.RegistrationSuccessful += (uri, resp) =>
            {
                OnLog?.Invoke($"[REGISTER 成功] {uri}");
                OnRegistrationStateChanged?.Invoke(true);
                var numbers = ExtractAssociatedNumbers(resp);
                if (numbers.Count > 0) OnAssociatedNumbersFound?.Invoke(numbers);
            };
            _registrationAgent.RegistrationFailed += (uri, resp, err) =>
            {
                OnLog?.Invoke($"[REGISTER 失敗] {uri} : {err}");
                OnLog?.Invoke(DescribeRegistrationFailure(resp, config.BruHost));
                OnRegistrationStateChanged?.Invoke(false);
            };
            _registrationAgent.RegistrationTemporaryFailure += (uri, _, msg) =>
            {
                OnLog?.Invoke($"[REGISTER 一時失敗] {uri} : {msg}");
            };
            _registrationAgent.RegistrationRemoved += (uri, _) =>
            {
                // A previous agent's late removal must not report or signal for the current one.
                if (agent != _registrationAgent) return;
                // 解除に成功した時点で確実に通知する
                OnLog?.Invoke($"[REGISTER 解除] {uri}");
                OnRegistrationStateChanged?.Invoke(false);
                _unregisteredSignal.Set();
            };

            _registrationAgent.Start();
            OnLog?.Invoke($"[REGISTER] {bruAuthority} へ内線{config.ExtensionNumber}として登録を開始しました。");
        }
        catch (Exception ex)
        {
            // Setup errors such as an unparsable URI are only logged; the caller gets no return
            // value and no state event.
            OnLog?.Invoke($"[REGISTER] 登録開始処理でエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string DescribeRegistrationFailure(SIPResponse? resp, string bruHost)
    {
        var prefix = FaxTestStages.FailurePrefix(FaxTestStage.Registration);

        if (resp == null)
        {
            return $"{prefix} BRU({bruHost})から登録の応答がありませんでした。ファイアウォールの許可と、選んだNICを確認してください。";
        }

        var hint = FaxTestStages.HintForRegisterStatus(resp.StatusCode);
        return $"{prefix} BRUの応答: {resp.StatusCode} {resp.ReasonPhrase}。{hint}".TrimEnd();
    }

    /// <summary>
    /// REGISTER解除(Expires: 0)を送り、BRU側へ到達して応答を受け取れたか、それとも
    /// タイムアウトしたかを返す。
    /// </summary>
    public async Task<bool> UnregisterAsync()
    {
        // Without a prior StartRegistration there is nothing to remove, so false comes back at
        // once.
        if (_registrationAgent == null) return false;

        // Resetting before Stop keeps a Set left from an earlier removal from ending the wait at
        // once; the wait then runs on a pool thread and gives false if no removal arrives within
        // two seconds.
        _unregisteredSignal.Reset();
        _registrationAgent.Stop(true);

        // 解除の送受信は通常1秒前後で完了する。完了を待ちすぎないよう短めのタイムアウトにする。
        return await Task.Run(() => _unregisteredSignal.Wait(TimeSpan.FromSeconds(2)));
    }

    public void Dispose()
    {
        // 保険としてもう一度だけ解除を試みる。完了待ちで固まらないようタイムアウト付きでブロックする。
        if (_registrationAgent != null)
        {
            _registrationAgent.Stop(true);
            // Blocks the calling thread for up to two seconds.
            _unregisteredSignal.Wait(TimeSpan.FromSeconds(2));
        }
        // The transport handed out through Transport is shut down here, so call agents built on it
        // need to be finished first.
        _sipTransport.Shutdown();
    }
}
