// Stands in for the BRU (NTT business router) as a whole: its extension table, and the CAS and SIP
// services that share it.
using System.Net;
using System.Security.Cryptography;

namespace BruStandIn;

/// <summary>
/// BRUのスタンドイン。内線番号の割り当て表を持ち、CAS(HTTP 80)とSIP(UDP 5060)を提供する。
/// </summary>
public sealed class Bru : IDisposable
{
    public const int HttpPort = 80;
    public const int SipPort = 5060;

    private readonly object _gate = new();
    private readonly List<string> _free;
    // Extension → the MAC that took it and the password given out with it.
    private readonly Dictionary<string, (string Mac, string Password)> _accounts = new();
    private CasServer? _cas;
    private SipServer? _sip;

    public Bru(IPAddress address, IReadOnlyList<string> lineNumbers, IReadOnlyList<string> freeExtensions,
               string receiveFolder, Action<string> log)
    {
        Address = address;
        LineNumbers = lineNumbers.ToList();
        _free = freeExtensions.ToList();
        ReceiveFolder = receiveFolder;
        Log = log;
    }

    public IPAddress Address { get; }
    public IReadOnlyList<string> LineNumbers { get; }
    public string ReceiveFolder { get; }
    internal Action<string> Log { get; }

    /// <summary>Binds HTTP port 80 and SIP UDP port 5060 on the address.</summary>
    public void Start()
    {
        _cas = new CasServer(this);
        _sip = new SipServer(this);
        Log($"[BRU] CAS http://{Address}:{HttpPort}/, SIP udp {Address}:{SipPort}, " +
            $"lines {string.Join(",", LineNumbers)}, free extensions {string.Join(",", FreeExtensions())}, " +
            $"FAX received into {ReceiveFolder}");
    }

    internal IReadOnlyList<string> FreeExtensions()
    {
        lock (_gate) return _free.ToList();
    }

    /// <summary>
    /// Gives a free extension to a MAC with a new random password. Null when the number is not free.
    /// </summary>
    internal string? TakeExtension(string number, string mac)
    {
        lock (_gate)
        {
            if (!_free.Remove(number)) return null;
            var password = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12);
            _accounts[number] = (mac, password);
            return password;
        }
    }

    /// <summary>The password given out for the extension, or null when none was.</summary>
    internal string? PasswordOf(string extension)
    {
        lock (_gate) return _accounts.TryGetValue(extension, out var a) ? a.Password : null;
    }

    public void Dispose()
    {
        _cas?.Dispose();
        _sip?.Dispose();
        _cas = null;
        _sip = null;
    }
}
