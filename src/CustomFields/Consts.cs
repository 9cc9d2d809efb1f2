using System;

namespace Zenvera.Service.CustomFields
{
    /// <summary>
    /// Names of the reading category field types, their columns and the shadow list's content
    /// types.
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// The type names of the Inherits field types; a field's TypeAsString is one of these.
        /// </summary>
        public enum rauInheritsFieldTypeName
        {
            lfsReadingCategoryInheritsDatabase,
            lfsReadingCategoryInheritsContentType,
            lfsReadingCategoryInheritsDocument,
            lfsReadingCategoryInheritsLibrary,
            lfsReadingCategoryInheritsSite
        }

        /// <summary>
        /// The type names of the shadow item select field types; a field's TypeAsString is one of
        /// the first four. Database stands for the database-level category.
        /// </summary>
        public enum rauShadowItemSelectFieldTypeName
        {
            lfsReadingCategoryContentTypes,
            lfsReadingCategoryDocuments,
            lfsReadingCategoryLibraries,
            lfsReadingCategorySites,
            lfsReadingCategoryDatabase
        }

        /// <summary>
        /// The internal names of the shadow list's Inherits columns.
        /// </summary>
        public enum rauInheritsFieldTypeInternalName
        {
            rauInheritsContentType,
            rauInheritsDocument,
            rauInheritsLibrary,
            rauInheritsSite
        }

        /// <summary>
        /// The internal names of the shadow list's reading category and shadow item columns.
        /// </summary>
        public enum rauShadowItemSelectFieldInternalName
        {
            rau_x0020_Reading_x0020_Category,
            Content_x0020_Type,
            Document,
            Library,
            Site
        }

        /// <summary>
        /// The names of the shadow list's reading category content types.
        /// </summary>
        public static class rauRACTNames
        {
            public static readonly string ContentType = serviceConsts.ctContentTypeReadingCategory;
            public static readonly string Document = serviceConsts.ctDocumentReadingCategory;
            public static readonly string Library = serviceConsts.ctLibraryReadingCategory;
            public static readonly string Site = serviceConsts.ctSiteReadingCategory;
        }
    }
}
