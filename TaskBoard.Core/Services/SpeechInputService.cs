/*
 * Captures microphone audio as 16 kHz mono 16-bit PCM and transcribes it to Chinese text with a
 * local Whisper model, downloading the model on first use. Start prepares the model and opens the
 * device. Audio chunks collect in a per-session buffer until Stop ends capture. The stopped
 * callback then writes a temporary WAV, transcribes and cleans it, and raises FinalResult, or
 * raises an empty PartialResult when there is too little audio or no text. RecognizeAsync wraps
 * this event flow in one awaitable call, and Status reports each stage as a user-facing message.
 */
using System.Text;
using System.Text.RegularExpressions;
using NAudio.Wave;
using Whisper.net;

namespace TaskBoard.Services;

public sealed class SpeechInputService : IDisposable
{
    private const string ModelFile = "ggml-base.bin";
    /// <summary>
    /// Created together by EnsureProcessor and reused across sessions; both stay null if the model
    /// could not be loaded.
    /// </summary>
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private string? _modelPath;
    private WaveInEvent? _waveIn;
    private MemoryStream? _audioBuffer;   // raw 16kHz mono 16-bit PCM (per session)
    /// <summary>
    /// Guards _audioBuffer, which the capture callback writes while OnRecordingStopped snapshots
    /// it.
    /// </summary>
    private readonly object _bufLock = new();
    private bool _recording;
    /// <summary>
    /// Set while StartInternalAsync runs, so a second Start during a model download is ignored.
    /// </summary>
    private bool _initializing;

    public bool IsAvailable { get; private set; }
    public bool IsListening => _recording;

    public event Action<string>? PartialResult;
    public event Action<string>? FinalResult;
    public event Action<string>? Status;
    public event Action? RecordingStarted;
    public event Action? RecordingStopped;

    public SpeechInputService()
    {
        // Queried once; if there is no device or the query throws, Start does nothing for this
        // instance's lifetime.
        try { IsAvailable = WaveIn.DeviceCount > 0; } catch { IsAvailable = false; }
    }

    /// <summary>Begin recording (non-blocking). Call Stop() or RecognizeAsync to finish.</summary>
    public Task Start()
    {
        if (!IsAvailable || _recording || _initializing) return Task.CompletedTask;
        return StartInternalAsync();
    }

    public void Stop()
    {
        if (!_recording) return;
        // This only signals the device; teardown and transcription happen later in
        // OnRecordingStopped.
        try { _waveIn?.StopRecording(); } catch { }
    }

    /// <summary>Record until stopped, then return transcript.</summary>
    public async Task<string> RecognizeAsync(Action<string> onPartial)
    {
        var tcs = new TaskCompletionSource<string>();
        var final = "";
        // An empty partial means the recording ended with no transcript.
        Action<string> partialHandler = t => { onPartial(t); if (t == "") tcs.TrySetResult(""); };
        // TrySetResult lets only the first completion win, whether from a final text or an empty
        // partial.
        Action<string> finalHandler = t => { final = t; tcs.TrySetResult(final); };
        PartialResult += partialHandler;
        FinalResult += finalHandler;
        try
        {
            await Start();
            // If Start returned without beginning to record (model unavailable or microphone
            // error), no event will ever complete tcs, so return empty rather than wait forever.
            if (!IsListening && string.IsNullOrEmpty(final)) return "";
            // The non-empty progress partial reaches onPartial but does not complete the task.
            await tcs.Task;
            return final;
        }
        finally
        {
            // Unsubscribing in finally keeps handlers from piling up across calls.
            PartialResult -= partialHandler;
            FinalResult -= finalHandler;
        }
    }

    private async Task StartInternalAsync()
    {
        _initializing = true;
        try
        {
            Status?.Invoke("正在准备语音识别模型…");
            if (!await EnsureModelAsync())
            {
                Status?.Invoke("语音模型不可用，无法使用语音输入。");
                return;
            }

            // A fresh buffer per session keeps earlier audio out of this transcript.
            _audioBuffer = new MemoryStream();
            // This format must match the WAV header that WriteWavFile writes: 16000 Hz, 16 bits, 1
            // channel.
            _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1) };
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            _waveIn.StartRecording();
            // Set only after StartRecording succeeds; if it throws, the catch disposes the device
            // and _recording stays false.
            _recording = true;
            RecordingStarted?.Invoke();
            Status?.Invoke("🎤 录音中… 说完再点一次按钮结束并转写。");
        }
        catch (Exception ex)
        {
            try { _waveIn?.Dispose(); } catch { }
            _waveIn = null;
            Status?.Invoke("无法开启麦克风：" + ex.Message);
        }
        finally
        {
            _initializing = false;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        lock (_bufLock)
        {
            _audioBuffer?.Write(e.Buffer, 0, e.BytesRecorded);
        }
    }

    /// <summary>
    /// Runs when the device stops. It catches failures from TranscribeAsync so the handler reports
    /// them through Status instead of throwing.
    /// </summary>
    private async void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        _recording = false;
        RecordingStopped?.Invoke();

        byte[] pcm;
        // ToArray copies the bytes under the lock, so late writes cannot change pcm.
        lock (_bufLock) { pcm = _audioBuffer?.ToArray() ?? Array.Empty<byte>(); }
        try { _waveIn?.Dispose(); } catch { }
        _waveIn = null;

        // 16000 samples per second × 2 bytes = 32000 bytes per second; for example, 20000 bytes
        // (0.625 s) is discarded.
        if (pcm.Length < 16000 * 2)  // under ~1 second
        {
            PartialResult?.Invoke("");
            Status?.Invoke("未检测到足够语音，已取消。");
            return;
        }

        Status?.Invoke("🧠 识别中…");
        PartialResult?.Invoke("识别中…");

        var text = "";
        try
        {
            text = await TranscribeAsync(pcm);
        }
        catch (Exception ex)
        {
            Status?.Invoke("语音识别失败：" + ex.Message);
        }
        // On failure text stays "", so CleanTranscript returns "" and the empty partial ends a
        // pending RecognizeAsync.
        text = CleanTranscript(text);
        if (!string.IsNullOrWhiteSpace(text))
            FinalResult?.Invoke(text);
        else
            PartialResult?.Invoke("");
    }

    private async Task<string> TranscribeAsync(byte[] pcm)
    {
        // Without a processor the result is empty, which leads to the empty-partial path.
        if (_processor == null) return "";

        var tempDir = Path.Combine(Path.GetTempPath(), "taskboard_whisper");
        Directory.CreateDirectory(tempDir);
        // A unique name per session; the finally below deletes it.
        var wav = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".wav");
        WriteWavFile(wav, pcm);

        try
        {
            using var stream = File.OpenRead(wav);
            var sb = new StringBuilder();
            // Segments are joined with no separator.
            await foreach (var segment in _processor.ProcessAsync(stream))
                sb.Append(segment.Text);
            return sb.ToString().Trim();
        }
        finally
        {
            try { File.Delete(wav); } catch { }
        }
    }

    /// <summary>Whisper sometimes emits subtitle/captioning credits when unsure — strip junk.</summary>
    private static string CleanTranscript(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Remove parenthetical subtitle/caption credits
        var cleaned = Regex.Replace(
            text, @"[（(\[]\s*(?:字幕|字幕\s*[:：]|subtitles?|captions?).*?[）)\]]", "",
            RegexOptions.IgnoreCase);
        // Removes a credit label followed by Latin letters, digits, spaces, dots, underscores or
        // hyphens.
        cleaned = Regex.Replace(
            cleaned, @"(?:字幕制作|字幕提供|校对|翻译)\s*[:：]?\s*[A-Za-z0-9 ._-]+", "",
            RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(
            cleaned, @"\b(?:K\s*Moss|Amara\.org)\b", "",
            RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
        // Collapse immediate duplicate halves ("传铲反铲 传铲反铲")
        if (cleaned.Length >= 4)
        {
            // Rounds up. For example, "你好 你好" has length 5, so half is 3; both trimmed halves are
            // "你好", and the text becomes "你好".
            var half = (cleaned.Length + 1) / 2;
            var firstHalf = cleaned[..half].Trim();
            if (string.Equals(firstHalf, cleaned[half..].Trim(), StringComparison.OrdinalIgnoreCase))
                cleaned = firstHalf;
        }
        return cleaned;
    }

    private static void WriteWavFile(string path, byte[] pcm)
    {
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        int dataLen = pcm.Length;
        bw.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        bw.Write(36 + dataLen);
        bw.Write("WAVE"u8.ToArray());
        bw.Write("fmt "u8.ToArray());
        // The fmt chunk is 16 bytes long for plain PCM.
        bw.Write(16);
        bw.Write((short)1);      // PCM
        bw.Write((short)1);      // mono
        bw.Write(16000);         // sample rate
        bw.Write(16000 * 2);     // byte rate
        bw.Write((short)2);      // block align
        bw.Write((short)16);     // bits
        bw.Write("data"u8.ToArray());
        bw.Write(dataLen);
        bw.Write(pcm);
    }

    // ---------- model ----------

    private async Task<bool> EnsureModelAsync()
    {
        var modelPath = ResolveModelPath();
        if (File.Exists(modelPath))
        {
            _modelPath = modelPath;
            EnsureProcessor();
            return true;
        }

        Status?.Invoke("首次使用需下载语音模型（约 148MB），请稍候，期间保持联网…");
        // URLs are tried in order, and the first successful download returns.
        foreach (var url in ModelUrls)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(modelPath)!);
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                // ResponseHeadersRead streams the body into the file instead of buffering the
                // whole model in memory.
                using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(modelPath);
                await resp.Content.CopyToAsync(fs);
                _modelPath = modelPath;
                EnsureProcessor();
                Status?.Invoke("模型已就绪。");
                return true;
            }
            catch (Exception ex)
            {
                // Deletes any partial file so a truncated model is not taken as present by
                // File.Exists next time.
                try { File.Delete(modelPath); } catch { }
                Status?.Invoke("从镜像下载失败：" + ex.Message);
            }
        }
        Status?.Invoke("模型下载失败。可手动下载 " + ModelFile + " 放入：" + modelPath);
        return false;
    }

    private void EnsureProcessor()
    {
        // && binds tighter than ||, so this returns when both objects already exist or when no
        // path is set.
        if (_factory != null && _processor != null || _modelPath == null) return;
        try
        {
            // The thread count is ProcessorCount − 1, clamped to 2..8; for example, 4 cores give
            // 3, 2 cores give 2, and 16 cores give 8.
            _factory = WhisperFactory.FromPath(_modelPath);
            // Always recognize in Chinese.
            _processor = _factory.CreateBuilder()
                .WithLanguage("zh")
                .WithThreads(Math.Clamp(Environment.ProcessorCount - 1, 2, 8))
                .WithNoContext()
                .Build();
        }
        catch (Exception ex)
        {
            Status?.Invoke("初始化语音识别引擎失败：" + ex.Message);
            _factory = null;
            _processor = null;
        }
    }

    private static string ResolveModelPath()
    {
        // Prefers the per-user copy, then one beside the executable; if neither exists, the
        // per-user path is where the download is saved.
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaskBoard", "Models", ModelFile);
        if (File.Exists(local)) return local;
        var sibling = Path.Combine(AppContext.BaseDirectory, "Models", ModelFile);
        if (File.Exists(sibling)) return sibling;
        return local;
    }

    public void Dispose()
    {
        // Stop only signals the device, so OnRecordingStopped may still run after the processor is
        // disposed here.
        try { Stop(); } catch { }
        try { _waveIn?.Dispose(); } catch { }
        try { _processor?.Dispose(); } catch { }
        try { _factory?.Dispose(); } catch { }
    }

    private static readonly string[] ModelUrls =
    {
        "https://hf-mirror.com/ggerganov/whisper.cpp/resolve/main/ggml-base.bin",
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin"
    };
}
