/*
 * Checks that a failed check lands in errorLog.txt in the working directory with the error tag,
 * its description and the calling class name, while an Information message logged beside it stays
 * out.
 */
using TalleZa;
using Xunit;

namespace TalleZa.Tests;

/// <summary>Runs alone: the error list is shared by the whole process, and other tests log errors into it.</summary>
[CollectionDefinition(nameof(LoggerServiceTests), DisableParallelization = true)]
[Collection(nameof(LoggerServiceTests))]
public class LoggerServiceTests
{
    [Fact]
    public void CheckedErrors_AreKept_AndSavedToErrorLog()
    {
        EvneRexAPI_ErrorHandler.Check([false], [API_Error.WRONG_PARAMETER]);
        LoggerService.LogMessage(Microsoft.Extensions.Logging.LogLevel.Information, "not an error");

        LoggerService.SaveErrorLogToFile();

        string path = Path.Combine(Directory.GetCurrentDirectory(), "errorLog.txt");
        string log = File.ReadAllText(path);
        // The file is deleted before the asserts run, so a failed assert still leaves no log
        // behind for later runs.
        File.Delete(path);
        Assert.Contains("[ Error ]", log);
        Assert.Contains("The parameter violats the logical rules", log);
        Assert.Contains("LoggerServiceTests", log);
        Assert.DoesNotContain("not an error", log);
    }
}
