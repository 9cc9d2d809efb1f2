using System;
using System.Xml.Serialization;

namespace Zenvera.SharePoint.Common.Data
{
    /// <summary>
    /// The licence data a decrypted PID holds: one &lt;sprd&gt; element whose attributes are the
    /// licence's terms.
    /// </summary>
    [XmlRoot("sprd")]
    public class sprd
    {
        /// <summary>
        /// The organisation (PID) guid.
        /// </summary>
        [XmlAttribute]
        public string pg;

        /// <summary>
        /// The farm guid a paid licence is bound to.
        /// </summary>
        [XmlAttribute]
        public string fg;

        /// <summary>
        /// The option level: "*" for a paid subscription, else the free-forever document limit.
        /// </summary>
        [XmlAttribute]
        public string ol;

        /// <summary>
        /// Additional users; for an options licence, the option number.
        /// </summary>
        [XmlAttribute]
        public string au;

        /// <summary>
        /// Users the price plan includes.
        /// </summary>
        [XmlAttribute]
        public string iu;

        /// <summary>
        /// Expiry, as yyyyMMddTHHmmssZ.
        /// </summary>
        [XmlAttribute]
        public string ed;

        /// <summary>
        /// Last renewed.
        /// </summary>
        [XmlAttribute]
        public string sd;

        /// <summary>
        /// Initial licence date.
        /// </summary>
        [XmlAttribute]
        public string ss;

        /// <summary>
        /// Price plan.
        /// </summary>
        [XmlAttribute]
        public string pp;

        /// <summary>
        /// Licensee e-mail.
        /// </summary>
        [XmlAttribute]
        public string le;

        /// <summary>
        /// Organisation size name.
        /// </summary>
        [XmlAttribute]
        public string on;

        /// <summary>
        /// The id of an additional-users or options licence.
        /// </summary>
        [XmlAttribute]
        public string ui;
    }
}
