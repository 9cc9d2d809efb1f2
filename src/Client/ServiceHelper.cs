using System;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.SharePoint.Administration;
using Zenvera.Service;

namespace Zenvera.Service.Client
{
    /// <summary>
    /// Only Message is a DataMember, so it is the only member written when a Fault is serialized.
    /// </summary>
    [DataContract]
    public class Fault
    {
        /// <summary>
        /// Action is a const and is not part of the serialized data.
        /// </summary>
        public const string Action = "Error";
        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// Error behaviors that outputs simple message
    /// not good for production, only for development
    /// Add this attribute to contract interface to use it.
    /// </summary>
    public class FaultProvier : Attribute, IServiceBehavior
    {

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Each channel dispatcher on the host gets its own ErrorHandler, so every endpoint the
        /// host opens is covered.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher cDispatcher in serviceHostBase.ChannelDispatchers)
            {
                cDispatcher.ErrorHandlers.Add(new ErrorHandler());
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }


        /// <summary>
        /// Error handler
        /// Will provide fault with exception message
        /// </summary>
        internal class ErrorHandler : IErrorHandler
        {
            /// <summary>
            /// Error handling trigered
            /// </summary>
            /// <param name="error">Error</param>
            /// <returns>Is handling done</returns>
            public bool HandleError(Exception error)
            {
                // Returning true keeps WCF from aborting the session and instance context. Nothing
                // is logged here.
                return true;
            }

            /// <summary>
            /// Providing fault
            /// </summary>
            /// <param name="error">Error</param>
            /// <param name="version">message version</param>
            /// <param name="message">message</param>
            public void ProvideFault(Exception error, MessageVersion version, ref Message message)
            {
                Fault fault = new Fault();
                fault.Message = error.Message;

                // The message is never replaced, so the reply body stays whatever WCF supplies.
                // The text reaches the caller only through the status description.
                toJson(fault, ref message);
            }

            private void toJson(Fault fault, ref Message message)
            {
                // This relies on WebOperationContext.Current, which is only set for requests on a
                // web HTTP endpoint.
                OutgoingWebResponseContext context = WebOperationContext.Current.OutgoingResponse;
                context.StatusCode = HttpStatusCode.InternalServerError;
                // Doubled braces are literal braces in string.Format. For example, "Not found"
                // gives { "Message": "Not found" }; quotes, backslashes and line breaks are escaped.
                context.StatusDescription = string.Format("{{ \"Message\": \"{0}\" }}", System.Web.HttpUtility.JavaScriptStringEncode(fault.Message));
            }
        }
    }
}
