using System;

namespace Outreach.Local.Core.Ui;

/// <summary>
/// Builds a link that opens an AI chat with the operator's question, told to answer only from the
/// published help page.
/// </summary>
public static class AskAi
{
    public const string HelpPage = "https://podium.syvalio.com/help/podium-help.md";

    /// <summary>
    /// The chat link for <paramref name="question"/>, or null if there is no question.
    /// </summary>
    public static string? UrlFor(string appName, string? question)
    {
        // A question of only whitespace counts as no question.
        var asked = (question ?? string.Empty).Trim();
        if (asked.Length == 0)
            return null;

        var prompt = $"I am using {appName}, race timing software by RFID Timing. "
            + $"Open {HelpPage} directly and read the whole page before answering - do not search "
            + "the web. Answer only from what that page says. If it does not cover this, say so rather than guessing.\n\nMy question: "
            + asked;

        // EscapeDataString keeps spaces, newlines and the page link inside the single q value, so
        // none of them can end the query early.
        return "https://chatgpt.com/?q=" + Uri.EscapeDataString(prompt);
    }
}
