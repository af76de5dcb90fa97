/*
 * Base of the tree that describes which XML elements are entered and visited. Reading Height
 * validates the subtree once and caches the result, after which EnsureWriteable refuses changes;
 * Validate runs the same check without caching it. Subclasses override the child-matching,
 * visiting and validation hooks, whose base versions throw or, for validation, report a leaf
 * height of 1. Enumeration yields the node itself, and subclasses widen it to their whole subtree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using EPiServer.Integration.StreamingXmlVisitor.Internals;

namespace EPiServer.Integration.StreamingXmlVisitor
{
    public abstract class XmlSkeleton : IEnumerable<XmlSkeleton>
    {
        /// <summary>
        /// Zero marks a height that has not been computed yet; it is also what EnsureWriteable
        /// checks.
        /// </summary>
        private int _height;

        /// <summary>
        /// Set by Enter.Add when the node is attached, and a non-null Parent stops the node from
        /// being added to another Enter.
        /// </summary>
        public XmlSkeleton Parent { get; internal set; }
        public string ElementName { get; private set; }
        internal SkeletonNodeType NodeType { get; private set; }
        internal int Height
        {
            get
            {
                if (_height == 0)
                    _height = ValidateAndGetHeight(new HashSet<int>());
                return _height;
            }
        }

        /// <summary>
        /// A null element name is rejected; the node type and name are set here and not changed
        /// afterwards.
        /// </summary>
        internal XmlSkeleton(SkeletonNodeType nodeType, string elementName)
        {
            if (elementName == null)
                throw new ArgumentNullException("elementName");
            Parent = null;
            NodeType = nodeType;
            ElementName = elementName;
        }

        public void Validate()
        {
            if (_height == 0)
                ValidateAndGetHeight(new HashSet<int>());
        }

        internal virtual bool TryGetMatchingChild(XmlSkeleton currentChild, string elementName, out XmlSkeleton matchingChild)
        {
            throw NotValidForTypeException("MoveNextMatching");
        }

        internal virtual object VisitElement(XmlReader reader, XmlSkeletonIterator iterator)
        {
            throw NotValidForTypeException("VisitElement");
        }

        internal virtual Task<object> VisitElementAsync(XmlReader reader, XmlSkeletonIterator iterator)
        {
            throw NotValidForTypeException("VisitElementAsync");
        }

        /// <summary>
        /// A node without children counts as height 1.
        /// </summary>
        internal virtual int ValidateAndGetHeight(HashSet<int> knownVisitNodeIds)
        {
            return 1;
        }

        private Exception ReadOnlyException()
        {
            const string error = "The skeleton has been used and may no longer be modified.";
            return new InvalidOperationException(error);
        }

        private Exception NotValidForTypeException(string operation)
        {
            string error = string.Format("{0} is not supported on nodes of type {1}.", operation, GetType().Name);
            return new InvalidOperationException(error);
        }

        internal void EnsureWriteable()
        {
            if (_height != 0)
                throw ReadOnlyException();
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", NodeType, ElementName);
        }

        public virtual IEnumerator<XmlSkeleton> GetEnumerator()
        {
            yield return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
