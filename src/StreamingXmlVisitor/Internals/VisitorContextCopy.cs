/*
 * Snapshot of the context handed to a visitor: ancestors, per-level attributes, caller state,
 * reader position and the visited node, all fixed at construction, so Persist returns this
 * instance.
 */
using System.Collections.Generic;

namespace EPiServer.Integration.StreamingXmlVisitor.Internals
{
    internal class VisitorContextCopy : IXmlVisitorContext
    {
        private readonly Enter[] _ancestors;
        private readonly Dictionary<string, string>[] _attributes;

        public object State { get; private set; }

        public int LineNumber { get; private set; }

        public int LinePosition { get; private set; }

        public IList<Enter> Ancestors { get { return _ancestors; } }

        public Visit VisitedNode { get; private set; }

        public VisitorContextCopy(Enter[] parents, Dictionary<string, string>[] attributes, object state, int lineNumber, int linePosition, Visit visitedNode)
        {
            _ancestors = parents;
            _attributes = attributes;
            // State keeps the same object reference the caller passed in.
            State = state;
            LineNumber = lineNumber;
            LinePosition = linePosition;
            VisitedNode = visitedNode;
        }

        public int GetDepth()
        {
            return _ancestors.Length;
        }

        /// <summary>
        /// Counts back from the innermost ancestor at the array's end; with two ancestors,
        /// generations 0 reads index 1 and generations 1 reads index 0.
        /// </summary>
        public Enter GetAncestor(int generations)
        {
            return _ancestors[_ancestors.Length - 1 - generations];
        }

        public string GetAncestorAttribute(int generations, string attributeName)
        {
            // The attributes end with the visited node's own slot; its parent is the one before.
            return XmlSkeletonIterator.GetAncestorAttribute(_attributes, _attributes.Length - 2, generations, attributeName);
        }

        public IXmlVisitorContext Persist()
        {
            return this;
        }
    }
}
