namespace HikariDenwaFaxTester;

/// <summary>
/// NTT 呼出音(400 Hz・1 秒 ON / 2 秒 OFF の断続トーン)。
/// 20 Hz の正弦波による変調度 87 % の AM 変調を重畳する。
/// </summary>
public static class NttRingbackTone
{
    public const double CarrierFrequencyHz = 400;
    public const double ModulationFrequencyHz = 20;
    // 変調度 M: 包絡線は (1 + M·sin(2πfm·t)) / (1 + M) で正規化され、
    // 谷で (1 - M) / (1 + M) ≈ 0.07 になる。
    public const double ModulationIndex = 0.87;
    public const int OnMilliseconds = 1000;
    public const int OffMilliseconds = 2000;
    public const int CycleMilliseconds = OnMilliseconds + OffMilliseconds;

    /// <summary>
    /// Builds one full 3-second cycle. At 8000 Hz that is 24000 samples: the first 8000 are tone
    /// and the remaining 16000 stay zero as silence.
    /// </summary>
    public static short[] BuildCycleSamples(int sampleRate, short peakAmplitude)
    {
        var buffer = new short[(sampleRate * CycleMilliseconds) / OnMilliseconds];
        var onSamples = (sampleRate * OnMilliseconds) / OnMilliseconds;

        for (var i = 0; i < onSamples; i++)
        {
            var t = i / (double)sampleRate;
            // The envelope peaks at exactly 1, so samples never exceed peakAmplitude.
            var envelope = (1 + ModulationIndex * Math.Sin(2 * Math.PI * ModulationFrequencyHz * t)) / (1 + ModulationIndex);
            buffer[i] = (short)(Math.Sin(2 * Math.PI * CarrierFrequencyHz * t) * envelope * peakAmplitude);
        }

        return buffer;
    }
}
