/*
 * Declares a Skip skeleton node for a named element, with a Validate flag that defaults to true
 * and is fixed at construction.
 */
namespace EPiServer.Integration.StreamingXmlVisitor
{
    using EPiServer.Integration.StreamingXmlVisitor.Internals;

    public sealed class Skip : XmlSkeleton
    {
        public bool Validate
        {
            get;
            private set;
        }

        public Skip(string elementName, bool validate = true)
            : base(SkeletonNodeType.Skip, elementName)
        {
            this.Validate = validate;
        }
    }
}
