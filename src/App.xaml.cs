/*
 * Bridges a native T.30 fax sender to a SIPSorcery RTP session by acting as both its audio source
 * and its sink. A dedicated high-priority thread wakes every 20 ms, pulls up to 160 samples from
 * faxsend_tx, zero-pads any shortfall, encodes them to PCMU and raises OnAudioSourceEncodedSample.
 * Incoming RTP payloads are decoded and pushed into faxsend_rx, and _nativeLock serialises both
 * paths against faxsend_free. Native callbacks report frames, phase results and completion through
 * OnDiagnostic and OnFaxCompleted. Ringback and busy tones run on a second timed thread that feeds
 * only the local speaker, which also plays received audio until the first incoming T.30 frame
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaFaxTester
{
    /// <summary>
    /// faxsend.dll（T.30送信状態機械）をSIPSorceryの音源(IAudioSource)兼再生先(IAudioSink)として繋ぐアダプタ。
    ///
    /// faxsend_txが出力したT.30信号音を20ms周期でPCMUにエンコードしてRTP送信経路へ渡し、
    /// 受信したRTPペイロードはデコードしてfaxsend_rxに渡す。
    /// 送出周期はtimeBeginPeriod(1)とSpinWaitで精度を確保した専用スレッドで進める。
    /// </summary>
    public sealed class T30AudioBridge : IAudioSource, IAudioSink, IDisposable
    {
        private const int SampleRate = 8000;
        private const int FrameMilliseconds = 20;
        /// <summary>
        /// 8000 × 20 / 1000 gives 160 samples per frame, which is also the number of PCMU bytes in
        /// each encoded frame, one byte per sample.
        /// </summary>
        private const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000;  // 160

        /// <summary>
        /// PCMU at 8 kHz mono is the only format offered on both the source side and the sink side.
        /// </summary>
        private static readonly AudioFormat PcmuFormat = new AudioFormat(
            SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMU, 0, SampleRate, 1);

        /// <summary>
        /// Loopback endpoint on port 0, passed as the remote address when tone frames are handed to
        /// the local speaker.
        /// </summary>
        private static readonly IPEndPoint ToneDummyEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
        /// <summary>
        /// One precomputed cycle of each tone, replayed in a loop by RunToneLoop.
        /// </summary>
        private static readonly short[] RingbackCycleSamples = NttRingbackTone.BuildCycleSamples(SampleRate, SampleRate);
        private static readonly short[] BusyToneCycleSamples = NttBusyTone.BuildCycleSamples(SampleRate, SampleRate);

        /// <summary>
        /// The delegates are held in fields so the garbage collector cannot reclaim them while
        /// faxsend.dll still holds the function pointers made from them; a temporary delegate
        /// passed straight to a setter would not be kept alive.
        /// </summary>
        private readonly FaxSendNative.CompletionCallback _completionCallback;
        private readonly FaxSendNative.FrameCallback _frameCallback;
        private readonly FaxSendNative.PhaseCallback _phaseBCallback;
        private readonly FaxSendNative.PhaseCallback _phaseDCallback;

        /// <summary>
        /// Statistics updated by PumpTx and reported by HandleCompletion.
        /// </summary>
        private long _pumpCount;        // PumpTxの呼び出し回数
        private long _shortFillCount;   // 無音で埋めた回数
        /// <summary>
        /// Largest number of samples zero-filled in any single frame.
        /// </summary>
        private int _worstShortfall;

        /// <summary>
        /// Native faxsend instance, set to IntPtr.Zero once freed and checked under _nativeLock
        /// before each native call.
        /// </summary>
        private IntPtr _handle;

        private Thread? _txThread;
        private CancellationTokenSource? _txCts;
        /// <summary>
        /// Guards EnsureStarted so the tx thread is created once, even though both StartAudio and
        /// StartAudioSink call it.
        /// </summary>
        private bool _started;
        private bool _disposed;

        /// <summary>
        /// Windows audio endpoint used only for local monitoring: it plays received call audio and
        /// the local tones, apart from the RTP path.
        /// </summary>
        private readonly WindowsAudioEndPoint _localSpeaker =
            new WindowsAudioEndPoint(new SIPSorcery.Media.AudioEncoder(), -1, -1, true, false);
        /// <summary>
        /// Set from the native frame callback and read on the RTP receive path, hence volatile;
        /// nothing here clears it, so once set, monitoring stays off.
        /// </summary>
        private volatile bool _localPlaybackMuted;

        // 呼出音/話中音をローカルスピーカーへ流す専用スレッド。
        private Thread? _toneThread;
        private CancellationTokenSource? _toneCts;
        /// <summary>
        /// Set while StartToneAsync runs, so a second start during its await returns immediately.
        /// </summary>
        private volatile bool _toneStarting;
        /// <summary>
        /// Counts StopTone calls, so a stop (or Dispose) made while StartToneAsync awaits the
        /// speaker start keeps the tone thread from starting afterwards.
        /// </summary>
        private int _toneStopCount;

        /// <summary>
        /// Serialises faxsend_rx, faxsend_tx and faxsend_free, which are called from the RTP
        /// receive path, the tx thread and Dispose.
        /// </summary>
        private readonly object _nativeLock = new object();

        /// <summary>
        /// Codec used to decode received payloads and to encode both transmitted frames and tone
        /// frames.
        /// </summary>
        private readonly SIPSorcery.Media.AudioEncoder _codec = new SIPSorcery.Media.AudioEncoder();
        /// <summary>
        /// Reused for every frame: PumpTx overwrites it with faxsend_tx output and zero-fills
        /// whatever the native side did not write.
        /// </summary>
        private readonly short[] _txBuffer = new short[SamplesPerFrame];
        /// <summary>
        /// 120 one-second buckets; PumpTx indexes them modulo 120, so after two minutes the counts
        /// add into the earliest buckets again.
        /// </summary>
        private readonly int[] _shortFillPerSecond = new int[120];  // 秒ごとの無音埋め回数

        public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        public event RawAudioSampleDelegate? OnAudioSourceRawSample;
        public event SourceErrorDelegate? OnAudioSourceError;
        public event SourceErrorDelegate? OnAudioSinkError;

        /// <summary>
        /// timeBeginPeriod returns 0 on success; both loops call timeEndPeriod only when their own
        /// timeBeginPeriod succeeded, which keeps each pair balanced.
        /// </summary>
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint timeBeginPeriod(uint uPeriod);

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint timeEndPeriod(uint uPeriod);

        public event Action<bool, int, int, int>? OnFaxCompleted;  // (success, code, pagesTx, bitRate)
        public event Action<string>? OnDiagnostic;                  // UI表示フック（フレーム/フェーズ）

        /// <summary>
        /// Registers the speaker format first, then creates the native sender; if faxsend_create
        /// returns a zero handle it throws before any callback is registered.
        /// </summary>
        public T30AudioBridge(string tiffPath, string localIdent)
        {
            _completionCallback = HandleCompletion;
            _frameCallback = HandleFrame;
            _phaseBCallback = HandlePhaseB;
            _phaseDCallback = HandlePhaseD;
            _localSpeaker.SetAudioSinkFormat(PcmuFormat);

            _handle = FaxSendNative.faxsend_create(tiffPath, localIdent);
            if (_handle == IntPtr.Zero)
                throw new InvalidOperationException($"faxsend_create failed for '{tiffPath}'.");

            FaxSendNative.faxsend_set_supported_compressions(_handle, 2);
            // userData is IntPtr.Zero because the handlers are instance methods that already
            // capture this bridge.
            FaxSendNative.faxsend_set_completion_callback(_handle, _completionCallback, IntPtr.Zero);
            FaxSendNative.faxsend_set_frame_callback(_handle, _frameCallback, IntPtr.Zero);
            FaxSendNative.faxsend_set_phase_b_callback(_handle, _phaseBCallback, IntPtr.Zero);
            FaxSendNative.faxsend_set_phase_d_callback(_handle, _phaseDCallback, IntPtr.Zero);
        }

        /// <summary>
        /// T.30フレームの送受信を診断に記録する。相手からフレームを受けた以降はローカル再生を止める。
        /// </summary>
        private void HandleFrame(IntPtr userData, int incoming, IntPtr msg, int len)
        {
            if (incoming != 0)
            {
                _localPlaybackMuted = true;
            }

            if (len <= 0)
                return;

            // The native buffer is copied into a managed array before it is formatted; for
            // example, len 3 gives a six-digit hex dump.
            var bytes = new byte[len];
            Marshal.Copy(msg, bytes, 0, len);
            var dir = incoming != 0 ? "受信" : "送信";
            OnDiagnostic?.Invoke($"[T30フレーム] {dir} len={len} hex={Convert.ToHexString(bytes)}");
        }

        private void HandlePhaseB(IntPtr userData, int resultCode)
        {
            OnDiagnostic?.Invoke($"[T30 PhaseB] {DescribeT30Result(resultCode)}");
        }

        private void HandlePhaseD(IntPtr userData, int resultCode)
        {
            OnDiagnostic?.Invoke($"[T30 PhaseD] {DescribeT30Result(resultCode)}");
        }

        private static string DescribeT30Result(int code) => FaxTestStages.DescribeT30Result(code);

        private void HandleCompletion(IntPtr userData, int completionCode, int pagesTx, int bitRate)
        {
            OnDiagnostic?.Invoke($"[TX統計] PumpTx呼び出し={_pumpCount} 回、" +
                                 $"うち無音埋め={_shortFillCount} 回（最大不足{_worstShortfall}サンプル/{SamplesPerFrame}）");
            // Seconds touched so far, plus one: 251 pumps are 5020 ms, so 5 + 1 = 6 buckets (0s to
            // 5s) are printed, capped at 120.
            var secondsUsed = (int)(_pumpCount * FrameMilliseconds / 1000) + 1;
            var perSec = string.Join(" ",
                Enumerable.Range(0, Math.Min(secondsUsed, _shortFillPerSecond.Length))
                          .Select(sec => $"{sec}s:{_shortFillPerSecond[sec]}"));
            OnDiagnostic?.Invoke($"[TX統計] 秒ごとの無音埋め回数: {perSec}");
            // Completion code 0 is reported as success; any other code is passed on as a failure
            // along with its value.
            OnFaxCompleted?.Invoke(completionCode == 0, completionCode, pagesTx, bitRate);
        }

        // --- IAudioSink（受信RTP→faxsend_rx） ---

        public List<AudioFormat> GetAudioSinkFormats() => new List<AudioFormat> { PcmuFormat };

        /// <summary>
        /// The format is fixed to PCMU, so format requests are ignored.
        /// </summary>
        public void SetAudioSinkFormat(AudioFormat audioFormat) { }

        public void RestrictFormats(Func<AudioFormat, bool> filter) { }

        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp,
                                int payloadID, bool marker, byte[] payload)
        {
            // After Dispose, late RTP packets are dropped before they reach the speaker or the
            // native code.
            if (_disposed)
                return;

            if (!_localPlaybackMuted)
            {
                // 受信音をローカルスピーカーでも再生する。失敗は診断に記録するだけで受信処理は続ける。
                try
                {
                    _localSpeaker.GotAudioRtp(remoteEndPoint, ssrc, seqnum, timestamp, payloadID, marker, payload);
                }
                catch (Exception ex)
                {
                    OnDiagnostic?.Invoke($"[ローカル再生診断] GotAudioRtp転送失敗: {ex.GetType().Name}: {ex.Message}");
                }
            }

            short[] samples;
            // A payload that fails to decode is dropped entirely rather than fed to the state
            // machine.
            try { samples = _codec.DecodeAudio(payload, PcmuFormat); }
            catch { return; }  // 想定ペイロードタイプは0(PCMU)固定

            // The lock keeps faxsend_rx from overlapping faxsend_tx or faxsend_free; the zero
            // check skips packets that arrive after Dispose has freed the handle.
            lock (_nativeLock)
            {
                if (_handle != IntPtr.Zero)
                    FaxSendNative.faxsend_rx(_handle, samples, samples.Length);
            }
        }

        public async Task StartAudioSink()
        {
            // Starting the sink also starts the tx thread, so transmit timing begins with
            // whichever of StartAudio or StartAudioSink the session calls first.
            EnsureStarted();
            try
            {
                await _localSpeaker.StartAudioSink();
                OnDiagnostic?.Invoke("[ローカル再生診断] _localSpeaker.StartAudioSink() 成功");
            }
            catch (Exception ex)
            {
                // ローカル再生側の失敗では通話を止めず、診断に記録するのみとする。
                OnDiagnostic?.Invoke($"[ローカル再生診断] _localSpeaker.StartAudioSink() 失敗: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public async Task CloseAudioSink()
        {
            // Only the monitoring speaker is closed here; the tx thread is stopped by CloseAudio
            // or Dispose.
            try { await _localSpeaker.CloseAudioSink(); } catch { }
        }

        public Task PauseAudioSink() => Task.CompletedTask;
        public Task ResumeAudioSink() => Task.CompletedTask;

        // --- 呼出音/話中音（ローカル再生） ---

        public Task StartRingbackAsync() =>
            StartToneAsync(RingbackCycleSamples, "T30AudioBridge-Ringback");

        /// <summary>
        /// Ringback and busy tone share one tone thread, so either Stop method ends whichever tone
        /// is playing.
        /// </summary>
        public void StopRingback() => StopTone();

        public Task StartBusyToneAsync() =>
            StartToneAsync(BusyToneCycleSamples, "T30AudioBridge-BusyTone");

        public void StopBusyTone() => StopTone();

        private async Task StartToneAsync(short[] cycleSamples, string threadName)
        {
            // Only one tone runs at a time: a start while a tone is playing or starting is ignored
            // rather than switching tones, so the caller stops the current tone first.
            if (_disposed || _toneThread != null || _toneStarting)
                return;
            _toneStarting = true;
            // Snapshot of the stop counter. If StopTone or Dispose increments it during the await
            // below, the later comparison sees it and no thread is created; for example, a
            // snapshot of 3 against a counter of 4 returns early.
            int stopCount = Volatile.Read(ref _toneStopCount);

            try
            {
                // ローカルスピーカーの再生開始に失敗してもトーンスレッドは起動する。
                try
                {
                    await _localSpeaker.StartAudioSink();
                }
                catch
                {
                }
                if (_disposed || Volatile.Read(ref _toneStopCount) != stopCount)
                    return;
                _toneCts = new CancellationTokenSource();
                _toneThread = new Thread(() => RunToneLoop(cycleSamples, _toneCts.Token))
                {
                    IsBackground = true,
                    Name = threadName,
                };
                _toneThread.Start();
            }
            finally
            {
                // Cleared in finally, so an early return or an exception still allows a later
                // start.
                _toneStarting = false;
            }
        }

        private void StopTone()
        {
            // Incremented before anything else, so a StartToneAsync still awaiting the speaker
            // sees the stop even when no thread exists yet.
            Interlocked.Increment(ref _toneStopCount);
            _toneCts?.Cancel();
            // Waits at most 200 ms; the loop checks the token around every frame, so it normally
            // exits within one 20 ms period.
            _toneThread?.Join(TimeSpan.FromMilliseconds(200));
            _toneCts?.Dispose();
            _toneCts = null;
            _toneThread = null;
        }

        /// <summary>
        /// トーン1周期分のサンプルを20ms刻みでPCMUにエンコードし、ローカルスピーカーで再生する。
        /// </summary>
        private void RunToneLoop(short[] cycleSamples, CancellationToken token)
        {
            // A 1 ms timer resolution lets Thread.Sleep wake close to the requested time; if the
            // call fails, the loop still runs with coarser sleeps.
            var periodSet = timeBeginPeriod(1) == 0;
            try
            {
                var frame = new short[SamplesPerFrame];
                int index = 0;
                uint dummySequence = 0;
                uint dummyTimestamp = 0;

                var stopwatch = Stopwatch.StartNew();
                long nextTickMs = 0;
                while (!token.IsCancellationRequested)
                {
                    // Targets are absolute stopwatch times, so lateness in one frame shortens the
                    // next wait instead of adding up as drift; if the loop falls behind, delayMs
                    // goes negative and frames go out back-to-back until it catches up.
                    nextTickMs += FrameMilliseconds;
                    long delayMs = nextTickMs - stopwatch.ElapsedMilliseconds;
                    if (delayMs > 1)
                        Thread.Sleep((int)(delayMs - 1));
                    while (!token.IsCancellationRequested && stopwatch.ElapsedMilliseconds < nextTickMs)
                        Thread.SpinWait(50);
                    if (token.IsCancellationRequested)
                        break;

                    // The read position carries over between frames and wraps modulo the cycle
                    // length, so the cycle need not be a multiple of 160: with a 1000-sample
                    // cycle, the seventh frame reads samples 960 to 999 and then 0 to 119.
                    for (int i = 0; i < SamplesPerFrame; i++)
                    {
                        frame[i] = cycleSamples[index];
                        index = (index + 1) % cycleSamples.Length;
                    }

                    byte[] encoded;
                    try { encoded = _codec.EncodeAudio(frame, PcmuFormat); }
                    catch { continue; }

                    try { _localSpeaker.GotAudioRtp(ToneDummyEndPoint, 0, dummySequence, dummyTimestamp, 0, false, encoded); }
                    catch { }

                    // The sequence number advances by one and the timestamp by 160 per frame,
                    // which is 20 ms of 8 kHz audio.
                    dummySequence++;
                    dummyTimestamp += (uint)SamplesPerFrame;
                }
            }
            finally
            {
                if (periodSet)
                    timeEndPeriod(1);
            }
        }

        // --- IAudioSource（faxsend_tx→RTPエンコード→送出） ---

        public List<AudioFormat> GetAudioSourceFormats() => new List<AudioFormat> { PcmuFormat };

        public void SetAudioSourceFormat(AudioFormat audioFormat) { }

        public Task StartAudio()
        {
            EnsureStarted();
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            StopTxThread();
            return Task.CompletedTask;
        }

        public Task PauseAudio() => Task.CompletedTask;
        public Task ResumeAudio() => Task.CompletedTask;
        public bool IsAudioSourcePaused() => false;

        public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null;

        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
        {
            // 外部PCMは受け付けない。
        }

        private void EnsureStarted()
        {
            if (_started)
                return;
            _started = true;
            _txCts = new CancellationTokenSource();
            // A background thread does not keep the process alive, and the highest priority
            // reduces scheduling delay on the 20 ms tick.
            _txThread = new Thread(() => RunTxLoop(_txCts.Token))
            {
                IsBackground = true,
                Priority = ThreadPriority.Highest,
                Name = "T30AudioBridge-Tx",
            };
            _txThread.Start();
        }

        private void StopTxThread()
        {
            // Cancels, waits up to 200 ms, then disposes; the references are cleared, so a second
            // call does nothing.
            _txCts?.Cancel();
            _txThread?.Join(TimeSpan.FromMilliseconds(200));
            _txCts?.Dispose();
            _txCts = null;
            _txThread = null;
        }

        /// <summary>
        /// 20ms周期でPumpTxを呼ぶ。timeBeginPeriod(1)でタイマー精度を上げ、目標時刻の直前はSpinWaitで待つ。
        /// </summary>
        private void RunTxLoop(CancellationToken token)
        {
            var periodSet = timeBeginPeriod(1) == 0;
            try
            {
                var stopwatch = Stopwatch.StartNew();
                long nextTickMs = 0;
                while (!token.IsCancellationRequested)
                {
                    nextTickMs += FrameMilliseconds;
                    // Sleepは目標時刻の1ms手前までに留め、残りはSpinWaitで合わせる。
                    long delayMs = nextTickMs - stopwatch.ElapsedMilliseconds;
                    // Example: with a target of 40 ms and 31 ms elapsed, delayMs is 9, so Sleep(8)
                    // returns around 39 ms and the spin covers the last millisecond; when delayMs
                    // is 1 or less, only the spin runs.
                    if (delayMs > 1)
                        Thread.Sleep((int)(delayMs - 1));
                    while (!token.IsCancellationRequested && stopwatch.ElapsedMilliseconds < nextTickMs)
                        Thread.SpinWait(50);
                    if (token.IsCancellationRequested)
                        break;

                    PumpTx();
                }
            }
            finally
            {
                if (periodSet)
                    timeEndPeriod(1);
            }
        }

        private void PumpTx()
        {
            // With no encoded-sample subscriber, the native sender is not pulled at all, so its
            // output does not advance until the RTP session subscribes.
            if (_disposed || OnAudioSourceEncodedSample == null)
                return;

            int written;
            lock (_nativeLock)
            {
                if (_handle == IntPtr.Zero)
                    return;
                // faxsend_tx returns how many of the 160 requested samples it wrote into
                // _txBuffer.
                written = FaxSendNative.faxsend_tx(_handle, _txBuffer, SamplesPerFrame);
            }

            _pumpCount++;

            // 不足分は無音で埋め、常に1フレーム分を送出する。
            if (written < SamplesPerFrame)
            {
                _shortFillCount++;
                int shortfall = SamplesPerFrame - written;
                if (shortfall > _worstShortfall) _worstShortfall = shortfall;
                // The bucket is the elapsed second after this pump: pump 50 is 1000 ms and counts
                // in bucket 1, while pump 6001 is 120020 ms and wraps to bucket 0.
                int second = (int)((_pumpCount * FrameMilliseconds / 1000) % _shortFillPerSecond.Length);
                _shortFillPerSecond[second]++;
                // Example: written 100 leaves a shortfall of 60, so samples 100 to 159 are set to
                // zero and a full 160-sample frame is still sent.
                Array.Clear(_txBuffer, written, shortfall);
            }

            byte[] encoded;
            try
            {
                encoded = _codec.EncodeAudio(_txBuffer, PcmuFormat);
            }
            catch (Exception ex)
            {
                // Encode failures are reported through OnAudioSourceError and the frame is
                // skipped; the loop carries on at the next tick.
                OnAudioSourceError?.Invoke(ex.Message);
                return;
            }

            // Copying the event to a local avoids invoking null if the last subscriber leaves
            // after the check at the top.
            var @event = OnAudioSourceEncodedSample;
            if (@event == null)
                return;
            // encoded.Length is passed as the duration; for PCMU that is 160, one byte per sample,
            // matching the frame's sample count in timestamp units.
            @event((uint)encoded.Length, encoded);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Set first, so GotAudioRtp and PumpTx return early while teardown proceeds.
            _disposed = true;
            // Both threads are stopped before the handle is freed; the lock and zero check below
            // cover any native call still in flight.
            StopTxThread();
            // StopRingback stops whichever tone is running, including the busy tone.
            StopRingback();
            // Blocks on the speaker close and ignores any error, so the native handle is still
            // freed.
            try { _localSpeaker.CloseAudioSink().GetAwaiter().GetResult(); } catch { }
            // Freeing under the lock waits for an in-progress faxsend_rx or faxsend_tx to finish,
            // and zeroing the handle makes later callers skip their native calls.
            lock (_nativeLock)
            {
                if (_handle != IntPtr.Zero)
                {
                    FaxSendNative.faxsend_free(_handle);
                    _handle = IntPtr.Zero;
                }
            }
        }
    }
}
