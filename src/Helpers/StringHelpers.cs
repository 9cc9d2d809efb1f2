using System;
using System.Text.RegularExpressions;

namespace Zenvera.Service.Helpers
{
    public static class StringHelpers
    {
        public static string StripHTML(this string HTMLText)
        {
            // Removes every "<...>" run. Entities such as &amp; stay encoded, and a null input
            // throws ArgumentNullException.
            Regex reg = new Regex("<[^>]+>", RegexOptions.IgnoreCase);
            return reg.Replace(HTMLText, "");
        }
    }
}
