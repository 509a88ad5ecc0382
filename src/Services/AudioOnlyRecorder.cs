using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

// Disambiguate against other libs.
using Timer = System.Timers.Timer;

namespace FenneNex.Services;

/// <summary>
/// Mixes the default-output loopback (desktop audio) and a microphone
/// into a single MP3. Records to a temporary WAV, then encodes to MP3 on Stop.
/// </summary>
public class AudioOnlyRecorder : IDisposable
{
    // Mix format: 44.1 kHz stereo IEEE float.
    private static readonly WaveFormat MixFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    private WasapiLoopbackCapture? _loopback;
    private WasapiCapture? _mic;
    private BufferedWaveProvider? _loopBuf;
    private BufferedWaveProvider? _micBuf;
    private WaveFileWriter? _writer;
    private Timer? _pump;
    private string _wavPath = "";
    private MixingSampleProvider? _mixer;
    private bool _running;
    // Audio held back behind the wall clock while recording.
    private const int CushionMs = 250;
    // Wall-clock pacing: write the audio that has elapsed, less a small
    // cushion, minus what is already written.
    private readonly Stopwatch _clock = new();
    private long _written;
    /// <summary>
    /// One second of interleaved samples is 44100 × 2 = 88200 floats, the most Pump reads per pass.
    /// </summary>
    private readonly float[] _pumpBuffer = new float[MixFormat.SampleRate * MixFormat.Channels];

    public bool IsRecording => _running;
    public DateTime StartedUtc { get; private set; }
    public DateTime StoppedUtc { get; private set; }
    public string? LastOutputPath { get; private set; }

    public event Action<string>? Completed;   // path of the saved file
    public event Action<string>? Failed;

    public void Start(bool systemAudio, bool microphone, string? micDeviceId)
    {
        if (_running) return;
        if (!systemAudio && !microphone)
        {
            Failed?.Invoke("Enable at least one audio source.");
            return;
        }

        try
        {
            var providers = new List<ISampleProvider>();

            if (systemAudio)
            {
                // WasapiLoopbackCapture captures the *default output* device.
                _loopback = new WasapiLoopbackCapture();
                // Each input gets a 5 s buffer. When the pump falls behind, new data is dropped
                // instead of throwing.
                _loopBuf = new BufferedWaveProvider(_loopback.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(5)
                };
                _loopback.DataAvailable += (_, e) =>
                {
                    _loopBuf.AddSamples(e.Buffer, 0, e.BytesRecorded);
                };
                // MixingSampleProvider needs every input in one format, so each input is converted
                // to the mix format first.
                providers.Add(Resample(_loopBuf.ToSampleProvider()));
            }

            if (microphone)
            {
                MMDevice? dev = null;
                if (!string.IsNullOrEmpty(micDeviceId))
                {
                    try { dev = new MMDeviceEnumerator().GetDevice(micDeviceId); }
                    catch { /* fall back to default */ }
                }
                // A device ID that cannot be resolved falls back to the default capture device.
                _mic = dev != null ? new WasapiCapture(dev) : new WasapiCapture();
                _micBuf = new BufferedWaveProvider(_mic.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(5)
                };
                _mic.DataAvailable += (_, e) =>
                {
                    _micBuf.AddSamples(e.Buffer, 0, e.BytesRecorded);
                };
                providers.Add(Resample(_micBuf.ToSampleProvider()));
            }

            // ReadFully=false lets Read return fewer samples, or zero, when the buffers are empty,
            // so only real audio is written.
            _mixer = new MixingSampleProvider(providers) { ReadFully = false };

            // The output folder is created up front, so a bad folder fails before recording starts
            // instead of at save. A blank setting falls back to the default folder, as for a video.
            Directory.CreateDirectory(RecordingService.OutputFolder);
            // The WAV goes to the temp folder. Only the encoded result lands in the output folder.
            _wavPath = Path.Combine(Path.GetTempPath(), $"pelrivia_audio_{Guid.NewGuid():N}.wav");
            _writer = new WaveFileWriter(_wavPath, MixFormat);

            _loopback?.StartRecording();
            _mic?.StartRecording();

            _pump = new Timer(50);
            _pump.Elapsed += (_, _) => Pump(CushionMs);
            // _running is set before the timer starts, otherwise Pump would return early on the
            // first ticks.
            _running = true;
            StartedUtc = DateTime.UtcNow;
            // The clock and _written restart together, so the pacing target starts from zero.
            _clock.Restart();
            _written = 0;
            _pump.Start();
        }
        catch (Exception ex)
        {
            CleanupCapture();
            // A writer already open is closed and its empty temp WAV removed.
            if (_writer != null) { _writer.Dispose(); _writer = null; try { File.Delete(_wavPath); } catch { } }
            Failed?.Invoke(ex.Message);
        }
    }

    // True while Stop() is still finishing the encode.
    public bool IsSaving { get; private set; }

    /// <param name="quiet">Finish and save the take without raising Completed or Failed, for a page
    /// that is going away. The encode then runs on the calling thread, so the app may exit after.</param>
    public void Stop(bool wait = false, bool quiet = false)
    {
        if (!_running) return;
        // Cleared first so pump ticks still in flight stop writing.
        _running = false;
        IsSaving = true;
        StoppedUtc = DateTime.UtcNow;
        _pump?.Stop();
        _clock.Stop();

        // Drain what is still buffered in the mixer before tearing the
        // inputs down, so the recording keeps its tail.
        Pump(0, force: true);

        // Capture is torn down only after the final drain. That drain needs force because _running
        // is already false, and its cushion of 0 writes up to the stopped clock.
        CleanupCapture();

        // The lock waits for any pump pass in progress before the writer is closed.
        lock (this)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }

        // With wait=true the encode runs on the calling thread, as Dispose needs, so the file is
        // finished on return.
        if (wait || quiet)
        {
            Encode(_wavPath, quiet);
            return;
        }

        // Encode off the UI thread so the app stays responsive. The path is taken now, because a
        // new Start may set _wavPath before the encode has read it.
        var wavPath = _wavPath;
        Task.Run(() => Encode(wavPath));
    }

    // Encode the temp WAV into the final MP3, then report back.
    private void Encode(string wavPath, bool quiet = false)
    {
        try
        {
            var finalPath = Path.Combine(RecordingService.OutputFolder,
                $"Audio {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp3");
            try
            {
                // Media Foundation must be started before the MP3 encoder is used.
                MediaFoundationApi.Startup();
                using (var reader = new AudioFileReader(wavPath))
                    MediaFoundationEncoder.EncodeToMp3(reader, finalPath);
                try { File.Delete(wavPath); } catch { }
                LastOutputPath = finalPath;
            }
            catch (Exception encEx)
            {
                // MP3 encode failed: keep the WAV so nothing is lost.
                Log.Error("MP3 encode failed, keeping WAV", encEx);
                // This removes a partly written MP3 and any WAV of the same name before the temp
                // WAV is moved there.
                try { if (File.Exists(finalPath)) File.Delete(finalPath); } catch { }
                var wavFinal = Path.ChangeExtension(finalPath, ".wav");
                if (File.Exists(wavFinal)) File.Delete(wavFinal);
                File.Move(wavPath, wavFinal);
                LastOutputPath = wavFinal;
            }
            // IsSaving is cleared before Completed fires, so handlers see the save as finished.
            IsSaving = false;
            if (!quiet) Completed?.Invoke(LastOutputPath!);
        }
        catch (Exception ex)
        {
            IsSaving = false;
            Log.Error("Audio save failed", ex);
            if (!quiet) Failed?.Invoke(ex.Message);
        }
    }

    private void Pump(int cushionMs, bool force = false)
    {
        try
        {
            lock (this)
            {
                // force lets Stop's final drain run after _running is cleared.
                if ((!_running && !force) || _writer == null || _mixer == null) return;

                var elapsedMs = _clock.ElapsedMilliseconds - cushionMs;
                // At 1,250 ms elapsed, the 250 ms cushion leaves 1 s, so target = 44100 × 2 =
                // 88200 samples. In the first 250 ms the target is negative and nothing is
                // written.
                var target = (long)(elapsedMs / 1000.0 * MixFormat.SampleRate) * MixFormat.Channels;
                var want = target - _written;

                while (want > 0)
                {
                    // Read at most one second of audio per pass.
                    var chunk = (int)Math.Min(want, _pumpBuffer.Length);
                    var read = _mixer.Read(_pumpBuffer, 0, chunk);
                    if (read <= 0) break;                // no source data yet; retry next tick
                    _writer.WriteSamples(_pumpBuffer, 0, read);
                    _written += read;
                    want -= read;
                }
            }
        }
        catch (Exception ex) { Log.Error("Audio pump", ex); }
    }

    private static ISampleProvider Resample(ISampleProvider input)
    {
        // Resampling keeps the channel count and channel conversion follows, so a 48 kHz mono mic
        // becomes 44.1 kHz stereo.
        if (input.WaveFormat.SampleRate != MixFormat.SampleRate)
            input = new WdlResamplingSampleProvider(input, MixFormat.SampleRate);
        if (input.WaveFormat.Channels == 1 && MixFormat.Channels == 2)
            input = new MonoToStereoSampleProvider(input);
        if (input.WaveFormat.Channels == 2 && MixFormat.Channels == 1)
            input = new StereoToMonoSampleProvider(input);
        return input;
    }

    private void CleanupCapture()
    {
        // Each device is stopped in its own try, so a failure in one still lets the other close.
        try { _loopback?.StopRecording(); _loopback?.Dispose(); } catch { }
        try { _mic?.StopRecording(); _mic?.Dispose(); } catch { }
        _loopback = null;
        _mic = null;
        _pump?.Dispose();
        _pump = null;
    }

    public void Dispose()
    {
        // Stop(wait: true) finishes the encode before capture objects are released.
        if (_running) Stop(wait: true);
        CleanupCapture();
        _writer?.Dispose();
    }
}
