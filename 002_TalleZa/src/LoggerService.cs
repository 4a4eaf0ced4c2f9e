/*
 * Sends each message either to the console or to a logger backed by Serilog's Debug sink, and
 * keeps Error and Critical entries in memory so they can be written to a file later. The static
 * constructor builds the logging pipeline once. LogError passes the caller's file name on to
 * LogMessage, which formats, emits and records the entry. Nothing here clears the stored list, so
 * each save writes every entry recorded so far.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace TalleZa
{
    public static class LoggerService
    {
        private static readonly ILoggerFactory LoggerFactory;
        private static readonly Microsoft.Extensions.Logging.ILogger Logger;
        private static List<string> errorMessages = new List<string>();

        static LoggerService()
        {
            // AddSerilog below is called without a logger and falls back to the static Log.Logger,
            // so this assignment must run first.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            var services = new ServiceCollection()
                .AddLogging(builder =>
                {
                    // Removing the default providers leaves Serilog as the only output.
                    builder.ClearProviders();
                    builder.AddSerilog();
                });

            LoggerFactory = services.BuildServiceProvider().GetRequiredService<ILoggerFactory>();
            Logger = LoggerFactory.CreateLogger("GlobalLogger");
        }

        /// <summary>
        /// The caller's file path comes in through filePath, so className is the file name without
        /// its extension. The method name memberName is captured but never logged.
        /// </summary>
        public static void LogError(string message, [CallerFilePath] string filePath = "",  bool consoleOutput = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            
            // The already-stripped name is passed in as LogMessage's filePath and stripped again.
            // For "C:\src\A.B.cs" this gives "A.B" here and "A" in the log.
            string className = System.IO.Path.GetFileNameWithoutExtension(filePath);
            // Log additional information about the class and method
            LogMessage(LogLevel.Error, message, consoleOutput, className, lineNumber);
        }

        public static void LogMessage(LogLevel logLevel, string message, bool consoleOutput = false, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            // Log additional information about the class and method
            string className = System.IO.Path.GetFileNameWithoutExtension(filePath);
            string fullMessage = message + " - line " + lineNumber.ToString() + " in class " + className;
            if (consoleOutput)
            {
                Console.WriteLine(logLevel.ToString() + "  --  " + fullMessage);
            }

            else{
                Logger.Log(logLevel, fullMessage);
            }
            // Entries are recorded whichever output was chosen above.
            if (logLevel == LogLevel.Critical || logLevel == LogLevel.Error)
            {
                string timestamp = DateTime.Now.ToString();
                string newMessage = timestamp + " - [ " + logLevel.ToString() + " ] at line" + lineNumber.ToString() + " in class" + className + " :  " + message + " \n";
                errorMessages.Add(newMessage);
            }
        }

        public static void SaveErrorLogToFile()
        {
            string allMessages = string.Join(Environment.NewLine, errorMessages);
            string filePath = Path.Combine(Directory.GetCurrentDirectory(), "errorLog.txt");
            // Any existing errorLog.txt is overwritten, and an empty list writes an empty file.
            File.WriteAllText(filePath, allMessages);
        }
    }
}
