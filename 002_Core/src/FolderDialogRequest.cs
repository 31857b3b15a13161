namespace Seamless.Core;

/// <summary>
/// The app asked to pick a folder under window Parent; ReqId matches the answer to the request.
/// </summary>
public sealed record FolderDialogRequest(int ReqId, int Parent, string Title) : Message;
