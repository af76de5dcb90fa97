namespace EPiServer.Integration.Schemas.Generated_v1
{
    using System.Diagnostics.CodeAnalysis;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema = false)]
    public enum ItemChoiceType
    {

        /// <remarks/>
        BlobUri,

        /// <remarks/>
        ContentUri,

        /// <remarks/>
        FileInArchive,

        /// <remarks/>
        None,

        /// <remarks/>
        Unchanged,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema = false)]
    public enum ItemChoiceType1
    {

        /// <remarks/>
        Bool,

        /// <remarks/>
        Guid,

        /// <remarks/>
        Int,

        /// <remarks/>
        Long,

        /// <remarks/>
        String,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum MediaTypeContentPropertyType {

        /// <remarks/>
        Bool,

        /// <remarks/>
        Int,

        /// <remarks/>
        Long,

        /// <remarks/>
        Guid,

        /// <remarks/>
        String,
    }
}
