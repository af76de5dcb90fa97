/*
 * Defines a leaf skeleton node that passes a named element's whole subtree to an IXmlVisitor and
 * returns what the visitor produces. An optional numeric id identifies the node. Validation
 * rejects an id used by more than one Visit in a skeleton, but nodes left at the unassigned value
 * are never checked.
 */
namespace EPiServer.Integration.StreamingXmlVisitor
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Xml;
    using EPiServer.Integration.StreamingXmlVisitor;
    using EPiServer.Integration.StreamingXmlVisitor.Internals;

    public sealed class Visit : XmlSkeleton
    {
        /// <summary>
        /// Public copy of the int.MinValue value that means no id was given.
        /// </summary>
        public static readonly int UnassignedNodeId = _unassignedNodeId;
        private const int _unassignedNodeId = int.MinValue;
        private readonly IXmlVisitor _visitor;

        public int NodeId
        {
            get;
            private set;
        }

        public Visit(string elementName, IXmlVisitor visitor)
            : this(elementName, _unassignedNodeId, visitor)
        {
        }

        public Visit(string elementName, int nodeId, IXmlVisitor visitor)
            : base(SkeletonNodeType.Visit, elementName)
        {
            if (visitor == null)
            {
                throw new ArgumentNullException("visitor");
            }

            this.NodeId = nodeId;
            _visitor = visitor;
        }

        /// <summary>
        /// HashSet.Add returns false for an id already seen, which raises the error; a Visit is a
        /// leaf, so its height is 1.
        /// </summary>
        internal override int ValidateAndGetHeight(HashSet<int> knownVisitNodeIds)
        {
            if (this.NodeId != _unassignedNodeId && !knownVisitNodeIds.Add(this.NodeId))
            {
                string message = string.Format("Visit node id {0} is used for multiple nodes.", this.NodeId);
                throw new Exception(message);
            }

            return 1;
        }

        /// <summary>
        /// The first Read moves the subtree reader onto the element itself before the visitor sees
        /// it. Disposing the subtree reader leaves the outer reader on the element's end tag, or on
        /// the element when it is empty, so the final Read moves past it.
        /// </summary>
        internal override object VisitElement(XmlReader reader, XmlSkeletonIterator iterator)
        {
            object result;
            using (var subreader = reader.ReadSubtree())
            {
                subreader.Read();
                result = _visitor.Visit(subreader, iterator.GetXmlVisitorContext());
            }

            reader.Read();
            return result;
        }

        /// <summary>
        /// Same steps as VisitElement, using the asynchronous reads of the subtree reader and the
        /// visitor.
        /// </summary>
        internal override async Task<object> VisitElementAsync(XmlReader reader, XmlSkeletonIterator iterator)
        {
            object result;
            using (var subreader = reader.ReadSubtree())
            {
                await subreader.ReadAsync();
                result = await _visitor.VisitAsync(subreader, iterator.GetXmlVisitorContext());
            }

            reader.Read();
            return result;
        }
    }
}
