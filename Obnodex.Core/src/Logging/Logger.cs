using Newtonsoft.Json;
using Obnodex.Core.Services;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Obnodex.Core.Logging
{
    /// <summary>
    /// Contains the details of a log to be made.
    /// </summary>
    public class LogDetail
    {
        /// <summary>
        /// Time in UTC of the log entry.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Message to be logged.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Represents the product from which the log was sent.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Represents the application layer that the log originated from... GUI, API, SQL.
        /// </summary>
        public string Layer { get; set; }

        /// <summary>
        /// A URL or more detailed description of where the log came from, for a method it would be the containing class and method name. For a URL, the controller and method.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The host name of the machine where the log originated.
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// The id of the user that is associated with the log and would like to have the log made.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// The name of the user that is associated with the log.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The id of the customer that the user is currently associated with.
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// The name of the customer that the user is currently associated with.
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// The elapsed time that an operation has taken (in MS).
        /// </summary>
        public long? ElapsedMilliseconds { get; set; }

        /// <summary>
        /// Exception of the error logged.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Id to be used to relate logs for a grouped operation. Ex. API call where an AuthToken is passed through the API and the rest of the services.
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Key/value pairs as a JSON object for any other data to be provided.
        /// </summary>
        public Dictionary<string, object> AdditionalInfo { get; set; }
    }

    /// <summary>
    /// Wrapper for Serilog. Can be used for consistent logging or as a drop in.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Folder of the four rolling logs, always ending with a separator so file names can be
        /// appended to it.
        /// </summary>
        public static readonly string LogLocation;
        private static readonly ILogger _perfLogger;
        private static readonly ILogger _usageLogger;
        private static readonly ILogger _errorLogger;
        private static readonly ILogger _diagnosticLogger;
        private static readonly int MaxFiles;

        static Logger()
        {
            // CleanUpLogFolder keeps at most this many files in the folder.
            MaxFiles = 45;

            // This touches EnvironmentService first, so the user data folder exists before the
            // sinks are built.
            LogLocation = Path.Combine(EnvironmentService.Instance.GetCurrentUserAppDataPath(), @"AppLogs\");
            // The sinks make the folder only on their first write; Save Diagnostic lists it before.
            Directory.CreateDirectory(LogLocation);

            // Pruning runs before the sinks open their files, so no current log is locked during
            // deletion.
            CleanUpLogFolder();

            // Each log rolls every month and also when it reaches about 2 MB. At most 31 files are
            // kept per log. shared: true lets several processes write to the same file.
            _perfLogger = new LoggerConfiguration().WriteTo.File(LogLocation + @"performance.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 2000000,
                shared: true,
                rollingInterval: RollingInterval.Month,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31).CreateLogger();

            _usageLogger = new LoggerConfiguration().WriteTo.File(LogLocation + @"usage.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 2000000,
                shared: true,
                rollingInterval: RollingInterval.Month,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31).CreateLogger();

            _errorLogger = new LoggerConfiguration().WriteTo.File(LogLocation + @"error.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 2000000,
                shared: true,
                rollingInterval: RollingInterval.Month,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31).CreateLogger();

            _diagnosticLogger = new LoggerConfiguration().WriteTo.File(LogLocation + @"diagnostic.log",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 2000000,
                shared: true,
                rollingInterval: RollingInterval.Month,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31).CreateLogger();
        }

        /// <summary>
        /// Logs performance messages and data using full control over the LogDetail class.
        /// </summary>
        /// <param name="_logDetail">LogDetail class to provide information for logging.</param>
        public static void LogPerformance(LogDetail _logDetail)
        {
            // The @ operator makes Serilog write the object's properties, not its ToString result.
            _perfLogger.Write(LogEventLevel.Information, "{@logDetail}", _logDetail);
        }

        /// <summary>
        /// Quickly logs a message with performance information, can be used for simple messages that don't need as detailed information as the log object, can pass an object that results in AdditionalInfo being populated.
        /// </summary>
        /// <param name="message">The message to be logged with the performance information.</param>
        /// <param name="additionalInfo">Any data to populate into the additionalInfo of the object.</param>
        public static void LogPerformance(string message, object additionalInfo = null)
        {
            LogDetail _logDetail = GetLogDetail(message, additionalInfo);
            _perfLogger.Write(LogEventLevel.Information, "{@logDetail}", _logDetail);
        }

        /// <summary>
        /// Logs a usage message using the full properties of the LogDetail class. Logs will be written to the usage log.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="additionalInfo"></param>
        public static void LogUsage(string message, object additionalInfo = null)
        {
            LogDetail _logDetail = GetLogDetail(message, additionalInfo);
            _usageLogger.Write(LogEventLevel.Information, "{@logDetail}", _logDetail);
        }

        /// <summary>
        /// Logs an error using the full properties of the LogDetail class. Logs will be written to the error log.
        /// </summary>
        /// <param name="message">Message to be logged with the error.</param>
        /// <param name="ex">Exception object associated with the error.</param>
        /// <param name="additionalInfo">Any data to populate into the additionalInfo of the object.</param>
        public static void LogError(string message, Exception ex = null, object additionalInfo = null)
        {
            LogDetail _logDetail = GetLogDetail(message, additionalInfo, ex);

            // The message passed in is replaced by the whole exception text, stack trace included,
            // so the caller's message is not written.
            if (_logDetail.Exception != null) _logDetail.Message = $"{_logDetail.Exception}";

            // Errors are written at Information level; the file name is the only mark of severity.
            _errorLogger.Write(LogEventLevel.Information, "{@logDetail}", _logDetail);
        }

        /// <summary>
        /// Logs diagnostic messages using the full properties of the LogDetail class. Logs will be written to the diagnostic log.
        /// </summary>
        /// <param name="message">The diagnostic message to be logged.</param>
        /// <param name="additionalInfo">Any data to populate into the additionalInfo of the object.</param>
        public static void LogDiagnostic(string message, object additionalInfo = null)
        {
            LogDetail _logDetail = GetLogDetail(message, additionalInfo);
            _diagnosticLogger.Write(LogEventLevel.Information, "{@logDetail}", _logDetail);
        }

        /// <summary>
        /// Creates a log detail object using the default information and adds any passed additional info into the additionalInfo field.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="additionalInfo">Information to add to the additionalInfo dictionary.</param>
        /// <param name="ex">Exception to be logged with the object.</param>
        /// <returns>Populated LogDetail object.</returns>
        public static LogDetail GetLogDetail(string message, object additionalInfo, Exception ex = null)
        {
            // UserId and UserName both hold the Windows account name.
            LogDetail _logDetail = new LogDetail
            {
                Timestamp = DateTime.UtcNow,
                UserId = Environment.UserName,
                UserName = Environment.UserName,
                Hostname = Environment.MachineName,
                Product = "Obnodex.WPF",
                Layer = "WPF App",
                Message = message,
                Exception = ex
            };

            // This runs before AdditionalInfo is set, because it only reads the Exception field.
            _logDetail.Location = GetLocationFromExceptionOrStackTrace(_logDetail);

            _logDetail.AdditionalInfo = new Dictionary<string, object>();
            // Caller entries are added first; ClientOS and AppVersion are set after them and
            // always overwrite caller keys of the same name.
            if (additionalInfo != null) SetPropertiesFromAdditionalInfo(_logDetail, additionalInfo);

            _logDetail.AdditionalInfo["ClientOS"] = Environment.OSVersion.VersionString;
            _logDetail.AdditionalInfo["AppVersion"] = Assembly.GetExecutingAssembly().GetName().Version;

            return _logDetail;
        }

        /// <summary>
        /// Wraps an object as JSON under a key stamped with the UTC file time, so separate calls
        /// give distinct keys except within the clock's resolution.
        /// </summary>
        public static Dictionary<string, object> CreateAdditionalInfo(object obj)
        {
            var key = $"Failure{DateTime.UtcNow.ToFileTimeUtc()}";

            var jsonString = JsonConvert.SerializeObject(obj);

            Dictionary<string, object> failures = new Dictionary<string, object>();
            failures.Add(key, jsonString);

            return failures;
        }

        /// <summary>
        /// Uses the passed Exception, if any, to get the exception's method the exception was thrown. Otherwise follows the stack trace to get the first method that is not contained in the LOG class.
        /// </summary>
        /// <param name="logEntry">LogDetail object to get the exception or stack trace from.</param>
        /// <returns>Location of the first method in the stack trace that is not part of the logging class.</returns>
        private static string GetLocationFromExceptionOrStackTrace(LogDetail logEntry)
        {
            // With an exception, the frames are taken from where it was thrown; without one, from
            // the current call, skipping the logger frames.
            var stackTrace = logEntry.Exception != null ? new StackTrace(logEntry.Exception) : new StackTrace();

            StackFrame[] stackFrames = stackTrace.GetFrames();

            foreach (StackFrame stackFrame in stackFrames)
            {
                MethodBase methodBase = stackFrame.GetMethod();
                // Frames from Logger and PerformanceTracker are skipped, so the reported location
                // is the caller's method.
                if (methodBase.DeclaringType == typeof(Logger) || methodBase.DeclaringType == typeof(PerformanceTracker))
                {
                    continue;
                }

                // A dynamic method frame can have a null DeclaringType, which would make this
                // throw.
                return $"{methodBase.DeclaringType.FullName}->{methodBase.Name}";
            }

            return "Unable to determine location from StackTrace";
        }

        /// <summary>
        /// Passes properties of the object into the additionalInfo property of the log.
        /// </summary>
        /// <param name="logEntry">LogDetail object the properties will be associated with.</param>
        /// <param name="additionalInfo">Object that holds the data for the additionalInfo.</param>
        private static void SetPropertiesFromAdditionalInfo(LogDetail logEntry, object additionalInfo)
        {
            if (additionalInfo is Dictionary<string, object>)
            {
                // Dictionary entries keep their keys and values as they are; keys already present
                // are skipped, not overwritten.
                foreach (var kvp in additionalInfo as Dictionary<string, object>)
                {
                    if (!logEntry.AdditionalInfo.ContainsKey(kvp.Key))
                    {
                        logEntry.AdditionalInfo[kvp.Key] = kvp.Value;
                    }
                }
            }
            else
            {
                // Other objects contribute each non-null public property as a string under a
                // "dtl-" prefix.
                foreach (PropertyInfo prop in additionalInfo.GetType().GetProperties())
                {
                    if (prop.GetIndexParameters().Length > 0) continue;
                    if (prop.GetValue(additionalInfo) != null)
                    {
                        if (logEntry.AdditionalInfo.ContainsKey("dtl-" + prop.Name))
                            logEntry.AdditionalInfo["dtl-" + prop.Name] = prop.GetValue(additionalInfo).ToString();
                        else
                            logEntry.AdditionalInfo.Add("dtl-" + prop.Name, prop.GetValue(additionalInfo).ToString());
                    }
                }
            }
        }

        /// <summary>
        /// If the exxception given has an internal exception it'll use the first message of the internal exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private static string GetMessageFromException(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return GetMessageFromException(ex.InnerException);
            }
            else
                return ex.Message;
        }

        /// <summary>
        /// Deletes everything past the first 45 files, newest first. Example: 50 files
        /// means the 5 oldest are removed. The order follows the file dates, not the names.
        /// </summary>
        public static void CleanUpLogFolder()
        {
            try
            {
                if (!Directory.Exists(LogLocation))
                {
                    return;
                }

                var files = Directory.GetFiles(LogLocation)
                                        .Select(fn => new FileInfo(fn))
                                        .OrderByDescending(f => f.LastWriteTimeUtc)
                                        .ToList();

                if (files.Count > MaxFiles)
                {
                    var filteredList = files.GetRange(MaxFiles, files.Count - MaxFiles);
                    foreach (var file in filteredList)
                    {
                        if (File.Exists(file.FullName))
                        {
                            File.Delete(file.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here during the static constructor is not logged, as the sinks do not
                // exist yet.
                if (_errorLogger != null) Logger.LogError("Failed TO Clean Dx Logger", e);
            }
        }

        private static string GetLoggingLocation()
        {
            var LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string partialPath = @"\jaldevan\obnodex\applogs\";
            var fullPath = $"{LocalAppDataPath}{partialPath}";

            Directory.CreateDirectory(fullPath);

            return fullPath;
        }
    }

    /// <summary>
    /// Starts a timer to track elapsed time for an operation and logs with performance data.
    /// </summary>
    public class PerformanceTracker
    {
        private readonly LogDetail _logDetail;

        /// <summary>
        /// Starts the timer and builds the log information.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        /// <param name="additionalInfo">Information to populate the additionalInfo property in the LogDetail class.</param>
        public PerformanceTracker(string message, object additionalInfo = null)
        {
            _logDetail = Logger.GetLogDetail(message, additionalInfo);
        }

        /// <summary>
        /// Stops the timer and logs the performance information and message.
        /// </summary>
        public void Stop()
        {
            // The elapsed time is measured from the Timestamp set when the tracker was built, so
            // it includes the time spent building the LogDetail.
            _logDetail.ElapsedMilliseconds = (long)(DateTime.UtcNow - _logDetail.Timestamp).TotalMilliseconds;

            Logger.LogPerformance(_logDetail);
        }
    }
}
