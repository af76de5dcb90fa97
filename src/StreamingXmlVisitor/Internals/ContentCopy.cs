/*
 * Holds a fixed snapshot of one visited element: its result, the ancestor Enter nodes, per-level
 * attribute dictionaries, and the line positions of the element and of the node that follows it.
 * Because nothing in it changes after construction, Persist returns the same instance.
 */
using System.Collections.Generic;

namespace EPiServer.Integration.StreamingXmlVisitor.Internals
{
    internal class ContentCopy : IXmlContent
    {
        private readonly Enter[] _ancestors;
        /// <summary>
        /// One dictionary per level, with the visited node's own level in the last slot.
        /// </summary>
        private readonly Dictionary<string, string>[] _attributes;

        public object Result { get; private set; }

        public IList<Enter> Ancestors { get { return _ancestors; } }

        public Visit VisitedNode { get; private set; }

        public int LineNumber { get; private set; }

        public int LinePosition { get; private set; }

        public int NextNodeLineNumber { get; private set; }

        public int NextNodeLinePosition { get; private set; }

        public ContentCopy(object content, Enter[] ancestors, Visit visitedNode,
            Dictionary<string, string>[] attributes, int lineNumber, int linePosition,
            int nextNodeLineNumber, int nextNodeLinePosition)
        {
            Result = content;
            _ancestors = ancestors;
            _attributes = attributes;
            VisitedNode = visitedNode;
            LineNumber = lineNumber;
            LinePosition = linePosition;
            NextNodeLineNumber = nextNodeLineNumber;
            NextNodeLinePosition = nextNodeLinePosition;
        }
        
        public int GetDepth()
        {
            return _ancestors.Length;
        }

        /// <summary>
        /// Counts back from the innermost ancestor, the array's last entry: with three ancestors,
        /// generations 0 gives index 2 and generations 2 gives the outermost at index 0; larger
        /// values fall outside the array.
        /// </summary>
        public Enter GetAncestor(int generations)
        {
            return _ancestors[_ancestors.Length - 1 - generations];
        }

        public string GetAncestorAttribute(int generations, string attributeName)
        {
            // The last saved level is the visited node's own slot, so attribute lookup starts from
            // the one before, its innermost ancestor.
            return XmlSkeletonIterator.GetAncestorAttribute(_attributes, _attributes.Length - 2, generations, attributeName);
        }

        public IXmlContent Persist()
        {
            return this;
        }
    }
}
