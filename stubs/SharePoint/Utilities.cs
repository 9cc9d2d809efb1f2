// Stand-in for SharePoint (assembly Microsoft.SharePoint): Microsoft.SharePoint.Utilities. Setup
// paths resolve under the hive folder a setting names; localized strings come from the hive's
// Resources/*.resx. Not SharePoint's own code; see the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// Imitates SharePoint's utility classes on plain ASP.NET: most encoders pass straight through
    /// to HttpUtility, setup paths and resources resolve under a configured hive folder, and
    /// redirects and error pages are handled by the stub itself.
    /// </summary>
    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        CheckUrl = 1,
        Trusted = 2,
        RelativeToLayoutsPage = 4,
        UseSource = 8,
        RelativeToLocalizedLayoutsPage = 16,
        DoNotEndResponse = 32,
        DoNotEncodeUrl = 64,
        Static = 128
    }

    public enum SPDateFormat
    {
        DateOnly = 0,
        DateTime = 1,
        TimeOnly = 2
    }

    public static class SPUtility
    {
        /// <summary>The path of a file or folder under the hive, from the setting ZENVERA_HIVE.</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            return StandIn.HivePath(strSubdir);
        }

        /// <summary>
        /// Resolves "$Resources:key" from the hive's Resources/{file}.resx (or {file}.{culture}.resx
        /// where there is one); other text comes back unchanged, a missing key as the expression.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix, StringComparison.Ordinal))
            {
                return source;
            }
            string key = source.Substring(prefix.Length);
            string file = defaultResourceFile;
            int comma = key.IndexOf(',');
            if (comma >= 0)
            {
                file = key.Substring(0, comma);
                key = key.Substring(comma + 1);
            }
            string culture = language == 0 ? null : new CultureInfo((int)language).Name;
            foreach (string candidate in new[] { culture == null ? null : file + "." + culture + ".resx", file + ".resx" })
            {
                if (candidate == null)
                {
                    continue;
                }
                string path = StandIn.HivePath("Resources/" + candidate);
                if (File.Exists(path))
                {
                    XElement data = XElement.Load(path).Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == key);
                    if (data != null)
                    {
                        return (string)data.Element("value");
                    }
                }
            }
            return source;
        }

        /// <summary>Formats a UTC date in the web's local time.</summary>
        public static string FormatDate(SPWeb web, DateTime date, SPDateFormat format)
        {
            CultureInfo culture = web.Locale;
            date = web.RegionalSettings.TimeZone.UTCToLocalTime(date);
            switch (format)
            {
                case SPDateFormat.DateOnly:
                    return date.ToString("d", culture);
                case SPDateFormat.TimeOnly:
                    return date.ToString("t", culture);
                default:
                    return date.ToString("g", culture);
            }
        }

        /// <summary>Redirects the response; a layouts-relative URL is made absolute under /_layouts/.</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            // Of the flags, only UseSource, RelativeToLayoutsPage and DoNotEndResponse change
            // anything here; SharePoint also acts on the others, such as CheckUrl and
            // RelativeToLocalizedLayoutsPage, which this stub ignores.
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(context.Request.QueryString["Source"]))
            {
                url = context.Request.QueryString["Source"];
            }
            else if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0 && !url.StartsWith("/", StringComparison.Ordinal) && !url.Contains("://"))
            {
                SPContext ctx = SPContext.Current;
                string web = ctx == null ? string.Empty : ctx.Web.ServerRelativeUrl.TrimEnd('/');
                url = web + "/_layouts/" + url;
            }
            context.Response.Redirect(url, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        /// <summary>Shows SharePoint's error page with the message.</summary>
        public static void TransferToErrorPage(string message)
        {
            // SharePoint transfers the request to its own error page; this stub writes a short
            // HTML page with status 500 instead, and throws SPException when there is no
            // HttpContext.
            HttpContext context = HttpContext.Current;
            if (context == null)
            {
                throw new SPException(message);
            }
            context.Response.Clear();
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/html";
            context.Response.Write("<html><head><title>Error</title></head><body><h1>Sorry, something went wrong</h1><pre>"
                + HttpUtility.HtmlEncode(message) + "</pre></body></html>");
            context.Response.End();
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string keyOrValueToEncode)
        {
            return HttpUtility.HtmlEncode(keyOrValueToEncode);
        }

        /// <summary>Encodes HTML but keeps line breaks as &lt;br&gt;.</summary>
        public static string HtmlEncodeAllowSimpleTextFormatting(string str)
        {
            return str == null ? null : HttpUtility.HtmlEncode(str).Replace("\r\n", "<br>").Replace("\n", "<br>");
        }

        public static string HtmlUrlAttributeEncode(string urlAttributeToEncode)
        {
            return HttpUtility.HtmlAttributeEncode(urlAttributeToEncode);
        }

        public static string UrlKeyValueEncode(string keyOrValueToEncode)
        {
            return HttpUtility.UrlEncode(keyOrValueToEncode);
        }

        /// <summary>"key=value", both URL-encoded.</summary>
        public static string UrlKeyValueEncode(string key, string value)
        {
            return HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(value);
        }

        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter)
        {
            string encoded = HttpUtility.UrlPathEncode(urlToEncode);
            return allowHashParameter ? encoded : encoded.Replace("#", "%23");
        }

        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            return HttpUtility.JavaScriptStringEncode(scriptLiteralToEncode);
        }

        public static string NoEncode(string str)
        {
            return str;
        }
    }

    public static class SPEncode
    {
        public static string UrlEncode(string urlToEncode)
        {
            return HttpUtility.UrlEncode(urlToEncode);
        }

        public static string HtmlEncode(string strToEncode)
        {
            return HttpUtility.HtmlEncode(strToEncode);
        }
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return (baseUrlPath ?? string.Empty).TrimEnd('/') + "/" + (additionalNodes ?? string.Empty).TrimStart('/');
        }
    }

    /// <summary>Times a block of code into the diagnostics log.</summary>
    public sealed class SPMonitoredScope : IDisposable
    {
        private readonly string name;
        private readonly DateTime started = DateTime.Now;

        public SPMonitoredScope(string name)
        {
            this.name = name;
        }

        public void Dispose()
        {
            Administration.SPDiagnosticsService.Local.WriteTrace(0, new Administration.SPDiagnosticsCategory("Monitoring", Administration.TraceSeverity.Verbose,
                Administration.EventSeverity.Verbose), Administration.TraceSeverity.Verbose, "Leaving monitored scope ({0}). Execution time={1}",
                this.name, (DateTime.Now - this.started).TotalMilliseconds);
        }
    }
}
