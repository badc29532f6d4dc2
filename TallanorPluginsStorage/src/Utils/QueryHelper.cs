/*
 * Reads XML listings from the blob service. The four query strings select Container, Blob,
 * BlobPrefix and NextMarker nodes anywhere in a listing document. The loaders read one named child
 * of an entry as text, as a UTC date or as a long. The date and number loaders go through
 * LoadChildStringValue, so a missing child throws FormatException when Required and gives null
 * otherwise.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Tallanor.Plugins.Utils
{
    /// <summary>
    /// XPath queries into the blob service's listings, and readers of an entry's child elements.
    /// </summary>
    public static class QueryHelper
    {
        public const string ContainerQuery = "//Containers/Container";
        public const string BlobQuery = "//Blobs/Blob";
        public const string CommonPrefixQuery = "//Blobs/BlobPrefix";
        public const string NextMarkerQuery = "//NextMarker";

        public static string LoadChildStringValue(XmlNode Node, string ChildName, bool Required)
        {
            XmlNode p_Child = Node.SelectSingleNode(ChildName);
            if (p_Child == null)
            {
                if (Required)
                    throw new FormatException("The listing entry has no " + ChildName + " element");
                return null;
            }
            return p_Child.InnerText;
        }

        public static DateTime? LoadChildDateTimeValue(XmlNode Node, string ChildName, bool Required)
        {
            string p_Value = LoadChildStringValue(Node, ChildName, Required);
            if (p_Value == null)
                return null;
            // AssumeUniversal reads a time with no zone as UTC, and AdjustToUniversal returns the
            // value with Kind Utc; an RFC 1123 value such as "Sun, 06 Nov 1994 08:49:37 GMT"
            // parses the same way.
            return DateTime.Parse(p_Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public static long? LoadChildLongValue(XmlNode Node, string ChildName, bool Required)
        {
            string p_Value = LoadChildStringValue(Node, ChildName, Required);
            if (p_Value == null)
                return null;
            // Text that is not an integer throws FormatException, and a value outside the range of
            // long throws OverflowException.
            return long.Parse(p_Value, CultureInfo.InvariantCulture);
        }
    }
}
