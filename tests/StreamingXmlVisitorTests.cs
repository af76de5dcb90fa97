/*
 * Checks that XmlVisitorStream, driven by a skeleton of nested Enter and Visit steps, yields one
 * content per visited element in document order through both Read and ReadAsync, and that the
 * visitor's context and the returned content agree on the element's ancestors.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using EPiServer.Integration.StreamingXmlVisitor;
using Xunit;

namespace EPiServer.Integration.Tests
{
    // The streaming reader the media import is read with, on a document of groups of items.
    public class StreamingXmlVisitorTests
    {
        /// <summary>
        /// Root holds any number of Groups, each with an optional name attribute and any number of
        /// string Items, so an empty Group is valid.
        /// </summary>
        private const string Schema = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='Root'><xs:complexType><xs:sequence>"
            + "<xs:element name='Group' minOccurs='0' maxOccurs='unbounded'><xs:complexType><xs:sequence><xs:element name='Item' type='xs:string' minOccurs='0' maxOccurs='unbounded'/>"
            + "</xs:sequence><xs:attribute name='name' type='xs:string'/></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema>";

        // Reads the element and tells its ancestors and, from a kept copy of the context, the parent's name attribute.
        private class Recorder : IXmlVisitor
        {
            public object Visit(XmlReader reader, IXmlVisitorContext context) => Describe(context, reader.ReadInnerXml());

            public async Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context) => Describe(context, await reader.ReadInnerXmlAsync());

            private static string Describe(IXmlVisitorContext context, string text)
            {
                var names = new List<string>();
                foreach (var ancestor in context.Ancestors)
                {
                    names.Add(ancestor.ElementName);
                }
                // Ancestor 0 is the parent, so an Item "x" in group b gives "Root/Group b x". With
                // no ancestors the name lookup is skipped, and the result starts with two spaces.
                return string.Join("/", names) + " " + (names.Count > 0 ? context.Persist().GetAncestorAttribute(0, "name") : "") + " " + text;
            }
        }

        private static List<string> ReadAll(XmlSkeleton skeleton, string xml, bool async)
        {
            var results = new List<string>();
            using (var stream = new XmlVisitorStream(skeleton, XmlSchema.Read(new StringReader(Schema), null), new MemoryStream(Encoding.UTF8.GetBytes(xml))))
            {
                IXmlContent content;
                // Both modes share one loop that stops when the stream returns null; the async
                // mode waits on each ReadAsync in turn.
                while ((content = async ? stream.ReadAsync().Result : stream.Read()) != null)
                {
                    // Appends the parent's name a second time, this time read from the returned
                    // content rather than from the visitor's context.
                    results.Add(content.Result + (content.Ancestors.Count > 0 ? " " + content.Persist().GetAncestorAttribute(0, "name") : ""));
                }
            }
            return results;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Items_AreVisitedInTheirGroups_AfterAnEmptyGroup(bool async)
        {
            var skeleton = new Enter("Root") { new Enter("Group") { new Visit("Item", new Recorder()) } };

            // Group a has no Items, so it gives no result; b gives two and c gives one.
            var results = ReadAll(skeleton, "<Root><Group name='a'/><Group name='b'><Item>x</Item><Item>y</Item></Group><Group name='c'><Item>z</Item></Group></Root>", async);

            Assert.Equal(new[] { "Root/Group b x b", "Root/Group b y b", "Root/Group c z c" }, results);
        }

        [Fact]
        public void TheRootElement_HasNoAncestors()
        {
            // Root is itself the visited element, so the Group stays inside its inner XML and is
            // written back with double quotes, and neither name lookup runs.
            Assert.Equal(new[] { "  <Group name=\"a\" />" }, ReadAll(new Visit("Root", new Recorder()), "<Root><Group name='a'/></Root>", false));
        }
    }
}
