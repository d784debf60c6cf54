/*
 * Root of the update feed: the rss element, its version attribute and its one channel.
 */
using System.Xml.Serialization;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    [XmlRoot(ElementName = "rss")]
    public class Rss
    {
        [XmlElement(ElementName = "channel")]
        public Channel Channel { get; set; }

        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }
    }
}
