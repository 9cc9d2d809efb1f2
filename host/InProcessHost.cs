// The example host: the same ASP.NET application run in process, in its own application domain, so
// that requests reach its pages and handlers without a web server (the tests use it). See the README.
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace Zenvera.Host
{
    /// <summary>
    /// Runs requests through the host application inside the ASP.NET runtime of this domain.
    /// </summary>
    public class InProcessHost : MarshalByRefObject
    {
        /// <summary>
        /// Starts the application in host/ in a new application domain.
        /// </summary>
        public static InProcessHost Create(string hostFolder)
        {
            return (InProcessHost)ApplicationHost.CreateApplicationHost(typeof(InProcessHost), "/", hostFolder);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs one request (a URL with its port, method, form body, user) and returns the status
        /// code and the response text.
        /// </summary>
        public string Process(string url, string method, string form, string user, out int status)
        {
            Uri uri = new Uri(url);
            using (StringWriter output = new StringWriter())
            {
                Request request = new Request(uri, method, form, user, output);
                HttpRuntime.ProcessRequest(request);
                request.Done.WaitOne();
                status = request.Status;
                return output.ToString();
            }
        }

        private sealed class Request : SimpleWorkerRequest
        {
            private readonly Uri uri;
            private readonly string method;
            private readonly byte[] body;
            private readonly string user;
            internal readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);
            internal int Status = 200;

            internal Request(Uri uri, string method, string form, string user, TextWriter output)
                : base(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), output)
            {
                this.uri = uri;
                this.method = method;
                this.body = form == null ? new byte[0] : Encoding.UTF8.GetBytes(form);
                this.user = user;
            }

            public override string GetHttpVerbName()
            {
                return this.method;
            }

            public override int GetLocalPort()
            {
                return this.uri.Port;
            }

            public override string GetServerName()
            {
                return this.uri.Host;
            }

            public override string GetUriPath()
            {
                return this.uri.AbsolutePath;
            }

            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentType:
                        return this.body.Length > 0 ? "application/x-www-form-urlencoded" : null;
                    case HeaderContentLength:
                        return this.body.Length.ToString();
                    case HeaderHost:
                        return this.uri.Authority;
                    case HeaderCookie:
                        return this.user == null ? null : "StandInUser=" + HttpUtility.UrlEncode(this.user);
                }
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return this.body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return true;
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                this.Status = statusCode;
                base.SendStatus(statusCode, statusDescription);
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                this.Done.Set();
            }
        }
    }
}
