using System;
using Microsoft.SharePoint.Administration;

namespace Zenvera.SharePoint.Common.Logging
{
    /// <summary>
    /// A diagnostics category: its name and the lowest severities it logs.
    /// </summary>
    public class DiagnosticsCategory
    {
        public DiagnosticsCategory(string name, EventSeverity eventSeverity, TraceSeverity traceSeverity)
        {
            this.Name = name;
            this.EventSeverity = eventSeverity;
            this.TraceSeverity = traceSeverity;
        }

        public string Name { get; private set; }

        public EventSeverity EventSeverity { get; private set; }

        public TraceSeverity TraceSeverity { get; private set; }
    }
}
