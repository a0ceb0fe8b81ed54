// Stands in for the BRU's SIP side on UDP 5060: the registrar for its extensions (digest auth,
// P-Associated-URI) and its FAX line(s), which answer INVITEs from registered extensions.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BruStandIn;

/// <summary>
/// SIPレジストラと回線。REGISTERをダイジェスト認証で受け付け、内線からの発信にFAX受信器で応答する。
/// </summary>
internal sealed class SipServer : IDisposable
{
    /// <summary>How long the line rings before it answers, so that a CANCEL can come in between.</summary>
    private const int RingMilliseconds = 1000;

    private readonly Bru _bru;
    private readonly Socket _socket;
    private readonly string _realm;
    private readonly object _gate = new();
    private readonly HashSet<string> _nonces = new();
    // Extension → its Contact URI and when the binding runs out.
    private readonly Dictionary<string, (string Contact, DateTime Until)> _bindings = new();
    private readonly Dictionary<string, Call> _calls = new();   // by Call-ID
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    private sealed record Call(SipMessage Invite, IPEndPoint Source, string Line, string Tag, IPEndPoint RemoteRtp)
    {
        public FaxReceiver? Fax { get; set; }
        public string LastResponse { get; set; } = "";
    }

    public SipServer(Bru bru)
    {
        _bru = bru;
        _realm = bru.Address.ToString();
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(bru.Address, Bru.SipPort));
        _loop = ReceiveLoop(_cts.Token);
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        var buffer = new byte[65535];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult r;
            try { r = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            var msg = SipMessage.ParseRequest(Encoding.UTF8.GetString(buffer, 0, r.ReceivedBytes));
            if (msg == null) continue;
            var source = (IPEndPoint)r.RemoteEndPoint;
            try { Handle(msg, source); }
            catch (Exception ex) { _bru.Log($"[SIP] {msg.Method} from {source} failed: {ex}"); }
        }
    }

    private void Handle(SipMessage msg, IPEndPoint source)
    {
        if (msg.Method != "ACK") _bru.Log($"[SIP] {source} {msg.Method} {msg.RequestUri} From {SipMessage.UserOf(msg.Get("From"))}");
        switch (msg.Method)
        {
            case "REGISTER": Register(msg, source); break;
            case "INVITE": Invite(msg, source); break;
            case "ACK": Ack(msg); break;
            case "BYE": Bye(msg, source); break;
            case "CANCEL": Cancel(msg, source); break;
            default: Reply(msg, source, 501, NewTag()); break;
        }
    }

    private void Register(SipMessage msg, IPEndPoint source)
    {
        var extension = SipMessage.UserOf(msg.Get("To")) ?? "";
        var password = _bru.PasswordOf(extension);
        var tag = NewTag();
        if (password == null) { Reply(msg, source, 404, tag); return; }
        if (!Authenticate(msg, source, extension, password, tag)) return;

        var contact = msg.Get("Contact");
        var m = Regex.Match(contact ?? "", @";\s*expires=(\d+)", RegexOptions.IgnoreCase);
        var expires = m.Success ? int.Parse(m.Groups[1].Value) : int.TryParse(msg.Get("Expires"), out var e) ? e : 3600;
        if (expires == 0)
        {
            lock (_gate) _bindings.Remove(extension);
            _bru.Log($"[SIP] extension {extension} unregistered");
            Reply(msg, source, 200, tag);
            return;
        }

        string uri;
        lock (_gate)
        {
            if (contact != null && contact.Trim() != "*")
            {
                var angle = Regex.Match(contact, "<([^>]*)>");
                _bindings[extension] = (angle.Success ? angle.Groups[1].Value : contact.Split(';')[0].Trim(),
                                        DateTime.UtcNow.AddSeconds(expires));
            }
            if (!_bindings.TryGetValue(extension, out var binding)) { Reply(msg, source, 200, tag); return; }
            uri = binding.Contact;
        }
        _bru.Log($"[SIP] extension {extension} registered at {uri} for {expires} s");
        var associated = new[] { extension }.Concat(_bru.LineNumbers).Select(n => $"<sip:{n}@{_bru.Address}>");
        Reply(msg, source, 200, tag,
        [
            $"Contact: <{uri}>;expires={expires}",
            $"Expires: {expires}",
            $"P-Associated-URI: {string.Join(", ", associated)}",
        ]);
    }

    private void Invite(SipMessage msg, IPEndPoint source)
    {
        lock (_gate)
        {
            // A retransmission (or a re-INVITE) gets the last response again.
            if (_calls.TryGetValue(msg.CallId, out var existing)) { Send(existing.LastResponse, source); return; }
        }

        var extension = SipMessage.UserOf(msg.Get("From")) ?? "";
        var tag = NewTag();
        bool registered;
        lock (_gate) registered = _bindings.TryGetValue(extension, out var b) && b.Until > DateTime.UtcNow;
        if (!registered) { Reply(msg, source, 403, tag); return; }
        if (!Authenticate(msg, source, extension, _bru.PasswordOf(extension)!, tag)) return;

        var number = SipMessage.UserOf(msg.RequestUri) ?? "";
        if (!_bru.LineNumbers.Contains(number)) { Reply(msg, source, 404, tag); return; }
        var remote = OfferedPcmu(msg.Body);
        if (remote == null) { Reply(msg, source, 488, tag); return; }

        var call = new Call(msg, source, number, tag, remote);
        lock (_gate)
        {
            if (_calls.Values.Any(c => c.Line == number)) { Reply(msg, source, 486, tag); return; }
            _calls[msg.CallId] = call;
            Reply(msg, source, 100, tag);
            call.LastResponse = Reply(msg, source, 180, tag, [ContactOf(number)]);
        }
        _ = AnswerAfterRinging(call);
    }

    private async Task AnswerAfterRinging(Call call)
    {
        try { await Task.Delay(RingMilliseconds, _cts.Token); }
        catch (OperationCanceledException) { return; }

        lock (_gate)
        {
            // A CANCEL while ringing took the call away.
            if (!_calls.TryGetValue(call.Invite.CallId, out var current) || !ReferenceEquals(current, call)) return;
            var path = Path.Combine(_bru.ReceiveFolder, $"fax_{call.Line}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.tif");
            try
            {
                Directory.CreateDirectory(_bru.ReceiveFolder);
                call.Fax = new FaxReceiver(_bru.Address, path, call.Line, _bru.Log) { Remote = call.RemoteRtp };
            }
            catch (Exception ex)
            {
                _bru.Log($"[FAX] receiver could not start: {ex.GetType().Name}: {ex.Message}");
                _calls.Remove(call.Invite.CallId);
                Reply(call.Invite, call.Source, 500, call.Tag);
                return;
            }
            call.Fax.Start();
            _bru.Log($"[FAX] line {call.Line} answered: RTP {_bru.Address}:{call.Fax.LocalPort} <-> {call.RemoteRtp}, " +
                     $"receiving into {path}");
            call.LastResponse = Reply(call.Invite, call.Source, 200, call.Tag, [ContactOf(call.Line)], Sdp(call.Fax.LocalPort));
        }
    }

    private void Ack(SipMessage msg)
    {
        // The ACK for a challenge, a 4xx or a 487 has nothing to confirm and is just absorbed.
        lock (_gate)
            if (_calls.TryGetValue(msg.CallId, out var call) && call.Fax != null && msg.CSeq.Split(' ')[0] == call.Invite.CSeq.Split(' ')[0])
                _bru.Log($"[SIP] ACK: line {call.Line} in call");
    }

    private void Bye(SipMessage msg, IPEndPoint source)
    {
        Call? call;
        lock (_gate) _calls.Remove(msg.CallId, out call);
        if (call == null) { Reply(msg, source, 481, NewTag()); return; }
        Reply(msg, source, 200, call.Tag);
        call.Fax?.Dispose();
        _bru.Log($"[SIP] line {call.Line} freed (BYE)");
    }

    private void Cancel(SipMessage msg, IPEndPoint source)
    {
        lock (_gate)
        {
            if (!_calls.TryGetValue(msg.CallId, out var call) || msg.CSeq.Split(' ')[0] != call.Invite.CSeq.Split(' ')[0])
            {
                Reply(msg, source, 481, NewTag());
                return;
            }
            Reply(msg, source, 200, call.Tag);
            // Once answered, the CANCEL has no effect on the call.
            if (call.Fax != null) return;
            _calls.Remove(msg.CallId);
            Reply(call.Invite, call.Source, 487, call.Tag);
            _bru.Log($"[SIP] line {call.Line} freed (CANCEL)");
        }
    }

    /// <summary>
    /// True when the request carries a good Digest (MD5, with or without qop=auth) for the extension;
    /// otherwise it has been answered: 401 with a new nonce, or 403.
    /// </summary>
    private bool Authenticate(SipMessage msg, IPEndPoint source, string extension, string password, string tag)
    {
        var header = msg.Get("Authorization") ?? msg.Get("Proxy-Authorization");
        var p = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(header ?? "", @"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]+))"))
            p[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        var nonce = p.GetValueOrDefault("nonce", "");
        bool known;
        lock (_gate) known = _nonces.Contains(nonce);
        if (!known)
        {
            nonce = RandomNumberGenerator.GetHexString(32, lowercase: true);
            lock (_gate) _nonces.Add(nonce);
            Reply(msg, source, 401, tag, [$"WWW-Authenticate: Digest realm=\"{_realm}\", nonce=\"{nonce}\", algorithm=MD5"]);
            return false;
        }

        var ha1 = Md5($"{extension}:{_realm}:{password}");
        var ha2 = Md5($"{msg.Method}:{p.GetValueOrDefault("uri")}");
        var expected = p.TryGetValue("qop", out var qop)
            ? Md5($"{ha1}:{nonce}:{p.GetValueOrDefault("nc")}:{p.GetValueOrDefault("cnonce")}:{qop}:{ha2}")
            : Md5($"{ha1}:{nonce}:{ha2}");
        if (p.GetValueOrDefault("username") == extension
            && string.Equals(p.GetValueOrDefault("response"), expected, StringComparison.OrdinalIgnoreCase)) return true;
        Reply(msg, source, 403, tag);
        return false;
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    private static string NewTag() => RandomNumberGenerator.GetHexString(8, lowercase: true);

    private string ContactOf(string number) => $"Contact: <sip:{number}@{_bru.Address}:{Bru.SipPort}>";

    /// <summary>The RTP address and port of an SDP offer that carries PCMU (payload 0), else null.</summary>
    private static IPEndPoint? OfferedPcmu(string sdp)
    {
        var c = Regex.Matches(sdp, @"^c=IN IP4 (\S+)", RegexOptions.Multiline).LastOrDefault();
        var m = Regex.Match(sdp, @"^m=audio (\d+) RTP/AVP ([\d ]+)", RegexOptions.Multiline);
        if (c == null || !m.Success || !m.Groups[2].Value.Split(' ').Contains("0")) return null;
        return IPAddress.TryParse(c.Groups[1].Value, out var address) ? new IPEndPoint(address, int.Parse(m.Groups[1].Value)) : null;
    }

    private string Sdp(int rtpPort)
    {
        var id = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"v=0\r\no=BRU {id} {id} IN IP4 {_bru.Address}\r\ns=BruStandIn\r\nc=IN IP4 {_bru.Address}\r\nt=0 0\r\n" +
               $"m=audio {rtpPort} RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\na=ptime:20\r\na=sendrecv\r\n";
    }

    private string Reply(SipMessage request, IPEndPoint to, int code, string tag, IEnumerable<string>? headers = null, string body = "")
    {
        var text = request.Response(code, tag, headers, body);
        if (code != 100) _bru.Log($"[SIP] -> {to} {text[8..text.IndexOf('\r')]} ({request.Method})");
        Send(text, to);
        return text;
    }

    private void Send(string text, IPEndPoint to)
    {
        try { _socket.SendTo(Encoding.UTF8.GetBytes(text), to); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { _bru.Log($"[SIP] send to {to} failed: {ex.Message}"); }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _socket.Dispose();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        List<Call> calls;
        lock (_gate) { calls = _calls.Values.ToList(); _calls.Clear(); }
        foreach (var call in calls) call.Fax?.Dispose();
        _cts.Dispose();
    }
}
