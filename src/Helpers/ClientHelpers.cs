/*
 * Creates clients for the WCF service. One overload returns a new client unchecked; the other
 * first calls HelloWorld on it and, if that throws, returns null with a message built from the
 * exception.
 */
using System;

namespace Zenvera.Service.Helpers
{
    public class ClientHelpers
    {
        public static ZenveraForSharePointServiceClient GetClient()
        {
            return new ZenveraForSharePointServiceClient();
        }

        public static ZenveraForSharePointServiceClient GetClient(out string msg)
        {
            ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
            string errorMessage = null;
            msg = "";

            try
            {
                if (client != null)
                {
                    client.HelloWorld();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            // On failure msg holds the fixed prefix followed by the exception text. On success msg
            // stays empty and the probed client is returned.
            if (client == null || !string.IsNullOrEmpty(errorMessage))
            {
                msg = "ERROR: Lēgeris For SharePoint wcf service is not available. ";
                if (client == null)
                {
                    msg = msg + " (ZenveraForSharePointServiceClient == null)";
                }
                msg = msg + errorMessage;
                return null;
            }

            return client;
        }
    }
}
