/*
 * Exercises FileLogWriter in a temporary folder that is deleted after each test. The checks cover
 * the day-file line format, summarised repeats, per-second limits on low-severity lines, how
 * exceptions are rendered, and removal of old files at construction. LogMerge is then checked for
 * combining an agent log and a hook log into one time-ordered listing.
 */
using System.Text.RegularExpressions;
using Seamless.Core;

namespace Seamless.Tests.Core;

/// C5, C6: the log files of FileLogWriter, and LogMerge's single timeline.
public sealed class LogTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so every test writes into its own folder and Dispose
    /// removes it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("seamless-log-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Flush comes first so buffered lines are on disk before the day file is read.
    /// </summary>
    string[] Lines(FileLogWriter log)
    {
        log.Flush();
        return File.ReadAllLines(Path.Combine(_dir, $"app-{DateTime.Now:yyyyMMdd}.log"));
    }

    [Fact]
    public void A_line_lands_in_the_day_file_in_the_agent_format_and_repeats_are_summarised()
    {
        using var log = new FileLogWriter(_dir, "app");
        // An embedded newline becomes " ⏎ ", so each entry stays on one line.
        log.Write(LogSeverity.Information, "Net", "ligado\nsegunda");
        // Only the first of the three identical warnings is written; the other two become one
        // summary line, present by the time Flush returns.
        for (var i = 0; i < 3; i++) log.Write(LogSeverity.Warning, "Net", "lento");
        log.Write(LogSeverity.Debug, "Net", "not written below the minimum");

        var lines = Lines(log);
        Assert.StartsWith("# app log started", lines[0]);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} INF \[Net\] ligado ⏎ segunda$", lines[1]);
        Assert.EndsWith("WRN [Net] lento", lines[2]);
        Assert.EndsWith("WRN [Net] (a linha acima se repetiu 2 vez(es))", lines[3]);
        // The file has four lines: the start header, the info line, the warning and the repeat
        // summary; the Debug line falls below the default minimum.
        Assert.Equal(4, lines.Length);
    }

    [Fact]
    public void Lines_below_warning_past_the_limit_of_a_second_are_dropped_and_counted()
    {
        using var log = new FileLogWriter(_dir, "app") { MaxLinesPerSecond = 2 };
        var second = Environment.TickCount64 / 1000;
        while (Environment.TickCount64 / 1000 == second) Thread.Sleep(5);   // a whole second ahead
        for (var i = 0; i < 5; i++) log.Write(LogSeverity.Information, "Ui", "linha " + i);
        log.Write(LogSeverity.Warning, "Ui", "aviso passa");
        // Sleeping past that second lets the writer emit the count of the 3 dropped lines; the
        // Warning passes regardless of the limit.
        Thread.Sleep(1100);

        var lines = Lines(log).Skip(1).ToArray();
        // The pattern strips the 23-character timestamp, the level and the tag, so only message
        // texts are compared.
        Assert.Equal(["linha 0", "linha 1", "aviso passa", "3 linha(s) abaixo de aviso descartada(s): mais de 2 por segundo"],
            lines.Select(l => Regex.Replace(l, @"^.{23} \w{3} \[\w+\] ", "")));
    }

    [Fact]
    public void An_operational_error_is_one_line_and_a_structural_one_keeps_its_trace()
    {
        using var log = new FileLogWriter(_dir, "app");
        string? reported = null;
        log.OnError = (_, _, text) => reported = text;

        // An IOException with an inner exception becomes one line chaining type and message with
        // "←", and OnError receives that same text.
        log.Write(LogSeverity.Error, "Files", "falhou", new IOException("disco cheio", new UnauthorizedAccessException("negado")));
        Assert.Equal("falhou (IOException: disco cheio ← UnauthorizedAccessException: negado)", reported);
        log.Write(LogSeverity.Error, "Files", "bug", Thrown(new InvalidOperationException("estado")));

        var lines = Lines(log);
        Assert.EndsWith("ERR [Files] falhou (IOException: disco cheio ← UnauthorizedAccessException: negado)", lines[1]);
        Assert.EndsWith("ERR [Files] bug", lines[2]);
        Assert.StartsWith("    System.InvalidOperationException: estado", lines[3]);
        Assert.Contains(lines, l => l.StartsWith("       at ", StringComparison.Ordinal));

        // Throwing and catching gives the exception a stack trace, which the structural error
        // writes out on indented lines.
        static Exception Thrown(Exception e) { try { throw e; } catch (Exception c) { return c; } }
    }

    [Fact]
    public void Files_older_than_the_retention_are_removed()
    {
        // Both files are 15 days old against a 14-day retention; only files with the writer's own
        // "app" prefix are removed, and that happens in the constructor.
        var old = Path.Combine(_dir, "app-20200101.log");
        var other = Path.Combine(_dir, "other-20200101.log");
        File.WriteAllText(old, "x");
        File.WriteAllText(other, "x");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
        File.SetLastWriteTime(other, DateTime.Now.AddDays(-15));

        using var _ = new FileLogWriter(_dir, "app", retentionDays: 14);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void Merged_logs_read_as_one_timeline_with_tags_levels_and_continuations()
    {
        var day = new DateTime(2026, 5, 15);
        var agent = new[] { "# header", "2026-05-15 10:00:02.000 INF started", "    at continuation", "2026-05-15 10:00:04.000 ERR boom" };
        var hook = new[] { "10:00:01.500 click", "10:00:03.000 save failed", "noise before nothing" };

        // Lines are ordered by time across both sources, with the date for the time-only hook
        // lines taken from the given day. Lines without a timestamp follow the line before them.
        // The agent header and the hook's "click" line are left out, and "save failed" is shown as
        // WRN.
        var merged = LogMerge.Merge([("agent", day, agent), ("hook", day, hook)], 3).Split(Environment.NewLine);

        Assert.Equal(
        [
            "2026-05-15 10:00:02.000 INF agent              started",
            "    at continuation",
            "2026-05-15 10:00:03.000 WRN hook               save failed",
            "noise before nothing",
            "2026-05-15 10:00:04.000 ERR agent              boom",
        ], merged);
    }
}
