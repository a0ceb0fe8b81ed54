// Stands in for SIPSorcery (its NuGet package is not served here): the UDP transport, client transactions and dispatch.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP;

/// <summary>SIPのUDPチャネル(ローカルの1ポート)。</summary>
public sealed class SIPUDPChannel
{
    internal readonly Socket Socket;
    internal readonly IPEndPoint ListenEndPoint;

    public SIPUDPChannel(IPAddress address, int port)
    {
        Socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try { Socket.Bind(new IPEndPoint(address, port)); }
        catch { Socket.Dispose(); throw; }
        ListenEndPoint = (IPEndPoint)Socket.LocalEndPoint!;
    }
}

/// <summary>
/// SIPの送受信。応答はVia branchとCSeqのメソッドで送った側のトランザクションへ、ダイアログ内の
/// リクエストはCall-IDで登録先へ振り分けるので、複数のエージェントが1つのトランスポートを共有できる。
/// </summary>
public sealed class SIPTransport
{
    internal const int DefaultTimeoutMs = 8000;
    private const int T1 = 500, T2 = 4000, LingerMs = 32000;

    private readonly List<SIPUDPChannel> _channels = new();
    private readonly ConcurrentDictionary<string, ClientTransaction> _transactions = new();
    private readonly ConcurrentDictionary<string, Action<SIPRequest, IPEndPoint>> _dialogs = new();
    private readonly ConcurrentDictionary<string, byte[]> _sentResponses = new();   // resent for retransmitted requests
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>Removals (REGISTER Expires: 0) in flight by contact; a new registration of that contact waits for them.</summary>
    internal readonly ConcurrentDictionary<string, Task> PendingRemovals = new();

    /// <summary>Raised for every outgoing request before it is serialised, so handlers may edit it.</summary>
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        _channels.Add(channel);
        _ = ReceiveLoopAsync(channel);
    }

    public void Shutdown()
    {
        _shutdown.Cancel();
        foreach (var tx in _transactions.Values) tx.Cts.Cancel();
        foreach (var channel in _channels) channel.Socket.Dispose();
    }

    private SIPUDPChannel Channel => _channels.Count > 0 ? _channels[0] : throw new InvalidOperationException("The SIP transport has no channel.");

    /// <remarks>The channel's address, or for a channel bound to Any the address on the route to dst.</remarks>
    internal IPEndPoint LocalEndPointFor(SIPEndPoint dst)
    {
        var listen = Channel.ListenEndPoint;
        if (!listen.Address.Equals(IPAddress.Any)) return listen;
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(dst.EndPoint);
        return new IPEndPoint(((IPEndPoint)probe.LocalEndPoint!).Address, listen.Port);
    }

    internal static string NewTag() => Guid.NewGuid().ToString("N")[..10];
    internal static string NewCallId() => Guid.NewGuid().ToString("N");

    /// <summary>A request with a new Via branch (and rport), Max-Forwards and User-Agent.</summary>
    internal SIPRequest NewRequest(SIPMethodsEnum method, string uri, SIPEndPoint dst, string from, string to, string callId, int cseq)
    {
        var req = new SIPRequest(method, uri);
        var via = new SIPViaHeader($"SIP/2.0/UDP {LocalEndPointFor(dst)}", new());
        via.ViaParameters.Set("branch", "z9hG4bK" + Guid.NewGuid().ToString("N")[..16]);
        via.ViaParameters.Set("rport", null);
        var h = req.Header;
        h.Vias.Vias.Add(via);
        (h.From, h.To, h.CallId, h.CSeq, h.CSeqMethod, h.UserAgent) = (from, to, callId, cseq, method.ToString(), "SIPSorcery stand-in");
        return req;
    }

    internal void AddDialog(string callId, Action<SIPRequest, IPEndPoint> handler) => _dialogs[callId] = handler;
    internal void RemoveDialog(string callId) => _dialogs.TryRemove(callId, out _);

    /// <summary>Sends a request outside any transaction (an ACK) and returns the bytes written.</summary>
    internal byte[] Send(SIPRequest req, SIPEndPoint dst)
    {
        SIPRequestOutTraceEvent?.Invoke(new SIPEndPoint(LocalEndPointFor(dst)), dst, req);
        var bytes = req.ToBytes();
        Write(bytes, dst.EndPoint);
        return bytes;
    }

    /// <summary>
    /// Sends a request in a client transaction, retransmitted from 500 ms doubling to 4 s until a
    /// response. onTimeout runs when no final came within timeoutMs (for INVITE: no response at
    /// all). onResponse sees each response once; a retransmitted final gets the stored ACK again,
    /// which for an INVITE's non-2xx final the transport builds and sends itself.
    /// </summary>
    internal ClientTransaction SendRequest(SIPRequest req, SIPEndPoint dst,
        Action<ClientTransaction, SIPResponse> onResponse, Action? onTimeout, int timeoutMs = DefaultTimeoutMs)
    {
        SIPRequestOutTraceEvent?.Invoke(new SIPEndPoint(LocalEndPointFor(dst)), dst, req);
        var tx = new ClientTransaction($"{req.Header.Vias.TopViaHeader.Branch}|{req.Header.CSeqMethod}", req, dst, req.ToBytes(), onResponse, onTimeout);
        _transactions[tx.Key] = tx;
        Write(tx.Bytes, dst.EndPoint);
        _ = RetransmitAsync(tx, timeoutMs);
        return tx;
    }

    /// <returns>The final response, or null on a timeout, a cancellation or a shutdown.</returns>
    internal async Task<SIPResponse?> SendRequestAsync(SIPRequest req, SIPEndPoint dst, int timeoutMs, CancellationToken ct)
    {
        var done = new TaskCompletionSource<SIPResponse?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        var tx = SendRequest(req, dst, (_, r) => { if (r.StatusCode >= 200) done.TrySetResult(r); }, () => done.TrySetResult(null), timeoutMs);
        using (linked.Token.Register(() => { tx.Cts.Cancel(); done.TrySetResult(null); }))
            return await done.Task;
    }

    /// <summary>Answers an incoming request, to the address it came from.</summary>
    internal void SendResponse(SIPRequest req, IPEndPoint remote, int code, string reason)
    {
        var resp = new SIPResponse(code, reason);
        var (h, r) = (resp.Header, req.Header);
        h.Vias.Vias.AddRange(r.Vias.Vias);
        (h.From, h.CallId, h.CSeq, h.CSeqMethod) = (r.From, r.CallId, r.CSeq, r.CSeqMethod);
        h.To = r.ToTag == null && code > 100 ? $"{r.To};tag={NewTag()}" : r.To;
        var bytes = resp.ToBytes();
        var key = ServerKey(req);
        _sentResponses[key] = bytes;
        _ = Task.Delay(LingerMs).ContinueWith(t => _sentResponses.TryRemove(key, out _), TaskScheduler.Default);
        Write(bytes, remote);
    }

    private static string ServerKey(SIPRequest req) => $"{req.Header.CallId}|{req.Header.Vias.Vias[0].Branch}|{req.MethodText}";

    private void Write(byte[] bytes, IPEndPoint dst)
    {
        if (_shutdown.IsCancellationRequested) return;
        try { Channel.Socket.SendTo(bytes, dst); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private async Task RetransmitAsync(ClientTransaction tx, int timeoutMs)
    {
        var started = Environment.TickCount64;
        try
        {
            for (var interval = T1; ; interval = Math.Min(interval * 2, T2))
            {
                var left = timeoutMs - (Environment.TickCount64 - started);
                if (left <= 0) break;
                await Task.Delay((int)Math.Min(interval, left), tx.Cts.Token);
                if (Environment.TickCount64 - started >= timeoutMs) break;
                if (!tx.Provisional) Write(tx.Bytes, tx.Dst.EndPoint);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (_transactions.TryRemove(new(tx.Key, tx)) && !_shutdown.IsCancellationRequested) tx.OnTimeout?.Invoke();
    }

    private async Task ReceiveLoopAsync(SIPUDPChannel channel)
    {
        var buffer = new byte[65535];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!_shutdown.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try { result = await channel.Socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _shutdown.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { continue; }   // e.g. an ICMP port-unreachable reported on the socket
            try
            {
                Dispatch(SIPMessageCodec.Parse(buffer.AsSpan(0, result.ReceivedBytes)), (IPEndPoint)result.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                // A malformed message or a fault in a handler must not stop the receive loop.
                System.Diagnostics.Debug.WriteLine($"SIP dispatch failed: {ex}");
            }
        }
    }

    private void Dispatch(object? message, IPEndPoint remote)
    {
        if (message is SIPResponse resp)
        {
            if (resp.Header.Vias.Vias.Count > 0
                && _transactions.TryGetValue($"{resp.Header.Vias.TopViaHeader.Branch}|{resp.Header.CSeqMethod}", out var tx))
                HandleResponse(tx, resp);
            return;
        }
        if (message is not SIPRequest req || req.Header.Vias.Vias.Count == 0) return;
        if (req.Method != SIPMethodsEnum.ACK && _sentResponses.TryGetValue(ServerKey(req), out var sent)) Write(sent, remote);
        else if (_dialogs.TryGetValue(req.Header.CallId, out var handler)) handler(req, remote);
        else if (req.Method == SIPMethodsEnum.ACK) return;
        // This stack takes no calls or other requests of its own.
        else if (req.Header.ToTag != null) SendResponse(req, remote, 481, "Call/Transaction Does Not Exist");
        else SendResponse(req, remote, 501, "Not Implemented");
    }

    private void HandleResponse(ClientTransaction tx, SIPResponse resp)
    {
        byte[]? resend = null;
        lock (tx)
        {
            if (tx.Final)
            {
                // A retransmitted final (or a late provisional): only the ACK goes out again.
                resend = resp.StatusCode >= 200 ? tx.AckBytes : null;
                if (resend == null) return;
            }
            else if (resp.StatusCode < 200)
            {
                tx.Provisional = true;
                if (tx.Request.Method == SIPMethodsEnum.INVITE) tx.Cts.Cancel();
            }
            else
            {
                tx.Final = true;
                tx.Cts.Cancel();
                _ = Task.Delay(LingerMs).ContinueWith(t => _transactions.TryRemove(new(tx.Key, tx)), TaskScheduler.Default);
                if (tx.Request.Method == SIPMethodsEnum.INVITE && resp.StatusCode >= 300)
                    tx.AckBytes = Send(BuildNon2xxAck(tx.Request, resp), tx.Dst);
            }
        }
        if (resend != null) Write(resend, tx.Dst.EndPoint);
        else tx.OnResponse(tx, resp);
    }

    /// <summary>The ACK for an INVITE's non-2xx final: the INVITE's branch and CSeq number, the response's To.</summary>
    private static SIPRequest BuildNon2xxAck(SIPRequest invite, SIPResponse resp)
    {
        var ack = new SIPRequest(SIPMethodsEnum.ACK, invite.URI);
        var (h, i) = (ack.Header, invite.Header);
        h.Vias.Vias.Add(SIPViaHeader.Parse(i.Vias.TopViaHeader.ToString()));
        (h.Routes, h.From, h.To, h.CallId, h.CSeq, h.CSeqMethod, h.UserAgent) = (i.Routes, i.From, resp.Header.To, i.CallId, i.CSeq, "ACK", i.UserAgent);
        return ack;
    }
}

/// <summary>送ったリクエスト1件のトランザクション。</summary>
internal sealed class ClientTransaction(string key, SIPRequest request, SIPEndPoint dst, byte[] bytes,
    Action<ClientTransaction, SIPResponse> onResponse, Action? onTimeout)
{
    internal readonly string Key = key;
    internal readonly SIPRequest Request = request;
    internal readonly SIPEndPoint Dst = dst;
    internal readonly byte[] Bytes = bytes;
    internal readonly Action<ClientTransaction, SIPResponse> OnResponse = onResponse;
    internal readonly Action? OnTimeout = onTimeout;
    internal readonly CancellationTokenSource Cts = new();
    internal bool Provisional, Final;
    internal byte[]? AckBytes;   // the ACK for the final response, resent when that is retransmitted
}
