/*
 * Outcome and category enums for diagnostic steps. Unlike most model enums here they have no
 * string converter, so System.Text.Json writes them as numbers by default.
 */
using GarleDex.Core.Ipc;

namespace GarleDex.Core.Models
{
    public enum DiagnosticStepOutcome
    {
        Running,
        Pass,
        Warning,
        Fail,
        Info
    }

    public enum DiagnosticTestCategory
    {
        None,
        Lookup,
        Dnssec,
        Doh,
        DnsCrypt,
        Leak,
        Restrictions,
        Compare,
        Propagation,
        BrowserDoh
    }
}
