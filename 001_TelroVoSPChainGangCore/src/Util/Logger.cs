/*
 * Writes each log entry to two places: the SharePoint portal log, under elevated privileges, and a
 * text file SPChainGang.log in the process temp folder. Each entry is prefixed through a
 * GlobalConstants template with the current time and the job id.
 */
using System;
using Microsoft.Office.Server.Diagnostics;
using Microsoft.SharePoint;
using System.IO;
using TelroVo.SPChainGang.Core.Constants;

namespace TelroVo.SPChainGang.Core.Util
{
    public static class Logger
    {
        public static string LOG_FILE_NAME = "SPChainGang.log";

        public static void Log(Guid jobId, String message, params object[] data)
        {
            // The caller's message is merged into the template first; the data values are applied
            // later, when the result is formatted again.
            string messageToLog = string.Format(GlobalConstants.LogEntryTemplate, DateTime.Now, jobId, message);

            // RunWithElevatedPrivileges performs the portal-log write under the application pool
            // identity.
            SPSecurity.RunWithElevatedPrivileges(() => PortalLog.LogString(messageToLog, data));

            LogToFile(messageToLog, data);

        }

        public static void LogError(Guid jobId, String message, Exception e)
        {
            string messageToLog = string.Format(GlobalConstants.LogExceptionTemplate, DateTime.Now, jobId, message, e);

            // The message and the exception text are not format strings, so they go in as an argument.
            SPSecurity.RunWithElevatedPrivileges(() => PortalLog.LogString("{0}", messageToLog));

            // Passing "{0}" as the format keeps braces in the exception text from being read as
            // placeholders.
            LogToFile("{0}", messageToLog);

        }

        private static void LogToFile(String message, params object[] parameters)
        {
            string path = System.IO.Path.GetTempPath();
            string logFile = path + LOG_FILE_NAME;

            // The file is opened, appended to and closed on every call, and each entry is followed
            // by a blank line.
            using (StreamWriter sw = File.AppendText(logFile))
            {
                // The message is used as a format string, with the parameters filling its
                // placeholders.
                sw.WriteLine(string.Format(message, parameters));
                sw.WriteLine();
            }
        }
    }
}
