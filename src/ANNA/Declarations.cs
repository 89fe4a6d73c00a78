/*
 * Declares the shared vocabulary of the interview feature: enums for anamnesis kinds, interview
 * modes, form answer states, voice commands and voice interview states, records for an intake
 * topic and a set of live timing values, and interfaces for running an interview, exchanging JSON
 * messages over a live connection, audio in and out, avatar playback, choosing the next question,
 * speech synthesis and recognition, and answer capture.
 */
using System.Text.Json;

namespace ANNA;

public enum AnamnesisKind { Conversation, NewPatientForm, ComplaintForm }
public enum InterviewMode { PreAnamnesis, NewPatient, ComplaintGuided }
public enum FormAnswerState { Answered, Unknown, NoneApply, Skipped }
public enum VoiceCommand { Answer, Repeat, Skip, Back, Help, Pause }
public enum VoiceInterviewState
{
    Ready, Speaking, Listening, Processing, Paused, Complete, Handoff, Error
}

public sealed record IntakeTopic(string Id, string Section, string Question, string Guidance);
public sealed record LiveTiming(int PollMs, int SpeechQuietMs, int TranscriptQuietMs, int OutputQuietMs,
    int NoAnswerMs, int OutputTimeoutMs, int CloseTimeoutMs);

public interface IInterviewRun
{
    Task RunAsync(CancellationToken token);
}

public interface ILiveConnection
{
    Task ConnectAsync(CancellationToken token);
    Task SendAsync(object message, CancellationToken token);
    Task<JsonElement?> ReceiveAsync(CancellationToken token);
}

public interface ILiveAudio
{
    event Action<byte[]>? Input;
    event Action? Failed;
    /// <summary>
    /// SpeechPlayback is also the type whose Level AnnaAvatar reads to move the portrait's lips.
    /// </summary>
    SpeechPlayback Playback { get; }
    bool MicrophoneEnabled { get; set; }
    DateTimeOffset LastSpeech { get; }
    bool IsSpeaking { get; }
    void Start();
    void WriteOutput(byte[] pcm);
    void Stop();
}

public interface ILiveAvatarPlayback
{
    string? Error { get; }
    bool IsBusy { get; }
    void BeginTurn();
    void Append(byte[] data);
    void CompleteTurn();
    void StopPlayback();
}

public interface IInterviewPlanner
{
    Task<InterviewDecision> NextAsync(InterviewContext context, CancellationToken token);
}

public interface IInterviewVoice
{
    Task SpeakAsync(string text, CancellationToken token);
    /// <summary>
    /// Takes raw PCM bytes, the same byte[] shape that IAnswerCapture.ListenAsync returns, so a
    /// captured answer can go straight to recognition.
    /// </summary>
    Task<string> RecognizeAsync(byte[] pcm, CancellationToken token);
}

public interface IAnswerCapture
{
    Task<byte[]> ListenAsync(Action listening, CancellationToken token);
}
