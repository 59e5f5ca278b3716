/*
 * Holds a help-desk reply: an answer text and a problem text, each of which may be null.
 */
namespace Outreach.Local.Core.Push;

public sealed record HelpAnswerPayload(string? Answer, string? Problem);
