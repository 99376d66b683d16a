using System;
using System.Collections.Generic;
using System.Linq;
using BusinessApp.BLL.Objects;
using Newtonsoft.Json;

namespace CourseManagement.BLL.Managers
{
    /// <summary>
    /// Helper methods for working with different way metadata is represented
    /// </summary>
    public class MetadataHelper
    {
        /// <summary>
        /// Only the field that matches the metadata's type is filled. The others keep their
        /// defaults: DateTimeOffset.MinValue, 0, false and null.
        /// </summary>
        public class MetadataValueObj
        {
            public DateTimeOffset DateValue { get; set; }
            public decimal DecimalValue { get; set; }
            public bool BoolValue { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// get the metadata value, parsed correctly based on type
        /// </summary>
        /// <param name="siteMetadata">All the metadata for an object</param>
        /// <param name="metadata">Specific Metadata</param>        
        /// <returns></returns>
        public static MetadataValueObj GetMetadataValue(IEnumerable<MetadataDto> siteMetadata, DefaultMetadata metadata)
        {
            // When no metadata matches, the caller gets this object untouched: Value null,
            // DecimalValue 0, BoolValue false and DateValue DateTimeOffset.MinValue.
            MetadataValueObj result = new MetadataValueObj();
            MetadataDto metadataDto = FindMetadata(siteMetadata, metadata);
            if (metadataDto != null)
            {
                // Types are compared with the enum member names by ordinal, case-sensitive string
                // equality. A stored "Number" therefore falls through to the raw-string branch.
                if (metadataDto.MetadataDefinition.Type == MetadataType.number.ToString())
                {
                    try
                    {
                        // Parsing follows the current culture. The fallback parses the same way,
                        // so it only turns a failure into 0 instead of an exception; "abc" or null
                        // gives 0.
                        result.DecimalValue = Decimal.Parse(metadataDto.Value);
                    }
                    catch
                    {
                        result.DecimalValue = ToDecimal(metadataDto.Value);
                    }
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataType.select.ToString())
                {
                    // Select values are stored as JSON with a "value" property, e.g.
                    // {"value":"Room A"} gives "Room A". A JSON null gives null.
                    dynamic arrayObj = JsonConvert.DeserializeObject(metadataDto.Value);
                    result.Value = arrayObj?.value;
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataType.text.ToString()
                        || metadataDto.MetadataDefinition.Type == MetadataType.textarea.ToString())
                {
                    result.Value = metadataDto.Value;
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataType.datetime.ToString())
                {
                    try
                    {
                        // Unparsable text falls back to DateTimeOffset.MinValue, the same as a
                        // missing value, so callers can't tell the two apart.
                        result.DateValue = DateTimeOffset.Parse(metadataDto.Value);
                    }
                    catch
                    {
                        result.DateValue = ToDate(metadataDto.Value);
                    }
                }

                else if (metadataDto.MetadataDefinition.Type == MetadataType.checkbox.ToString())
                {
                    // Only "true" or "false", in any case, count as booleans; "1", "yes" or null
                    // give false.
                    result.BoolValue = ToBool(metadataDto.Value);
                }
                else
                {
                    // imagepicker, taxonomi and unknown types keep the raw stored string.
                    result.Value = metadataDto.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// find the metadata used in theApplication with a prefix based on the appname
        /// </summary>
        /// <param name="siteMetadata">All the metadata for an object</param>
        /// <param name="metadata">Specific Metadata</param>
        /// <returns></returns>
        public static MetadataDto FindMetadata(IEnumerable<MetadataDto> siteMetadata, DefaultMetadata metadata)
        {
            MetadataDto siteMetadaDto = null;
            string internalName = GetInternalName(metadata);
            // The first match wins and case is ignored. siteMetadata must not be null, and each
            // entry needs a definition with a Name. Returns null when nothing matches.
            foreach (var p in siteMetadata)
            {
                if (p.MetadataDefinition.Name.Equals(internalName, StringComparison.InvariantCultureIgnoreCase))
                {
                    siteMetadaDto = p;
                    break;
                }
            }
            return siteMetadaDto;
        }

        private static DateTimeOffset ToDate(string value)
        {
            DateTimeOffset date = DateTimeOffset.MinValue;
            if (DateTimeOffset.TryParse(value, out DateTimeOffset _date))
            {
                date = _date;
            }
            return date;
        }

        private static decimal ToDecimal(string value)
        {
            decimal result = (decimal)0;
            if (decimal.TryParse(value, out decimal _res))
            {
                result = _res;
            }
            return result;
        }

        private static bool ToBool(string value)
        {
            if (bool.TryParse(value, out bool result))
            {
                return result;
            }
            return false;
        }

        /// <summary>
        /// get the internal name for the tenant metadata
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public static string GetInternalName(DefaultMetadata metadata)
        {
            // E.g. DefaultMetadata.Startdate gives "W365CM_Startdate".
            return $"{AppPrefix}{metadata.ToString()}";
        }

        /// <summary>
        /// defines the different types the metadata can have
        /// </summary>
        public enum MetadataType
        {
            /// <summary>
            /// Member names are compared with the stored type names, so renaming one stops that
            /// type from matching.
            /// </summary>
            datetime,
            text,
            textarea,
            select,
            checkbox,
            number,
            imagepicker,
            taxonomi
        }

        /// <summary>
        /// svailable metadata for course management
        /// </summary>
        public enum DefaultMetadata
        {
            /// <summary>
            /// Member names plus AppPrefix form the internal metadata names, so renaming one
            /// changes which metadata is found.
            /// </summary>
            Startdate,
            Enddate,
            Deadline,
            Description,
            /// <summary>
            /// should only be used for editing an existing course. eg. when using sharepoint api and SPList.GetItemById
            /// </summary>
            ID,
            Location,
            Address,
            EnableWaitinglist,
            OnlyForPreInvited,
            AllowRegistrationAfterDeadline,
            AllowExternalUsers,
            AllowMembersToAddColleagues,
            AllowCancelSignupAfterDeadline,
            MaxParticipants,
            MinParticipants,
            ImageUrl,
            Status,
            /// <summary>
            /// only for pro
            /// </summary>
            Level,
            /// <summary>
            /// only for pro
            /// </summary>
            TypeTheme,
            /// <summary>
            /// only for pro
            /// </summary>
            TypeDescription

        }

        /// <summary>
        /// RoleHelper.GetInternalRoleName writes the same prefix out literally; change both
        /// together.
        /// </summary>
        public static readonly string AppPrefix = "W365CM_";
    }

}
