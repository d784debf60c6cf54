/*
 * Binds the enclosure element's attributes (download URL, version strings, signature, length and
 * MIME type) as plain strings; nothing here parses or checks them.
 */
using System.Xml.Serialization;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    [XmlRoot(ElementName = "enclosure")]
    public class Enclosure
    {
        [XmlAttribute(AttributeName = "url")]
        public string Url { get; set; }

        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlAttribute(AttributeName = "shortVersionString")]
        public string ShortVersionString { get; set; }

        [XmlAttribute(AttributeName = "dsaSignature")]
        public string DsaSignature { get; set; }

        /// <summary>
        /// Length is kept as text, so callers must parse it before any numeric use.
        /// </summary>
        [XmlAttribute(AttributeName = "length")]
        public string Length { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
    }
}
