/*
 * Provides shared, ready-made IXmlVisitor instances that turn the element a reader is on into a
 * value. The value is the element's outer or inner XML, or its text content as a string, boolean,
 * DateTime, decimal, double, float, int or long. The three string visitors implement both Visit
 * and VisitAsync with the reader's matching calls, while the typed ones override only Visit on
 * NonAsyncXmlVisitor. No visitor class has fields, so each static instance can be reused across
 * calls.
 */
namespace EPiServer.Integration.StreamingXmlVisitor
{
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Xml;

    public static class XmlVisitor
    {
        /// <summary>
        /// Each instance is created once and handed to every caller.
        /// </summary>
        public static readonly IXmlVisitor OuterXml = new OuterXmlVisitor();
        public static readonly IXmlVisitor InnerXml = new InnerXmlVisitor();
        public static readonly IXmlVisitor StringContent = new StringContentVisitor();
        public static readonly IXmlVisitor BooleanContent = new BooleanContentVisitor();
        public static readonly IXmlVisitor DateTimeContent = new DateTimeContentVisitor();
        public static readonly IXmlVisitor DecimalContent = new DecimalContentVisitor();
        public static readonly IXmlVisitor DoubleContent = new DoubleContentVisitor();
        public static readonly IXmlVisitor FloatContent = new FloatContentVisitor();
        public static readonly IXmlVisitor IntContent = new IntContentVisitor();
        public static readonly IXmlVisitor LongContent = new LongContentVisitor();

        /// <summary>
        /// Returns the element including its own start and end tags, and leaves the reader past it.
        /// </summary>
        internal class OuterXmlVisitor : IXmlVisitor
        {
            public object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadOuterXml();
            }

            public async Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context)
            {
                return await reader.ReadOuterXmlAsync();
            }
        }

        /// <summary>
        /// Returns only the markup between the element's tags, which is an empty string for an
        /// empty element.
        /// </summary>
        internal class InnerXmlVisitor : IXmlVisitor
        {
            public object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadInnerXml();
            }

            public async Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context)
            {
                return await reader.ReadInnerXmlAsync();
            }
        }

        /// <summary>
        /// Returns the element's text; an element that contains child elements makes the reader
        /// throw.
        /// </summary>
        internal class StringContentVisitor : IXmlVisitor
        {
            public object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsString();
            }

            public async Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context)
            {
                return await reader.ReadElementContentAsStringAsync();
            }
        }

        /// <summary>
        /// Each typed visitor reads the element's text using XML Schema value rules and returns the
        /// result boxed: for a boolean, "true" or "1" gives true and "false" or "0" gives false.
        /// Text that can't be converted makes the reader throw.
        /// </summary>
        internal class BooleanContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsBoolean();
            }
        }

        internal class DateTimeContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsDateTime();
            }
        }

        internal class DecimalContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsDecimal();
            }
        }

        internal class DoubleContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsDouble();
            }
        }

        internal class FloatContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsFloat();
            }
        }

        internal class IntContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsInt();
            }
        }

        internal class LongContentVisitor : NonAsyncXmlVisitor
        {
            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return reader.ReadElementContentAsLong();
            }
        }
    }
}
