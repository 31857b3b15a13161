/*
 * Groups three constant lowercase string tags under one static class.
 */
namespace Seamless.Core;

public static class AppSources
{
    public const string Own = "own";
    public const string Group = "group";
    public const string Admin = "admin";
}
