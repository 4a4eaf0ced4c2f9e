/// This file is used by Fody to log the configuration it was run with.
internal class TalleZa_ProcessedByFody
{
    /// <summary>
    /// Records the Fody and MethodTimer weaver versions used in the build.
    /// </summary>
    internal const string FodyVersion = "6.7.0.0";
    internal const string MethodTimer = "3.2.2.0";
}
