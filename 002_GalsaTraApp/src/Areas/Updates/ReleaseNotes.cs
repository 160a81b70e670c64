/*
 * Reads the changelog text the update services supply. ExtractSection cuts one release's section
 * starting at its "## v" heading. Section builds on it to return only the body, and nothing for a
 * version without a section. Bullets splits a body into the points the page lists. Headings are
 * found by plain text search, ignoring case.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Updates;

/// <summary>The rules of the release message, in the words a user and the ticket could have repeated.</summary>
public static class ReleaseNotes
{
    /// <summary>The body of one release in the changelog, from its heading through everything up to the next heading: a release without its own section (a test label) gives back the whole changelog. <c>version</c> is the plain number, for example 13.2.49.95.</summary>
    public static string ExtractSection(string changelog, string version)
    {
        if (string.IsNullOrEmpty(changelog) || string.IsNullOrEmpty(version)) return changelog;
        // Finds the heading text anywhere in the changelog; a null or empty input has already been
        // returned unchanged above.
        var start = changelog.IndexOf("## v" + version, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return changelog;                    // no section of its own: the changelog is shown whole
        // Searches only after the matched heading, for the next line that starts a release
        // heading. For V84 in the sample this finds the V83 heading; V83 is the last section, so
        // nothing is found and the cut runs to the end.
        var end = changelog.IndexOf("\n## v", start + ("## v" + version).Length, StringComparison.OrdinalIgnoreCase);
        if (end < 0) end = changelog.Length;
        // Trim drops the newline before the next heading and any blank lines around the section.
        return changelog.Substring(start, end - start).Trim();
    }

    /// <summary>
    /// The release's own section, heading dropped, for the Updates page. Unlike ExtractSection this returns NOTHING when the
    /// release is not in the changelog, so the page does not show the notes of a release that is not installed
    /// (a build label such as 13.2.49.65 has no section of its own).
    /// </summary>
    public static string Section(string changelog, string version)
    {
        if (string.IsNullOrEmpty(changelog) || string.IsNullOrEmpty(version)) return "";
        // The same search ExtractSection makes, done first so a missing release gives empty text
        // instead of the whole changelog.
        if (changelog.IndexOf("## v" + version, StringComparison.OrdinalIgnoreCase) < 0) return "";
        var s = ExtractSection(changelog, version) ?? "";
        // The heading line goes; only the body stays.
        if (s.StartsWith("## v", StringComparison.OrdinalIgnoreCase)) { var le = s.IndexOf('\n'); s = le >= 0 ? s.Substring(le + 1) : ""; }
        return s.Trim();
    }

    /// <summary>The points of one section as the user sees them: every "- " opens a point, a line that goes on under a point (hanging indent)
    /// is joined back, blank lines and headings are not points. A point is never cut.</summary>
    public static List<string> Bullets(string? section)
    {
        // Always returns a list, empty for null or empty input.
        var points = new List<string>();
        if (string.IsNullOrEmpty(section)) return points;
        System.Text.StringBuilder? b = null;
        // Adds the point being built, if there is one, and clears the builder, so the next text
        // line opens a new point.
        void Flush() { if (b != null) { points.Add(b.ToString()); b = null; } }
        foreach (var raw in section.Replace("\r\n", "\n").Split('\n'))
        {
            // The tests below use the trimmed line, while the indent test looks at the raw one.
            var line = raw.Trim();
            if (line.Length == 0) { Flush(); continue; }                  // blank line: ends the point
            // Skipped without ending the current point, so an indented line right after a heading
            // still joins the point before it.
            if (line.StartsWith("## ", StringComparison.Ordinal)) continue; // a release heading inside the text, not a point
            if (line == "-" || line == "*") { Flush(); continue; }         // a stray marker without a word is not a point
            var start = line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal);
            // For example, a "- New projects: ..." line followed by the indented "  only on your
            // PC; ..." gives one point joined with a single space, while a second "- " line or an
            // unindented line starts the next point.
            var indent = raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t');
            // A line with a marker, the first one, or a line that is not indented goes on its own; only an
            // indented line without a marker goes on under the point before it.
            if (start || b == null || !indent) { Flush(); b = new System.Text.StringBuilder(start ? line.Substring(2).Trim() : line); }
            else b.Append(' ').Append(line);
        }
        // The last point has no blank line after it, so it is added here.
        Flush();
        points.RemoveAll(s => s.Length == 0);                              // the stray markers left nothing: they are not points
        return points;
    }
}
