/*
 * Gives the name of the assembly that contains the DNS code.
 */
namespace GarleDex.DNS;

public static class DnsAssembly
{
    public static string Name => typeof(DnsAssembly).Assembly.GetName().Name!;
}
