/*
 * Lists interview actions, with Ask and Complete aliasing AskNext and Finish, and a decision
 * record.
 */
using System.Text.Json;

namespace ANNA;

public enum InterviewAction { AskNext, Clarify, Confirm, Finish, Handoff, Ask = AskNext, Complete = Finish }
public sealed record InterviewDecision(InterviewAction Action, string Question = "", string Section = "", string TopicId = "");
