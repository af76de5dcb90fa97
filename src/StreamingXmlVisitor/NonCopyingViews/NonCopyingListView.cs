/*
 * Presents items of a NonCopyingViewSource as a read-only IList without copying them: each item is
 * produced on demand by a getter that takes the source and an index. The view records the source's
 * _version when it is built. Every read compares that version before and after touching the source
 * and throws InvalidOperationException if it changed. Enumerators share the view's captured
 * version, count and getter, and every mutating member throws.
 */
namespace EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Because this is a struct, copies of the view share the same source and captured version, so
    /// all of them fail together once the source changes.
    /// </summary>
    internal struct NonCopyingListView<TSource, TItem> : IList<TItem>
        where TSource : NonCopyingViewSource
    {
        private readonly TSource _source;
        private readonly int _version;
        private readonly int _count;
        private readonly Func<TSource, int, TItem> _get;

        public int Count
        {
            get
            {
                CheckVersion();
                return _count;
            }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public TItem this[int index]
        {
            get
            {
                CheckVersion();
                // Bounds come from the count captured at construction, not from the source.
                if (index < 0 || _count <= index)
                {
                    throw new IndexOutOfRangeException();
                }

                // This might get changed in a different thread, so double-check that it stays constant before using it.
                TItem value = _get(_source, index);
                CheckVersion();
                return value;
            }

            set
            {
                throw ReadOnlyException();
            }
        }

        public NonCopyingListView(TSource source, int count, Func<TSource, int, TItem> get)
        {
            _source = source;
            _version = source._version;
            _count = count;
            _get = get;
        }

        /// <summary>
        /// Linear search with the default equality comparer; returns the first matching index, or
        /// -1 when none matches.
        /// </summary>
        public int IndexOf(TItem item)
        {
            CheckVersion();
            var comparer = EqualityComparer<TItem>.Default;
            int count = _count;
            int result = -1;
            for (int i = 0; i < count; ++i)
            {
                if (comparer.Equals(item, _get(_source, i)))
                {
                    result = i;
                    break;
                }
            }

            // This might get changed in a different thread, so double-check that it stays constant before using it.
            CheckVersion();
            return result;
        }

        public bool Contains(TItem item)
        {
            return IndexOf(item) != -1;
        }

        /// <summary>
        /// Items are read into a temporary array first, so the destination is written only after
        /// the second version check passes; Array.Copy still throws on a null or too short
        /// destination.
        /// </summary>
        public void CopyTo(TItem[] array, int arrayIndex)
        {
            CheckVersion();
            int count = _count;
            var items = new TItem[count];
            for (int i = 0; i < count; ++i)
            {
                items[i] = _get(_source, i);
            }

            // This might get changed in a different thread, so double-check that it stays constant before using it.
            CheckVersion();
            Array.Copy(items, 0, array, arrayIndex, count);
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return new NonCopyingListEnumerator<TSource, TItem>(_source, _version, _count, _get);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(TItem item)
        {
            throw ReadOnlyException();
        }

        public void Clear()
        {
            throw ReadOnlyException();
        }

        public void Insert(int index, TItem item)
        {
            throw ReadOnlyException();
        }

        public bool Remove(TItem item)
        {
            throw ReadOnlyException();
        }

        public void RemoveAt(int index)
        {
            throw ReadOnlyException();
        }

        /// <summary>
        /// Mutators report InvalidOperationException rather than NotSupportedException.
        /// </summary>
        private Exception ReadOnlyException()
        {
            return new InvalidOperationException("The collection may not be modified.");
        }

        private void CheckVersion()
        {
            if (_source._version != _version)
            {
                throw new InvalidOperationException("The underlying object has been modified.");
            }
        }
    }
}
