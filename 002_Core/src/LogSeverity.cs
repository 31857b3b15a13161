namespace Seamless.Core;

/// <summary>Severity of a log line.</summary>
public enum LogSeverity
{
    /// <summary>
    /// Underlying values run from 0 (Trace) to 5 (Critical), so inserting or reordering members
    /// shifts every later value.
    /// </summary>
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
}
