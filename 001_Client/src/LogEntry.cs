/*
 * Holds one log line; Tag gives a three-letter severity label, with Trace and Debug both shown as
 * DBG and anything else not named shown as ERR.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Seamless.Core;
namespace Seamless.Client;
public sealed record LogEntry(DateTime Time, LogSeverity Level, string Text) {
    public string Tag => Level switch { LogSeverity.Trace or LogSeverity.Debug => "DBG", LogSeverity.Information => "INF", LogSeverity.Warning => "WRN", _ => "ERR" };
}
