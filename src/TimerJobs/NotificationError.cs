/*
 * Holds the details of one notification failure as plain get/set properties: an error text, an
 * optional exception message and stack trace, and an email template id.
 */
using Zenvera.Service.Extensions;
using Zenvera.Service.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Web.UI.WebControls;

namespace Zenvera.Service.TimerJobs
{
    public class NotificationError
    {
        private string _ErrorMessage = string.Empty;
        private string _ExceptionMessage = string.Empty;
        private string _ExceptionStacktrace = string.Empty;
        private int _EmailTemplateId;

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }

        public string ExceptionMessage
        {
            get { return _ExceptionMessage; }
            set { _ExceptionMessage = value; }
        }

        public string ExceptionStacktrace
        {
            get { return _ExceptionStacktrace; }
            set { _ExceptionStacktrace = value; }
        }

        public int EmailTemplateId
        {
            get { return _EmailTemplateId; }
            set { _EmailTemplateId = value; }
        }

        /// <summary>
        /// A null or empty exception message or stack trace leaves that field at its empty-string
        /// default, so those two properties never return null. The error message is stored exactly
        /// as given, which includes null.
        /// </summary>
        public NotificationError(int emailTemplateId, string errorMessage, string exceptionMessage = null, string exceptionStacktrace = null)
        {
            _EmailTemplateId = emailTemplateId;
            _ErrorMessage = errorMessage;
            if(!string.IsNullOrEmpty(exceptionMessage))
                _ExceptionMessage = exceptionMessage;
            if (!string.IsNullOrEmpty(exceptionStacktrace))
                _ExceptionStacktrace = exceptionStacktrace;
        }
    }
}
