using System.Text.RegularExpressions;

namespace Seamless.Core;

/// A <c>merge-log</c> helper: interleave the agent's committed log with logs
/// relayed off the target machine into one chronological view, so a test
/// reproduction — agent actions plus the stopwatch app's own traces — reads as
/// a single timeline. Callers read the logs off disk and hand the contents in.
///
/// <para>Every source line is normalized to the agent's format
/// (<c>yyyy-MM-dd HH:mm:ss.fff LVL text</c>) with a source tag right after the
/// level, before sorting on that timestamp: without one, consecutive lines
/// from different files interleave and the grouping of what happened where is
/// lost. The stopwatch hook renders its own format (<c>HH:mm:ss.fff
/// …</c>), which sorts and reads as a timeline but has neither a date nor a
/// level. A line in neither format that follows a recognized one becomes that
/// line's continuation, attributed to that line's millisecond.</para>
public static partial class LogMerge
{
    /// <summary>
    /// Agent format: a full timestamp, then one of six three-letter levels, then the text. Groups:
    /// 1 timestamp, 2 level, 3 text.
    /// </summary>
    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) (TRC|DBG|INF|WRN|ERR|CRT) (.*)$")]
    private static partial Regex AgentLine();

    /// <summary>
    /// Hook format: clock time only. An agent line starts with a four-digit year, so it can never
    /// match here.
    /// </summary>
    [GeneratedRegex(@"^(\d{2}:\d{2}:\d{2}\.\d{3}) (.*)$")]
    private static partial Regex HookLine();

    /// Merge the given sources into one timeline, keeping the last
    /// <paramref name="lines"/>. Each source is
    /// (tag, date, lines): the tag names the source in a space-padded column, the
    /// date anchors a dateless source's clock times to one calendar day.
    /// Lines starting with '#' (our own summary header) are dropped — the tag
    /// column carries that information per line now — and empty lines are
    /// skipped. Hook lines mentioning "fail" or "error" get WRN, the rest INF.
    /// Oldest-first, joined with newlines.
    public static string Merge(IEnumerable<(string Tag, DateTime Date, IEnumerable<string> Lines)> sources, int lines)
    {
        // Seq is the order in which rows were read across all sources. It orders rows whose
        // timestamps are equal.
        var rows = new List<(DateTime At, int Seq, string Line)>();
        var seq = 0;

        foreach (var (name, date, source) in sources)
        {
            var tag = name.PadRight(18);
            // Reset per source, so a continuation never attaches to another source's row. While it
            // is -1, unrecognized lines are dropped.
            var lastRow = -1;

            foreach (var line in source)
            {
                if (line.Length == 0 || line.StartsWith('#')) continue;

                if (AgentLine().Match(line) is { Success: true } agent)
                {
                    var at = DateTime.ParseExact(agent.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                    rows.Add((at, seq++, $"{agent.Groups[1].Value} {agent.Groups[2].Value} {tag} {agent.Groups[3].Value}"));
                }
                else if (HookLine().Match(line) is { Success: true } hook)
                {
                    // The time of day in the source date is discarded. "14:02:07.250" lands at
                    // 14:02:07.250 on that day.
                    var at = date.Date + TimeSpan.ParseExact(hook.Groups[1].Value, "hh\\:mm\\:ss\\.fff", System.Globalization.CultureInfo.InvariantCulture);
                    // Case-insensitive substring match, so "Failed", "ERROR" and "errors" all give
                    // WRN.
                    var level = hook.Groups[2].Value.Contains("fail", StringComparison.OrdinalIgnoreCase) || hook.Groups[2].Value.Contains("error", StringComparison.OrdinalIgnoreCase) ? "WRN" : "INF";
                    rows.Add((at, seq++, $"{at:yyyy-MM-dd HH:mm:ss.fff} {level} {tag} {hook.Groups[2].Value}"));
                }
                else if (lastRow >= 0)
                {
                    // The row keeps its timestamp and Seq, so the continuation sorts with its head
                    // line. The continue skips the lastRow update, so later continuations join the
                    // same row.
                    rows[lastRow] = rows[lastRow] with { Line = rows[lastRow].Line + Environment.NewLine + line.TrimEnd('\r') };
                    continue;
                }
                else continue;

                lastRow = rows.Count - 1;
            }
        }

        // TakeLast runs after sorting, so the newest rows are kept. A row with continuations
        // counts as one. A lines value of zero or less gives an empty string.
        return string.Join(Environment.NewLine, rows.OrderBy(static row => row.At).ThenBy(static row => row.Seq).TakeLast(lines).Select(static row => row.Line));
    }
}
