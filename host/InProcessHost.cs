// The example host: the same ASP.NET application run in process, in its own application domain, so
// that requests reach its pages, handlers and services without a web server; it can also answer on
// loopback ports through HttpListener, for the service clients (the tests use it). See the README.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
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
        /// Every listener started by Listen, one per port, kept referenced for the life of this
        /// object.
        /// </summary>
        private readonly List<HttpListener> listeners = new List<HttpListener>();

        /// <summary>
        /// Starts the application in the host folder in a new application domain.
        /// </summary>
        public static InProcessHost Create(string hostFolder)
        {
            // CreateApplicationHost creates a new application domain rooted at hostFolder with
            // virtual path "/", creates this type inside it and returns a proxy. Calls on the
            // returned object therefore run in that domain, and this assembly must be loadable
            // from the host folder.
            return (InProcessHost)ApplicationHost.CreateApplicationHost(typeof(InProcessHost), "/", hostFolder);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remote object alive as long as its domain, so a caller that
            // is idle for a long time still holds a working proxy.
            return null;
        }

        /// <summary>
        /// Answers HTTP requests on these loopback ports as the web server would.
        /// </summary>
        public void Listen(params int[] ports)
        {
            foreach (int port in ports)
            {
                HttpListener listener = new HttpListener();
                // Only the localhost prefix is registered for each port, so only loopback requests
                // addressed to localhost are answered.
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Start();
                this.listeners.Add(listener);
                // One background thread per port waits for requests, and being background it does
                // not keep the process alive when the caller exits.
                new Thread(() => this.Serve(listener)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives. An HttpListenerException here
                    // ends this port's loop and its thread.
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                // Each request is answered on the thread pool, so a slow request does not stop
                // this thread from accepting the next one.
                ThreadPool.QueueUserWorkItem(_ => this.Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            byte[] body;
            using (MemoryStream input = new MemoryStream())
            {
                // The whole body is read into memory first, because the worker request hands
                // ASP.NET the entire body as preloaded.
                context.Request.InputStream.CopyTo(input);
                body = input.ToArray();
            }
            Request request = new Request(context.Request.Url, context.Request.HttpMethod, context.Request.Headers, body);
            HttpRuntime.ProcessRequest(request);
            // ProcessRequest may finish on another thread. Waiting for Done, set in EndOfRequest,
            // makes sure the status, headers and output are complete before they are copied.
            request.Done.WaitOne();
            context.Response.StatusCode = request.Status;
            foreach (KeyValuePair<string, string> header in request.ResponseHeaders)
            {
                // Content-Length is skipped because it is set below from the number of bytes
                // actually collected.
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                context.Response.Headers[header.Key] = header.Value;
            }
            byte[] output = request.Output.ToArray();
            context.Response.ContentLength64 = output.Length;
            context.Response.OutputStream.Write(output, 0, output.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Runs one request (a URL with its port, method, body of the given content type, user)
        /// and returns the status code and the response text.
        /// </summary>
        public string Process(string url, string method, string contentType, byte[] body, string user, out int status)
        {
            NameValueCollection headers = new NameValueCollection();
            if (contentType != null)
            {
                headers["Content-Type"] = contentType;
            }
            if (user != null)
            {
                // The user travels in the same cookie that the "user" action sets, so this one
                // request runs as that login.
                headers["Cookie"] = "StandInUser=" + HttpUtility.UrlEncode(user);
            }
            // A null body becomes an empty array, so Content-Length is 0 and the preloaded body is
            // never null.
            Request request = new Request(new Uri(url), method, headers, body ?? new byte[0]);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            status = request.Status;
            return Encoding.UTF8.GetString(request.Output.ToArray());
        }

        private sealed class Request : SimpleWorkerRequest
        {
            private readonly Uri uri;
            private readonly string method;
            private readonly NameValueCollection headers;
            private readonly byte[] body;
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);
            internal readonly MemoryStream Output = new MemoryStream();
            internal readonly List<KeyValuePair<string, string>> ResponseHeaders = new List<KeyValuePair<string, string>>();
            internal int Status = 200;

            /// <summary>
            /// ASP.NET gets the page path without its leading slash and the query without '?':
            /// /_host.axd?action=farm becomes "_host.axd" and "action=farm". TextWriter.Null is
            /// passed because output is collected by the Send overrides below.
            /// </summary>
            internal Request(Uri uri, string method, NameValueCollection headers, byte[] body)
                : base(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?'), TextWriter.Null)
            {
                this.uri = uri;
                this.method = method;
                this.headers = headers;
                this.body = body;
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

            /// <summary>
            /// The path up to a service (.svc, .asmx) is the file; the rest is path info, as a web
            /// server splits "/x.svc/Operation".
            /// </summary>
            public override string GetFilePath()
            {
                // Example: /_vti_bin/x.svc/GetItems has ".svc/" at the index of ".svc", and the
                // next '/' after that index is the one after "svc". The file is /_vti_bin/x.svc
                // and GetPathInfo returns /GetItems. ".svc/" is searched before ".asmx/". A path
                // with neither is all file and has empty path info.
                string path = this.uri.AbsolutePath;
                int service = path.IndexOf(".svc/", StringComparison.OrdinalIgnoreCase);
                service = service < 0 ? path.IndexOf(".asmx/", StringComparison.OrdinalIgnoreCase) : service;
                return service < 0 ? path : path.Substring(0, path.IndexOf('/', service));
            }

            public override string GetPathInfo()
            {
                return this.uri.AbsolutePath.Substring(this.GetFilePath().Length);
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Content-Length always comes from the real body length, and Host from the URI's
                // authority, for example "localhost:2000". Every other known header is looked up
                // by name in the headers passed in.
                if (index == HeaderContentLength)
                {
                    return this.body.Length.ToString();
                }
                if (index == HeaderHost)
                {
                    return this.uri.Authority;
                }
                return this.headers[GetKnownRequestHeaderName(index)];
            }

            public override string GetUnknownRequestHeader(string name)
            {
                return this.headers[name];
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                List<string[]> unknown = new List<string[]>();
                foreach (string name in this.headers.AllKeys)
                {
                    // Known headers are left out here, so ASP.NET reads them only through
                    // GetKnownRequestHeader.
                    if (GetKnownRequestHeaderIndex(name) < 0)
                    {
                        unknown.Add(new[] { name, this.headers[name] });
                    }
                }
                return unknown.ToArray();
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return this.body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                // Because the whole body is preloaded, ASP.NET never asks to read more of it.
                return true;
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                // Only the code is kept; the status description is dropped.
                this.Status = statusCode;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                this.ResponseHeaders.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                this.ResponseHeaders.Add(new KeyValuePair<string, string>(name, value));
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                this.Output.Write(data, 0, length);
            }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                // Copies the requested range of the file into Output with a single Read call, into
                // a buffer the size of length.
                using (FileStream file = File.OpenRead(filename))
                {
                    file.Position = offset;
                    byte[] buffer = new byte[length];
                    int read = file.Read(buffer, 0, buffer.Length);
                    this.Output.Write(buffer, 0, read);
                }
            }

            public override void EndOfRequest()
            {
                // Setting Done releases the thread waiting in Answer or Process.
                this.Done.Set();
            }
        }
    }
}
