namespace EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews
{
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Single-object counterpart of the list view: reads through it throw once the source version
    /// moves past the one captured here.
    /// </summary>
    internal struct NonCopyingObjectView<TSource>
        where TSource : NonCopyingViewSource
    {
        private readonly TSource _source;
        private readonly int _version;

        public NonCopyingObjectView(TSource source)
        {
            _source = source;
            _version = source._version;
        }

        /// <summary>
        /// Returns the value returned by the function given, guaranteed that there were no changes to the underlying object.
        /// </summary>
        /// <typeparam name="TResult">Return type.</typeparam>
        /// <param name="function">Function performing read operations against the underlying source.</param>
        /// <returns>The return value of the function.</returns>
        public TResult ConsistentGet<TResult>(Func<TSource, TResult> function)
        {
            TResult result;
            // Checked before and after the read, so a result is returned only when no change
            // happened in between.
            if (_source._version == _version)
            {
                result = function(_source);
                if (_source._version != _version)
                {
                    throw UnderlyingObjectChanged();
                }
            }
            else
            {
                throw UnderlyingObjectChanged();
            }

            return result;
        }

        private Exception UnderlyingObjectChanged()
        {
            return new InvalidOperationException("The underlying object has been modified.");
        }
    }
}
