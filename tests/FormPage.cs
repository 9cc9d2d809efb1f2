/*
 * Imitates a browser filling in and posting a form to the in-process host. Open fetches the page,
 * and the constructor gathers the current values of its inputs, selects and textareas into an
 * ordered list of fields. Set replaces one field's value. Post raises a control's postback and
 * wraps the response in a new FormPage. Submit sends the fields together with the clicked button's
 * name and value. The user given to Open is passed on to every later request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// A form page as a browser fills it in: its fields, posted back with the changes made.
    /// </summary>
    internal sealed class FormPage
    {
        private readonly string url;
        private readonly string user;
        /// <summary>
        /// Ordered name and value pairs, posted in this order; a list is used so a name could
        /// appear more than once.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        internal readonly string Html;

        /// <summary>
        /// Fields are collected as a browser would send them. Submit buttons are skipped because
        /// only the clicked one is sent. Unchecked check boxes and radios are left out, and a
        /// checked check box is sent as on whatever its value attribute says.
        /// </summary>
        private FormPage(string url, string html, string user = null)
        {
            this.url = url;
            this.user = user;
            this.Html = html;
            foreach (Match input in Regex.Matches(html, "<input ([^>]*)>"))
            {
                string type = Attribute(input.Value, "type");
                if (Attribute(input.Value, "name") != null && type != "submit" && (type != "checkbox" && type != "radio" || input.Value.Contains("checked=\"checked\"")))
                {
                    this.fields.Add(new KeyValuePair<string, string>(Attribute(input.Value, "name"), type == "checkbox" ? "on" : Attribute(input.Value, "value") ?? string.Empty));
                }
            }
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                // A select sends the option marked selected, or else its first option. The pattern
                // needs selected written before value in the tag. A select with no options sends
                // an empty string.
                Match selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                this.fields.Add(new KeyValuePair<string, string>(select.Groups[1].Value, WebUtility.HtmlDecode(selected.Success ? selected.Groups[1].Value : Regex.Match(select.Value, "<option value=\"([^\"]*)\"").Groups[1].Value)));
            }
            foreach (Match area in Regex.Matches(html, "<textarea name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            {
                // Leading line breaks are trimmed, matching how HTML parsing drops a newline
                // directly after the textarea's opening tag.
                this.fields.Add(new KeyValuePair<string, string>(area.Groups[1].Value, WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\r', '\n'))));
            }
        }

        private static string Attribute(string tag, string name)
        {
            // The attribute must be double-quoted and preceded by a space, and its value is
            // HTML-decoded. For example, value="a&amp;b" gives a&b, and a missing attribute gives
            // null.
            Match value = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
        }

        /// <summary>The form as the user (the farm's default user when none) opens it.</summary>
        internal static FormPage Open(string url, string user = null)
        {
            return new FormPage(url, HostedFarm.Get(url, user), user);
        }

        /// <summary>Sets the field whose name ends with the id; null clears a check box.</summary>
        internal FormPage Set(string id, string value)
        {
            // A control id matches the full name or the part after its last $. For example,
            // ddlInheritsFrom finds field_x$ctl00$ddlInheritsFrom. Names are also searched in the
            // raw HTML, so an unchecked box left out of the fields can still be set. First throws
            // when nothing matches.
            string name = this.fields.Select(f => f.Key).Concat(Regex.Matches(this.Html, "name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value))
                .First(n => n == id || n.EndsWith("$" + id, StringComparison.Ordinal));
            this.fields.RemoveAll(f => f.Key == name);
            // A null value leaves the field out, as a browser does for an unchecked box.
            if (value != null)
            {
                this.fields.Add(new KeyValuePair<string, string>(name, value));
            }
            return this;
        }

        /// <summary>The post back a control raises (an auto-posting drop-down).</summary>
        internal FormPage Post(string eventTarget)
        {
            int status;
            // The postback is sent with __EVENTTARGET as the extra field; the response status is
            // not used.
            return new FormPage(this.url, this.Send("__EVENTTARGET", eventTarget, out status), this.user);
        }

        /// <summary>Clicks the button; returns the response text.</summary>
        internal string Submit(string button, out int status)
        {
            // The button's name may start with a naming-container prefix ending in $. When no
            // submit input matches, the id itself is posted with the value Save.
            Match submit = Regex.Match(this.Html, "<input type=\"submit\" name=\"((?:[^\"]*\\$)?" + Regex.Escape(button) + ")\" value=\"([^\"]*)\"");
            return submit.Success ? this.Send(submit.Groups[1].Value, WebUtility.HtmlDecode(submit.Groups[2].Value), out status) : this.Send(button, "Save", out status);
        }

        /// <summary>Whether the page shows the validation message (a validator that failed is not hidden).</summary>
        internal static bool Shows(string html, string message)
        {
            // The negative lookaheads reject a span whose attributes contain display:none or
            // visibility:hidden, which is how passing validators stay hidden.
            return Regex.IsMatch(html, "<span(?![^>]*display:none)(?![^>]*visibility:hidden)[^>]*>" + Regex.Escape(message));
        }

        private string Send(string name, string value, out int status)
        {
            // The given pair replaces any field of the same name and is sent last.
            IEnumerable<KeyValuePair<string, string>> posted = this.fields.Where(f => f.Key != name).Concat(new[] { new KeyValuePair<string, string>(name, value) });
            // EscapeDataString encodes both keys and values, writing a space as %20 rather than +;
            // the body is sent as UTF-8.
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&", posted.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
            return HostedFarm.Post(this.url, "application/x-www-form-urlencoded", body, out status, this.user);
        }
    }
}
