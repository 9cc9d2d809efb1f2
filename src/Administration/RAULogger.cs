using System;
using System.Collections;
using Zenvera.SharePoint.Common.Logging;
using Microsoft.SharePoint;

namespace Zenvera.Service.Administration
{
    public class RAULogger
    {
        public ILogger logger;     
        public bool criticalErrorsLogged = false;

        public string userName;
        public string threadId;
        public Type type;

        /// <summary>
        /// The 150 is only the starting capacity; the ArrayList grows past it.
        /// </summary>
        public ArrayList logCache = new ArrayList(150);

        public string GetShortTypeDetails()
        {
            // Strips the namespace, e.g. "Zenvera.Service.MailHelper" gives "MailHelper". A type
            // without a namespace throws.
            return this.type.FullName.Substring(this.type.Namespace.Length + 1);
        }

    }
}
