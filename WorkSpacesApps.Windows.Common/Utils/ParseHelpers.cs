namespace WorkSpacesApps.Windows.Common.Utils
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Parsing helpers.
    /// </summary>
    public static class ParseHelpers
    {
        /// <summary>
        /// Deserializes an XML document, refusing DTDs and external resources.
        /// </summary>
        /// <typeparam name="T">The type of the document root.</typeparam>
        /// <param name="xml">The XML text.</param>
        /// <returns>The deserialized document.</returns>
        public static T ParseXml<T>(string xml)
        {
            // Prohibit makes a DOCTYPE throw instead of being expanded. The null resolver stops
            // external resources from loading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                // A root element that doesn't match T makes Deserialize throw
                // InvalidOperationException.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Gets an attribute of an enum value.
        /// </summary>
        /// <typeparam name="TAttribute">The attribute type.</typeparam>
        /// <param name="value">The enum value.</param>
        /// <returns>The attribute, or null when the value has none.</returns>
        public static TAttribute GetAttribute<TAttribute>(this Enum value)
            where TAttribute : Attribute
        {
            // GetField gives null for a value with no named member, such as a combined flags value
            // or an undefined number, so the result is null.
            return value.GetType().GetField(value.ToString())?.GetCustomAttributes<TAttribute>(false).FirstOrDefault();
        }
    }
}
