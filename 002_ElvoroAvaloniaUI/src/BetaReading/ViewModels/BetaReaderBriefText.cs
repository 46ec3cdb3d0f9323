/*
 * Builds the fixed instructions a beta reader gets with a package as one multi-line string, taking
 * no input, so every call returns the same text apart from its line endings.
 */
using System;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>The brief used when creating and when regenerating a package.</summary>
internal static class BetaReaderBriefText
{
    /// <summary>
    /// Compose interpolates this text into step 2's line exactly as written.
    /// </summary>
    private const string ViewerLinkPlaceholder = "[paste the Elvoro Viewer address here]";

    public static string Compose()
    {
        // Environment.NewLine is "\r\n" on Windows and "\n" elsewhere, so the brief's line endings
        // follow the machine that composes it.
        string newline = Environment.NewLine;
        // Each entry becomes one output line; the string.Empty entries become blank lines between
        // steps, and continuation lines keep a three-space indent to sit under their step's text.
        string[] lines = [
            "How to read this and send it back",
            string.Empty,
            "1. The file I sent is your reading copy. The manuscript and my questions",
            "   are inside it together, so there is nothing else to download.",
            string.Empty,
            $"2. Open it in the Elvoro Viewer, a web page with nothing to install: {ViewerLinkPlaceholder}",
            "   Choose the file when the page asks for it. Nothing is uploaded. The",
            "   reading happens on your own device, and it keeps working offline once",
            "   the page has loaded.",
            string.Empty,
            "3. Read at whatever pace suits you. Your place and your answers are kept",
            "   in that browser, so you can stop and come back.",
            string.Empty,
            "4. To say something about an exact passage, select the text: drag across it,",
            "   or press and hold it on a phone. A small bar appears beside it. Write a",
            "   note there, or tap one of the round stamps to say Loved it, Confused,",
            "   Dragging, and the rest without typing.",
            string.Empty,
            "5. The feedback panel is where you rate what I asked about",
            "   and leave a longer comment. Leave anything blank. A blank slider means",
            "   you did not answer, not a low score.",
            string.Empty,
            "6. When you are done, switch to Overall, put your name on it, and choose",
            "   Download reviewed package. Send me that downloaded file. That is all of it.",
            string.Empty,
            "Say what you actually felt, including where you got bored. That is the part",
            "I cannot see on my own.",
        ];

        // Join puts separators only between entries, so three entries get two newlines and the
        // text ends without a trailing newline.
        return string.Join(newline, lines);
    }
}
