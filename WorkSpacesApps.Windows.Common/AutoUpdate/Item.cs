/*
 * Binds one feed item: title, description, publication date, the enclosure, and optional integer
 * tuning values that the feed may supply to adjust update timing and batching.
 */
using System.Xml.Serialization;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    [XmlRoot(ElementName = "item")]
    public class Item
    {
        [XmlElement(ElementName = "title")]
        public string Title { get; set; }

        [XmlElement(ElementName = "description")]
        public string Description { get; set; }

        [XmlElement(ElementName = "pubDate")]
        public string PubDate { get; set; }

        [XmlElement(ElementName = "enclosure")]
        public Enclosure Enclosure { get; set; }

        [XmlElement(ElementName = "maxInitialDelayMinutes")]
        public int MaxInitialDelayMinutes { get; set; }
        /// <summary>
        /// Follows XmlSerializer's NameSpecified convention: the flag is set true when the element
        /// is present and stays false otherwise, so a missing value, left at 0, can be told apart
        /// from an explicit 0, while XmlIgnore keeps the flag itself out of the XML. Each flag
        /// below works the same way.
        /// </summary>
        [XmlIgnore]
        public bool MaxInitialDelayMinutesSpecified { get; set; }

        [XmlElement(ElementName = "extendedCooldownHours")]
        public int ExtendedCooldownHours { get; set; }
        [XmlIgnore]
        public bool ExtendedCooldownHoursSpecified { get; set; }

        [XmlElement(ElementName = "processWaitRetrySeconds")]
        public int ProcessWaitRetrySeconds { get; set; }
        [XmlIgnore]
        public bool ProcessWaitRetrySecondsSpecified { get; set; }

        [XmlElement(ElementName = "downloadRateLimitMBps")]
        public int DownloadRateLimitMBps { get; set; }
        [XmlIgnore]
        public bool DownloadRateLimitMBpsSpecified { get; set; }

        [XmlElement(ElementName = "batch")]
        public int Batch { get; set; }
        [XmlIgnore]
        public bool BatchSpecified { get; set; }
    }
}
