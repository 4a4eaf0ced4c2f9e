using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace TalleZa;

/// <summary>
/// Holds no state; the constructor takes no arguments and does nothing.
/// </summary>
internal class API_Utilities
{
    public API_Utilities() { }

    /// <summary>
    /// A random value from 0 up to max, as the simulated stream writes them.
    /// </summary>
    public static T GetRandomInRange<T>(T max) where T : System.Numerics.INumber<T>
    {
        return T.CreateTruncating(Random.Shared.NextDouble() * double.CreateTruncating(max));
    }
}
