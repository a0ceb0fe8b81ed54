// Stands in for the BRU's SIP message handling: a plain text SIP parser and response builder.
using System.Text;
using System.Text.RegularExpressions;

namespace BruStandIn;

/// <summary>
/// 受け取ったSIPメッセージ(リクエスト)と、それへの応答の組み立て。
/// </summary>
internal sealed class SipMessage
{
    // Compact header forms (RFC 3261 7.3.3) mapped to their full names.
    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact",
        ["l"] = "Content-Length", ["c"] = "Content-Type", ["k"] = "Supported",
    };

    private static readonly Dictionary<int, string> Reasons = new()
    {
        [100] = "Trying", [180] = "Ringing", [200] = "OK", [401] = "Unauthorized", [403] = "Forbidden",
        [404] = "Not Found", [481] = "Call/Transaction Does Not Exist", [486] = "Busy Here",
        [487] = "Request Terminated", [488] = "Not Acceptable Here", [500] = "Server Internal Error", [501] = "Not Implemented",
    };

    public string Method { get; private init; } = "";
    public string RequestUri { get; private init; } = "";
    public List<(string Name, string Value)> Headers { get; } = new();
    public string Body { get; private init; } = "";

    /// <summary>Returns null for a response or for text that is not a SIP request.</summary>
    public static SipMessage? ParseRequest(string text)
    {
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = split < 0 ? text : text[..split];
        var lines = head.Split("\r\n");
        var start = lines[0].Split(' ');
        if (start.Length != 3 || start[2] != "SIP/2.0") return null;

        var msg = new SipMessage
        {
            Method = start[0].ToUpperInvariant(),
            RequestUri = start[1],
            Body = split < 0 ? "" : text[(split + 4)..],
        };
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            msg.Headers.Add((Compact.GetValueOrDefault(name, name), line[(colon + 1)..].Trim()));
        }
        return msg;
    }

    public string? Get(string name) =>
        Headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public string CallId => Get("Call-ID") ?? "";
    public string CSeq => Get("CSeq") ?? "";

    /// <summary>The user part of a SIP URI, e.g. "101" from "&lt;sip:101@198.51.100.1&gt;;tag=x".</summary>
    public static string? UserOf(string? uriOrHeader)
    {
        var m = Regex.Match(uriOrHeader ?? "", @"sips?:([^@;>:\s]+)@");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Builds a response: the Via headers, From, To, Call-ID and CSeq are copied; a To without a tag
    /// gets <paramref name="toTag"/> on all but 100.
    /// </summary>
    public string Response(int code, string toTag, IEnumerable<string>? extraHeaders = null, string body = "")
    {
        var sb = new StringBuilder($"SIP/2.0 {code} {Reasons.GetValueOrDefault(code, "Unknown")}\r\n");
        foreach (var (name, value) in Headers.Where(h => h.Name.Equals("Via", StringComparison.OrdinalIgnoreCase)))
            sb.Append($"Via: {value}\r\n");
        sb.Append($"From: {Get("From")}\r\n");
        var to = Get("To") ?? "";
        if (code != 100 && !to.Contains(";tag=", StringComparison.OrdinalIgnoreCase)) to += ";tag=" + toTag;
        sb.Append($"To: {to}\r\n");
        sb.Append($"Call-ID: {CallId}\r\n");
        sb.Append($"CSeq: {CSeq}\r\n");
        foreach (var header in extraHeaders ?? [])
            sb.Append(header).Append("\r\n");
        if (body.Length > 0) sb.Append("Content-Type: application/sdp\r\n");
        sb.Append($"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n").Append(body);
        return sb.ToString();
    }
}
