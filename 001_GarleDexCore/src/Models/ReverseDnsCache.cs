using System.Security.Cryptography;

namespace GarleDex.Core.Models
{
}
