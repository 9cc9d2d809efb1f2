/*
 * Each call builds a fresh diagnostics category from the given name and severities and hands the
 * message to the local diagnostics service. The shorter LogToOperations overloads fill in event id
 * 0 and Error severity, and all of them end in the four-argument one.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace Zenvera.SharePoint.Common.Logging
{
    /// <summary>
    /// Logs through SharePoint's diagnostics service: traces to the trace log, operations events
    /// to the event log, each under its diagnostics category.
    /// </summary>
    public class SharePointLogger : ILogger
    {
        /// <summary>
        /// The category used when a caller names none.
        /// </summary>
        public const string DefaultCategory = "Zenvera for SharePoint/Default";

        private static SPDiagnosticsCategory Category(string category, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            return new SPDiagnosticsCategory(string.IsNullOrEmpty(category) ? DefaultCategory : category, traceSeverity, eventSeverity);
        }

        public void TraceToDeveloper(string message, int eventId, TraceSeverity severity, string category)
        {
            // In the default unchecked context, eventId is cast to uint, so a negative id such as
            // -1 is written as 4294967295.
            SPDiagnosticsService.Local.WriteTrace((uint)eventId, Category(category, severity, EventSeverity.None), severity, message);
        }

        public void LogToOperations(string message)
        {
            this.LogToOperations(message, 0, EventSeverity.Error, null);
        }

        public void LogToOperations(string message, string category)
        {
            this.LogToOperations(message, 0, EventSeverity.Error, category);
        }

        public void LogToOperations(string message, int eventId, EventSeverity severity, string category)
        {
            // The event id is cut to 16 bits: 70000 is written as 4464.
            SPDiagnosticsService.Local.WriteEvent((ushort)eventId, Category(category, TraceSeverity.None, severity), severity, message);
        }

        public void LogToOperations(Exception exception, int eventId, EventSeverity severity, string category)
        {
            // exception.ToString() carries the type, message and stack trace; a null exception
            // throws here.
            this.LogToOperations(exception.ToString(), eventId, severity, category);
        }
    }
}
