namespace TalleZa.Tests;

/// <summary>The device description that TalleZa ships as debug.txt, next to the tests.</summary>
internal static class Description
{
    public static string Text => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "debug.txt"));
}
