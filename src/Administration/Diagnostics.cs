/*
 * Provides static tracing and logging helpers around an ILogger taken from the service locator,
 * and caches every message it writes in the caller's RAULogger. A caller first runs Initialise,
 * which builds the RAULogger and the TraceDetails (looking up the trace category by type name),
 * and then calls TraceToDeveloper or LogToOperations. Each message gets a prefix with type
 * details, time, a process-wide sequence number, user and thread. Trace messages beginning "++" or
 * "--" raise or lower TraceDetails.Depth. When the depth returns to zero, SendTraceToDeveloper
 * reads service application properties and may email the whole cache through the farm's outbound
 * SMTP server.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Zenvera.SharePoint.Common.ServiceLocation;
using Zenvera.SharePoint.Common.Logging;
using System.Net.Mail;
using System.Reflection;
#endregion 

namespace Zenvera.Service.Administration
{
    public class Diagnostics
    {
        #region Private Objects for Debugging only
        /// <summary>
        /// Guards the shared sequence counter below, which every thread in the process uses.
        /// </summary>
        private static readonly object _Lock = new object();
        private static long logged = 0;
        /// <summary>
        /// Returns 1, 2, 3 and so on in call order. Incrementing and reading under the lock means
        /// two threads never receive the same number.
        /// </summary>
        private static long GetLogged()
        {
            lock (_Lock)
            {
                return ++logged;
            }
        }
        #endregion
        
        /// <summary>
        /// Both objects are passed by ref, so the caller's fields receive any instances built here.
        /// A missing RAULogger is built first because InitialiseTraceDetails logs through it when
        /// the type has no category. The version line is traced only while traceDetails.Initialised
        /// is still false after the null handling.
        /// </summary>
        public static void Initialise(ref RAULogger rauLogger, ref TraceDetails traceDetails,
         string areaName, Type type, Dictionary<string, TraceCategoryDetails> TypeNameToTraceCategory, SPContext spContext)
        {
            if (traceDetails == null || rauLogger == null)
            {
                if (rauLogger == null)
                {
                    InitialiseRauLogger(ref rauLogger, traceDetails);
                }

                if (traceDetails == null)
                {
                    traceDetails = InitialiseTraceDetails(areaName, TypeNameToTraceCategory, type, ref rauLogger, spContext);
                }
                else if (!traceDetails.Initialised)
                {
                    traceDetails.Initialised = true;
                }
                // Set after traceDetails exists, because on a first call the logger was built
                // while traceDetails was still null and so got no type.
                rauLogger.type = traceDetails.Type;
            }
            if (!traceDetails.Initialised)
            {
                // This is the assembly that called Initialise. Its product version is traced.
                Assembly asm = Assembly.GetCallingAssembly();
                // Reads the product version from the file version resource of the assembly's file
                // on disk.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(asm.Location);
                TraceToDeveloper(string.Format("{0} ({1})", type.FullName, fileVersionInfo.ProductVersion), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
            }
        }

        /// <summary>
        /// Replaces whatever the caller's reference held. The thread id is captured once here, so
        /// later messages from other threads that share this logger still show the creating thread.
        /// </summary>
        public static void InitialiseRauLogger(ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            rauLogger = new RAULogger();
            rauLogger.logger = SharePointServiceLocator.GetCurrent().GetInstance<ILogger>();
            rauLogger.userName = CurrentUserName();
            rauLogger.threadId = Thread.CurrentThread.ManagedThreadId.ToString();
            if (traceDetails != null)
            {
                rauLogger.type = traceDetails.Type;
            }
        }
        
        /// <summary>
        /// Returns new TraceDetails only when the type's full name, after adjustment, is a key of
        /// the map. Otherwise it logs and throws, which requires rauLogger to be non-null already.
        /// </summary>
        public static TraceDetails InitialiseTraceDetails(string areaName, Dictionary<string, TraceCategoryDetails> TypeNameToTraceCategory, Type type, ref RAULogger rauLogger, SPContext spContext)
        {
            TraceCategoryDetails objectOfTrace;
            string nameOfObject = type.FullName;
            Version buildVersion = SPFarm.Local.BuildVersion;
            // When the farm's major version is 15, a page type such as
            // "ASP._layouts_15_zen_page_aspx" is looked up as "ASP._layouts_zen_page_aspx".
            // Replace removes every occurrence of "_15", not just the first.
            if (type.FullName.StartsWith("ASP._layouts_") && buildVersion.Major > 14)
            { //sharepoint 2013 update
                nameOfObject = type.FullName.Replace("_" + buildVersion.Major.ToString(), "");
            }
            if (TypeNameToTraceCategory.TryGetValue(nameOfObject, out objectOfTrace))
            {
                // The category path is "area/category". For example, area "Zen" with category "Db"
                // gives "Zen/Db".
                TraceDetails traceDetails = new TraceDetails(areaName, string.Format("{0}/{1}", areaName, objectOfTrace.TraceCategory), type);
                if (spContext != null)
                {
                    // This title later becomes the email subject. Without a context, EmailTitle is
                    // left as the constructor set it.
                    traceDetails.EmailTitle = string.Format("Site: {0} Rootfolder: {1}", spContext.Web.Url, spContext.RootFolderUrl);
                }
                return traceDetails;
            }
            else
            {
                SPException noKeyex = new SPException(string.Format("Type: {0} has no TypeNameToTraceCategory key.", type.FullName));
                rauLogger.logger.LogToOperations(noKeyex, 0, EventSeverity.ErrorCritical, null);
                throw noKeyex;
            }
        }
        
        /// <summary>
        /// Caches and traces the prefixed message. It may also log it to operations and may send
        /// the collected email, as traced below.
        /// </summary>
        public static void TraceToDeveloper(string message, int eventId, TraceSeverity traceSeverity, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (rauLogger == null)
            {
                throw new Exception("LOGGINGNOTINITIALISED");
            }
            string logMessage = Diagnostics.GetPrefixedMessage(message, rauLogger);
            // The cache is never cleared here, so each email carries every message logged through
            // this RAULogger so far.
            rauLogger.logCache.Add(logMessage);

            rauLogger.logger.TraceToDeveloper(logMessage, eventId, traceSeverity, traceDetails.Category);
            // A remainder over 500 marks a critical event. For example, 6800 % 1000 = 800 is
            // critical, while 6400 gives 400 and is not. Negative ids give remainders of zero or
            // less and so never count.
            if ((eventId % 1000) > 500)
            {
                rauLogger.criticalErrorsLogged = true;
                rauLogger.logger.LogToOperations(logMessage, eventId, EventSeverity.ErrorCritical, traceDetails.Category);
            }
            // "++Load" raises the depth, but "++ note" and "+++" do not, so only a marker followed
            // directly by a name opens a level.
            if (message.StartsWith("++") && message.Substring(2, 1) != " " && message.Substring(2, 1) != "+")
            {
                traceDetails.Depth++;
            }
            if (message.StartsWith("--") && message.Substring(2, 1) != " " && message.Substring(2, 1) != "-")
            { //only send email when transaction is complete.
                traceDetails.Depth--;
                // Nested pairs such as ++A, ++B, --B, --A reach zero only at --A, so one email
                // covers the whole outer operation.
                if (traceDetails.Depth == 0)
                {//dump collected messages
                    Diagnostics.SendTraceToDeveloper(rauLogger, traceDetails);
                }
            }
        }
        
        /// <summary>
        /// The logger receives the exception object itself. extraMsg and the formatted text
        /// therefore reach only the cache and the email. Unlike TraceToDeveloper, a critical id
        /// here only sets the flag and makes no second operations entry.
        /// </summary>
        public static void LogToOperations(Exception ex, string extraMsg ,int eventId, EventSeverity traceSeverity, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (rauLogger == null)
            {
                throw new Exception("LOGGINGNOTINITIALISED");
            }
            string exceptionMessage = string.Format("{0} {1} EXCEPTION: {2}", extraMsg, ex.GetType().ToString(), ex.Message);
            string logMessage = Diagnostics.GetPrefixedMessage(exceptionMessage, rauLogger);
            rauLogger.logCache.Add(logMessage);

            rauLogger.logger.LogToOperations(ex, eventId, traceSeverity, traceDetails.Category);
            if ((eventId % 1000) > 500)
            {
                rauLogger.criticalErrorsLogged = true;
            }
        }

        /// <summary>
        /// Same as the overload above but without extra text. The cached text has the form
        /// "Full.Type.Name: message".
        /// </summary>
        public static void LogToOperations(Exception ex, int eventId, EventSeverity traceSeverity, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (rauLogger == null)
            {
                throw new Exception("LOGGINGNOTINITIALISED");
            }
            string exceptionMessage = string.Format("{0}: {1}", ex.GetType().ToString(), ex.Message);
            string logMessage = Diagnostics.GetPrefixedMessage(exceptionMessage, rauLogger);
            rauLogger.logCache.Add(logMessage);
            
            rauLogger.logger.LogToOperations(ex, eventId, traceSeverity, traceDetails.Category);
            if ((eventId % 1000) > 500)
            {
                rauLogger.criticalErrorsLogged = true;
            }
        }

        /// <summary>
        /// Unlike the exception overloads, this sends the prefixed text itself to the operations
        /// log.
        /// </summary>
        public static void LogToOperations(string message, int eventId, EventSeverity traceSeverity, ref RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (rauLogger == null)
            {
                throw new Exception("LOGGINGNOTINITIALISED");
            }
            string logMessage = Diagnostics.GetPrefixedMessage(message, rauLogger);
            rauLogger.logCache.Add(logMessage);            
            
            rauLogger.logger.LogToOperations(logMessage, eventId, traceSeverity, traceDetails.Category);
            if ((eventId % 1000) > 500)
            {
                rauLogger.criticalErrorsLogged = true;
            }
        }
        
        /// <summary>
        /// Produces "&lt;type details&gt; HH:mm:ss.fffffff.&lt;8-digit sequence&gt; [user] [thread]
        /// message", for example "T 09:15:02.1234567.00000042 [user] [7] text". Every call uses up
        /// one sequence number.
        /// </summary>
        public static string GetPrefixedMessage(string message, RAULogger rauLogger)
        {
           return  string.Format("{0} {3}.{4} [{1}] [{5}] {2}", rauLogger.GetShortTypeDetails(), rauLogger.userName, message, DateTime.Now.ToString("HH:mm:ss.fffffff"), string.Format("{0:00000000}", Diagnostics.GetLogged()), rauLogger.threadId);
        }

        /// <summary>
        /// Returns the SharePoint login name when a context with a current user exists. Otherwise
        /// it returns the Windows identity name, and "NA" only when neither is available.
        /// </summary>
        public static string CurrentUserName()
        {
            string userName = "NA";

            SPContext ctx = null;
            try
            {
                ctx = SPContext.Current; //an Invalid OperationException occurs if the context cannot 
            }
            catch (InvalidOperationException)
            {
                ctx = null;
            }

            // Reads SPContext.Current again rather than ctx. Both refer to the current request's
            // context.
            if (ctx != null && SPContext.Current.Web.CurrentUser != null)
            {
                userName = SPContext.Current.Web.CurrentUser.LoginName;
            }
            else
            {
                // For cases where the login dialog is opened, but cannot set the login
                // context cannot be obtained, but the user has been identified
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    userName = identity.Name;
                }
            }
            return userName;
        }
        /// <summary>
        /// Sends nothing when the recipient property is null, or when critical-only mode is on and
        /// no critical event was flagged on this logger.
        /// </summary>
        public static void SendTraceToDeveloper(RAULogger rauLogger, TraceDetails traceDetails)
        {
            if (rauLogger == null)
            {
                throw new Exception("LOGGINGNOTINITIALISED");
            }
            bool emailForCriticalErrorOnly = false;
            string[] recipients = null;
            string strRecipients = null;
            string emailTitle = traceDetails.EmailTitle;
            ZenveraForSharePointServiceClient svcClient = new ZenveraForSharePointServiceClient();
            if (svcClient.GetServiceApplicationPropertyValue(serviceConsts.RAUProperties.SVC_emailLogTo.ToString()) == null)
            {
                // This message does not begin with "--", so tracing it does not change the depth
                // or trigger another send.
                Diagnostics.TraceToDeveloper(String.Format("{0} is null", serviceConsts.RAUProperties.SVC_emailLogTo.ToString()), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                return;
            }
            // Boolean.Parse accepts only "True" or "False" in any case. Any other stored value
            // throws a FormatException to the caller.
            emailForCriticalErrorOnly = Boolean.Parse((string)svcClient.GetServiceApplicationPropertyValue(serviceConsts.RAUProperties.SVC_emailForCriticalErrorOnly.ToString()));

            strRecipients = (string)svcClient.GetServiceApplicationPropertyValue(serviceConsts.RAUProperties.SVC_emailLogTo.ToString());
            if (emailForCriticalErrorOnly && !rauLogger.criticalErrorsLogged)
            {
                return;
            }
            // "a@x;;b@x;" yields two recipients, because empty entries are dropped.
            recipients = strRecipients.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            Diagnostics.eMailLog(emailForCriticalErrorOnly, emailTitle, recipients, rauLogger);
        }

        /// <summary>
        /// Builds one HTML message with each cached line in its own span, then sends it through the
        /// outbound SMTP server. Any exception while building or sending is logged to operations
        /// and does not propagate to the caller.
        /// </summary>
        public static void eMailLog(bool criticalOnly, string subject, string[] recipients, RAULogger rauLogger)
        {
            try
            {
                string outboundMailSenderAddress;
                SPOutboundMailServiceInstance outBoundMailServerInstance = GetOutBoundMailServerInstance(out outboundMailSenderAddress);
                MailMessage mm = new MailMessage();
                mm.IsBodyHtml = true;
                mm.Body = "<div style='font-family:arial; font-size:10pt'>";
                foreach (string trace in rauLogger.logCache)
                {
                    mm.Body += string.Format("<span>{0}</span><br/>", trace);
                }
                mm.Body += "</div>";
                mm.From = new MailAddress(outboundMailSenderAddress);
                if (criticalOnly)
                {
                    // The subject prefix shows whether critical-only mode was in force, not
                    // whether errors actually occurred.
                    mm.Subject = "Error Log: " + subject;
                }
                else
                {
                    mm.Subject = "Log: " + subject;
                }
                if (recipients != null)
                {
                    foreach (string recipient in recipients)
                    {
                        mm.To.Add(recipient);
                    }
                }
                else
                {
                    // Reached only with a null array. SendTraceToDeveloper always passes an array,
                    // which may be empty.
                    mm.To.Add(mm.From);
                }

                // An empty server address means there is no SMTP host to connect to, so the
                // failure is logged instead.
                if (!string.IsNullOrEmpty(outBoundMailServerInstance.Server.Address))
                {
                    SmtpClient sc = new SmtpClient(outBoundMailServerInstance.Server.Address);
                    sc.Send(mm);
                }
                else
                {
                    rauLogger.logger.LogToOperations(string.Format("Lēgeris cannot send email as an SPOutboundMailServiceInstance cannot be found will an mail server address defined."));
                }
            }
            catch (Exception exx)
            {
                rauLogger.logger.LogToOperations(exx + " Stacktrace: " + exx.StackTrace, "SNO ERROR has occured while sending email of traces.");
            }
        }

        /// <summary>
        /// Inside a request, it uses the current web application's sender address and outbound
        /// instance. Otherwise it uses Central Administration's sender and searches every farm
        /// server. It returns null when no instance has a server address.
        /// </summary>
        private static SPOutboundMailServiceInstance GetOutBoundMailServerInstance(out string outboundMailSenderAddress)
        {
            if (SPContext.Current != null)
            {
                outboundMailSenderAddress = SPContext.Current.Site.WebApplication.OutboundMailSenderAddress;
                return SPContext.Current.Site.WebApplication.OutboundMailServiceInstance;
            }
            else
            {
                SPAdministrationWebApplication central = SPAdministrationWebApplication.Local;
                outboundMailSenderAddress = central.OutboundMailSenderAddress;
                foreach (SPServer Svr in SPFarm.Local.Servers)
                {
                    SPOutboundMailServiceInstanceCollection sPOutboundMailServiceInstanceCollection = new SPOutboundMailServiceInstanceCollection(Svr);
                    foreach (SPOutboundMailServiceInstance sPOutboundMailServiceInstance in sPOutboundMailServiceInstanceCollection)
                    { //the first one found that has an address is returned
                        if (!string.IsNullOrEmpty(sPOutboundMailServiceInstance.Server.Address))
                        {
                            return sPOutboundMailServiceInstance;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// This method retrieves the calling tracing point.
        /// </summary>
        /// <returns>Array of System.Diagnostics.StackFrame objects.</returns>
        private StackFrame[] GetCallingStackFrame()
        {
            // Skipping one frame leaves out this method itself. Passing true also captures file
            // and line information where symbols exist.
            StackTrace trace = new StackTrace(1, true);
            StackFrame[] frames = trace.GetFrames();
            frames[0] = null;         // not needed - defensive coding

            frames[1] = null;      // not needed - defensive coding

            // Uses the runtime type of this instance, so a derived class matches its own frames.
            Type stackType = this.GetType();

            // Collect the first two stack frames of this type.
            foreach (StackFrame stack in trace.GetFrames())
            {
                // Only frames whose declaring type is exactly stackType are kept. The first match
                // fills slot 0 and the second fills slot 1, which ends the scan. Any slot not
                // matched stays null.
                Type stackFrameType = stack.GetMethod().DeclaringType;
                if (stackFrameType != stackType) continue;
                if (stackFrameType.Namespace != stackType.Namespace) continue;
                if (stackFrameType.IsInterface) continue;

                if (frames[0] == null)
                {
                    frames[0] = stack;
                }
                else
                {
                    frames[1] = stack;
                    break;
                }
            }

            return frames;
        }
    }
}
