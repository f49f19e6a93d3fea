/*
 * Twelve page keys as string constants, each value spelled the same as its constant's name. Being
 * const, the values are compiled into every referencing assembly, so a changed value takes effect
 * there only after that assembly is rebuilt.
 */
namespace GarleDex.App.ViewModels;

public static class PageKeys
{
    public const string Dashboard = "Dashboard";
    public const string DnsManager = "DnsManager";
    public const string Resolvers = "Resolvers";
    public const string Routing = "Routing";
    public const string Gaming = "Gaming";
    public const string Bypass = "Bypass";
    public const string Filtering = "Filtering";
    public const string Diagnostics = "Diagnostics";
    public const string Monitor = "Monitor";
    public const string Connections = "Connections";
    public const string Settings = "Settings";
    public const string Appearance = "Appearance";
}
