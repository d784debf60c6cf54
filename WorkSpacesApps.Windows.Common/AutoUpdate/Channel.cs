/*
 * Holds the feed's channel element for XmlSerializer: title, link, description, language, and one
 * item, bound to a single Item property rather than a list.
 */
using System.Xml.Serialization;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    [XmlRoot(ElementName = "channel")]
    public class Channel
    {
        [XmlElement(ElementName = "title")]
        public string Title { get; set; }

        [XmlElement(ElementName = "link")]
        public string Link { get; set; }

        [XmlElement(ElementName = "description")]
        public string Description { get; set; }

        [XmlElement(ElementName = "language")]
        public string Language { get; set; }

        [XmlElement(ElementName = "item")]
        public Item Item { get; set; }
    }
}
