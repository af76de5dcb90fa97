/*
 * Serves streams for the entries of a zip archive opened once at construction, indexing entries by
 * full name without regard to case. Lookups need the archive-relative path exactly apart from
 * case. Dispose releases the archive, and with it the underlying stream unless leaveOpen was set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class ZipArchiveStreamSource : IStreamSource, IDisposable
    {
        private bool _leaveOpen;
        private ZipArchive _archive;
        private Dictionary<string, ZipArchiveEntry> _entries;

        /// <summary>
        /// Opens the file itself with leaveOpen false, so the archive owns and later closes the
        /// file stream.
        /// </summary>
        public ZipArchiveStreamSource(string archivePath)
            : this(new FileStream(archivePath, FileMode.Open, FileAccess.Read), false)
        { }

        public ZipArchiveStreamSource(Stream archive)
            : this(archive, false)
        { }

        public ZipArchiveStreamSource(Stream archive, bool leaveOpen)
        {
            try
            {
                _leaveOpen = leaveOpen;
                _archive = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen);
                // ToDictionary throws if two entry names differ only by case; the catch below then
                // releases the stream.
                _entries = _archive.Entries.ToDictionary(e => e.FullName, e => e, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // On failure the stream is closed only when this instance would have owned it,
                // matching leaveOpen.
                if (!leaveOpen && archive != null)
                {
                    archive.Dispose();
                }
                throw;
            }
        }

        public bool CanGetStream(string path)
        {
            return _entries.ContainsKey(path);
        }

        public Stream GetStream(string path)
        {
            Stream result;
            if (!TryGetStream(path, out result))
            {
                throw new FileNotFoundException($"A file matching path \"{path}\" was not found.");
            }
            return result;
        }

        public bool TryGetStream(string path, out Stream stream)
        {
            ZipArchiveEntry entry;
            bool result = _entries.TryGetValue(path, out entry);
            // Each call opens a new entry stream that the caller must dispose; the archive is in
            // read mode, so these streams are read-only.
            stream = result ? entry.Open() : null;
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _entries = null;
                // Interlocked.Exchange hands the archive to one caller only, so repeated or
                // concurrent Dispose calls dispose it at most once.
                ZipArchive archive = Interlocked.Exchange(ref _archive, null);
                if (archive != null)
                {
                    archive.Dispose();
                }
            }
        }
    }
}
