/*
 * Tracks where a streaming XmlReader is within a tree of XmlSkeleton nodes, with one slot per
 * depth. The reading code calls Update for each element the reader reaches, to match it against
 * the skeleton. It calls EnterElement when descending into a matched Enter node and ExitElement
 * when that element ends; these three calls keep _path, _attributes and _pathIndex in step. Views
 * from GetXmlVisitorContext and GetContentWrapper read this live state without copying it, while
 * CopyParents and CopyAttributes take snapshots. State changes go through ConsistentUpdate,
 * inherited from NonCopyingViewSource, whose _version the views compare against.
 */
namespace EPiServer.Integration.StreamingXmlVisitor.Internals
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Xml;
    using EPiServer.Integration.StreamingXmlVisitor;
    using EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews;

    internal class XmlSkeletonIterator : NonCopyingViewSource
    {
        /// <summary>
        /// Skeleton node at each depth, with index 0 holding the root; ExitElement sets the slot it
        /// leaves back to null.
        /// </summary>
        private readonly XmlSkeleton[] _path;
        /// <summary>
        /// Attributes of the element entered at each depth, written by EnterElement; the entry at
        /// _pathIndex stays null until the element at that depth is entered.
        /// </summary>
        private readonly Dictionary<string, string>[] _attributes;
        private int _pathIndex;

        public object State
        {
            get;
            private set;
        }

        public XmlSkeleton Node
        {
            get { return _path[_pathIndex]; }
        }

        public int CurrentDepth
        {
            get { return _pathIndex; }
        }

        public int LineNumber
        {
            get;
            private set;
        }

        public int LinePosition
        {
            get;
            private set;
        }

        /// <summary>
        /// Both arrays are sized by the skeleton's Height, which bounds how deep EnterElement can
        /// go: with Height 3, _pathIndex can reach 2 at most.
        /// </summary>
        public XmlSkeletonIterator(XmlSkeleton skeleton, object state)
        {
            int height = skeleton.Height;
            _path = new XmlSkeleton[height];
            _attributes = new Dictionary<string, string>[height];
            _path[0] = skeleton;
            _pathIndex = 0;

            State = state;
        }

        /// <summary>
        /// Returns the matched node, or null when nothing matched and the parent allows unspecified
        /// elements, which tells the caller to skip the element; any other mismatch throws with the
        /// line and position. Line info is recorded even for a skipped element, but its _path slot
        /// is left unchanged.
        /// </summary>
        public XmlSkeleton Update(XmlReader reader)
        {
            // Get line info
            int lineNumber;
            int linePosition;
            // Readers without IXmlLineInfo report 0 for both line and position.
            var lineInfo = reader as System.Xml.IXmlLineInfo;
            if (lineInfo != null)
            {
                lineNumber = lineInfo.LineNumber;
                linePosition = lineInfo.LinePosition;
            }
            else
            {
                lineNumber = 0;
                linePosition = 0;
            }

            XmlSkeleton node = null;

            // Move down the path if there is a matching element in this node,
            // or move to next sibling in current parent, or move to next sibling in parent's parent, etc.
            string currentName = reader.LocalName;
            XmlSkeleton current = _path[_pathIndex];
            if (_pathIndex == 0)
            {
                // Can't go down a level if we're at the root, so current node must match the root element.
                if (string.Equals(current.ElementName, currentName, StringComparison.Ordinal))
                {
                    node = current;
                }
                else
                {
                    string message = string.Format("Unexpected root element \"{0}\" found at line {1}, character {2}.", currentName, lineNumber, linePosition);
                    throw new Exception(message);
                }
            }
            else
            {
                // Parent has at least one child, if not and its skipping unspecified, move node to null.
                var parent = (Enter)_path[_pathIndex - 1];
                // The parent is always an Enter here, because EnterElement casts the node to Enter
                // before descending.
                if (!parent.TryGetMatchingChild(current, currentName, out node))
                {
                    if (!parent.SkipUnspecified)
                    {
                        // Name mismatch or no matching child in Enter node.
                        string message = string.Format("Unexpected element \"{0}\" found in parent \"{1}\" at line {2}, character {3}.", currentName, parent.ElementName, lineNumber, linePosition);
                        throw new Exception(message);
                    }

                    // If unspecified are to be skipped, move to null, which means skip.
                    node = null;
                }
            }

            // The line info and the new slot are applied together inside one ConsistentUpdate
            // call.
            ConsistentUpdate(delegate
            {
                this.LineNumber = lineNumber;
                this.LinePosition = linePosition;
                if (node != null)
                {
                    _path[_pathIndex] = node;
                }
            });

            return node;
        }

        /// <summary>
        /// The current node must be an Enter (the cast throws otherwise) with at least one child.
        /// Its attributes are stored at the current depth, and its first child becomes the slot one
        /// level down that the next Update starts from.
        /// </summary>
        public void EnterElement(Dictionary<string, string> attributes)
        {
            Enter currentNode = (Enter)_path[_pathIndex];
            ConsistentUpdate(delegate
            {
                _attributes[_pathIndex] = attributes;
                _path[++_pathIndex] = currentNode.Children[0];
            });
        }

        /// <summary>
        /// Clears the current depth and moves back to the parent; each call pairs with one
        /// EnterElement, so the depth returns to its earlier value.
        /// </summary>
        public void ExitElement()
        {
            ConsistentUpdate(delegate
            {
                _path[_pathIndex] = null;
                _attributes[_pathIndex] = null;
                --_pathIndex;
            });
        }

        public IXmlVisitorContext GetXmlVisitorContext()
        {
            return new VisitorContextView(this);
        }

        /// <summary>
        /// The wrapper keeps the reader's line and position from the time of this call, even after
        /// the reader moves on.
        /// </summary>
        public IXmlContent GetContentWrapper(XmlReader reader, object content)
        {
            // Get line info
            int lineNumber;
            int linePosition;
            var lineInfo = reader as System.Xml.IXmlLineInfo;
            if (lineInfo != null)
            {
                lineNumber = lineInfo.LineNumber;
                linePosition = lineInfo.LinePosition;
            }
            else
            {
                lineNumber = 0;
                linePosition = 0;
            }

            return new ContentView(this, content, lineNumber, linePosition);
        }

        /// <summary>
        /// Only strict ancestors may be read: at _pathIndex 2, depths 0 and 1 are valid and depth 2
        /// throws.
        /// </summary>
        public Enter GetAncestorAt(int depth)
        {
            if (depth >= _pathIndex)
            {
                throw new IndexOutOfRangeException("Out of bounds array index");
            }

            return (Enter)_path[depth];
        }

        /// <summary>
        /// Snapshots the ancestors only: at _pathIndex 2 the result holds the nodes at depths 0 and
        /// 1.
        /// </summary>
        public Enter[] CopyParents()
        {
            var copy = new Enter[_pathIndex];
            for (int i = 0; i < copy.Length; ++i)
            {
                copy[i] = (Enter)_path[i];
            }

            return copy;
        }

        /// <summary>
        /// Returns one dictionary per depth including the current one, so three at _pathIndex 2.
        /// Null entries become empty ordinal dictionaries, and the others are copied with their own
        /// comparer, so later EnterElement calls don't change the result.
        /// </summary>
        public Dictionary<string, string>[] CopyAttributes()
        {
            var copies = new Dictionary<string, string>[_pathIndex + 1];
            for (int i = 0; i < copies.Length; ++i)
            {
                if (_attributes[i] == null)
                {
                    copies[i] = new Dictionary<string, string>(0, StringComparer.Ordinal);
                }
                else
                {
                    copies[i] = new Dictionary<string, string>(_attributes[i], _attributes[i].Comparer);
                }
            }

            return copies;
        }

        /// <summary>
        /// generations 0 reads the parent's attributes: at _pathIndex 3 that is entry 2, and
        /// generations 1 reads entry 1.
        /// </summary>
        public string GetAncestorAttribute(int generations, string attributeName)
        {
            return GetAncestorAttribute(_attributes, _pathIndex - 1, generations, attributeName);
        }

        /// <summary>
        /// Also works on snapshots from CopyAttributes. generations must not exceed parentIndex, or
        /// the index goes negative and the array access throws. Returns null when that level has no
        /// attributes or lacks the name.
        /// </summary>
        public static string GetAncestorAttribute(Dictionary<string, string>[] attributes, int parentIndex, int generations, string attributeName)
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }

            if (generations < 0)
            {
                throw new ArgumentOutOfRangeException("generations", "The generations parameter must be greater than or equal to zero.");
            }

            if (attributeName == null)
            {
                throw new ArgumentNullException("attributeName");
            }

            var attributesMap = attributes[parentIndex - generations];
            string attributeValue;
            if (attributesMap == null)
            {
                attributeValue = null;
            }
            else
            {
                attributesMap.TryGetValue(attributeName, out attributeValue);
            }

            return attributeValue;
        }
    }
}
