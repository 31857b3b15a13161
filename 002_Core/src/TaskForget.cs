namespace Seamless.Core;

/// <summary>
/// Observes a fire-and-forget Task so a failure surfaces instead of crashing
/// the process as an UnobservedTaskException.
/// </summary>
public static class TaskForget
{
    public static void Forget(this Task task, Action<Exception> onError)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Runs only when the task faults, so t.Exception is non-null. GetBaseException unwraps the
        // AggregateException.
        task.ContinueWith(
            t => onError(t.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
