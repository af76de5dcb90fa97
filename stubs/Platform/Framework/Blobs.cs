// Stand-in for the host platform's blob storage: blob bytes kept in memory per blob id.
namespace EPiServer.Framework.Blobs
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public abstract class Blob
    {
        public const string Scheme = "epi.fx.blob";

        protected Blob(Uri id)
        {
            ID = id;
        }

        public Uri ID { get; }

        public abstract void Write(Stream data);

        public abstract Stream OpenRead();
    }

    public class MemoryBlob : Blob
    {
        /// <summary>
        /// Bytes stay in a static dictionary for the lifetime of the process and are lost on
        /// restart, unlike the platform's default file-based blob provider.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>();

        public MemoryBlob(Uri id) : base(id)
        {
        }

        public override void Write(Stream data)
        {
            var buffer = new MemoryStream();
            data.CopyTo(buffer);
            lock (Data)
            {
                Data[ID.ToString()] = buffer.ToArray();
            }
        }

        // A blob that was never written reads as empty.
        public override Stream OpenRead()
        {
            lock (Data)
            {
                return new MemoryStream(Data.TryGetValue(ID.ToString(), out var bytes) ? bytes : new byte[0], false);
            }
        }
    }

    public class BlobFactory
    {
        public virtual Blob CreateBlob(Uri container, string extension) =>
            new MemoryBlob(new Uri(container.ToString().TrimEnd('/') + "/" + Guid.NewGuid().ToString("N") + extension));

        public virtual Blob GetBlob(Uri id) => new MemoryBlob(id);
    }
}
