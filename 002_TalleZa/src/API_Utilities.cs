using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace TalleZa;

/// <summary>
/// Holds no state or behaviour; the constructor takes no arguments and does nothing.
/// </summary>
internal class API_Utilities
{
    public API_Utilities() { }
}
