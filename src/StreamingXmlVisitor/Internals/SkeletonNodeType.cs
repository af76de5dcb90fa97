/*
 * Selects how XmlVisitorStream.Read handles an element: descend, skip or visit.
 */
namespace EPiServer.Integration.StreamingXmlVisitor.Internals
{
    internal enum SkeletonNodeType
    {
        Enter,

        Skip,

        Visit,
    }
}
