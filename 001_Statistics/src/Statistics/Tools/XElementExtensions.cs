using System;
using System.Xml;
using System.Xml.Linq;

namespace Statistics.Tools
{
    public static class XElementExtensions
    {
        /// <summary>
        /// Reads an attribute holding an XML date-time as a UTC DateTime; a value without a time
        /// zone is taken as UTC.
        /// </summary>
        public static DateTime GetUtc(this XElement element, string attributeName)
        {
            return XmlConvert.ToDateTime(element.Attribute(attributeName).Value, XmlDateTimeSerializationMode.Utc);
        }
    }
}
