using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Common
{
    /// <summary>
    /// Reads the clinical system's XML replies. Names may carry a namespace as "{ns}Name".
    /// </summary>
    public static class XmlExtensionMethods
    {
        public static XElement Root(this string xml) => XElement.Parse(xml);

        /// <summary>
        /// The text of the first child element with that name; empty when there is none.
        /// </summary>
        public static string Content(this XElement element, string name) => element?.Element(name)?.Value ?? string.Empty;

        public static string Content(this string xml, string name) => string.IsNullOrEmpty(xml) ? string.Empty : xml.Root().Descendants(name).FirstOrDefault()?.Value ?? string.Empty;

        public static int ContentAsInteger(this XElement element, string name) => int.TryParse(element.Content(name), out var value) ? value : 0;

        /// <summary>
        /// The XML of the first element with that name, anywhere in the document, or null.
        /// </summary>
        public static string Fragment(this string xml, string name)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            var root = xml.Root();
            return (root.Name == name ? root : root.Descendants(name).FirstOrDefault())?.ToString();
        }

        /// <summary>
        /// The elements with that name below the document's root.
        /// </summary>
        public static IEnumerable<XElement> Elements(this string xml, string name)
        {
            return string.IsNullOrEmpty(xml) ? Enumerable.Empty<XElement>() : xml.Root().Descendants(name);
        }
    }
}
