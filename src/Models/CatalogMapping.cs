/*
 * Holds a catalog code with an optional group name and sort order. It can be created empty, copied
 * from another instance, built from values, or converted from the schema-generated mapping class,
 * and each constructor assigns the three properties through one shared setter.
 */
using EPiServer.Integration.Schemas.Generated_v1;

namespace EPiServer.Integration.Models
{
    internal class CatalogMapping
    {
        public CatalogMapping()
        { }

        /// <summary>
        /// Copies the three values, so the source must not be null.
        /// </summary>
        public CatalogMapping(CatalogMapping source)
        {
            SetAllProperties(source.Code, source.GroupName, source.SortOrder);
        }

        public CatalogMapping(string code, string groupName, int? sortOrder)
        {
            SetAllProperties(code, groupName, sortOrder);
        }

        /// <summary>
        /// The generated type pairs SortOrder with a SortOrderSpecified flag; an absent sort order
        /// becomes null here instead of the default 0.
        /// </summary>
        internal CatalogMapping(Schemas.Generated_v1.CatalogMapping source)
        {
            SetAllProperties(source.Code, source.GroupName, source.SortOrderSpecified ? source.SortOrder : (int?)null);
        }

        public virtual string Code { get; set; }
        public virtual string GroupName { get; set; }
        public virtual int? SortOrder { get; set; }

        private void SetAllProperties(string code, string groupName, int? sortOrder)
        {
            Code = code;
            GroupName = groupName;
            SortOrder = sortOrder;
        }
    }
}
