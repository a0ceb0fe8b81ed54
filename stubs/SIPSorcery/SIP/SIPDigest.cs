// Stands in for SIPSorcery (its NuGet package is not served here): MD5 digest authentication (RFC 2617, qop=auth or none).
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

/// <summary>401/407のチャレンジに答えるDigest認証(MD5)。</summary>
internal static class SIPDigest
{
    internal static bool IsChallenge(SIPResponse resp) => resp.StatusCode is 401 or 407;

    internal static bool IsStale(SIPResponse resp) =>
        Params(Challenge(resp)).TryGetValue("stale", out var stale) && stale.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds Authorization (for a 401) or Proxy-Authorization (for a 407) answering the challenge.
    /// The realm is the challenge's unless one is given.
    /// </summary>
    internal static void Authorise(SIPRequest req, SIPResponse challenge, string username, string password, string? realm = null)
    {
        var p = Params(Challenge(challenge));
        realm ??= p.GetValueOrDefault("realm", "");
        var nonce = p.GetValueOrDefault("nonce", "");
        var qop = p.TryGetValue("qop", out var offered) && offered.Split(',').Any(q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase))
            ? "auth" : null;
        var cnonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        const string nc = "00000001";

        // The challenge's algorithm parameter is ignored and MD5 is always used; SIPSorcery's
        // digest also handles SHA-256.
        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{req.MethodText}:{req.URI}");
        var response = qop == null ? Md5($"{ha1}:{nonce}:{ha2}") : Md5($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");

        var value = new StringBuilder($"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{req.URI}\", response=\"{response}\", algorithm=MD5");
        if (qop != null) value.Append($", cnonce=\"{cnonce}\", nc={nc}, qop={qop}");
        if (p.TryGetValue("opaque", out var opaque)) value.Append($", opaque=\"{opaque}\"");

        if (challenge.StatusCode == 407) req.Header.ProxyAuthorization = value.ToString();
        else req.Header.Authorization = value.ToString();
    }

    private static string Challenge(SIPResponse resp) =>
        (resp.StatusCode == 407 ? resp.Header.ProxyAuthenticate : resp.Header.WWWAuthenticate) ?? "";

    private static Dictionary<string, string> Params(string challenge)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(challenge, @"([\w-]+)\s*=\s*(?:""([^""]*)""|([^\s,]+))"))
            result.TryAdd(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        return result;
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
