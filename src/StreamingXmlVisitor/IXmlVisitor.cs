using System.Threading.Tasks;

namespace EPiServer.Integration.StreamingXmlVisitor
{
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    /// <summary>
    /// Represents an XML visitor which takes a child node delivers one or
    /// more objects to the parent node.
    /// </summary>
    public interface IXmlVisitor
    {
        /// <summary>
        /// Visits the specified node using the specified context.
        /// </summary>
        /// <param name="reader">The XML stream which the visitor will read the
        /// node from. As opposed to other implementations of the Visitor pattern
        /// the visitor of XML data is supposed to be for single shot use. Meaning
        /// that it is supposed to read from <paramref name="reader"/> until end element
        /// is reached. The <paramref name="reader"/> will be positioned at the
        /// start element of the node to visit when the method is called.
        /// Cannot be <c>null</c>.</param>
        /// <param name="context">The context in which the node is visited in.
        /// Cannot be <c>null</c>.</param>
        /// <returns>A single object, multiple objects or <c>null</c> depending
        /// on the implementation of the visitor.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "System.Object",
            Justification = "Object is most appropriate as this can return anything.")]
        object Visit(XmlReader reader, IXmlVisitorContext context);

        /// <summary>
        /// Asynchronous form of Visit with the same contract: start on the start element and read
        /// through its end element.
        /// </summary>
        Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context);
    }
}
