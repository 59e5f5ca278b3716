/*
 * A help window that answers a typed question from the built-in topic list, shows a topic picked
 * from that list, and can open an AI link for the question in the browser. Find passes the
 * question to HelpMatcher.Best, and both Find and a list pick end in Show, which writes the
 * topic's title, place, text and a see-also line into the answer box. AskAi builds its link from
 * the app name and the typed question, and shows the link as text when no browser opens. The
 * controls are placed at fixed scaled pixels, and their anchors let the list and the answer box
 * grow with the window.
 */
using System.Diagnostics;
using Outreach.Local.Core.Ui;

namespace Outreach.Local.App;

/// <summary>
/// Help: type a question and the best topic is shown with where to find it, or pick a topic from
/// the list. A question the topics do not answer can be asked of an AI told to read only the
/// published help page.
/// </summary>
public sealed class HelpForm : BrandForm
{
    /// <summary>
    /// The same name goes into the window title and into the AI link, so the two always agree.
    /// </summary>
    private const string AppName = "GarvoTix";

    private readonly TextBox _question = new();
    private readonly Button _find = new() { Text = "Find" };
    private readonly ListBox _topics = new() { IntegralHeight = false };
    private readonly TextBox _answer = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly LinkLabel _ask = new() { Text = "Ask AI about this", AutoSize = true };
    private readonly Button _close = new() { Text = "Close", DialogResult = DialogResult.Cancel };

    public HelpForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = AppName + " help";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Px(720), Px(460));

        _question.Location = new Point(Px(12), Px(12));
        _question.Width = Px(600);
        _question.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _find.Size = new Size(Px(84), Px(26));
        _find.Location = new Point(ClientSize.Width - Px(12) - _find.Width, Px(10));
        _find.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _find.Click += (_, _) => Find();

        _topics.Location = new Point(Px(12), Px(48));
        _topics.Size = new Size(Px(230), Px(400));
        _topics.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        _topics.DisplayMember = nameof(HelpTopic.Title);
        // The list holds the HelpTopic objects themselves and shows each by its Title, so a pick
        // casts straight back to a topic.
        _topics.Items.AddRange(GarvoTixHelp.Topics.Cast<object>().ToArray());
        _topics.SelectedIndexChanged += (_, _) =>
        {
            if (_topics.SelectedItem is HelpTopic topic)
            {
                // A topic picked from the list has no other matches, so its see-also line comes
                // only from its own See ids.
                Show(topic, []);
            }
        };

        _answer.Location = new Point(Px(254), Px(48));
        _answer.Size = new Size(Px(454), Px(372));
        _answer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _ask.Location = new Point(Px(254), Px(430));
        _ask.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        _ask.LinkClicked += (_, _) => AskAi();

        _close.Size = new Size(Px(84), Px(26));
        _close.Location = new Point(ClientSize.Width - Px(12) - _close.Width, Px(426));
        _close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

        // Enter in the question box runs Find instead of closing the window, and Escape closes it.
        AcceptButton = _find;
        CancelButton = _close;
        Controls.AddRange(new Control[] { _question, _find, _topics, _answer, _ask, _close });
    }

    /// <summary>Shows the topic the question is about, or says nothing matched.</summary>
    private void Find()
    {
        // Best gives the top topic plus the other matches; a null best means nothing matched.
        var (best, others) = HelpMatcher.Best(_question.Text, GarvoTixHelp.Topics);
        if (best is null)
        {
            _answer.Text = "Nothing in the help matches that. Try other words, or Ask AI.";
            return;
        }

        Show(best, others);
    }

    private void Show(HelpTopic topic, IReadOnlyList<HelpTopic> others)
    {
        // A See id that names no known topic gives a null title, which the Where drops. For
        // example, See ["a", "zz"] with only "a" known, and others [B], gives "A's title; B's
        // title".
        var see = topic.See
            .Select(id => GarvoTixHelp.Topics.FirstOrDefault(t => t.Id == id)?.Title)
            .Concat(others.Select(static t => t.Title))
            .Where(static t => t is not null)
            .ToList();
        // The see-also part is added only when at least one title is left.
        _answer.Text = topic.Title + Environment.NewLine + "Where: " + topic.Where
            + Environment.NewLine + Environment.NewLine + topic.Say
            + (see.Count == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + "See also: " + string.Join("; ", see));
    }

    /// <summary>Opens the browser at the AI link for the typed question.</summary>
    private void AskAi()
    {
        // When UrlFor gives no link, the typed question is taken as missing and nothing is opened.
        if (Core.Ui.AskAi.UrlFor(AppName, _question.Text) is not { } url)
        {
            _answer.Text = "Type a question first.";
            return;
        }

        try
        {
            // UseShellExecute hands the link to the shell, which opens it in the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The link is shown so it can still be copied by hand.
            _answer.Text = "No browser could be opened. The link is:" + Environment.NewLine + url;
        }
    }
}
