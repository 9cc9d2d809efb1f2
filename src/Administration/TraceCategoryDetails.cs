/*
 * Pairs a trace category name with a SharePoint EventSeverity and TraceSeverity. The constructor
 * sets all three, and each property reads or replaces its backing field with no checks, so a null
 * or empty category name is kept as given.
 */
using Microsoft.SharePoint.Administration;

namespace Zenvera.Service.Administration
{
    public class TraceCategoryDetails
    {
        private string _traceCategory;
        private EventSeverity _eventSeverity;
        private TraceSeverity _traceSeverity;

        public string TraceCategory
        {
            get
            {
                return _traceCategory;
            }
            set
            {
                _traceCategory = value;
            }
        }

        public EventSeverity EventSeverity
        {
            get
            {
                return _eventSeverity;
            }
            set
            {
                _eventSeverity = value;
            }
        }

        public TraceSeverity TraceSeverity
        {
            get
            {
                return _traceSeverity;
            }
            set
            {
                _traceSeverity = value;
            }
        }

        /// <summary>
        /// Values are stored exactly as passed, in the order category, event level, trace level.
        /// </summary>
        public TraceCategoryDetails(string traceCategory, EventSeverity eventSeverity, TraceSeverity traceSeverity)
        {
            _traceCategory = traceCategory;
            _eventSeverity = eventSeverity;
            _traceSeverity = traceSeverity;
        }
    }
}
