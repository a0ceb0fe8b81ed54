// Stands in for SIPSorceryMedia.Abstractions (a SIPSorcery package that is not served here): the audio types the project names.
using System.Net;

namespace SIPSorceryMedia.Abstractions;

/// <summary>音声コーデック。</summary>
public enum AudioCodecsEnum { PCMU }

/// <summary>音声のサンプリングレート。</summary>
public enum AudioSamplingRatesEnum { Rate8KHz = 8000 }

/// <summary>音声フォーマット(コーデック、ペイロードタイプ、クロックレート、チャネル数)。</summary>
public sealed class AudioFormat
{
    /// <summary>
    /// These members are internal in this stub, so code outside its assembly cannot read them;
    /// SIPSorcery's AudioFormat exposes its codec, format ID, clock rate and channel count
    /// publicly.
    /// </summary>
    internal AudioCodecsEnum Codec { get; }
    internal int FormatID { get; }
    internal int ClockRate { get; }
    internal int ChannelCount { get; }

    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channelCount)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        ChannelCount = channelCount;
    }
}

/// <summary>符号化済みの音声1片(長さはRTPのタイムスタンプ単位)。</summary>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

/// <summary>PCMの音声1片。</summary>
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);

/// <summary>音源・再生先のエラー通知。</summary>
public delegate void SourceErrorDelegate(string errorMessage);

/// <summary>メディアセッションへ符号化済み音声を渡す音源。</summary>
public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    Task StartAudio();
    Task CloseAudio();
}

/// <summary>メディアセッションから受信RTPを受け取る再生先。</summary>
public interface IAudioSink
{
    void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
    Task StartAudioSink();
    Task CloseAudioSink();
}
