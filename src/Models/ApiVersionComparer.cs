/*
 * Treats two ApiVersion values as equal when component and version match exactly, using ordinal,
 * case-sensitive string equality.
 */
using System.Collections.Generic;

namespace EPiServer.Integration.Models
{
    public class ApiVersionComparer : IEqualityComparer<ApiVersion>
    {
        public bool Equals(ApiVersion x, ApiVersion y)
        {
            // Two null arguments are unequal here, as is a null compared with a non-null value.
            var result = x != null && y != null && x.Component.Equals(y.Component) && x.Version.Equals(y.Version);
            return result;
        }

        public int GetHashCode(ApiVersion x)
        {
            // Hashes both parts joined, so values that are equal under Equals get the same hash.
            var result = $"{x.Component}~{x.Version}".GetHashCode();
            return result;
        }
    }
}
