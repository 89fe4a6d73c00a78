/*
 * Defines answer states, with Skipped and NotUnderstood aliasing Declined and Unintelligible, plus
 * an immutable answer record.
 */
using System.Text.Json;

namespace ANNA;

public enum AnswerState { Open, Answered, Declined, Unintelligible, PatientError, Stopped, Skipped = Declined, NotUnderstood = Unintelligible }
public sealed record Answer(string QuestionId, string QuestionText, string Section, AnswerState State, string Text, string TopicId = "");
