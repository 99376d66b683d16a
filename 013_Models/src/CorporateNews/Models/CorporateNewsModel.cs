/*
 * Serializable data holders describe one news item and its taxonomy tags, each tag grouping term
 * labels and identifiers with term set identifiers. Only the extended property dictionary is set
 * up on construction.
 */
using System;
using System.Collections.Generic;

namespace CorporateNews.BLL.Models
{
    [Serializable]
    public class CorporateNewsModel
    {
        public string Title { get; set; }
        public string Image { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
        public string Path { get; set; }
        public string PictureThumbnailUrl { get; set; }
        public string Date { get; set; }

        /// <summary>
        /// The breaking news,false-default
        /// </summary>
        public bool Breaking { get; set; }
        public string LayoutWebpartsContentOWSHTML { get; set; }
        public string Views { get; set; }
        public string Author { get; set; }
        /// <summary>
        /// Nullable, so an absent focal point stays null rather than reading as zero.
        /// </summary>
        public double? FocalPointX { get; set; }
        public double? FocalPointY { get; set; }
        public TaxonomySearchResultValue LocationTag { get; set; }
        public TaxonomySearchResultValue LanguageTag { get; set; }
        public TaxonomySearchResultValue DepartmentTag { get; set; }
        public string LoginName { get; set; }
        public string Version { get; set; }
        [NonSerialized]
        internal object orderBy;
        public Dictionary<string, object> ExtendedProperties { get; set; }
        public CorporateNewsModel()
        {
            // Created here so callers can add entries to a new model without a null check.
            ExtendedProperties = new Dictionary<string, object>();
        }
    }

    [System.Serializable]
    public class TaxonomySearchResultValue
    {
        /// <summary>
        /// Neither list is created by this class, so both stay null until assigned.
        /// </summary>
        public List<TermValue> TermValues { get; set; }
        public List<System.Guid> TermSetGuids { get; set; }
    }

    [Serializable]
    public class TermValue
    {
        public string Label { get; set; }
        public Guid TermGuid { get; set; }
    }
}
