// Stands in for the FAX machine on the BRU's line: RTP (PCMU) on its own UDP port, into a called-party
// T.30 receiver from libspandsp (0.0.6 API, through P/Invoke) that writes a TIFF file.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NAudio.Codecs;

namespace BruStandIn;

/// <summary>
/// 着信側のFAX機。受けたRTPをspandspの受信器へ渡し、同じ数のサンプルを送り返す。
/// </summary>
internal sealed class FaxReceiver : IDisposable
{
    private readonly Socket _socket;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    // Kept in a field so the GC cannot collect it while spandsp holds its pointer.
    private readonly PhaseEHandler _phaseE;
    private readonly CancellationTokenSource _cts = new();
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private IntPtr _fax;
    private bool _done;
    private Task? _loop;
    private ushort _seq;
    private uint _timestamp;

    public FaxReceiver(IPAddress address, string tiffPath, string ident, Action<string> log)
    {
        _log = log;
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(address, 0));
        TiffPath = tiffPath;

        _fax = fax_init(IntPtr.Zero, 0);   // 0: called party
        if (_fax == IntPtr.Zero) throw new InvalidOperationException("fax_init failed");
        var t30 = fax_get_t30_state(_fax);
        t30_set_tx_ident(t30, ident);
        t30_set_rx_file(t30, tiffPath, -1);
        _phaseE = OnPhaseE;
        t30_set_phase_e_handler(t30, _phaseE, IntPtr.Zero);
    }

    public int LocalPort => ((IPEndPoint)_socket.LocalEndPoint!).Port;
    public string TiffPath { get; }
    /// <summary>Where the audio goes: the caller's SDP address and port.</summary>
    public IPEndPoint? Remote { get; set; }

    public void Start() => _loop ??= ReceiveLoop(_cts.Token);

    private void OnPhaseE(IntPtr t30, IntPtr userData, int completionCode)
    {
        if (_done) return;
        _done = true;
        // t30_stats_t (spandsp 0.0.6) is 15 ints: bit_rate first, pages_rx fourth.
        var stats = new int[15];
        t30_get_transfer_statistics(t30, stats);
        var text = Marshal.PtrToStringAnsi(t30_completion_code_to_str(completionCode));
        _log($"[FAX] receive done: completion code {completionCode} ({text}), pages received {stats[3]}, " +
             $"bit rate {stats[0]}, file {TiffPath}");
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        var buffer = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            int n;
            try { n = (await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct)).ReceivedBytes; }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            try { Process(buffer.AsSpan(0, n)); }
            catch (SocketException ex) { _log($"[RTP] send failed: {ex.Message}"); }
        }
    }

    /// <remarks>
    /// Each incoming packet clocks the line: its samples go into fax_rx and as many are drawn with
    /// fax_tx (silence where the receiver has nothing to say) and sent back as one packet.
    /// </remarks>
    private void Process(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 12 || packet[0] >> 6 != 2 || (packet[1] & 0x7F) != 0) return;   // PCMU only
        var offset = 12 + 4 * (packet[0] & 0x0F);
        if ((packet[0] & 0x10) != 0 && packet.Length >= offset + 4)
            offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
        var end = (packet[0] & 0x20) != 0 ? packet.Length - packet[^1] : packet.Length;
        if (end <= offset) return;

        var count = end - offset;
        var rx = new short[count];
        for (var i = 0; i < count; i++) rx[i] = MuLawDecoder.MuLawToLinearSample(packet[offset + i]);
        var tx = new short[count];
        IPEndPoint? remote;
        lock (_lock)
        {
            if (_fax == IntPtr.Zero) return;
            fax_rx(_fax, rx, count);
            fax_tx(_fax, tx, count);
            remote = Remote;
        }
        if (remote == null) return;

        var reply = new byte[12 + count];
        reply[0] = 0x80;
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), _seq++);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), _timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(8), _ssrc);
        _timestamp += (uint)count;
        for (var i = 0; i < count; i++) reply[12 + i] = MuLawEncoder.LinearToMuLawSample(tx[i]);
        _socket.SendTo(reply, remote);
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(1)); } catch (AggregateException) { }
        _socket.Dispose();
        lock (_lock)
        {
            // A call that ends before T.30 does gets its phase E here (call dropped), and the file is closed.
            if (_fax != IntPtr.Zero)
            {
                t30_terminate(fax_get_t30_state(_fax));
                fax_free(_fax);
            }
            _fax = IntPtr.Zero;
        }
        _cts.Dispose();
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PhaseEHandler(IntPtr t30, IntPtr userData, int completionCode);

    private const string Lib = "spandsp";
    [DllImport(Lib)] private static extern IntPtr fax_init(IntPtr s, int callingParty);
    [DllImport(Lib)] private static extern IntPtr fax_get_t30_state(IntPtr s);
    [DllImport(Lib)] private static extern int fax_rx(IntPtr s, short[] amp, int len);
    [DllImport(Lib)] private static extern int fax_tx(IntPtr s, short[] amp, int maxLen);
    [DllImport(Lib)] private static extern int fax_free(IntPtr s);
    [DllImport(Lib)] private static extern int t30_set_tx_ident(IntPtr t30, string id);
    [DllImport(Lib)] private static extern void t30_set_rx_file(IntPtr t30, string file, int stopPage);
    [DllImport(Lib)] private static extern void t30_set_phase_e_handler(IntPtr t30, PhaseEHandler handler, IntPtr userData);
    [DllImport(Lib)] private static extern void t30_get_transfer_statistics(IntPtr t30, [Out] int[] stats);
    [DllImport(Lib)] private static extern IntPtr t30_completion_code_to_str(int result);
    [DllImport(Lib)] private static extern void t30_terminate(IntPtr t30);
}
