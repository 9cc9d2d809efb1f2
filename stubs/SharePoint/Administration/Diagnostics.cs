// Stand-in for SharePoint (assembly Microsoft.SharePoint): the diagnostics (ULS) service. Trace and
// event lines go to the log file a setting names, else to System.Diagnostics.Trace. Not SharePoint's
// own code; see the README.
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity
    {
        None = 0,
        Unexpected = 10,
        Monitorable = 15,
        High = 20,
        Medium = 50,
        Verbose = 100,
        VerboseEx = 200
    }

    public enum EventSeverity
    {
        None = 0,
        ErrorCritical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5
    }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            this.Name = name;
            this.TraceSeverity = traceSeverity;
            this.EventSeverity = eventSeverity;
        }

        public string Name { get; private set; }

        public TraceSeverity TraceSeverity { get; private set; }

        public EventSeverity EventSeverity { get; private set; }
    }

    public sealed class SPDiagnosticsService
    {
        private static readonly SPDiagnosticsService local = new SPDiagnosticsService();
        private static readonly object fileLock = new object();

        private SPDiagnosticsService()
        {
        }

        public static SPDiagnosticsService Local
        {
            get { return local; }
        }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            this.Write("TRACE", id, category, severity.ToString(), output, data);
        }

        public void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            this.Write("EVENT", id, category, severity.ToString(), output, data);
        }

        /// <summary>
        /// The category's trace and event severities are never checked, so every call is written.
        /// SharePoint instead drops entries that are less severe than the level set for their
        /// category.
        /// </summary>
        private void Write(string kind, uint id, SPDiagnosticsCategory category, string severity, string output, object[] data)
        {
            string text = output;
            if (data != null && data.Length > 0)
            {
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, output, data);
                }
                catch (FormatException)
                {
                    text = output + " " + string.Join(" ", data);
                }
            }
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}\t{5}", DateTime.Now, kind, id,
                category == null ? string.Empty : category.Name, severity, text);
            string file = StandIn.Setting(StandIn.LogFileSetting);
            if (file == null)
            {
                System.Diagnostics.Trace.WriteLine(line);
                return;
            }
            lock (fileLock)
            {
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}
