using System.Runtime.Versioning;

namespace Seamless.Core;

/// <summary>Uma conta local do Windows para montagem de sessão.</summary>
public sealed record WindowsAccountDto(
    string Name,
    bool Disabled,
    bool Administrator,
    string UsedBy,
    bool ManagedBySeamless);

/// <summary>Uma sessão Seamless ativa na máquina.</summary>
public sealed record SessionDto(
    string Id,
    string Username,
    string RemoteIp,
    DateTime ConnectedUtc,
    int Windows,
    string Mode = "compartilhada");

/// <summary>Visão compartilhada do daemon para Manager e interface web.</summary>
public sealed record StatusDto(
    string Machine,
    string Version,
    int Port,
    DateTime StartedUtc,
    int Sessions,
    int Users,
    int Apps,
    string LogDirectory,
    bool HookAvailable,
    string SessionMode = "isolated",
    int IsolatedSessions = 0,
    int IsolatedCapacity = -1);

/// <summary>Um arquivo da pasta de logs.</summary>
public sealed record LogFileDto(string Name, long Size, DateTime ModifiedUtc);
