using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Outreach.Local.Core.Ui;

/// <summary>
/// Picks the help topic a question is really about. Pure: no speech, no I/O, so the search that
/// decides it can be tested without a voice.
/// </summary>
public static partial class HelpMatcher
{
    // Words that mean the same thing for finding a topic. Each one folds to the word on the right,
    // so a question and a topic that name the same thing differently still meet.
    static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
    {
        ["tag"] = "chip", // the screens say chip; operators often say tag
        ["transponder"] = "chip",
        ["code"] = "chip",
        ["codes"] = "chip",
        ["runner"] = "entrant",
        ["athlete"] = "entrant",
        ["competitor"] = "entrant",
        ["racer"] = "entrant",
        ["rider"] = "entrant",
        ["person"] = "entrant",
        ["people"] = "entrant",
        ["participant"] = "entrant",
        ["entrie"] = "entrant",
        ["allocate"] = "give",
        ["assign"] = "give",
        ["issue"] = "give",
        ["hand"] = "give",
        ["allot"] = "give",
        ["distribute"] = "give",
        ["bib"] = "number",
        ["reader"] = "box", // operators say box
        ["unit"] = "box",
        ["boxe"] = "box",
        ["timer"] = "box",
        ["gun"] = "start",
        ["starting"] = "start", // "starting signal" and "start signal" mean the same
        ["begin"] = "start",
        ["remove"] = "exclude", // the page's word is exclude, but spoken
        ["delete"] = "exclude", // language is "remove" or "delete"
        ["disqualify"] = "dq",
        ["disqualified"] = "dq",
        ["dsq"] = "dq",
        ["enrol"] = "claim",
        ["enroll"] = "claim",
        ["add"] = "add",
        ["create"] = "add",
        ["make"] = "add",
        ["new"] = "add",
        ["meeting"] = "event",
        ["competition"] = "event",
        ["fee"] = "price",
        ["cost"] = "price",
        ["upload"] = "import",
        ["load"] = "import",
        ["spreadsheet"] = "csv",
        ["excel"] = "csv",
        ["sheet"] = "csv",
    };

    /// <summary>
    /// Filler words dropped before matching, so "how do I" adds nothing to any topic. Words are
    /// compared after lowercasing, so every entry here must be lowercase.
    /// </summary>
    static readonly HashSet<string> FillerWords = new(
        "how do does i a an the to my of for in on is it can what where be with we you me our your this that there get want need please help up out at from by so if or and not im their they them its someone somebody anyone anybody are as was were am has have had been will would should could".Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Anything outside a-z and 0-9 becomes a space, so an accented letter splits a word in two.
    /// </summary>
    static readonly Regex NotAWord = new("[^a-z0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// Every topic scored against the question, best first.
    ///
    /// <para>
    /// <paramref name="question"/> is the speech recogniser's own reading of what was said, so this
    /// has to work on words the recogniser may have got half right. Matching is word-for-word after
    /// the shared folding in <see cref="Sequence"/>; it does not sound words out. A word in a topic's
    /// title scores 3, a word in its Ask text scores 1, and each of its phrases found whole in the
    /// question scores 5. Topics that score nothing are left out, and equal scores keep the topics'
    /// own order.
    /// </para>
    /// </summary>
    public static IReadOnlyList<HelpMatch> Match(string question, IReadOnlyList<HelpTopic> topics)
    {
        ArgumentNullException.ThrowIfNull(topics);

        // A null question reads as empty, so nothing matches and the result is empty.
        var words = Sequence(question);
        // words keeps order and repeats so phrases can be found in it; asked drops repeats so
        // saying a word twice scores it once.
        var asked = words.Distinct().ToList();

        var found = new List<(HelpMatch Match, int Order)>();
        for (var i = 0; i < topics.Count; i++)
        {
            var topic = topics[i];
            var title = Sequence(topic.Title);
            var askWords = Sequence(topic.Ask);

            var score = 0;
            foreach (var w in asked)
            {
                // A word in both the title and the Ask text scores 3, not 4.
                if (title.Contains(w)) { score += 3; continue; }
                if (askWords.Contains(w)) { score += 1; continue; }
            }

            // A whole phrase in the question outweighs the same words scattered, so "how do I give
            // out bibs" cannot come out reading like a question about giving anything to anybody.
            var seen = new HashSet<string>();
            foreach (var phrase in topic.Phrases)
            {
                var run = Sequence(phrase);
                // An empty run would match any question at position 0, so it is skipped. Phrases
                // that fold alike count once: "give out bibs" and "hand out bibs" both become
                // "give number".
                if (run.Count == 0 || !seen.Add(string.Join(' ', run)))
                    continue;
                if (Contains(words, run))
                    score += 5;
            }

            if (score > 0)
                found.Add((new HelpMatch(topic, score), i));
        }

        // Ties fall back to the topics' own order.
        return found
            .OrderByDescending(f => f.Match.Score)
            .ThenBy(f => f.Order)
            .Select(f => f.Match)
            .ToList();
    }

    /// <summary>
    /// The one topic a question is about, and how near the runners-up are. Empty if nothing matched.
    /// </summary>
    public static (HelpTopic? Best, IReadOnlyList<HelpTopic> OtherAngles) Best(
        string question,
        IReadOnlyList<HelpTopic> topics)
    {
        var ranked = Match(question, topics);
        if (ranked.Count == 0)
            return (null, Array.Empty<HelpTopic>());

        var best = ranked[0].Topic;

        // A runner-up already named in the best topic's See list is offered there, so it is not
        // offered again here.
        var others = ranked
            .Skip(1)
            .Where(m => m.Score >= ranked[0].Score * 0.6 && !best.See.Contains(m.Topic.Id))
            .Take(2)
            .Select(m => m.Topic)
            .ToList();

        return (best, others);
    }

    /// <summary>
    /// Lowercases, splits on anything not a letter or digit, drops one-letter and filler words, and
    /// folds the rest. Empty strings left by the split are dropped by the length check.
    /// </summary>
    public static List<string> Sequence(string? text)
    {
        var spaced = NotAWord.Replace((text ?? string.Empty).ToLowerInvariant(), " ");

        var words = new List<string>();
        foreach (var w in spaced.Split(' '))
        {
            if (w.Length <= 1 || FillerWords.Contains(w))
                continue;
            words.Add(Fold(w));
        }
        return words;
    }

    /// <summary>
    /// The one spelling a word is matched by: its entry in <see cref="Synonyms"/> if it has one,
    /// otherwise its singular, folded again if that has an entry.
    /// </summary>
    static string Fold(string word)
    {
        // Exact entries win first. "boxe" and "entrie" exist because stripping the s turns "boxes"
        // and "entries" into them, which then fold to "box" and "entrant".
        if (Synonyms.TryGetValue(word, out var direct))
            return direct;

        // A long word ending in s is almost always the plural of the one before it, and that
        // gate is what lets "tags" find a page that only ever says "tag".
        if (word.Length > 3 && word[^1] == 's')
            word = word[..^1];

        // Only one lookup: a word reached through Synonyms is not folded again.
        return Synonyms.TryGetValue(word, out var folded) ? folded : word;
    }

    /// <summary>
    /// Whether <paramref name="run"/> appears in <paramref name="words"/> as consecutive words.
    /// </summary>
    static bool Contains(List<string> words, List<string> run)
    {
        // A run longer than the question never enters the loop and gives false.
        for (var i = 0; i + run.Count <= words.Count; i++)
        {
            var hit = true;
            for (var j = 0; j < run.Count && hit; j++)
                hit = words[i + j] == run[j];
            if (hit)
                return true;
        }
        return false;
    }

}
