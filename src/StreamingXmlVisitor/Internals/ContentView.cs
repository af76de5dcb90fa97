/*
 * Presents a visited element's data as a view over the live XmlSkeletonIterator instead of a copy.
 * The result and next-node position are fixed at construction, while node, position, depth and
 * attributes are read from the iterator; reads of these go through
 * NonCopyingObjectView.ConsistentGet. Persist turns the view into a ContentCopy built from the
 * iterator's current parents, attributes and positions, for callers that need the data after the
 * iterator moves on.
 */
using System.Collections.Generic;
using EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews;

namespace EPiServer.Integration.StreamingXmlVisitor.Internals
{
    internal class ContentView : IXmlContent
    {
        private readonly NonCopyingObjectView<XmlSkeletonIterator> _view;
        private readonly NonCopyingListView<XmlSkeletonIterator, Enter> _ancestors;
        private readonly object _content;
        private readonly int _nextNodeLineNumber;
        private readonly int _nextNodeLinePosition;

        public object Result
        {
            get { return _view.ConsistentGet(iterator => _content); }
        }

        public IList<Enter> Ancestors
        {
            get { return _ancestors; }
        }

        public Visit VisitedNode
        {
            get { return _view.ConsistentGet(source => (Visit)source.Node); }
        }

        public int LineNumber
        {
            get { return _view.ConsistentGet(source => source.LineNumber); }
        }

        public int LinePosition
        {
            get { return _view.ConsistentGet(source => source.LinePosition); }
        }

        public int NextNodeLineNumber
        {
            get { return _view.ConsistentGet(_ => _nextNodeLineNumber); }
        }

        public int NextNodeLinePosition
        {
            get { return _view.ConsistentGet(_ => _nextNodeLinePosition); }
        }

        public ContentView(XmlSkeletonIterator source, object content, int endLineNumber, int endLinePosition)
        {
            _view = new NonCopyingObjectView<XmlSkeletonIterator>(source);
            // The ancestor list is sized by the iterator's depth at construction, and its entries
            // come from the iterator's GetAncestorAt.
            _ancestors = new NonCopyingListView<XmlSkeletonIterator, Enter>(source, source.CurrentDepth, (s, i) => s.GetAncestorAt(i));
            _content = content;
            _nextNodeLineNumber = endLineNumber;
            _nextNodeLinePosition = endLinePosition;
        }

        public int GetDepth()
        {
            return _view.ConsistentGet(source => source.CurrentDepth);
        }

        public Enter GetAncestor(int generations)
        {
            // Generations 0 is the innermost ancestor, the list's last entry; 1 is its parent, and
            // so on outward.
            return _ancestors[_ancestors.Count - 1 - generations];
        }

        public string GetAncestorAttribute(int generations, string attributeName)
        {
            return _view.ConsistentGet(source => source.GetAncestorAttribute(generations, attributeName));
        }

        public IXmlContent Persist()
        {
            // Every field of the copy is read inside a single ConsistentGet call, so all of them
            // come from one read of the iterator rather than from separate property reads.
            return _view.ConsistentGet(source => new ContentCopy(
                _content, source.CopyParents(), (Visit)source.Node, source.CopyAttributes(),
                source.LineNumber, source.LinePosition, _nextNodeLineNumber, _nextNodeLinePosition));
        }
    }
}
