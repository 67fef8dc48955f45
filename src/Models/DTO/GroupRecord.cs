/*
 * A group spreadsheet row whose visible columns hold translated texts, dates, the organisation
 * reference and the group type name. The two Guid properties are marked ExcelIgnore, unlike the
 * columns, and hold ids kept apart from the references.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using System;

namespace Administration.Data.Models.DTO
{
    // A row of the groups' spreadsheet; the properties' order is the order of its columns.
    public class GroupRecord : IImportRecord
    {
        /// <summary>
        /// A per-language text; the example indexes such values by the language name "English".
        /// </summary>
        public TranslatedProperty Name { get; set; }
        public TranslatedProperty Description { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public string OrgReference { get; set; }
        public string GroupTypeName { get; set; }

        [ExcelIgnore]
        public Guid OrganisationId { get; set; }
        [ExcelIgnore]
        public Guid GroupTypeId { get; set; }

        /// <summary>
        /// Satisfies IImportRecord with the value of the OrgReference column.
        /// </summary>
        public string GetOrganisationReference()
        {
            return OrgReference;
        }
    }
}
