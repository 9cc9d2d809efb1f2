using System;

namespace Zenvera.Service.Survey
{
    /// <summary>
    /// The outcome a survey page records for its service check.
    /// </summary>
    public enum cMessage
    {
        /// <summary>
        /// No error was found.
        /// </summary>
        NoErrors = 0
    }
}
