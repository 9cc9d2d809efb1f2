using System;
using Microsoft.SharePoint.Administration;

namespace Zenvera.SharePoint.Common.Logging
{
    /// <summary>
    /// Writes traces for developers and events for operations. A category is "Area/Category";
    /// a null or empty category means the default one.
    /// </summary>
    public interface ILogger
    {
        void TraceToDeveloper(string message, int eventId, TraceSeverity severity, string category);

        void LogToOperations(string message);

        void LogToOperations(string message, string category);

        void LogToOperations(string message, int eventId, EventSeverity severity, string category);

        void LogToOperations(Exception exception, int eventId, EventSeverity severity, string category);
    }
}
