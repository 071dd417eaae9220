/*
 * Converts HTML note text to Markdown-style text with line breaks and bold, italic and underline
 * markers. FromHtml walks the tags in order and turns the text between them into runs, each tagged
 * with the style on top of a stack. Inline tags push a style that GetStyle builds from the parent
 * style, and pop it when they close. br and block tags flush the pending runs through ToMarkdown
 * into one output line.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace OpenHabitTracker.Backup.GoogleKeep;

static partial class GoogleKeepMarkdown
{
    /// <summary>
    /// Matches any opening, closing or self-closing tag: group 1 is the slash of a closing tag,
    /// group 2 the name and group 3 the raw attribute text.
    /// </summary>
    [GeneratedRegex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"style\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase)]
    private static partial Regex StyleAttribute();

    /// <summary>
    /// Weights 600 to 900 count as bold, as does the keyword bold; 400 or normal do not.
    /// </summary>
    [GeneratedRegex(@"font-weight\s*:\s*(bold|[6-9]00)", RegexOptions.IgnoreCase)]
    private static partial Regex BoldStyle();

    [GeneratedRegex(@"font-style\s*:\s*italic", RegexOptions.IgnoreCase)]
    private static partial Regex ItalicStyle();

    [GeneratedRegex(@"text-decoration\s*:[^;]*underline", RegexOptions.IgnoreCase)]
    private static partial Regex UnderlineStyle();

    internal static string FromHtml(string html)
    {
        var lines = new List<string>();
        var runs = new List<Run>();
        var styles = new Stack<Style>();
        // Heading marker put before each line that ends inside an h1 to h6 block, such as "## "
        // for h2.
        var prefix = string.Empty;
        // Tracks whether the current block already gave a line, so an empty <p></p> still yields
        // one blank line, while <p>a<br></p> does not add a second line after "a".
        var blockHasLine = false;

        void EndLine()
        {
            lines.Add(prefix + ToMarkdown(runs));
            runs.Clear();
            blockHasLine = true;
        }

        void AddText(string text)
        {
            // Empty gaps between adjacent tags add no run; entities are decoded only after tag
            // matching, so decoded angle brackets are never read as tags.
            if (text.Length > 0)
                runs.Add(new Run(WebUtility.HtmlDecode(text), styles.TryPeek(out var style)
                    ? style : default));
        }

        var start = 0;

        foreach (Match match in Tag().Matches(html))
        {
            AddText(html[start..match.Index]);
            start = match.Index + match.Length;

            var closes = match.Groups[1].Value == "/";
            var name = match.Groups[2].Value.ToLowerInvariant();
            var attributes = match.Groups[3].Value;

            if (name == "br")
            {
                EndLine();
                continue;
            }

            if (name is "p" or "div" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
            {
                if (closes)
                {
                    if (runs.Count > 0 || !blockHasLine)
                        EndLine();
                }
                else
                {
                    // Text left before an opening block is flushed only if it is not pure
                    // whitespace; whitespace-only runs, such as indentation between tags, are
                    // dropped by the Clear.
                    if (runs.Any(run => !string.IsNullOrWhiteSpace(run.Text)))
                        EndLine();
                    runs.Clear();
                    blockHasLine = false;
                }

                // Set after any flush, so a closing heading tag still prefixes its own line; <h3>
                // gives "### ", and every other block tag, or any closing one, resets the prefix.
                prefix = !closes && name[0] == 'h'
                    ? new string('#', name[1] - '0') + " ": string.Empty;
                continue;
            }

            if (name is "span" or "b" or "strong" or "i" or "em" or "u")
            {
                // A closing tag pops the innermost style; an opening tag ending in a slash pushes
                // nothing, since no closing tag would pop it.
                if (closes)
                {
                    styles.TryPop(out _);
                }
                else if (!attributes.TrimEnd().EndsWith('/'))
                    styles.Push(GetStyle(name, attributes, styles
                        .TryPeek(out var parent) ? parent : default));
            }
        }

        AddText(html[start..]);

        if (runs.Any(run => !string.IsNullOrWhiteSpace(run.Text)))
            EndLine();

        // TrimEnd removes blank lines and spaces at the end.
        return string.Join('\n', lines).TrimEnd();
    }

    private static Style GetStyle(string name, string attributes, Style parent)
    {
        // Tags add their flag to the inherited style, so <b><i>x</i></b> gives bold and italic.
        var style = name switch
        {
            "b" or "strong" => parent with { Bold = true },
            "i" or "em" => parent with { Italic = true },
            "u" => parent with { Underline = true },
            _ => parent
        };

        var match = StyleAttribute().Match(attributes);
        if (!match.Success)
            return style;

        var declarations = match.Groups[1].Value;

        // A style declaration overrides the flag either way, so font-weight: normal clears a bold
        // inherited from a parent; only a double-quoted style attribute is read.
        if (declarations.Contains("font-weight", StringComparison.OrdinalIgnoreCase))
            style = style with { Bold = BoldStyle().IsMatch(declarations) };

        if (declarations.Contains("font-style", StringComparison.OrdinalIgnoreCase))
            style = style with { Italic = ItalicStyle().IsMatch(declarations) };

        if (declarations.Contains("text-decoration", StringComparison.OrdinalIgnoreCase))
            style = style with { Underline = UnderlineStyle().IsMatch(declarations) };

        return style;
    }

    private static string ToMarkdown(List<Run> runs)
    {
        var merged = new List<Run>();

        // Adjacent runs with equal style are joined first, so <b>a</b><b>b</b> gives **ab** rather
        // than **a****b**.
        foreach (var run in runs)
            if (merged.Count > 0 && merged[^1].Style == run.Style)
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
            else
                merged.Add(run);

        var markdown = new System.Text.StringBuilder();

        foreach (var run in merged)
        {
            var text = run.Text.Trim();

            // Whitespace-only and unstyled runs are copied unchanged.
            if (text.Length == 0 || run.Style == default)
            {
                markdown.Append(run.Text);
                continue;
            }

            var open = (run.Style.Bold ? "**" : "") + (run.Style.Italic ? "*" : "") +
                       (run.Style.Underline ? "++" : "");

            // Markers close in reverse order of opening so they nest.
            var close = (run.Style.Underline ? "++" : "") + (run.Style.Italic ? "*" : "")
                + (run.Style.Bold ? "**" : "");
            
            // Surrounding whitespace stays outside the markers, so a bold run " hi " becomes "
            // **hi** ".
            var leading = run.Text.Length - run.Text.TrimStart().Length;
            markdown.Append(run.Text[..leading]).Append(open).Append(text).Append(close)
                .Append(run.Text[(leading + text.Length)..]);
        }

        return markdown.ToString();
    }

    /// <summary>
    /// The default value means plain text; record equality drives both run merging and the unstyled
    /// check.
    /// </summary>
    private readonly record struct Style(bool Bold, bool Italic, bool Underline);
    private readonly record struct Run(string Text, Style Style);
}
