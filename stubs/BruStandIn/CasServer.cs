// Stands in for the BRU's CAS HTTP API (cas_tel_list/, cas_tel_conf/) on port 80, over a tiny
// HTTP/1.1 server on a TcpListener (one request per connection).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BruStandIn;

/// <summary>
/// CAS(内線登録サーバ)のHTTP API。空き内線の一覧と、内線の割り当て(パスワード発行)を返す。
/// </summary>
internal sealed class CasServer : IDisposable
{
    private readonly Bru _bru;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _acceptLoop;

    public CasServer(Bru bru)
    {
        _bru = bru;
        _listener = new TcpListener(bru.Address, Bru.HttpPort);
        // Lets the next instance bind the port at once, while closed connections sit in TIME_WAIT.
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        _acceptLoop = AcceptLoop(_cts.Token);
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            _ = Task.Run(() => Serve(client, ct));
        }
    }

    private async Task Serve(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // Form bodies are URL-encoded ASCII, so Content-Length counts characters as well as bytes.
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
            var request = (await reader.ReadLineAsync(timeout.Token) ?? "").Split(' ');
            var length = 0;
            for (var line = await reader.ReadLineAsync(timeout.Token); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync(timeout.Token))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..].Trim());
            var body = new char[length];
            if (length > 0) await reader.ReadBlockAsync(body, timeout.Token);

            var (status, text) = Handle(request[0], request.Length > 1 ? request[1] : "", new string(body), client.Client.RemoteEndPoint);
            var bytes = Encoding.UTF8.GetBytes(text);
            var head = $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\n" +
                       $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray(), timeout.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or FormatException)
        {
            _bru.Log($"[CAS] connection dropped: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Answers one request. Bodies are "Key=Value" lines joined by CRLF, as CasProvisioningClient reads.
    /// </summary>
    private (string Status, string Body) Handle(string method, string target, string body, EndPoint? from)
    {
        var path = target.Split('?')[0];
        if (method == "GET" && path == "/cas_tel_list/")
        {
            var free = string.Join(",", _bru.FreeExtensions());
            _bru.Log($"[CAS] {from} GET {path} -> ConfList={free}");
            return ("200 OK", $"ResultCode=0000\r\nConfList={free}");
        }
        if (method == "POST" && path == "/cas_tel_conf/")
        {
            var form = new Dictionary<string, string>();
            foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)))
                form[WebUtility.UrlDecode(pair[0])] = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
            var mac = form.GetValueOrDefault("id", "");
            var number = form.GetValueOrDefault("ip_tel_num", "");
            if (mac.Length == 0 || number.Length == 0 || !form.ContainsKey("term_type"))
            {
                _bru.Log($"[CAS] {from} POST {path} missing id, ip_tel_num or term_type -> ResultCode=0002");
                return ("200 OK", "ResultCode=0002");
            }
            var password = _bru.TakeExtension(number, mac);
            if (password == null)
            {
                _bru.Log($"[CAS] {from} POST {path} {number} for {mac}: not free -> ResultCode=0001");
                return ("200 OK", "ResultCode=0001");
            }
            _bru.Log($"[CAS] {from} POST {path} extension {number} given to {mac}");
            return ("200 OK", $"ResultCode=0000\r\nusername={number}\r\npassword={password}\r\n" +
                              $"sipsv_addr={_bru.Address}\r\nsipsv_port={Bru.SipPort}");
        }
        _bru.Log($"[CAS] {from} {method} {target} -> 404");
        return ("404 Not Found", "");
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        try { _acceptLoop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _cts.Dispose();
    }
}
