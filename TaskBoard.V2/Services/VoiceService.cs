/*
 * Speaks text with the system speech synthesizer. The task from SpeakAndWaitAsync finishes when
 * that text is done, and Stop cancels all queued speech.
 */
using System.Speech.Synthesis;

namespace TaskBoard.Services;

/// <summary>用 Windows 语音合成朗读陪伴回复。</summary>
public sealed class VoiceService
{
    private readonly SpeechSynthesizer _synthesizer = new();

    public Task SpeakAndWaitAsync(string text)
    {
        var done = new TaskCompletionSource();
        var prompt = new Prompt(text);
        void OnCompleted(object? sender, SpeakCompletedEventArgs e)
        {
            // SpeakCompleted fires for every prompt, so only this call's prompt completes the task
            // and unhooks the handler.
            if (e.Prompt != prompt) return;
            _synthesizer.SpeakCompleted -= OnCompleted;
            done.TrySetResult();
        }
        _synthesizer.SpeakCompleted += OnCompleted;
        _synthesizer.SpeakAsync(prompt);
        return done.Task;
    }

    public void Stop() => _synthesizer.SpeakAsyncCancelAll();
}
