/*
 * Enumerates a list that is exposed through an index-based getter over a NonCopyingViewSource,
 * without copying the items. The version and count are fixed when the enumerator is created. Every
 * MoveNext and every Current read compares the source's _version with that version before and
 * after, and throws once the source has changed. _location holds either a non-negative index or
 * one of the negative markers for not started, finished and disposed.
 */
namespace EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal class NonCopyingListEnumerator<TSource, TItem> : IEnumerator<TItem>
        where TSource : NonCopyingViewSource
    {
        private const int _initial = -1;
        private const int _complete = -2;
        private const int _disposed = -3;
        /// <summary>
        /// This is the version the list view captured, not the source's value when the enumerator
        /// was made, so an enumerator created from an outdated view fails on first use.
        /// </summary>
        private readonly int _version;
        private readonly int _count;
        private TSource _source;
        private Func<TSource, int, TItem> _get;
        private int _location;

        /// <summary>
        /// The getter runs on each access rather than being cached, and the version check on both
        /// sides confirms the source did not change during the read.
        /// </summary>
        public TItem Current
        {
            get
            {
                int location = _location;
                switch (location)
                {
                    case _disposed:
                        throw new InvalidOperationException("The enumerator has been disposed.");
                    case _complete:
                        throw new InvalidOperationException("There are no more elements in the enumerator.");
                    case _initial:
                        throw new InvalidOperationException("The enumerator has not been started.");
                    default:
                        // This might get changed in a different thread, so double-check that it stays constant before using it.
                        CheckVersion();
                        TItem value = _get(_source, location);
                        CheckVersion();
                        return value;
                }
            }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public NonCopyingListEnumerator(TSource source, int version, int count, Func<TSource, int, TItem> get)
        {
            _source = source;
            _version = version;
            _count = count;
            _get = get;
            _location = _initial;
        }

        public void Dispose()
        {
            _location = _disposed;
            _source = default(TSource);
            _get = null;
        }

        /// <summary>
        /// Walks from 0 to _count - 1: with a count of 2 the calls return true (index 0), true
        /// (index 1), then false, and the enumerator stays complete.
        /// </summary>
        public bool MoveNext()
        {
            CheckVersion();
            bool hasItem;
            int location = _location;
            switch (location)
            {
                case _disposed:
                    throw new InvalidOperationException();
                case _complete:
                    hasItem = false;
                    break;
                case _initial:
                    // Moves to 0, or completes at once when the count is zero.
                    hasItem = _count > 0;
                    _location = hasItem ? 0 : _complete;
                    break;
                default:
                    if (location + 1 >= _count)
                    {
                        _location = _complete;
                        hasItem = false;
                    }
                    else
                    {
                        _location = location + 1;
                        hasItem = true;
                    }

                    break;
            }

            CheckVersion();
            return hasItem;
        }

        /// <summary>
        /// Returns to the not-started state; a disposed enumerator can't be reset.
        /// </summary>
        public void Reset()
        {
            if (_location == _disposed)
            {
                throw new InvalidOperationException("The enumerator has been disposed.");
            }

            CheckVersion();
            _location = _initial;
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
