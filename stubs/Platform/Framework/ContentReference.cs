// Stand-in for the host platform's content reference: an integer content id with value equality.
namespace EPiServer.Core
{
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        // The content stand-in creates the root page with id 1.
        public static ContentReference RootPage { get; } = new ContentReference(1);

        public ContentReference(int id)
        {
            ID = id;
        }

        public int ID { get; }

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink is null || contentLink.ID == 0;

        public override bool Equals(object obj) => obj is ContentReference other && other.ID == ID;

        public override int GetHashCode() => ID;

        public override string ToString() => ID.ToString();

        public static bool operator ==(ContentReference a, ContentReference b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ContentReference a, ContentReference b) => !(a == b);
    }
}
