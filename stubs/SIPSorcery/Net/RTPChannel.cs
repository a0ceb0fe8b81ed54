// Stands in for SIPSorcery (its NuGet package is not served here): the RTP part (RFC 3550 fixed header over one UDP socket).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>RTPの送受信。1つのSSRCでPCMU(ペイロードタイプ0)を送り、受けたPCMUを再生先へ渡す。</summary>
internal sealed class RTPChannel
{
    private readonly Socket _socket;
    private readonly object _sendLock = new();
    private readonly uint _ssrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
    private ushort _sequence = (ushort)Random.Shared.Next();
    private uint _timestamp = (uint)Random.Shared.NextInt64();
    private bool _first = true;
    private volatile bool _closed;

    internal IPEndPoint? Remote { get; set; }
    internal int LocalPort { get; }

    /// <summary>Binds the first free port of the range, or an ephemeral port without one.</summary>
    internal RTPChannel(IPAddress bindAddress, PortRange? range)
    {
        foreach (var port in range?.Candidates() ?? [0])
        {
            var socket = new Socket(bindAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(bindAddress, port));
                (_socket, LocalPort) = (socket, ((IPEndPoint)socket.LocalEndPoint!).Port);
                return;
            }
            catch (SocketException)
            {
                socket.Dispose();
            }
        }
        throw new InvalidOperationException($"No free RTP port on {bindAddress} in the range.");
    }

    /// <summary>One encoded sample is one packet; the timestamp then advances by the sample's duration.</summary>
    internal void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        var remote = Remote;
        if (remote == null || _closed) return;
        var packet = new byte[12 + sample.Length];
        lock (_sendLock)
        {
            packet[0] = 0x80;                             // version 2, no padding, extension or CSRC
            packet[1] = (byte)(_first ? 0x80 : 0);        // marker on the first packet; payload type 0 (PCMU)
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            _timestamp += durationRtpUnits;
            _first = false;
        }
        sample.CopyTo(packet, 12);
        try { _socket.SendTo(packet, remote); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    internal void StartReceive(IAudioSink sink) => _ = ReceiveLoopAsync(sink);

    internal void Close()
    {
        _closed = true;
        _socket.Dispose();
    }

    private async Task ReceiveLoopAsync(IAudioSink sink)
    {
        var buffer = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!_closed)
        {
            SocketReceiveFromResult result;
            try { result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var length = result.ReceivedBytes;
            if (length < 12 || buffer[0] >> 6 != 2) continue;
            var offset = 12 + 4 * (buffer[0] & 0x0F);
            if ((buffer[0] & 0x10) != 0 && length >= offset + 4) offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 2));
            var end = length - ((buffer[0] & 0x20) != 0 ? buffer[length - 1] : 0);
            // Only PCMU was offered: anything else (RTCP, comfort noise, events) is not audio for the sink.
            if (end <= offset || (buffer[1] & 0x7F) != 0) continue;
            try
            {
                sink.GotAudioRtp((IPEndPoint)result.RemoteEndPoint, BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(8)),
                    BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4)),
                    0, (buffer[1] & 0x80) != 0, buffer[offset..end]);
            }
            catch (Exception ex)
            {
                // A fault in the sink must not stop the receive loop.
                System.Diagnostics.Debug.WriteLine($"RTP sink failed: {ex}");
            }
        }
    }
}
