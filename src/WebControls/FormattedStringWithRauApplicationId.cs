using System;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web;
using Zenvera.Service.Administration;

namespace Zenvera.Service.WebControls
{
    /// <summary>
    /// this class mirrors FormattedString in that it works on readandunderstood application metadata
    /// </summary>
    public class FormattedStringWithRauApplicationId : SPControl
    {
        bool m_useRauApplicationName = false;
        string m_formatText;

        /// <summary>
        /// Writes nothing when FormatText is null or empty. The current id or name is inserted into
        /// FormatText as argument {0}.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(FormatText))
            {
                // this loads metadata so should be called once
                Guid currentAppId = ZenveraAdminPageBase.GetCurrentRauApplicationId(HttpContext.Current.Request);

                string serviceApplicationId = string.Empty;

                if (this.UseRauApplicationName)
                {
                    // When UseRauApplicationName is set, the name is used whatever currentAppId
                    // holds. When neither the name nor a non-empty id applies, {0} becomes an
                    // empty string.
                    serviceApplicationId = ZenveraAdminPageBase.GetRauApplicationByQspAppId(HttpContext.Current.Request, false ).Name;
                }
                else if (Guid.Empty != currentAppId)
                {
                    serviceApplicationId = currentAppId.ToString();
                }

                String[] args = { serviceApplicationId }; // our single component array of strings
 
                string ptFormatText = null;
 
                // The format text and the id or name substituted into it are encoded alike.
                switch (EncodeMethod)
                {
                    case SPEncodeMethod.None:
                        ptFormatText = FormatText; 
                        break;
                    case SPEncodeMethod.HtmlEncode:
                        ptFormatText = SPHttpUtility.HtmlEncode(FormatText);
                        args[0] = SPHttpUtility.HtmlEncode(serviceApplicationId);
                        break;
                    case SPEncodeMethod.HtmlEncodeAllowSimpleTextFormatting:
                        ptFormatText = SPHttpUtility.HtmlEncodeAllowSimpleTextFormatting(FormatText);
                        args[0] = SPHttpUtility.HtmlEncode(serviceApplicationId);
                        break;
                    case SPEncodeMethod.EcmaScriptStringLiteralEncode:
                        ptFormatText = SPHttpUtility.EcmaScriptStringLiteralEncode(FormatText);
                        args[0] = SPHttpUtility.EcmaScriptStringLiteralEncode(serviceApplicationId);
                        break;
                }
 
                string formattedText = string.Empty;
                try
                {
                    // args has one element, so only {0} may appear. Any other brace text raises
                    // FormatException and is retried after escaping.
                    formattedText = String.Format(System.Globalization.CultureInfo.InvariantCulture, ptFormatText, args);
                }
                catch (FormatException)
                {
                    formattedText = String.Format(System.Globalization.CultureInfo.InvariantCulture, this.EscapeForStringFormat(ptFormatText), args);
                }
 
                writer.Write(formattedText);
            }
        }
 
        /// <summary>
        /// So string like: "{1} {{0}}" are formatted correctly.
        /// </summary>
        /// <param name="str">Format string to be escaped.</param>
        /// <returns>Escaped string.</returns>
        private string EscapeForStringFormat(string str)
        {
            // Doubles every brace that is not part of the {0} placeholder. For example, "Set {x}
            // for {0}" becomes "Set {{x}} for {0}" and formats as "Set {x} for <id>", and "{1}"
            // stays as written.
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex("({(?!0})|(?<!{0)})");
            return re.Replace(str, "$1$1");
        }
 
        /// <summary>
        /// Type of encoding to be used
        /// </summary>
        public SPEncodeMethod EncodeMethod
        {
            get
            {
                // Unset means HtmlEncode.
                if (this.ViewState["EncodeMethod"] == null)
                    return SPEncodeMethod.HtmlEncode;
                return (SPEncodeMethod)this.ViewState["EncodeMethod"];
            }
            set
            {
                this.ViewState["EncodeMethod"] = value;
            }
        }

        /// <summary>
        /// When set, the service application name is rendered instead of its id.
        /// </summary>
        public bool UseRauApplicationName { get { return m_useRauApplicationName; } set { m_useRauApplicationName = value; } }

        public string FormatText { get { return m_formatText; } set { m_formatText = value; } } 
    }
}
