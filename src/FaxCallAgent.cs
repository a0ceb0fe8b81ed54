/*
 * Places one outgoing call at a time to the BRU over a SIPTransport it is given but does not shut
 * down. Config values are copied at construction, so later edits to the config do not reach an
 * existing agent. PlaceCallAsync builds the dial string, opens a media session around the caller's
 * audio source and sink on the local address, and authenticates with the extension's digest
 * credentials. SIPUserAgent events become log lines and the OnRinging, OnBusy and
 * OnCallStateChanged events, and the hangup event also closes the media session.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaFaxTester;

/// <summary>
/// 発信側のユーザーエージェント。
/// </summary>
public sealed class FaxCallAgent : IDisposable
{
    private readonly SIPUserAgent _userAgent;
    private readonly string _bruHost;
    private readonly string _outsideLineDialPrefix;
    private readonly string _extensionNumber;
    private readonly string _digestPassword;
    private readonly IPAddress _localAddress;
    private readonly PortRange _rtpPortRange;
    /// <summary>
    /// Session of the latest call; closed and cleared by the hangup event, and closed by Dispose if
    /// still set.
    /// </summary>
    private VoIPMediaSession? _mediaSession;

    public bool IsCallActive => _userAgent.IsCallActive;

    public event Action<string>? OnLog;
    public event Action<bool>? OnCallStateChanged;
    public event Action? OnRinging;
    public event Action? OnBusy;

    public FaxCallAgent(SIPTransport sipTransport, FaxToolConfig config, IPAddress localAddress)
    {
        _bruHost = config.BruHost;
        _outsideLineDialPrefix = config.OutsideLineDialPrefix;
        _extensionNumber = config.ExtensionNumber;
        _digestPassword = config.DigestPassword;
        _localAddress = localAddress;
        // RTP ports sit 100 to 200 above the SIP port: with SIP port 5060 the range is 5160 to
        // 5260.
        _rtpPortRange = new PortRange(config.LocalSipPort + 100, config.LocalSipPort + 200, false);

        var bruSipEndpoint = SIPEndPoint.ParseSIPEndPoint($"udp:{config.BruHost}:{config.BruSipPort}");

        _userAgent = new SIPUserAgent(sipTransport, bruSipEndpoint, false);

        _userAgent.ClientCallRinging += (_, _) =>
        {
            OnLog?.Invoke("[発信中] 呼び出し中...");
            OnRinging?.Invoke();
        };
        _userAgent.ClientCallAnswered += (_, _) =>
        {
            OnLog?.Invoke("[発信] 応答されました。FAX送信を開始します。");
            OnCallStateChanged?.Invoke(true);
        };
        _userAgent.ClientCallFailed += (_, err, resp) =>
        {
            // Only 486 Busy Here raises OnBusy; other failures, including ones with no response at
            // all, log the error text.
            if (resp != null && resp.Status == SIPResponseStatusCodesEnum.BusyHere)
            {
                OnLog?.Invoke("[発信失敗] 話中(486 Busy Here)でした。");
                OnBusy?.Invoke();
            }
            else
            {
                OnLog?.Invoke($"[発信失敗] {err}");
            }
            // Every failure, busy or not, reports the call as inactive.
            OnCallStateChanged?.Invoke(false);
        };
        _userAgent.OnCallHungup += _ =>
        {
            OnLog?.Invoke("[通話終了]");
            _mediaSession?.Close("hangup");
            _mediaSession = null;
            OnCallStateChanged?.Invoke(false);
        };
    }

    /// <summary>
    /// 宛先から数字と#だけを取り出し、外線発信番号を前に付けた発信文字列を返す。
    /// </summary>
    private string BuildDialString(string destination)
    {
        // Example: prefix "0" and destination "03-1234-5678" give "00312345678". Full-width digits
        // and '＃' become ASCII first; hyphens, spaces, '+', '*' and other digits are dropped.
        var asciiDigits = new string(destination.Normalize(NormalizationForm.FormKC)
            .Where(c => char.IsAsciiDigit(c) || c == '#').ToArray());
        return _outsideLineDialPrefix + asciiDigits;
    }

    public async Task<bool> PlaceCallAsync(string destination, IAudioSource audioSource, IAudioSink audioSink)
    {
        if (_userAgent.IsCallActive)
        {
            OnLog?.Invoke("[発信] 既に通話中のため発信できません。");
            return false;
        }

        var dialString = BuildDialString(destination);
        var sipUri = $"sip:{dialString}@{_bruHost}";

        MediaEndPoints sessionMediaEndPoints;
        VoIPMediaSession mediaSession;
        SIPCallDescriptor callDescriptor;
        try
        {
            sessionMediaEndPoints = new MediaEndPoints { AudioSource = audioSource, AudioSink = audioSink };

            var mediaConfig = new VoIPMediaSessionConfig
            {
                MediaEndPoint = sessionMediaEndPoints,
                BindAddress = _localAddress,
                RtpPortRange = _rtpPortRange,
            };
            mediaSession = new VoIPMediaSession(mediaConfig);
            // Stored before dialing so Dispose can close the session even when the call is never
            // answered.
            _mediaSession = mediaSession;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[発信] 発信の準備に失敗しました({ex.GetType().Name}: {ex.Message})。");
            return false;
        }

        OnLog?.Invoke($"[発信] {sipUri} へ発信します...");

        // The same extension number and password that REGISTER uses serve as the digest
        // credentials here.
        callDescriptor = new SIPCallDescriptor(sipUri, null)
        {
            Username = _extensionNumber,
            AuthUsername = _extensionNumber,
            Password = _digestPassword,
        };

        try
        {
            // True only when answered; an exception from Call is logged and turned into false
            // rather than passed to the caller.
            var answered = await _userAgent.Call(callDescriptor, mediaSession, 30);
            if (!answered)
            {
                OnLog?.Invoke("[発信] 通話を確立できませんでした。");
            }
            return answered;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[発信] 発信処理中にエラーが発生しました({ex.GetType().Name}: {ex.Message})。");
            return false;
        }
    }

    public void Hangup()
    {
        // An answered call ends with Hangup, one still calling or ringing is cancelled, and with
        // neither nothing is sent.
        if (_userAgent.IsCallActive)
        {
            _userAgent.Hangup();
        }
        else if (_userAgent.IsCalling || _userAgent.IsRinging)
        {
            _userAgent.Cancel();
        }
    }

    public void Dispose()
    {
        // The shared transport is left running; BruExtensionClient shuts it down.
        _mediaSession?.Close("disposed");
        _userAgent.Close();
    }
}
