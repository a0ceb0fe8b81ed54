// A plain stand-in for the speaker (SIPSorceryMedia.Windows.WindowsAudioEndPoint, a SIPSorcery package that is not served here):
// there is no audio device here, so it starts, closes and drops the audio.
using System.Net;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

/// <summary>スピーカーの代役。開始と終了を受け付け、渡された音声は捨てる。</summary>
public sealed class WindowsAudioEndPoint
{
    public WindowsAudioEndPoint(AudioEncoder audioEncoder, int audioOutDeviceIndex, int audioInDeviceIndex, bool disableSource, bool disableSink)
    {
    }

    public void SetAudioSinkFormat(AudioFormat audioFormat)
    {
    }

    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
    }

    public Task StartAudioSink() => Task.CompletedTask;

    public Task CloseAudioSink() => Task.CompletedTask;
}
