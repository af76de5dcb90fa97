/*
 * Describes a skeleton element that is entered rather than visited: it holds child skeleton nodes
 * in the order added and, once validated, finds them by element name while the XML is walked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Integration.StreamingXmlVisitor
{
    public sealed class Enter : XmlSkeleton
    {
        private readonly List<XmlSkeleton> _children;
        private readonly IList<XmlSkeleton> _readOnlyChildren;
        private Dictionary<string, XmlSkeleton> _childrenByName;

        public bool SkipUnspecified { get; private set; }
        public IList<XmlSkeleton> Children
        {
            get { return _readOnlyChildren; }
        }

        public Enter(string elementName, bool skipUnspecified = false)
            : base(Internals.SkeletonNodeType.Enter, elementName)
        {
            _children = new List<XmlSkeleton>();
            _readOnlyChildren = _children.AsReadOnly();
            SkipUnspecified = skipUnspecified;
        }

        /// <summary>
        /// Adding needs a skeleton whose height has not yet been computed through Height, and a
        /// node that already has a parent is refused; a successful add sets the child's Parent to
        /// this node.
        /// </summary>
        public void Add(XmlSkeleton child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            EnsureWriteable();
            if (child.Parent != null)
                throw new InvalidOperationException("The xml skeleton has been validated and may no longer be modified.");
            child.Parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// Yields a pre-order walk: this node first, then each child's own enumeration in the order
        /// the children were added.
        /// </summary>
        public override IEnumerator<XmlSkeleton> GetEnumerator()
        {
            yield return this;
            foreach (XmlSkeleton child in Children.SelectMany(c => c))
            {
                yield return child;
            }
        }

        /// <summary>
        /// Rejects an Enter with no children, and a duplicate child element name makes
        /// Dictionary.Add throw. The height is one more than the tallest child, so an Enter whose
        /// children are all leaves returns 2.
        /// </summary>
        internal override int ValidateAndGetHeight(HashSet<int> knownVisitNodeIds)
        {
            if (Children.Count == 0)
                throw new Exception(string.Format("Enter node for element \"{0}\" has no children.", ElementName));
            _childrenByName = new Dictionary<string, XmlSkeleton>(StringComparer.Ordinal);
            int maxChildHeight = 0;
            foreach (XmlSkeleton child in Children)
            {
                _childrenByName.Add(child.ElementName, child);
                int childHeight = child.ValidateAndGetHeight(knownVisitNodeIds);
                if (childHeight > maxChildHeight)
                    maxChildHeight = childHeight;
            }
            return maxChildHeight + 1;
        }

        /// <summary>
        /// Matches by exact ordinal name against the index built during validation, so validation
        /// must have run first; currentChild is not used here.
        /// </summary>
        internal override bool TryGetMatchingChild(XmlSkeleton currentChild, string elementName, out XmlSkeleton matchingChild)
        {
            return _childrenByName.TryGetValue(elementName, out matchingChild);
        }
    }
}
