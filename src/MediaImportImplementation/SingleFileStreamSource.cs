/*
 * Exposes one file on disk as a stream source: it answers only for paths that resolve to the same
 * full path as the one given at construction, and opens that file read-only on request. Disposing
 * clears the stored path, after which GetStream throws and no path matches.
 */
using System;
using System.IO;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class SingleFileStreamSource : IStreamSource, IDisposable
    {
        /// <summary>
        /// Absolute path fixed at construction; null marks the source as disposed.
        /// </summary>
        private string _fullPath;

        public SingleFileStreamSource(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("The path argument is empty or whitespace.", nameof(path));
            }

            // Existence is checked only here; if the file later cannot be opened, TryGetStream
            // returns false instead of throwing.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The specified file was not found.", path);
            }

            _fullPath = Path.GetFullPath(path);
        }

        public bool CanGetStream(string path)
        {
            // Relative paths resolve against the current directory and case is ignored, so
            // "a\B.txt" and "A\b.txt" in the same folder match; after Dispose the stored path is
            // null and this returns false.
            return string.Equals(Path.GetFullPath(path), _fullPath, StringComparison.OrdinalIgnoreCase);
        }

        public Stream GetStream(string path)
        {
            if (_fullPath == null)
            {
                string message = $"The {typeof(IStreamSource).Name} has been disposed.";
                throw new InvalidOperationException(message);
            }

            Stream result;
            if (!TryGetStream(path, out result))
            {
                string message = $"The path \"{path}\" is not available from this {typeof(IStreamSource).Name}.";
                throw new InvalidOperationException(message);
            }

            return result;
        }

        public bool TryGetStream(string path, out Stream stream)
        {
            bool result = CanGetStream(path);
            if (result)
            {
                try
                {
                    // Each call opens a new read-only stream that the caller owns and must
                    // dispose.
                    stream = new FileStream(_fullPath, FileMode.Open, FileAccess.Read);
                }
                catch
                {
                    // The file exists but we can't open it.
                    result = false;
                    stream = null;
                }
            }
            else
            {
                stream = null;
            }
            return result;
        }

        public void Dispose()
        {
            // Only the path is dropped; streams already handed out stay open.
            _fullPath = null;
        }
    }
}
