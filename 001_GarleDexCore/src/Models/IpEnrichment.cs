namespace GarleDex.Core.Models
{
}
