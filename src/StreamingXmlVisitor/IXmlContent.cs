namespace EPiServer.Integration.StreamingXmlVisitor
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Represents XML data which can be visited either dynamically or statically.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Design", 
        "CA1040:AvoidEmptyInterfaces",
        Justification = "There aren't any generic interfaces that are better suited.")]
    [SuppressMessage(
        "Microsoft.Naming", 
        "CA1710:IdentifiersShouldHaveCorrectSuffix",
        Justification = "There aren't any base interfaces or classes this inherits from.")]
    public interface IXmlContent
    {
        /// <summary>
        /// Gets the result returned by the visitor which generated the XML.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "System.Object", 
            Justification = "Result is intended to be generic.")]
        object Result { get; }

        /// <summary>
        /// Gets the ancestors of the visited node.
        /// </summary>
        /// <value>A collection with visitors matching ancestors in the XML.</value>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1006:DoNotNestGenericTypesInMemberSignatures",
            Justification = "Only list is available anyway.")]
        IList<Enter> Ancestors { get; }

        /// <summary>
        /// Gets the visited node.
        /// </summary>
        /// <value>A visitor skeleton node visited.</value>
        Visit VisitedNode { get; }

        /// <summary>
        /// Gets the line number indicating where the XmlReader is positioned.
        /// </summary>
        /// <value>The line number indicating where the XmlReader is positioned.</value>
        int LineNumber { get; }

        /// <summary>
        /// Gets the line position indicating where the XmlReader is positioned.
        /// </summary>
        /// <value>The line position indicating where the XmlReader is positioned.</value>
        int LinePosition { get; }

        /// <summary>
        /// Gets the line number indicating where the XmlReader will be positioned
        /// on the next node.
        /// </summary>
        /// <value>The line number indicating where the XmlReader will be positioned.</value>
        int NextNodeLineNumber { get; }
        
        /// <summary>
        /// Gets the line position indicating where the XmlReader will be positioned
        /// on the next node.
        /// </summary>
        /// <value>The line position indicating where the XmlReader will be positioned.</value>
        int NextNodeLinePosition { get; }

        /// <summary>
        /// Gets the depth of the visited node.
        /// </summary>
        /// <returns>A zero-based depth with regard to Ancestors.</returns>
        int GetDepth();

        /// <summary>
        /// Gets the Ancestors node at the specified generation. Generation 0 means
        /// the current node.
        /// </summary>
        /// <param name="generations">The number of generations back to fetch. Must be 
        /// between 0 and <see cref="GetDepth"/>.</param>
        /// <returns>A ancestor node corresponding to the specified generation.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Generations between 0 and 
        /// <see cref="GetDepth"/> is permitted.</exception>
        Enter GetAncestor(int generations);

        /// <summary>
        /// Gets an attribute on an ancestor at the specified generation. Generation 0 means 
        /// the current node. If the attribute isn't present <c>null</c> will be returned.
        /// </summary>
        /// <param name="generations">The number of generations back to fetch. Must be 
        /// between 0 and <see cref="GetDepth"/>.</param>
        /// <param name="attributeName">The name of the attribute to get. Cannot be
        /// <c>null</c> or empty.</param>
        /// <returns>The value of the attribute.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Generations between 0 and 
        /// <see cref="GetDepth"/> is permitted.</exception>
        /// <exception cref="System.ArgumentNullException">attributeName parameter cannot be <c>null</c>.</exception>
        /// <exception cref="System.ArgumentException">attributeName parameter cannot be empty.</exception>
        string GetAncestorAttribute(int generations, string attributeName);

        /// <summary>
        /// Persists this instance enabling it to outlive callstack. Implementations should 
        /// persist <see cref="Result"/> although included in interface specification.
        /// </summary>
        /// <returns>An immutable <see cref="IXmlContent"/> corresponding to this instance.</returns>
        IXmlContent Persist();
    }
}
