/*
 * Maps the UGPRESPONSE report XML onto classes for XmlSerializer. The nesting is: the root object
 * holds a SETTLED_TERMS element, which holds repeated SETTLED_TERM elements, each with an ISSUERS
 * element holding repeated ISSUER elements. Every leaf value stays a string, so no numbers or
 * dates are parsed at this stage, and an element that is absent leaves its property null.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    /// <summary>
    /// XmlRoot sets the root element name to UGPRESPONSE, which differs from the class name.
    /// </summary>
    [XmlRoot(ElementName = "UGPRESPONSE")]
    public class UGPRESPONSEREPORT
    {
        [XmlElement(ElementName = "FUNCTION_TYPE")]
        public string FUNCTION_TYPE { get; set; }
        [XmlElement(ElementName = "COMMAND")]
        public string COMMAND { get; set; }
        [XmlElement(ElementName = "ACCOUNT")]
        public string ACCOUNT { get; set; }
        [XmlElement(ElementName = "CTROUTD")]
        public string CTROUTD { get; set; }
        [XmlElement(ElementName = "PROCESSOR_ID")]
        public string PROCESSOR_ID { get; set; }
        [XmlElement(ElementName = "RESULT")]
        public string RESULT { get; set; }
        [XmlElement(ElementName = "RESULT_CODE")]
        public string RESULT_CODE { get; set; }
        [XmlElement(ElementName = "SITE")]
        public string SITE { get; set; }
        [XmlElement(ElementName = "TERM")]
        public string TERM { get; set; }
        [XmlElement(ElementName = "TRANS_DATETIME")]
        public string TRANS_DATETIME { get; set; }
        [XmlElement(ElementName = "TERMID")]
        public string TERMID { get; set; }
        [XmlElement(ElementName = "CURRENCY_CODE")]
        public string CURRENCY_CODE { get; set; }
        [XmlElement(ElementName = "TRANS_ID")]
        public string TRANS_ID { get; set; }
        [XmlElement(ElementName = "SCH_REQUEST_ID")]
        public string SCH_REQUEST_ID { get; set; }
        [XmlElement(ElementName = "SETTLED_TERMS")]
        public SETTLED_TERMS SETTLED_TERMS { get; set; }
        [XmlElement(ElementName = "PROCESSOR_NAME")]
        public string PROCESSOR_NAME { get; set; }
    }

    [XmlRoot(ElementName = "ISSUER")]
    public class ISSUER
    {
        [XmlElement(ElementName = "ISSUER_NAME")]
        public string ISSUER_NAME { get; set; }
        [XmlElement(ElementName = "ISSUER_NUM")]
        public string ISSUER_NUM { get; set; }
    }

    [XmlRoot(ElementName = "ISSUERS")]
    public class ISSUERS
    {
        /// <summary>
        /// XmlElement on a List makes each ISSUER child element one list entry, with no extra
        /// wrapper element between ISSUERS and its items.
        /// </summary>
        [XmlElement(ElementName = "ISSUER")]
        public List<ISSUER> ISSUER { get; set; }
    }

    /// <summary>
    /// When this type sits inside another, its element name comes from the XmlElement on the parent
    /// property; XmlRoot applies only when it is serialized as the root.
    /// </summary>
    [XmlRoot(ElementName = "SETTLED_TERM")]
    public class SETTLED_TERM
    {
        [XmlElement(ElementName = "PROCESSOR_TERM_ID")]
        public string PROCESSOR_TERM_ID { get; set; }
        [XmlElement(ElementName = "TRANSMISSION_DATETIME")]
        public string TRANSMISSION_DATETIME { get; set; }
        [XmlElement(ElementName = "ISSUERS")]
        public ISSUERS ISSUERS { get; set; }
        /// <summary>
        /// The REPORT element is read into a property named Report, the only one here whose name
        /// differs from its element.
        /// </summary>
        [XmlElement(ElementName = "REPORT")]
        public string Report { get; set; }
    }

    [XmlRoot(ElementName = "SETTLED_TERMS")]
    public class SETTLED_TERMS
    {
        /// <summary>
        /// Repeated SETTLED_TERM elements sit directly under SETTLED_TERMS and fill this list in
        /// document order.
        /// </summary>
        [XmlElement(ElementName = "SETTLED_TERM")]
        public List<SETTLED_TERM> SETTLED_TERM { get; set; }
    }
}
