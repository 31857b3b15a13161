namespace Seamless.Core;

/// <summary>
/// A file dialog of the given Kind was opened by the app under window Parent, with its title,
/// suggested file name and filters.
/// </summary>
public sealed record FileDialogOpened(
    int DialogId, int Parent, string Kind, string Title, string SuggestedName, string[] Filters) : Message;

/// <summary>A staged file; LocalPath is the worker-local destination.</summary>
public sealed record FileChanged(string LocalPath, string StagedPath, long Size) : Message;
