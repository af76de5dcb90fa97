/*
 * Gives a visitor its context as a live view over the XmlSkeletonIterator: state, position,
 * visited node and attributes are read through NonCopyingObjectView.ConsistentGet when asked for,
 * and ancestors through a list view. Persist copies the same data into a VisitorContextCopy for
 * use after the iterator advances.
 */
using System.Collections.Generic;
using EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews;

namespace EPiServer.Integration.StreamingXmlVisitor.Internals
{
    internal class VisitorContextView : IXmlVisitorContext
    {
        private readonly NonCopyingObjectView<XmlSkeletonIterator> _view;
        private readonly NonCopyingListView<XmlSkeletonIterator, Enter> _ancestors;

        public object State
        {
            get { return _view.ConsistentGet(source => source.State); }
        }

        public int LineNumber
        {
            get { return _view.ConsistentGet(source => source.LineNumber); }
        }

        public int LinePosition
        {
            get { return _view.ConsistentGet(source => source.LinePosition); }
        }

        public IList<Enter> Ancestors
        {
 	        get { return _ancestors; }
        }

        public Visit VisitedNode
        {
            get { return _view.ConsistentGet(source => (Visit)source.Node); }
        }

        public VisitorContextView(XmlSkeletonIterator source)
        {
            _view = new NonCopyingObjectView<XmlSkeletonIterator>(source);
            // The ancestor list gets the iterator's depth at construction as its count and takes
            // each entry from GetAncestorAt.
            _ancestors = new NonCopyingListView<XmlSkeletonIterator, Enter>(source, source.CurrentDepth, (s, index) => s.GetAncestorAt(index));
        }

        public int GetDepth()
        {
            // Unlike ContentView, depth comes from the ancestor list's count instead of a fresh
            // read of CurrentDepth.
            return _ancestors.Count;
        }

        public Enter GetAncestor(int generations)
        {
            return _ancestors[_ancestors.Count - 1 - generations];
        }

        public string GetAncestorAttribute(int generations, string attributeName)
        {
            return _view.ConsistentGet(source => source.GetAncestorAttribute(generations, attributeName));
        }

        public IXmlVisitorContext Persist()
        {
            // Reads all fields inside one ConsistentGet call, so the copy comes from a single read
            // of the iterator.
            return _view.ConsistentGet(source => new VisitorContextCopy(
                source.CopyParents(), source.CopyAttributes(), source.State, source.LineNumber, source.LinePosition, (Visit)source.Node));
        }
    }
}
