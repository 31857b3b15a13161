using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Seamless.Core;

/// What a user can actually do, and how the admin UI explains it.
///
/// Admins see every application; the Disabled flag is the coarsest block —
/// the account stays but cannot log in. Otherwise either the assigned group
/// governs which applications the user can open (AppsFromGroup = true), or
/// a per-user list does.
///
/// One rule serves every grant list:
///   "*" in the list                 = every enabled application
///   an application id in the list   = that application (case-insensitive)
///   nothing (or a missing group)    = none (fail closed)
public static class Permissions
{
    /// The grant list a user acts under — their own, or the assigned group's
    /// when they follow it (empty when that group is missing).
    public static IReadOnlyCollection<string> GrantList(bool appsFromGroup, IReadOnlyCollection<string> ownApps, IReadOnlyCollection<string>? groupApps) =>
        appsFromGroup ? groupApps ?? [] : ownApps;

    /// <summary>
    /// "*" must match exactly, while ids compare ignoring case. An empty list grants nothing.
    /// </summary>
    public static bool Grants(IReadOnlyCollection<string> list, string appId) =>
        list.Contains("*") || list.Contains(appId, StringComparer.OrdinalIgnoreCase);

    /// Whether `user` may open app `appId` under the Grants rule. `group` is
    /// user.GroupName's group when named (it governs only when apps-from-group
    /// is on); admins see every application.
    public static bool MayRun(string appId, bool isAdmin, bool appsFromGroup, IReadOnlyCollection<string> ownApps, GroupDto? group) =>
        isAdmin || Grants(GrantList(appsFromGroup, ownApps, group?.AllowedApps), appId);

    /// What a user actually gets — for the admin UI's "resulting permissions"
    /// view. `group` is the named group's record when AppsFromGroup governs
    /// (resolve the name against Groups; pass null with groupName for the
    /// "member of a missing group" case).
    public static EffectivePermissions Resolve(
        bool isAdmin, bool enabled, bool appsFromGroup, IReadOnlyCollection<string> ownApps,
        string? groupName, GroupDto? group, IEnumerable<AppDef> catalog)
    {
        var warnings = new List<string>();
        // Materialized once because the catalog is enumerated several times below.
        var catalogList = catalog.ToList();

        // A blocked account still has its apps computed; this warning is the only effect.
        if (!enabled) warnings.Add("Conta bloqueada: o usuário não consegue entrar.");
        if (groupName is not null && group is null) warnings.Add($"O grupo “{groupName}” não existe mais: nada é herdado dele.");

        // Admin takes precedence over apps-from-group for the label.
        var from = isAdmin ? "admin" : appsFromGroup ? "group" : "own";
        // Admins act under ["*"], so their own list never feeds the unknown or disabled warnings
        // below.
        IReadOnlyCollection<string> grantList = isAdmin ? ["*"] : GrantList(appsFromGroup, ownApps, group?.AllowedApps);
        // Disabled catalog entries are left out even under "*". Order follows the catalog.
        var apps = catalogList.Where(a => a.Enabled && Grants(grantList, a.Id)).Select(a => a.Id).ToArray();

        if (isAdmin && !appsFromGroup && ownApps.Count > 0 && !ownApps.Contains("*"))
            warnings.Add("Administrador: vê todos os aplicativos; a seleção do usuário não restringe.");
        // Fires only when no group is named. A named but missing group was already warned about
        // above.
        if (appsFromGroup && group is null && groupName is null)
            warnings.Add("Aplicativos “do grupo”, mas o usuário não tem grupo: nenhum aplicativo.");

        // Grant ids with no catalog entry, in grant-list order. A duplicated id is listed twice.
        var unknown = grantList.Where(id => id != "*" && catalogList.All(a => !a.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToList();
        if (unknown.Count > 0) warnings.Add("Liberados, mas não publicados mais: " + string.Join(", ", unknown) + ".");

        // Only explicitly named ids count: "*" alone never reports a disabled app.
        var disabled = catalogList.Where(a => !a.Enabled && grantList.Contains(a.Id, StringComparer.OrdinalIgnoreCase)).Select(a => a.Id).ToList();
        if (disabled.Count > 0) warnings.Add("Liberados, mas desativados na lista de aplicativos: " + string.Join(", ", disabled) + ".");

        // Also fires for an admin when nothing in the catalog is enabled.
        if (apps.Length is 0) warnings.Add("Nenhum aplicativo liberado: o usuário entra e não vê nada para abrir.");

        return new(AppsFrom: from, Apps: apps, Warnings: [.. warnings]);
    }
}

/// What one user account actually receives — the admin UI's "resulting
/// permissions" view reports exactly these three things.
public sealed record EffectivePermissions(
    string AppsFrom, // "admin" | "group" | "own"
    string[] Apps,   // application ids the user may open, in catalog order
    string[] Warnings)
{
    /// The admin UI's word for where a user's apps come from
    /// ("do grupo " + its permission group's name).
    public string DescribeAppsFrom(string? group) => AppsFrom switch
    {
        "admin" => "todos (administrador)",
        "group" => "do grupo " + (group ?? "(sem grupo)"),
        _ => "selecionados no usuário",
    };
}
