// Stands in for SIPSorcery (its NuGet package is not served here): SIP messages, headers, URIs and end points.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

/// <summary>SIPのメソッド。</summary>
public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL }

/// <summary>SIP応答のステータスコード(このスタックが扱うもの)。</summary>
public enum SIPResponseStatusCodesEnum
{
    /// <summary>
    /// Only a handful of status codes are named here, unlike SIPSorcery's enum, which names the
    /// full set; the Status cast in SIPResponse still works for any other code but gives an unnamed
    /// numeric value.
    /// </summary>
    Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Unauthorised = 401,
    ProxyAuthenticationRequired = 407, BusyHere = 486, RequestTerminated = 487,
}

/// <summary>SIPの定数。</summary>
public static class SIPConstants
{
    public const int DEFAULT_SIP_PORT = 5060;
}

/// <summary>sip: URI。</summary>
public sealed class SIPURI
{
    internal string User = "", Host = "", Params = "";   // Host is host[:port]; Params keeps its leading ';'

    public static SIPURI ParseSIPURI(string uri)
    {
        var s = uri.Trim().TrimStart('<').TrimEnd('>');
        // This stub accepts only the sip: scheme and throws FormatException, unlike SIPSorcery,
        // which also parses sips: URIs and reports a bad URI with a SIPValidationException.
        if (!s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) throw new FormatException($"Not a sip: URI: '{uri}'.");
        s = s[4..];
        var semi = s.IndexOf(';');
        var result = new SIPURI { Params = semi >= 0 ? s[semi..] : "" };
        if (semi >= 0) s = s[..semi];
        var at = s.LastIndexOf('@');
        (result.User, result.Host) = (at >= 0 ? s[..at] : "", s[(at + 1)..]);
        return result.Host.Length > 0 ? result : throw new FormatException($"The SIP URI '{uri}' has no host.");
    }

    public override string ToString() => "sip:" + (User.Length > 0 ? User + "@" : "") + Host + Params;
}

/// <summary>SIPの送受信先(UDPのアドレスとポート)。</summary>
public sealed class SIPEndPoint
{
    internal readonly IPEndPoint EndPoint;

    internal SIPEndPoint(IPEndPoint endPoint) => EndPoint = endPoint;

    /// <remarks>Takes "udp:host:port", "host:port" or "host"; a host name is resolved to IPv4.</remarks>
    public static SIPEndPoint ParseSIPEndPoint(string endPoint)
    {
        var s = endPoint.Trim();
        // Only a "udp:" prefix is stripped, so "tcp:host:port" or "tls:host:port" is not parsed as
        // a protocol here, unlike SIPSorcery, which parses those protocols too.
        return new SIPEndPoint(Resolve(s.StartsWith("udp:", StringComparison.OrdinalIgnoreCase) ? s[4..] : s));
    }

    internal static IPEndPoint Resolve(string hostPort)
    {
        var (host, port) = (hostPort, SIPConstants.DEFAULT_SIP_PORT);
        var colon = hostPort.LastIndexOf(':');
        if (colon > 0 && int.TryParse(hostPort[(colon + 1)..], out var p)) (host, port) = (hostPort[..colon], p);
        if (!IPAddress.TryParse(host, out var address))
            address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        return new IPEndPoint(address, port);
    }

    public override string ToString() => "udp:" + EndPoint;
}

/// <summary>ヘッダの「;名前=値」の並び。</summary>
public sealed class SIPParameters
{
    private readonly List<(string Name, string? Value)> _items = new();

    public bool Remove(string name) => _items.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0;

    internal string? Get(string name) => _items.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    internal void Set(string name, string? value)
    {
        Remove(name);
        _items.Add((name, value));
    }

    internal static SIPParameters Parse(string text)
    {
        var result = new SIPParameters();
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            result._items.Add(eq < 0 ? (part, null) : (part[..eq].Trim(), part[(eq + 1)..].Trim()));
        }
        return result;
    }

    public override string ToString() => string.Concat(_items.Select(p => p.Value == null ? ";" + p.Name : $";{p.Name}={p.Value}"));
}

/// <summary>Viaヘッダ1つ。</summary>
public sealed class SIPViaHeader
{
    internal readonly string SentBy;   // e.g. "SIP/2.0/UDP 192.0.2.1:5070"
    public SIPParameters ViaParameters { get; }
    internal string? Branch => ViaParameters.Get("branch");

    internal SIPViaHeader(string sentBy, SIPParameters parameters) => (SentBy, ViaParameters) = (sentBy, parameters);

    internal static SIPViaHeader Parse(string value)
    {
        var semi = value.IndexOf(';');
        return semi < 0 ? new(value.Trim(), new()) : new(value[..semi].Trim(), SIPParameters.Parse(value[semi..]));
    }

    public override string ToString() => SentBy + ViaParameters;
}

/// <summary>Viaヘッダの並び(先頭が直近のホップ)。</summary>
public sealed class SIPViaSet
{
    internal readonly List<SIPViaHeader> Vias = new();
    /// <summary>
    /// With no Via this throws ArgumentOutOfRangeException, unlike SIPSorcery, whose TopViaHeader
    /// gives null for an empty set.
    /// </summary>
    public SIPViaHeader TopViaHeader => Vias[0];
}

/// <summary>Routeヘッダの1要素。</summary>
public sealed class SIPRoute(string route)
{
    public override string ToString() => route.Trim();
}

/// <summary>Routeヘッダの並び。</summary>
public sealed class SIPRouteSet
{
    internal readonly List<SIPRoute> Routes = new();
    public void PushRoute(SIPRoute route) => Routes.Insert(0, route);
}

/// <summary>SIPメッセージのヘッダ。扱わないヘッダは「名前: 値」の行のままUnknownHeadersに入る。</summary>
public sealed class SIPHeader
{
    public SIPViaSet Vias { get; } = new();
    public SIPRouteSet Routes { get; set; } = new();
    public string? Allow { get; set; }
    public string? Supported { get; set; }
    public string? UserAgent { get; set; }
    public string? ContentType { get; set; }
    /// <remarks>The wire always carries the body's UTF-8 byte count; writing a message sets this to it.</remarks>
    public int ContentLength { get; set; }
    public List<string> UnknownHeaders { get; } = new();

    internal string From = "", To = "", CallId = "", CSeqMethod = "";
    internal int CSeq, MaxForwards = 70;
    internal int? Expires;
    internal string? Contact, WWWAuthenticate, ProxyAuthenticate, Authorization, ProxyAuthorization;

    internal string? FromTag => Tag(From);
    internal string? ToTag => Tag(To);

    private static string? Tag(string nameAddr)
    {
        var m = Regex.Match(nameAddr[(nameAddr.LastIndexOf('>') + 1)..], @";\s*tag=([^;\s,]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }
}

/// <summary>SIPリクエスト。</summary>
public sealed class SIPRequest
{
    public SIPMethodsEnum Method { get; }
    internal readonly string MethodText, URI;
    public SIPHeader Header { get; } = new();
    public string Body { get; set; } = "";

    internal SIPRequest(SIPMethodsEnum method, string uri, string? methodText = null) =>
        (Method, URI, MethodText) = (method, uri, methodText ?? method.ToString());

    internal byte[] ToBytes() => SIPMessageCodec.Serialize($"{MethodText} {URI} SIP/2.0", Header, Body, true);
}

/// <summary>SIP応答。</summary>
public sealed class SIPResponse
{
    public int StatusCode { get; }
    public string ReasonPhrase { get; }
    public SIPResponseStatusCodesEnum Status => (SIPResponseStatusCodesEnum)StatusCode;
    public SIPHeader Header { get; } = new();
    internal string Body = "";

    internal SIPResponse(int statusCode, string reasonPhrase) => (StatusCode, ReasonPhrase) = (statusCode, reasonPhrase);

    internal byte[] ToBytes() => SIPMessageCodec.Serialize($"SIP/2.0 {StatusCode} {ReasonPhrase}", Header, Body, false);
}

/// <summary>SIPメッセージの書き出しと解析。</summary>
internal static class SIPMessageCodec
{
    internal static byte[] Serialize(string startLine, SIPHeader h, string body, bool isRequest)
    {
        var sb = new StringBuilder(startLine).Append("\r\n");
        void Add(string name, string? value)
        {
            if (!string.IsNullOrEmpty(value)) sb.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        foreach (var via in h.Vias.Vias) Add("Via", via.ToString());
        if (h.Routes.Routes.Count > 0) Add("Route", string.Join(", ", h.Routes.Routes));
        if (isRequest) Add("Max-Forwards", h.MaxForwards.ToString());
        Add("From", h.From);
        Add("To", h.To);
        Add("Call-ID", h.CallId);
        Add("CSeq", $"{h.CSeq} {h.CSeqMethod}");
        Add("Contact", h.Contact);
        Add("Expires", h.Expires?.ToString());
        Add("Authorization", h.Authorization);
        Add("Proxy-Authorization", h.ProxyAuthorization);
        Add("WWW-Authenticate", h.WWWAuthenticate);
        Add("Proxy-Authenticate", h.ProxyAuthenticate);
        Add("Allow", h.Allow);
        Add("Supported", h.Supported);
        Add("User-Agent", h.UserAgent);
        Add("Content-Type", h.ContentType);
        foreach (var line in h.UnknownHeaders) sb.Append(line).Append("\r\n");
        h.ContentLength = Encoding.UTF8.GetByteCount(body);
        sb.Append("Content-Length: ").Append(h.ContentLength).Append("\r\n\r\n").Append(body);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <returns>A SIPRequest or SIPResponse, or null when the datagram is not a SIP message.</returns>
    internal static object? Parse(ReadOnlySpan<byte> data)
    {
        int sep = data.IndexOf("\r\n\r\n"u8), sepLength = 4;
        if (sep < 0) (sep, sepLength) = (data.IndexOf("\n\n"u8), 2);
        if (sep < 0) (sep, sepLength) = (data.Length, 0);

        var lines = new List<string>();
        foreach (var line in Encoding.UTF8.GetString(data[..sep]).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
        {
            if (line[0] is ' ' or '\t' && lines.Count > 0) lines[^1] += " " + line.Trim();   // a folded line
            else lines.Add(line);
        }
        if (lines.Count == 0) return null;

        SIPResponse? resp = null;
        SIPRequest? req = null;
        var first = lines[0].Split(' ', 3);
        if (first[0] == "SIP/2.0")
        {
            if (first.Length < 2 || !int.TryParse(first[1], out var code)) return null;
            resp = new SIPResponse(code, first.Length > 2 ? first[2] : "");
        }
        else
        {
            if (first.Length < 3 || !first[2].StartsWith("SIP/")) return null;
            req = new SIPRequest(Enum.TryParse<SIPMethodsEnum>(first[0], out var m) ? m : SIPMethodsEnum.UNKNOWN, first[1], first[0]);
        }
        var h = resp?.Header ?? req!.Header;

        int? contentLength = null;
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var (name, value) = (line[..colon].Trim(), line[(colon + 1)..].Trim());
            var list = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            switch (name.ToLowerInvariant())
            {
                case "via" or "v": h.Vias.Vias.AddRange(list.Select(SIPViaHeader.Parse)); break;
                case "route": h.Routes.Routes.AddRange(list.Select(r => new SIPRoute(r))); break;
                case "from" or "f": h.From = value; break;
                case "to" or "t": h.To = value; break;
                case "call-id" or "i": h.CallId = value; break;
                case "cseq":
                    var cseq = value.Split(' ', 2, StringSplitOptions.TrimEntries);
                    (h.CSeq, h.CSeqMethod) = (int.TryParse(cseq[0], out var n) ? n : 0, cseq.Length > 1 ? cseq[1] : "");
                    break;
                case "contact" or "m": h.Contact = h.Contact == null ? value : h.Contact + ", " + value; break;
                case "max-forwards": h.MaxForwards = int.TryParse(value, out var mf) ? mf : 70; break;
                case "expires": h.Expires = int.TryParse(value, out var e) ? e : null; break;
                case "content-length" or "l": contentLength = int.TryParse(value, out var cl) ? cl : null; break;
                case "content-type" or "c": h.ContentType = value; break;
                case "allow": h.Allow = value; break;
                case "supported" or "k": h.Supported = value; break;
                case "user-agent": h.UserAgent = value; break;
                case "www-authenticate": h.WWWAuthenticate ??= value; break;
                case "proxy-authenticate": h.ProxyAuthenticate ??= value; break;
                case "authorization": h.Authorization = value; break;
                case "proxy-authorization": h.ProxyAuthorization = value; break;
                default: h.UnknownHeaders.Add($"{name}: {value}"); break;
            }
        }

        var rest = data[Math.Min(data.Length, sep + sepLength)..];
        var body = Encoding.UTF8.GetString(rest[..Math.Min(rest.Length, Math.Max(0, contentLength ?? rest.Length))]);
        h.ContentLength = Encoding.UTF8.GetByteCount(body);
        if (resp != null) resp.Body = body;
        else req!.Body = body;
        return (object?)resp ?? req;
    }
}
