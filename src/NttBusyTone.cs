/*
 * Builds one full ON+OFF period of the busy tone as 16-bit samples, so repeating the buffer
 * reproduces the pattern.
 */
namespace HikariDenwaFaxTester;

/// <summary>
/// NTT 話中音(400 Hz・0.5 秒 ON / 0.5 秒 OFF の断続トーン)の
/// 1周期分の PCM サンプル列を生成する。
/// </summary>
public static class NttBusyTone
{
    public const double FrequencyHz = 400;
    public const int OnMilliseconds = 500;
    public const int OffMilliseconds = 500;
    public const int CycleMilliseconds = OnMilliseconds + OffMilliseconds;

    public static short[] BuildCycleSamples(int sampleRate, short peakAmplitude)
    {
        // The buffer holds one second of audio and only its first half is written; the rest stays
        // zero. For example, 8000 Hz gives 8000 samples, 4000 of them tone.
        var buffer = new short[(sampleRate * CycleMilliseconds) / 1000];
        var onSamples = (sampleRate * OnMilliseconds) / 1000;

        for (var i = 0; i < onSamples; i++)
        {
            var t = i / (double)sampleRate;
            buffer[i] = (short)(Math.Sin(2 * Math.PI * FrequencyHz * t) * peakAmplitude);
        }

        return buffer;
    }
}
