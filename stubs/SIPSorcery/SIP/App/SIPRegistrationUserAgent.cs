// Stands in for SIPSorcery (its NuGet package is not served here): the registration agent (REGISTER, digest, refresh, removal).
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP.App;

/// <summary>REGISTERで連絡先を登録し、期限前に更新し、Stop(true)で解除(Expires: 0)するエージェント。</summary>
/// <remarks>
/// A cycle sends REGISTER, answering a 401/407 with digest, until a final reply. An attempt waits up
/// to 8 s with retransmissions; a timed-out one raises RegistrationTemporaryFailure and the next
/// goes out at once. The cycle fails with a null response after maxRegisterAttempts timeouts or
/// past maxRegistrationAttemptTimeout seconds, and with the response on a final rejection. The next
/// cycle follows registerFailureRetryInterval seconds after a failure (none after a rejection when
/// exitOnUnequivocalFailure is set), or at four fifths of the granted expiry after a 2xx.
/// </remarks>
/// <param name="outboundProxy">Where REGISTERs go; when null, the registrar host.</param>
/// <param name="registrarHost">host or host:port (default port 5060), also the Request-URI.</param>
/// <param name="customHeaders">Extra "Name: value" lines for every REGISTER.</param>
public sealed class SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR,
    string authUsername, string password, string? realm, string registrarHost, SIPURI contactURI, int expiry,
    string[]? customHeaders, int registerFailureRetryInterval, int maxRegistrationAttemptTimeout,
    int maxRegisterAttempts, bool exitOnUnequivocalFailure)
{
    private readonly SIPEndPoint _destination = outboundProxy ?? new SIPEndPoint(SIPEndPoint.Resolve(registrarHost));
    private readonly string _callId = SIPTransport.NewCallId(), _fromTag = SIPTransport.NewTag();
    private readonly int _retrySeconds = Math.Max(1, registerFailureRetryInterval);
    private readonly object _lock = new();
    private int _cseq;
    private CancellationTokenSource? _running;
    private volatile bool _removed;   // a removal got its 2xx, so a later Stop(true) sends nothing

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    /// <remarks>The response is null when no reply came.</remarks>
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    public void Start()
    {
        lock (_lock)
        {
            if (_running != null) return;
            _running = new CancellationTokenSource();
            _removed = false;
            var ct = _running.Token;
            _ = Task.Run(() => RunAsync(ct));
        }
    }

    /// <param name="sendZeroExpiry">Also send REGISTER with Expires: 0; its 2xx raises RegistrationRemoved.</param>
    public void Stop(bool sendZeroExpiry)
    {
        lock (_lock)
        {
            _running?.Cancel();
            _running = null;
        }
        if (sendZeroExpiry && !_removed) sipTransport.PendingRemovals[contactURI.ToString()] = Task.Run(RemoveAsync);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            if (sipTransport.PendingRemovals.TryGetValue(contactURI.ToString(), out var removal)) await removal.WaitAsync(ct);
            while (await RegisterOnceAsync(ct) is int waitSeconds && !ct.IsCancellationRequested)
                await Task.Delay(TimeSpan.FromSeconds(waitSeconds), ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <returns>Seconds until the next cycle, or null when the agent stops.</returns>
    private async Task<int?> RegisterOnceAsync(CancellationToken ct)
    {
        var deadline = Environment.TickCount64 + Math.Max(1, maxRegistrationAttemptTimeout) * 1000L;
        SIPResponse? challenge = null;
        int timeouts = 0, authTries = 0, attempts = Math.Max(1, maxRegisterAttempts);
        while (true)
        {
            var left = deadline - Environment.TickCount64;
            if (left <= 0)
            {
                RegistrationFailed?.Invoke(sipAccountAOR, null, $"No final reply from {registrarHost} within {maxRegistrationAttemptTimeout} s.");
                return _retrySeconds;
            }
            var resp = await sipTransport.SendRequestAsync(BuildRegister(expiry, challenge), _destination,
                (int)Math.Min(SIPTransport.DefaultTimeoutMs, left), ct);
            if (ct.IsCancellationRequested) return null;
            if (resp == null)
            {
                if (++timeouts >= attempts)
                {
                    RegistrationFailed?.Invoke(sipAccountAOR, null, $"No reply from {registrarHost} after {timeouts} attempts.");
                    return _retrySeconds;
                }
                RegistrationTemporaryFailure?.Invoke(sipAccountAOR, null, $"Registration to {registrarHost} timed out (attempt {timeouts} of {attempts}).");
                continue;
            }
            // A second challenge rejects the credentials unless it says the nonce was stale.
            if (SIPDigest.IsChallenge(resp) && authTries < 3 && (authTries++ == 0 || SIPDigest.IsStale(resp)))
            {
                challenge = resp;
                continue;
            }
            if (resp.StatusCode is >= 200 and < 300)
            {
                RegistrationSuccessful?.Invoke(sipAccountAOR, resp);
                return Math.Max(1, GrantedExpiry(resp) * 4 / 5);
            }
            RegistrationFailed?.Invoke(sipAccountAOR, resp, $"Registration to {registrarHost} failed: {resp.StatusCode} {resp.ReasonPhrase}.");
            return exitOnUnequivocalFailure ? null : _retrySeconds;
        }
    }

    private async Task RemoveAsync()
    {
        SIPResponse? challenge = null;
        for (var round = 0; round < 2; round++)
        {
            var resp = await sipTransport.SendRequestAsync(BuildRegister(0, challenge), _destination, SIPTransport.DefaultTimeoutMs, default);
            if (resp != null && SIPDigest.IsChallenge(resp))
            {
                challenge = resp;
                continue;
            }
            if (resp?.StatusCode is >= 200 and < 300)
            {
                _removed = true;
                RegistrationRemoved?.Invoke(sipAccountAOR, resp);
            }
            return;
        }
    }

    /// <summary>The expiry granted: our Contact's expires, else Expires, else the one asked for.</summary>
    private int GrantedExpiry(SIPResponse resp)
    {
        var m = Regex.Match(resp.Header.Contact ?? "", Regex.Escape(contactURI.Host) + @"[^,]*?;\s*expires=(\d+)", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value) : resp.Header.Expires ?? expiry;
    }

    private SIPRequest BuildRegister(int expires, SIPResponse? challenge)
    {
        var req = sipTransport.NewRequest(SIPMethodsEnum.REGISTER, "sip:" + registrarHost, _destination,
            $"<{sipAccountAOR}>;tag={_fromTag}", $"<{sipAccountAOR}>", _callId, Interlocked.Increment(ref _cseq));
        req.Header.Contact = $"<{contactURI}>";
        req.Header.Expires = expires;
        if (customHeaders != null) req.Header.UnknownHeaders.AddRange(customHeaders);
        if (challenge != null) SIPDigest.Authorise(req, challenge, authUsername, password, realm);
        return req;
    }
}
