using System.Runtime.CompilerServices;

namespace Seamless.Tests.Client;

/// The client's per-user folder (LocalApplicationData, XDG_DATA_HOME here) points at a temporary one
/// before any client class reads it, and the loopback COM port gets its name.
static class PerUserFolder
{
    public const string Loopback = "LOOP";

    /// <summary>
    /// Runs before any test in the assembly, so client paths resolve under the temp folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("seamless-user-").FullName);
        Environment.SetEnvironmentVariable("SEAMLESS_COM_LOOPBACK", Loopback);
    }
}
