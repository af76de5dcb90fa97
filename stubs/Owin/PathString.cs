// Stands in for Microsoft.Owin.PathString: a request path that starts with "/", compared case-insensitively.
using System;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path must start with '/'.", nameof(value));
            }
            Value = value;
        }

        public string Value { get; }

        public bool Equals(PathString other)
        {
            return string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString && Equals((PathString)obj);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? "");
        }

        public static bool operator ==(PathString left, PathString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PathString left, PathString right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Raw value here; Microsoft.Owin escapes it as a URI component.
        /// </summary>
        public override string ToString()
        {
            return Value ?? "";
        }
    }
}
