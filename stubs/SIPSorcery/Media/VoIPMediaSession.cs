// Stands in for SIPSorcery (its NuGet package is not served here): the media session (one PCMU audio stream over RTP) and the G.711 μ-law codec.
using System.Net;
using System.Text.RegularExpressions;
using NAudio.Codecs;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>セッションの音源と再生先。</summary>
public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

/// <summary>VoIPMediaSessionの設定。</summary>
public sealed class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    /// <remarks>The RTP socket's address, also written into the SDP offer; Any when unset.</remarks>
    public IPAddress? BindAddress { get; set; }
    /// <remarks>Ports tried in turn for the RTP socket; an ephemeral port when unset.</remarks>
    public PortRange? RtpPortRange { get; set; }
}

/// <summary>G.711 μ-law(PCMU)の符号化と復号。変換はNAudioに委ねる。</summary>
public sealed class AudioEncoder
{
    public byte[] EncodeAudio(short[] pcm, AudioFormat format) =>
        CheckPcmu(format) ? Array.ConvertAll(pcm, MuLawEncoder.LinearToMuLawSample) : [];

    public short[] DecodeAudio(byte[] encoded, AudioFormat format) =>
        CheckPcmu(format) ? Array.ConvertAll(encoded, MuLawDecoder.MuLawToLinearSample) : [];

    private static bool CheckPcmu(AudioFormat format) =>
        format.Codec == AudioCodecsEnum.PCMU ? true : throw new NotSupportedException($"Only PCMU is supported, not {format.Codec}.");
}

/// <summary>
/// 1本の音声(PCMU、ペイロードタイプ0)をRTPで送受信するメディアセッション。作成時に範囲内の
/// 空きポートを確保し、応答のSDPで相手先を知ってから音源と再生先を開始する。
/// </summary>
public sealed class VoIPMediaSession
{
    private readonly MediaEndPoints _endPoints;
    private readonly IPAddress _bindAddress;
    private readonly RTPChannel _rtp;
    private readonly object _lock = new();
    private bool _started, _closed;

    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        _endPoints = config.MediaEndPoint ?? new MediaEndPoints();
        _bindAddress = config.BindAddress ?? IPAddress.Any;
        _rtp = new RTPChannel(_bindAddress, config.RtpPortRange);
    }

    /// <summary>Closes the RTP socket, and the source and sink if they were started. Later calls do nothing.</summary>
    public void Close(string reason)
    {
        lock (_lock)
        {
            if (_closed) return;
            _closed = true;
        }
        var (source, sink) = (_endPoints.AudioSource, _endPoints.AudioSink);
        if (source != null) source.OnAudioSourceEncodedSample -= _rtp.SendAudio;
        _rtp.Close();
        if (_started && source != null) Observe(source.CloseAudio());
        if (_started && sink != null) Observe(sink.CloseAudioSink());
    }

    /// <param name="fallbackAddress">Written when the session is bound to Any.</param>
    internal string CreateOffer(IPAddress fallbackAddress)
    {
        var address = _bindAddress.Equals(IPAddress.Any) ? fallbackAddress : _bindAddress;
        var id = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"v=0\r\no=- {id} {id} IN IP4 {address}\r\ns=-\r\nc=IN IP4 {address}\r\nt=0 0\r\n"
            + $"m=audio {_rtp.LocalPort} RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\na=sendrecv\r\n";
    }

    /// <summary>Takes the far end's RTP address from the answer's m=audio line and its c= line (media level first).</summary>
    /// <returns>False when the answer has no audio stream on a usable address and port.</returns>
    internal bool SetRemoteDescription(string sdp)
    {
        var media = Regex.Match(sdp, @"^m=audio\s+(\d+)[^\n]*\n?((?:(?!m=)[^\n]*\n?)*)", RegexOptions.Multiline);
        if (!media.Success || !int.TryParse(media.Groups[1].Value, out var port) || port is <= 0 or > 65535) return false;
        const string c = @"^c=IN IP4\s+([^\s/]+)";
        var connection = Regex.Match(media.Groups[2].Value, c, RegexOptions.Multiline);
        if (!connection.Success) connection = Regex.Match(sdp[..media.Index], c, RegexOptions.Multiline);
        if (!connection.Success || !IPAddress.TryParse(connection.Groups[1].Value, out var address)) return false;
        _rtp.Remote = new IPEndPoint(address, port);
        return true;
    }

    /// <summary>Starts receiving into the sink, subscribes to the source before starting it, then starts the sink.</summary>
    internal void Start()
    {
        lock (_lock)
        {
            if (_started || _closed) return;
            _started = true;
        }
        var (source, sink) = (_endPoints.AudioSource, _endPoints.AudioSink);
        if (sink != null) _rtp.StartReceive(sink);
        if (source != null)
        {
            source.OnAudioSourceEncodedSample += _rtp.SendAudio;
            Observe(source.StartAudio());
        }
        if (sink != null) Observe(sink.StartAudioSink());
    }

    private static void Observe(Task task) => task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
}
