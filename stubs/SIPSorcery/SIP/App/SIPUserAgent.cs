// Stands in for SIPSorcery (its NuGet package is not served here): the calling user agent (INVITE, CANCEL, ACK, BYE) and its call descriptor.
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>発信の宛先URIと認証情報。</summary>
/// <param name="body">When set, the INVITE body instead of the media session's SDP offer.</param>
public sealed class SIPCallDescriptor(string uri, string? body)
{
    internal string Uri => uri;
    internal string? Body => body;
    public string? Username { get; set; }
    public string? AuthUsername { get; set; }
    public string? Password { get; set; }
}

/// <summary>1通話ずつ発信するユーザーエージェント。要求はすべてアウトバウンドプロキシ(BRU)へ送る。</summary>
/// <remarks>
/// OnCallHungup is raised when an answered call ends from either side (a BYE from the far end, or
/// Hangup()). The media session is closed before each event that ends a call.
/// </remarks>
/// <param name="ownsTransport">Close() also shuts the transport down.</param>
public sealed class SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy, bool ownsTransport)
{
    private enum CallState { Idle, Calling, Ringing, Answered, Ended }

    private readonly object _lock = new();
    private volatile CallState _state;
    private SIPCallDescriptor? _descriptor;
    private VoIPMediaSession? _media;
    private SIPRequest? _invite;
    private string _callId = "", _fromTag = "", _remoteTo = "", _remoteTarget = "";
    private int _cseq;
    private bool _authTried, _cancelled;
    private TaskCompletionSource<bool>? _result;
    private CancellationTokenSource? _ringTimer;

    public bool IsCallActive => _state == CallState.Answered;
    public bool IsCalling => _state == CallState.Calling;
    public bool IsRinging => _state == CallState.Ringing;

    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    /// <remarks>The response is null when the call ended without one (no reply, ring timeout, Close).</remarks>
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPUserAgent>? OnCallHungup;

    /// <summary>
    /// Sends the INVITE. True once a 2xx is acknowledged and media started; false on a final
    /// failure, no reply, or no answer within ringTimeoutSeconds (CANCEL is then sent).
    /// </summary>
    public Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession, int ringTimeoutSeconds)
    {
        SIPURI.ParseSIPURI(descriptor.Uri);
        lock (_lock)
        {
            if (_state is CallState.Calling or CallState.Ringing or CallState.Answered)
                throw new InvalidOperationException("A call is already in progress on this user agent.");
            (_state, _descriptor, _media, _invite, _cseq, _authTried, _cancelled) = (CallState.Calling, descriptor, mediaSession, null, 0, false, false);
            (_callId, _fromTag) = (SIPTransport.NewCallId(), SIPTransport.NewTag());
            _result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ringTimer = new CancellationTokenSource();
        }
        var (result, ringToken) = (_result.Task, _ringTimer.Token);
        transport.AddDialog(_callId, OnInDialogRequest);
        try
        {
            SendInvite(null);
        }
        catch
        {
            if (TryEnd(false)) transport.RemoveDialog(_callId);
            throw;
        }
        if (ringTimeoutSeconds > 0) _ = RingTimeoutAsync(ringTimeoutSeconds, ringToken);
        return result;
    }

    /// <summary>BYE for an answered call, CANCEL for one still ringing.</summary>
    public void Hangup()
    {
        if (IsCalling || IsRinging) Cancel();
        else if (TryEnd(true))
        {
            SendInDialog(SIPMethodsEnum.BYE);
            EndAnswered("hangup");
        }
    }

    /// <summary>CANCEL for the INVITE; the call ends when the INVITE's final response (487) arrives.</summary>
    public void Cancel()
    {
        SIPRequest invite;
        lock (_lock)
        {
            if (_state is not (CallState.Calling or CallState.Ringing) || _cancelled || _invite == null) return;
            (_cancelled, invite) = (true, _invite);
        }
        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
        var (h, i) = (cancel.Header, invite.Header);
        h.Vias.Vias.Add(SIPViaHeader.Parse(i.Vias.TopViaHeader.ToString()));
        (h.Routes, h.From, h.To, h.CallId, h.CSeq, h.CSeqMethod, h.UserAgent) = (i.Routes, i.From, i.To, i.CallId, i.CSeq, "CANCEL", i.UserAgent);
        transport.SendRequest(cancel, outboundProxy, (_, _) => { }, null);
    }

    /// <summary>Ends any call: BYE when answered; CANCEL and an immediate failure when ringing.</summary>
    public void Close()
    {
        if (IsCallActive) Hangup();
        else if (IsCalling || IsRinging)
        {
            Cancel();
            if (TryEnd(false)) Fail("The call was closed.", null);
        }
        if (ownsTransport) transport.Shutdown();
    }

    private void SendInvite(SIPResponse? challenge)
    {
        var d = _descriptor!;
        var uri = SIPURI.ParseSIPURI(d.Uri);
        var local = transport.LocalEndPointFor(outboundProxy);
        var invite = transport.NewRequest(SIPMethodsEnum.INVITE, uri.ToString(), outboundProxy,
            $"<sip:{d.Username}@{uri.Host}>;tag={_fromTag}", $"<{uri}>", _callId, ++_cseq);
        invite.Header.Contact = $"<sip:{d.Username}@{local}>";
        invite.Header.ContentType = "application/sdp";
        invite.Body = d.Body ?? _media!.CreateOffer(local.Address);
        Authorise(invite, challenge);
        _invite = invite;
        transport.SendRequest(invite, outboundProxy, OnInviteResponse, () => { if (invite == _invite && TryEnd(false)) Fail("No reply to the INVITE.", null); });
    }

    private void Authorise(SIPRequest req, SIPResponse? challenge)
    {
        var d = _descriptor!;
        if (challenge != null) SIPDigest.Authorise(req, challenge, d.AuthUsername ?? d.Username ?? "", d.Password ?? "");
    }

    private void OnInviteResponse(ClientTransaction tx, SIPResponse resp)
    {
        if (tx.Request != _invite) return;
        var code = resp.StatusCode;
        if (code is 180 or 183)
        {
            lock (_lock)
            {
                if (_state == CallState.Calling) _state = CallState.Ringing;
                else if (_state != CallState.Ringing) return;
            }
            ClientCallRinging?.Invoke(this, resp);
        }
        else if (code is >= 200 and < 300) OnAnswered(tx, resp);
        // For the finals below the transport has already sent the ACK.
        else if (SIPDigest.IsChallenge(resp) && !_authTried && !_cancelled && _state is CallState.Calling or CallState.Ringing)
        {
            _authTried = true;
            SendInvite(resp);
        }
        else if (code >= 300 && TryEnd(false)) Fail($"{code} {resp.ReasonPhrase}", resp);
    }

    private void OnAnswered(ClientTransaction tx, SIPResponse resp)
    {
        bool live;
        lock (_lock)
        {
            live = _state is CallState.Calling or CallState.Ringing;
            if (live) _state = CallState.Answered;
        }
        _remoteTo = resp.Header.To;
        _remoteTarget = ContactUri(resp.Header.Contact) ?? tx.Request.URI;
        var ack = transport.NewRequest(SIPMethodsEnum.ACK, _remoteTarget, outboundProxy, tx.Request.Header.From, _remoteTo, _callId, tx.Request.Header.CSeq);
        lock (tx) tx.AckBytes = transport.Send(ack, outboundProxy);

        if (!live)
        {
            SendInDialog(SIPMethodsEnum.BYE);   // answered after the call was given up
            return;
        }
        _ringTimer?.Cancel();
        if (_descriptor!.Body == null && !_media!.SetRemoteDescription(resp.Body))
        {
            SendInDialog(SIPMethodsEnum.BYE);
            if (TryEnd(true)) Fail("The answer has no usable audio description (SDP).", resp);
            return;
        }
        _media?.Start();
        ClientCallAnswered?.Invoke(this, resp);
        _result?.TrySetResult(true);
    }

    private async Task RingTimeoutAsync(int seconds, CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), ct); }
        catch (OperationCanceledException) { return; }
        Cancel();
        if (TryEnd(false)) Fail($"No answer within {seconds} s.", null);
    }

    private void OnInDialogRequest(SIPRequest req, IPEndPoint remote)
    {
        if (req.Method == SIPMethodsEnum.ACK) return;
        var (code, reason) = req.Method switch
        {
            SIPMethodsEnum.BYE => (200, "OK"),
            SIPMethodsEnum.INVITE => (488, "Not Acceptable Here"),   // no re-INVITEs
            _ => (501, "Not Implemented"),
        };
        transport.SendResponse(req, remote, code, reason);
        if (req.Method == SIPMethodsEnum.BYE && TryEnd(true)) EndAnswered("remote hangup");
    }

    /// <summary>Sends a request in the dialog (BYE), answering one digest challenge.</summary>
    private void SendInDialog(SIPMethodsEnum method, SIPResponse? challenge = null)
    {
        var req = transport.NewRequest(method, _remoteTarget, outboundProxy, _invite!.Header.From, _remoteTo, _callId, Interlocked.Increment(ref _cseq));
        Authorise(req, challenge);
        transport.SendRequest(req, outboundProxy, (_, resp) => { if (challenge == null && SIPDigest.IsChallenge(resp)) SendInDialog(method, resp); }, null);
    }

    /// <param name="answered">Ends an answered call when true, else a calling or ringing one.</param>
    private bool TryEnd(bool answered)
    {
        lock (_lock)
        {
            if (answered ? _state != CallState.Answered : _state is not (CallState.Calling or CallState.Ringing)) return false;
            _state = CallState.Ended;
            _ringTimer?.Cancel();
            return true;
        }
    }

    private void Fail(string reason, SIPResponse? resp)
    {
        _media?.Close(reason);
        transport.RemoveDialog(_callId);
        ClientCallFailed?.Invoke(this, reason, resp);
        _result?.TrySetResult(false);
    }

    private void EndAnswered(string reason)
    {
        _media?.Close(reason);
        transport.RemoveDialog(_callId);
        OnCallHungup?.Invoke(this);
    }

    private static string? ContactUri(string? contact)
    {
        var first = contact?.Split(',')[0].Trim();
        if (string.IsNullOrEmpty(first)) return null;
        int lt = first.IndexOf('<'), gt = first.IndexOf('>', lt + 1);
        if (lt >= 0) return gt > lt ? first[(lt + 1)..gt] : null;
        return first.Split(';')[0];
    }
}
